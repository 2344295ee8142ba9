/* Stand-in for the two kernel32 calls of ng2app.IniUtil (Config.cs): GetPrivateProfileStringW and
 * WritePrivateProfileStringW, which Mono calls with UTF-16 strings (CharSet.Unicode). Built as
 * libkernel32.so beside DeviceApp.exe. It reads and writes the INI file for real: "[section]"
 * lines, then "key=value" lines; section and key names match without regard to case. The file is
 * kept as UTF-8; a '\' in the path is taken as '/', as Windows does. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *o++ = c;
        else if (c < 0x800)
            *o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
        else
            *o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
    }
    *o = 0;
    return out;
}

/* Copies UTF-8 text into out as UTF-16, at most size - 1 units and a NUL; gives the units copied. */
static uint32_t from_utf8(const char *s, uint16_t *out, uint32_t size)
{
    const unsigned char *p = (const unsigned char *)s;
    uint32_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= size)
                break;
            out[n++] = 0xD800 + ((c - 0x10000) >> 10);
            out[n++] = 0xDC00 + (c & 0x3FF);
        } else {
            if (n + 1 >= size)
                break;
            out[n++] = c;
        }
    }
    out[n] = 0;
    return n;
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t')
        s++;
    char *e = s + strlen(s);
    while (e > s && strchr(" \t\r\n", e[-1]))
        *--e = 0;
    return s;
}

static char *ini_path(const uint16_t *path)
{
    char *p = to_utf8(path);
    for (char *c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

/* Looks at one line of the file: gives 1 for the header of section, 2 for a line key=... of
 * section (value then points to the value), 0 otherwise; *in_section follows the headers. */
static int ini_line(const char *line, const char *section, const char *key, int *in_section, char **value)
{
    char buf[4096];
    snprintf(buf, sizeof buf, "%s", line);
    char *s = trim(buf);
    if (*s == '[') {
        char *end = strchr(s, ']');
        if (end)
            *end = 0;
        *in_section = strcasecmp(trim(s + 1), section) == 0;
        return *in_section;
    }
    char *eq = strchr(s, '=');
    if (!*in_section || !eq)
        return 0;
    *eq = 0;
    if (strcasecmp(trim(s), key) != 0)
        return 0;
    if (value)
        *value = trim(strchr(line, '=') + 1);
    return 2;
}

uint32_t GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *def,
                                  uint16_t *ret, uint32_t size, const uint16_t *path)
{
    if (!section || !key)
        return from_utf8("", ret, size);
    char *sec = to_utf8(section), *k = to_utf8(key), *file = ini_path(path), *found = NULL;
    char line[4096];
    int in_section = 0;
    FILE *f = fopen(file, "r");
    while (f && !found && fgets(line, sizeof line, f)) {
        char *value;
        if (ini_line(line, sec, k, &in_section, &value) == 2)
            found = strdup(value);
    }
    if (f)
        fclose(f);
    uint32_t n;
    if (found)
        n = from_utf8(found, ret, size);
    else {
        char *d = def ? to_utf8(def) : strdup("");
        n = from_utf8(d, ret, size);
        free(d);
    }
    free(sec), free(k), free(file), free(found);
    return n;
}

int64_t WritePrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *val,
                                   const uint16_t *path)
{
    if (!section || !key || !val)
        return 0;
    char *sec = to_utf8(section), *k = to_utf8(key), *v = to_utf8(val), *file = ini_path(path);
    char *text = NULL, line[4096];
    size_t len = 0;
    FILE *out = open_memstream(&text, &len), *f = fopen(file, "r");
    int in_section = 0, done = 0, kind;
    while (f && fgets(line, sizeof line, f)) {
        if (!done && in_section && line[0] == '[') {
            fprintf(out, "%s=%s\n", k, v);
            done = 1;
        }
        kind = ini_line(line, sec, k, &in_section, NULL);
        if (kind == 2 && !done) {
            fprintf(out, "%s=%s\n", k, v);
            done = 1;
        } else if (kind != 2) {
            fputs(line, out);
            if (!strchr(line, '\n'))
                fputc('\n', out);
        }
    }
    if (f)
        fclose(f);
    if (!done && in_section)
        fprintf(out, "%s=%s\n", k, v);
    else if (!done)
        fprintf(out, "[%s]\n%s=%s\n", sec, k, v);
    fclose(out);
    f = fopen(file, "w");
    int ok = f && fwrite(text, 1, len, f) == len;
    if (f && fclose(f) != 0)
        ok = 0;
    free(sec), free(k), free(v), free(file), free(text);
    return ok;
}
