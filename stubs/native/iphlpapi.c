/* Stand-in for Windows' iphlpapi.dll: GetExtendedTcpTable and GetExtendedUdpTable for IPv4, built
 * from the real rows of /proc/net/tcp and /proc/net/udp, with the owning pid found through
 * /proc/<pid>/fd. Rows use the Windows layout and byte order, and the size-query protocol. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50
#define AF_INET 2

static unsigned owner_of(unsigned long inode)
{
    char want[64], path[600], link[64];
    snprintf(want, sizeof want, "socket:[%lu]", inode);
    DIR *proc = opendir("/proc");
    if (!proc) return 0;
    struct dirent *p;
    unsigned pid = 0;
    while (!pid && (p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        if (!fds) continue;
        struct dirent *f;
        while ((f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0) continue;
            link[n] = 0;
            if (strcmp(link, want) == 0) { pid = (unsigned)atoi(p->d_name); break; }
        }
        closedir(fds);
    }
    closedir(proc);
    return pid;
}

static unsigned tcp_state(unsigned linux_state)
{
    /* Linux tcp_states order mapped to MIB_TCP_STATE. */
    static const unsigned map[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    return linux_state < sizeof map / sizeof map[0] ? map[linux_state] : 0;
}

static unsigned net_port(unsigned port)
{
    return ((port & 0xff) << 8) | ((port >> 8) & 0xff);
}

/* Fills rows of `width` DWORDs: tcp (state, local addr, local port, remote addr, remote port,
 * pid) or udp (local addr, local port, pid). Returns the row count, or -1. */
static int read_table(const char *file, int tcp, unsigned **rows_out)
{
    FILE *in = fopen(file, "r");
    if (!in) return -1;
    int width = tcp ? 6 : 3, count = 0, capacity = 16;
    unsigned *rows = malloc(sizeof(unsigned) * width * capacity);
    char line[512];
    fgets(line, sizeof line, in);
    while (fgets(line, sizeof line, in)) {
        unsigned laddr, lport, raddr, rport, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                   &laddr, &lport, &raddr, &rport, &state, &inode) != 6) continue;
        if (count == capacity) rows = realloc(rows, sizeof(unsigned) * width * (capacity *= 2));
        unsigned *row = rows + count++ * width;
        unsigned pid = inode ? owner_of(inode) : 0;
        if (tcp) {
            unsigned values[] = { tcp_state(state), laddr, net_port(lport), raddr, net_port(rport), pid };
            memcpy(row, values, sizeof values);
        } else {
            unsigned values[] = { laddr, net_port(lport), pid };
            memcpy(row, values, sizeof values);
        }
    }
    fclose(in);
    *rows_out = rows;
    return count;
}

static unsigned get_table(void *table, int *size, int version, const char *file, int tcp)
{
    if (version != AF_INET) return ERROR_NOT_SUPPORTED;
    unsigned *rows = NULL;
    int count = read_table(file, tcp, &rows);
    if (count < 0) return ERROR_NOT_SUPPORTED;
    int bytes = (tcp ? 6 : 3) * (int)sizeof(unsigned) * count;
    int needed = 4 + bytes;
    if (!table || *size < needed) {
        *size = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(table, &count, 4);
    memcpy((char *)table + 4, rows, bytes);
    *size = needed;
    free(rows);
    return NO_ERROR;
}

unsigned GetExtendedTcpTable(void *table, int *size, int sort, int version, int table_class, int reserved)
{
    return get_table(table, size, version, "/proc/net/tcp", 1);
}

unsigned GetExtendedUdpTable(void *table, int *size, int sort, int version, int table_class, int reserved)
{
    return get_table(table, size, version, "/proc/net/udp", 0);
}
