/* Stand-in for the two Win32 profile calls that IniFile P/Invokes from "kernel32". Built into
 * libkernel32.so on Linux by kernel32.targets. Sections and keys match without regard to case;
 * "key=value" lines belong to the "[section]" line above them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* Reads the whole file; an absent file reads as empty. */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n = 0;
    char *text;
    if (f) {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        fseek(f, 0, SEEK_SET);
    }
    text = calloc(n + 1, 1);
    if (f) {
        n = (long)fread(text, 1, n, f);
        text[n] = 0;
        fclose(f);
    }
    return text;
}

/* Copies text[from, to) without surrounding blanks into out (out holds size bytes). */
static void trimmed(const char *from, const char *to, char *out, size_t size)
{
    size_t n;
    while (from < to && isspace((unsigned char)*from)) from++;
    while (to > from && isspace((unsigned char)to[-1])) to--;
    n = (size_t)(to - from) < size - 1 ? (size_t)(to - from) : size - 1;
    memcpy(out, from, n);
    out[n] = 0;
}

/* Finds the key's line in the section. Returns 1 and sets *line, *end (end of that line) when
 * found; else sets *insert where a new key line of the section goes, or NULL with no section. */
static int find_key(const char *text, const char *section, const char *key,
                    const char **line, const char **end, const char **insert)
{
    char name[256];
    int in_section = 0;
    const char *p = text;
    *insert = NULL;
    while (*p) {
        const char *eol = strchr(p, '\n');
        const char *next = eol ? eol + 1 : p + strlen(p);
        const char *close = memchr(p, ']', (size_t)(next - p));
        const char *eq = memchr(p, '=', (size_t)(next - p));
        trimmed(p, next, name, sizeof name);
        if (name[0] == '[' && close) {
            trimmed(strchr(p, '[') + 1, close, name, sizeof name);
            in_section = strcasecmp(name, section) == 0;
            if (in_section) *insert = next;
        } else if (in_section) {
            if (eq) {
                trimmed(p, eq, name, sizeof name);
                if (strcasecmp(name, key) == 0) {
                    *line = p;
                    *end = next;
                    return 1;
                }
            }
            if (name[0]) *insert = next;
        }
        p = next;
    }
    return 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    char *text = read_file(path);
    const char *line, *end, *insert;
    if (size <= 0) {
        free(text);
        return 0;
    }
    if (find_key(text, section, key, &line, &end, &insert))
        trimmed(strchr(line, '=') + 1, end, buffer, (size_t)size);
    else
        trimmed(def ? def : "", def ? def + strlen(def) : "", buffer, (size_t)size);
    free(text);
    return (int)strlen(buffer);
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *path)
{
    char *text = read_file(path);
    const char *line, *end, *insert;
    FILE *f;
    if (!find_key(text, section, key, &line, &end, &insert)) {
        line = end = insert ? insert : text + strlen(text);
    }
    f = fopen(path, "wb");
    if (!f) {
        free(text);
        return 0;
    }
    fwrite(text, 1, (size_t)(line - text), f);
    if (line > text && line[-1] != '\n') fputc('\n', f);
    if (!insert && line == end) fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, value ? value : "");
    fputs(end, f);
    fclose(f);
    free(text);
    return 1;
}
