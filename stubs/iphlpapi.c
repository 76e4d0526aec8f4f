/*
 * Stand-in for Windows' iphlpapi.dll on Linux, holding only SendARP as PingScan calls it.
 * It answers from the kernel's ARP table (/proc/net/arp, per network namespace) and sends nothing.
 * Built by src/PingScan.csproj as libiphlpapi.dll.so beside PingScan.dll on non-Windows hosts.
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ATF_COM 0x2 /* complete entry */

/* DestIP holds the four address bytes in network order; SrcIP is not used. */
int SendARP(uint32_t DestIP, uint32_t SrcIP, void *pMacAddr, uint32_t *PhyAddrLen)
{
    struct in_addr dest = { .s_addr = DestIP };
    char want[INET_ADDRSTRLEN], line[256], ip[64], hw[64];
    unsigned int flags, mac[6];
    int found = 0;
    FILE *arp;

    (void)SrcIP;
    inet_ntop(AF_INET, &dest, want, sizeof want);
    if ((arp = fopen("/proc/net/arp", "r")) == NULL)
        return ERROR_BAD_NET_NAME;
    while (!found && fgets(line, sizeof line, arp) != NULL)
        found = sscanf(line, "%63s %*x %x %63s", ip, &flags, hw) == 3
                && strcmp(ip, want) == 0 && (flags & ATF_COM)
                && sscanf(hw, "%x:%x:%x:%x:%x:%x", &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 6;
    fclose(arp);
    if (!found)
        return ERROR_BAD_NET_NAME;
    for (int i = 0; i < 6; i++)
        ((unsigned char *)pMacAddr)[i] = (unsigned char)mac[i];
    *PhyAddrLen = 6;
    return NO_ERROR;
}
