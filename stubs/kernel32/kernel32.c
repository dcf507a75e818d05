/*
 * Stand-in for the two functions of kernel32.dll, the Windows system library, that IniFile calls:
 * GetPrivateProfileString and WritePrivateProfileString, on plain INI files. Built as libkernel32.so
 * next to DiskFeedBack.exe, where Mono looks for DllImport("kernel32"). Strings arrive as UTF-8.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The whole file, NUL-terminated; an empty string when it can't be read. */
static char *load(const char *path)
{
    FILE *file = fopen(path, "rb");
    char *data = NULL;
    size_t size = 0;
    if (file != NULL)
    {
        fseek(file, 0, SEEK_END);
        size = ftell(file);
        rewind(file);
        data = malloc(size + 1);
        size = fread(data, 1, size, file);
        fclose(file);
    }
    else
    {
        data = malloc(1);
    }
    data[size] = '\0';
    return data;
}

/* Skips the white space around text[0, *length). */
static const char *trim(const char *text, size_t *length)
{
    while (*length > 0 && isspace((unsigned char)text[0]))
    {
        ++text;
        --*length;
    }
    while (*length > 0 && isspace((unsigned char)text[*length - 1]))
    {
        --*length;
    }
    return text;
}

static int same(const char *text, size_t length, const char *name)
{
    return strlen(name) == length && strncasecmp(text, name, length) == 0;
}

/*
 * Looks for key in the first section of that name, both without regard to case. Sets *line and *next to the
 * start of the key's line and of the line after it, *value and *length to its trimmed value, and *end to the
 * end of the section's last non-empty line; each stays NULL when there is no such key or section.
 */
static void find(const char *data, const char *section, const char *key,
                 const char **line, const char **next, const char **value, size_t *length, const char **end)
{
    int inSection = 0;
    *line = *next = *value = *end = NULL;
    *length = 0;
    for (const char *start = data; *start != '\0'; start = *next)
    {
        const char *newline = strchr(start, '\n');
        *next = newline != NULL ? newline + 1 : start + strlen(start);
        size_t size = *next - start;
        const char *text = trim(start, &size);
        const char *equals = memchr(text, '=', size);
        if (size > 0 && text[0] == '[')
        {
            if (inSection)
            {
                break;
            }
            inSection = size >= 2 && text[size - 1] == ']' && same(text + 1, size - 2, section);
            if (inSection)
            {
                *end = *next;
            }
        }
        else if (inSection && size > 0)
        {
            *end = *next;
            size_t keyLength = equals != NULL ? (size_t)(equals - text) : 0;
            const char *name = trim(text, &keyLength);
            if (equals != NULL && same(name, keyLength, key))
            {
                *length = text + size - equals - 1;
                *value = trim(equals + 1, length);
                *line = start;
                return;
            }
        }
    }
    *next = NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
                            char *buffer, int size, const char *path)
{
    const char *line, *next, *value, *end;
    size_t length;
    if (size <= 0)
    {
        return 0;
    }
    char *data = load(path);
    find(data, section, key, &line, &next, &value, &length, &end);
    if (value == NULL)
    {
        value = defaultValue != NULL ? defaultValue : "";
        length = strlen(value);
    }
    if (length > (size_t)size - 1)
    {
        length = size - 1;
    }
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    free(data);
    return (int)length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *data = load(path);
    const char *line, *next, *found, *end;
    size_t length;
    FILE *file;
    find(data, section, key, &line, &next, &found, &length, &end);
    file = fopen(path, "wb");
    if (file == NULL)
    {
        free(data);
        return 0;
    }
    if (line != NULL)
    {
        fwrite(data, 1, line - data, file);
        fprintf(file, "%s=%s\n%s", key, value, next);
    }
    else if (end != NULL)
    {
        fwrite(data, 1, end - data, file);
        fprintf(file, "%s%s=%s\n%s", end[-1] == '\n' ? "" : "\n", key, value, end);
    }
    else
    {
        size_t size = strlen(data);
        fprintf(file, "%s%s[%s]\n%s=%s\n", data, size > 0 && data[size - 1] != '\n' ? "\n" : "", section, key, value);
    }
    fclose(file);
    free(data);
    return 1;
}
