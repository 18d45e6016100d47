/* Stands in for secur32.dll (Windows): GetUserNameEx, the name of the user running the program
   (NameSamCompatible 2 as HOST\user, NameDisplay 3 from the account's full name, else the login). */
#include "w32.h"
#include <pwd.h>

int GetUserNameEx(int fmt, WCHAR *buf, DWORD *size)
{
    struct passwd *pw = getpwuid(getuid());
    const char *user = pw ? pw->pw_name : getenv("USER") ? getenv("USER") : "user";
    char host[256] = "", name[600];
    gethostname(host, sizeof host - 1);
    if (fmt == 2) snprintf(name, sizeof name, "%s\\%s", host, user);
    else if (fmt == 3 && pw && pw->pw_gecos && *pw->pw_gecos && *pw->pw_gecos != ',')
        snprintf(name, sizeof name, "%.*s", (int)strcspn(pw->pw_gecos, ","), pw->pw_gecos);
    else snprintf(name, sizeof name, "%s", user);
    int n = u2w(name, -1, NULL, 0);
    if (!size) return FAIL(87);
    if (!buf || *size <= (DWORD)n) { *size = n + 1; return FAIL(234); }
    u2w(name, -1, buf, *size);
    *size = n;
    return 1;
}
