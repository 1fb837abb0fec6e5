/* Stand-in for Windows' kernel32.dll under Mono: GetPrivateProfileString alone, as Form1.GetIniValue
   calls it. Mono maps kernel32.dll to its own process, so this is loaded with LD_PRELOAD (start.sh).
   Strings come as UTF-8; the value of key in [section] of the .ini file, or the default where the
   file, section or key is missing, is copied into ret within size; returns the count copied. */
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

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char line[1024], *s, *mark;
    const char *value = def ? def : "";
    int in_section = 0, found = 0, n;
    FILE *f = fopen(file, "r");

    while (f && !found && fgets(line, sizeof line, f)) {
        s = trim(line);
        if (*s == '[' && (mark = strchr(s, ']'))) {
            *mark = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && (mark = strchr(s, '='))) {
            *mark = '\0';
            if (strcasecmp(trim(s), key) == 0) {
                value = trim(mark + 1);
                found = 1;
            }
        }
    }
    if (f)
        fclose(f);
    if (size <= 0)
        return 0;
    n = strlen(value);
    if (n > size - 1)
        n = size - 1;
    memcpy(ret, value, n);
    ret[n] = '\0';
    return n;
}
