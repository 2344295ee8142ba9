/* Stand-in for the three user32.dll calls of FormMsreControl, FormMsuError and UtcPrinter:
 * FindWindow, SetForegroundWindow and BringWindowToTop. Built as libuser32.so beside DeviceApp.exe
 * (linked with libxcb). A window handle under Mono's WinForms is an X window id. FindWindow looks
 * through the top-level windows of the display for the title (_NET_WM_NAME, else WM_NAME; the class
 * argument is not used by the callers, which pass null). BringWindowToTop raises the top-level
 * window that holds the handle; SetForegroundWindow also gives it the keyboard focus. Its own X
 * connection reports failures as results, so a bad handle gives 0 and nothing else. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <xcb/xcb.h>

static xcb_connection_t *conn;
static xcb_window_t root;

static int connect_display(void)
{
    if (conn && !xcb_connection_has_error(conn))
        return 1;
    if (conn)
        xcb_disconnect(conn);
    int screen;
    conn = xcb_connect(NULL, &screen);
    if (xcb_connection_has_error(conn))
        return 0;
    xcb_screen_iterator_t it = xcb_setup_roots_iterator(xcb_get_setup(conn));
    for (; screen > 0; screen--)
        xcb_screen_next(&it);
    root = it.data->root;
    return 1;
}

static xcb_atom_t atom(const char *name)
{
    xcb_intern_atom_reply_t *r = xcb_intern_atom_reply(conn, xcb_intern_atom(conn, 0, strlen(name), name), NULL);
    xcb_atom_t a = r ? r->atom : XCB_ATOM_NONE;
    free(r);
    return a;
}

static int has_title(xcb_window_t w, xcb_atom_t property, const char *title)
{
    xcb_generic_error_t *e = NULL;
    xcb_get_property_reply_t *r = xcb_get_property_reply(conn,
        xcb_get_property(conn, 0, w, property, XCB_GET_PROPERTY_TYPE_ANY, 0, 1024), &e);
    free(e);
    int found = r && r->format == 8 && xcb_get_property_value_length(r) == (int)strlen(title)
        && memcmp(xcb_get_property_value(r), title, strlen(title)) == 0;
    free(r);
    return found;
}

/* The child of the root window that holds w, or 0 when w is no window of the display. */
static xcb_window_t top_level(xcb_window_t w)
{
    while (w) {
        xcb_generic_error_t *e = NULL;
        xcb_query_tree_reply_t *r = xcb_query_tree_reply(conn, xcb_query_tree(conn, w), &e);
        free(e);
        if (!r)
            return 0;
        xcb_window_t parent = r->parent;
        free(r);
        if (parent == root)
            return w;
        w = parent;
    }
    return 0;
}

uintptr_t FindWindow(const char *class_name, const char *title)
{
    if (!title || !connect_display())
        return 0;
    xcb_atom_t net_wm_name = atom("_NET_WM_NAME");
    xcb_query_tree_reply_t *r = xcb_query_tree_reply(conn, xcb_query_tree(conn, root), NULL);
    xcb_window_t found = 0, *children = r ? xcb_query_tree_children(r) : NULL;
    for (int i = r ? xcb_query_tree_children_length(r) - 1 : -1; i >= 0 && !found; i--) {
        xcb_window_t w = children[i];
        if (has_title(w, net_wm_name, title) || has_title(w, XCB_ATOM_WM_NAME, title))
            found = w;
    }
    free(r);
    return found;
}

int BringWindowToTop(uintptr_t hwnd)
{
    if (!connect_display())
        return 0;
    xcb_window_t w = top_level(hwnd);
    uint32_t above = XCB_STACK_MODE_ABOVE;
    xcb_generic_error_t *e = w ? xcb_request_check(conn,
        xcb_configure_window_checked(conn, w, XCB_CONFIG_WINDOW_STACK_MODE, &above)) : NULL;
    free(e);
    return w && !e;
}

int SetForegroundWindow(uintptr_t hwnd)
{
    if (!BringWindowToTop(hwnd))
        return 0;
    xcb_generic_error_t *e = xcb_request_check(conn,
        xcb_set_input_focus_checked(conn, XCB_INPUT_FOCUS_PARENT, top_level(hwnd), XCB_CURRENT_TIME));
    free(e);
    return !e;
}
