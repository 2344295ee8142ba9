/* Stand-in for the two kernel32 calls of ng2app.IniUtil (Config.cs): GetPrivateProfileStringW and
 * WritePrivateProfileStringW, which Mono calls with UTF-16 strings (CharSet.Unicode). Built as
 * libkernel32.so beside DeviceApp.exe. It reads and writes the INI file for real: "[section]"
 * lines, then "key=value" lines; section and key names match without regard to case. The file is
 * kept as UTF-8; a '\' in the path is taken as '/', as Windows does. */
#include <iconv.h>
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
    size_t in_left = n * 2, out_left = n * 3;
    char *out = malloc(out_left + 1), *in = (char *)s, *o = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &o, &out_left);
    iconv_close(cd);
    *o = 0;
    return out;
}

/* Copies UTF-8 text into out as UTF-16, at most size - 1 units and a NUL; gives the units copied. */
static uint32_t from_utf8(const char *s, uint16_t *out, uint32_t size)
{
    if (size == 0)
        return 0;
    size_t in_left = strlen(s), out_left = (size - 1) * 2;
    char *in = (char *)s, *o = (char *)out;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &in_left, &o, &out_left);
    iconv_close(cd);
    uint32_t n = (uint32_t)((uint16_t *)o - out);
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
