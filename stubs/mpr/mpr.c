/* Stand-in for the Windows network API (mpr: WNetAddConnection2W, WNetCancelConnection2W) that
 * NetUtil calls to use a remote RCU's share; built as libmpr.so and mapped with Mono's dllmap.
 * This host has no SMB client: a share on a host that cannot be resolved gives
 * ERROR_BAD_NETPATH (53), on any other host ERROR_NOT_SUPPORTED (50); nothing is ever connected,
 * so cancelling gives ERROR_NOT_CONNECTED (2250). */
#include <stdint.h>
#include <string.h>
#include <netdb.h>

typedef struct {
    uint32_t scope, type, display_type, usage;
    const uint16_t *local_name, *remote_name, *comment, *provider;
} NETRESOURCEW;

int WNetAddConnection2W(NETRESOURCEW *resource, const uint16_t *password, const uint16_t *user, uint32_t flags)
{
    char host[256];
    size_t n = 0;
    const uint16_t *name = resource->remote_name;
    while (*name == '\\')
        name++;
    while (*name && *name != '\\' && n < sizeof(host) - 1)
        host[n++] = (char)*name++;
    host[n] = 0;
    struct addrinfo *info = NULL;
    if (n == 0 || getaddrinfo(host, NULL, NULL, &info) != 0)
        return 53;
    freeaddrinfo(info);
    return 50;
}

int WNetCancelConnection2W(const uint16_t *name, uint32_t flags, int force)
{
    return 2250;
}
