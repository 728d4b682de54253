/* Stand-in for WinINet's InternetGetCookieEx (a Windows system library): the BHO's DllImport of
 * wininet.dll finds this libwininet.so under Mono. Its cookie store is the HttpOnly cookies that the
 * host hands it in the environment variable WININET_HTTPONLY_COOKIES ("name=value; ..."). */
#include <stdlib.h>
#include <string.h>

int InternetGetCookieEx(const char *url, const char *name, char *data, unsigned int *size, int flags, void *reserved)
{
    const char *p = getenv("WININET_HTTPONLY_COOKIES");
    size_t n = strlen(name);
    while (p && *p) {
        while (*p == ' ' || *p == ';')
            p++;
        const char *end = strchr(p, ';');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        if (len > n && strncmp(p, name, n) == 0 && p[n] == '=') {
            if (len + 1 > *size) {
                *size = len + 1;
                return 0;
            }
            memcpy(data, p, len);
            data[len] = '\0';
            *size = len;
            return 1;
        }
        p += len;
    }
    return 0;
}
