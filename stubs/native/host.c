/*
 * Stand-in for the native hosts tunnel.dll (WireGuard's tunnel service, entry point
 * WireGuardTunnelService) and coredns.dll (the CoreDNS plug-in, entry point CorednsService),
 * which can't be had here. Built once for each name, it reads the configuration file it is
 * handed (a UTF-16 path, as the programs marshal it), logs it to standard output and returns true.
 */
#include <stdint.h>
#include <stdio.h>

static int host(const char *name, const uint16_t *path16)
{
    char path[4096];
    size_t n = 0;
    /* UTF-16 to UTF-8, enough for the paths the programs hand over */
    for (; path16[0] && n < sizeof(path) - 4; path16++) {
        uint32_t c = path16[0];
        if (c >= 0xD800 && c < 0xDC00 && path16[1] >= 0xDC00 && path16[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (path16[1] - 0xDC00);
            path16++;
        }
        if (c < 0x80) {
            path[n++] = (char)c;
        } else if (c < 0x800) {
            path[n++] = (char)(0xC0 | (c >> 6));
            path[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            path[n++] = (char)(0xE0 | (c >> 12));
            path[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            path[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            path[n++] = (char)(0xF0 | (c >> 18));
            path[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            path[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            path[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    path[n] = 0;

    FILE *file = fopen(path, "r");
    if (!file) {
        printf("%s stand-in: cannot read config file %s\n", name, path);
        fflush(stdout);
        return 0;
    }
    printf("%s stand-in: running with config file %s\n", name, path);
    char line[1024];
    while (fgets(line, sizeof(line), file))
        printf("%s stand-in: %s", name, line);
    printf("\n");
    fclose(file);
    fflush(stdout);
    return 1;
}

int WireGuardTunnelService(const uint16_t *configFile)
{
    return host("tunnel", configFile);
}

int CorednsService(const uint16_t *configFile)
{
    return host("coredns", configFile);
}
