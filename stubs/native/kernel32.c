/* Stand-in for the Windows kernel32.dll function GetPrivateProfileString, for Mono on Linux:
 * reads an INI file as Windows does. Section and key names are compared ignoring case; a missing
 * file, section or key gives the default. At most size-1 characters are copied; their count is
 * returned. Backslashes in the file name are read as slashes. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

static FILE *open_ini(const char *file)
{
    char path[4096];
    char *p;
    strncpy(path, file ? file : "", sizeof path - 1);
    path[sizeof path - 1] = '\0';
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    return fopen(path, "r");
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
    char line[4096];
    const char *value = def ? def : "";
    int in_section = 0, n;
    FILE *f = open_ini(file);
    while (f && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close)
                *close = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && (eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0) {
                value = trim(eq + 1);
                break;
            }
        }
    }
    if (size <= 0) {
        n = 0;
    } else {
        n = (int)strlen(value) < size - 1 ? (int)strlen(value) : size - 1;
        memmove(buffer, value, n);
        buffer[n] = '\0';
    }
    if (f)
        fclose(f);
    return n;
}
