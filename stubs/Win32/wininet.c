/*
 * STAND-IN for wininet.dll (libWin32.so): InternetGetConnectedState, as
 * PocketCloudService.GetNetworkStatus calls it. Connected through the LAN while a network
 * interface is up; the loopback interface counts, since every server this program talks to here
 * is on 127.0.0.1.
 */
#include <errno.h>
#include <ifaddrs.h>
#include <net/if.h>
#include "win32.h"

#define INTERNET_CONNECTION_LAN 0x2
#define INTERNET_CONNECTION_OFFLINE 0x20
#define INTERNET_CONNECTION_CONFIGURED 0x40

BOOL InternetGetConnectedState(DWORD *flags, DWORD reserved)
{
    struct ifaddrs *list, *i;
    int up = 0;
    if (getifaddrs(&list) == 0) {
        for (i = list; i; i = i->ifa_next)
            if (i->ifa_flags & IFF_UP)
                up = 1;
        freeifaddrs(list);
    }
    if (flags)
        *flags = up ? INTERNET_CONNECTION_LAN | INTERNET_CONNECTION_CONFIGURED : INTERNET_CONNECTION_OFFLINE;
    errno = ERROR_SUCCESS;
    return up;
}
