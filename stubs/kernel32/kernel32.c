/* Stand-in for Windows' private-profile (INI file) calls of kernel32.dll, GetPrivateProfileString and
   WritePrivateProfileString, as src/Vmware.cs calls them. It is built into libkernel32.so beside
   VmwareBackup.dll, whose VmwareBackup.dll.config maps kernel32.dll to it under Mono.
   Paths may hold backslashes; section and key names match without regard to case; a missing file,
   section or key gives the default; writing creates the file and the section, replaces or adds the key
   and keeps the other lines. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

struct place
{
    long section_end; /* where a new key of the section goes; -1: no such section */
    long key_start;   /* the line of the key; -1: no such key */
    long key_end;
    const char *value;
    size_t value_length;
};

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static char *read_file(const char *path)
{
    FILE *in = fopen(path, "rb");
    char *text;
    long size;
    if (!in)
        return NULL;
    fseek(in, 0, SEEK_END);
    size = ftell(in);
    fseek(in, 0, SEEK_SET);
    text = malloc(size + 1);
    size = (long)fread(text, 1, size, in);
    text[size] = 0;
    fclose(in);
    return text;
}

static const char *trim(const char *s, size_t length, size_t *trimmed)
{
    while (length > 0 && isspace((unsigned char)*s))
    {
        s++;
        length--;
    }
    while (length > 0 && isspace((unsigned char)s[length - 1]))
        length--;
    *trimmed = length;
    return s;
}

static int same_name(const char *s, size_t length, const char *name)
{
    return length == strlen(name) && strncasecmp(s, name, length) == 0;
}

static void find(const char *text, const char *section, const char *key, struct place *p)
{
    const char *line = text;
    int inside = 0;
    p->section_end = -1;
    p->key_start = -1;
    while (*line)
    {
        const char *eol = strchr(line, '\n');
        const char *next = eol ? eol + 1 : line + strlen(line);
        size_t n, name_length;
        const char *t = trim(line, next - line, &n);
        const char *mark, *name;
        if (n > 0 && t[0] == '[')
        {
            mark = memchr(t, ']', n);
            name = mark ? trim(t + 1, mark - t - 1, &name_length) : t;
            inside = mark && same_name(name, name_length, section);
            if (inside && p->section_end < 0)
                p->section_end = next - text;
            else
                inside = 0;
        }
        else if (inside && n > 0)
        {
            p->section_end = next - text;
            mark = memchr(t, '=', n);
            name = mark ? trim(t, mark - t, &name_length) : t;
            if (mark && p->key_start < 0 && same_name(name, name_length, key))
            {
                p->key_start = line - text;
                p->key_end = next - text;
                p->value = trim(mark + 1, t + n - mark - 1, &p->value_length);
            }
        }
        line = next;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *returned, int size, const char *path)
{
    char *file = unix_path(path);
    char *text = read_file(file);
    const char *value = def ? def : "";
    size_t length = strlen(value);
    struct place p;
    if (text)
    {
        find(text, section, key, &p);
        if (p.key_start >= 0)
        {
            value = p.value;
            length = p.value_length;
        }
    }
    if (size <= 0)
        length = 0;
    else
    {
        if (length > (size_t)size - 1)
            length = size - 1;
        memcpy(returned, value, length);
        returned[length] = 0;
    }
    free(text);
    free(file);
    return (int)length;
}

static void write_line(FILE *out, const char *text, long at, const char *line, const char *rest)
{
    fwrite(text, 1, at, out);
    if (at > 0 && text[at - 1] != '\n')
        fputc('\n', out);
    fputs(line, out);
    fputs(rest, out);
}

long long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *file = unix_path(path);
    char *text = read_file(file);
    char *line;
    FILE *out;
    struct place p;
    if (!text)
        text = strdup("");
    find(text, section, key, &p);
    out = fopen(file, "wb");
    if (out)
    {
        line = malloc(strlen(section) + strlen(key) + strlen(value) + 8);
        if (p.key_start >= 0)
        {
            sprintf(line, "%s=%s\n", key, value);
            write_line(out, text, p.key_start, line, text + p.key_end);
        }
        else if (p.section_end >= 0)
        {
            sprintf(line, "%s=%s\n", key, value);
            write_line(out, text, p.section_end, line, text + p.section_end);
        }
        else
        {
            sprintf(line, "[%s]\n%s=%s\n", section, key, value);
            write_line(out, text, (long)strlen(text), line, "");
        }
        free(line);
        fclose(out);
    }
    free(text);
    free(file);
    return out != NULL;
}
