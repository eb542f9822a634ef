/* Stand-in for Windows' iphlpapi.dll on Linux: the three functions that the program calls, answered
 * from the kernel's own TCP data (/proc/net/tcp, /proc/<pid>/fd and NETLINK_SOCK_DIAG). The build
 * compiles it off Windows and puts it beside the program as iphlpapi.dll.so. */
#include <dirent.h>
#include <linux/inet_diag.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <linux/sock_diag.h>
#include <linux/tcp.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168
#define TCP_TABLE_OWNER_PID_ALL 5

/* MIB_TCPROW: addresses in network byte order, a port's number big-endian in its first two bytes. */
typedef struct { uint32_t state, localAddr; uint8_t localPort[4]; uint32_t remoteAddr; uint8_t remotePort[4]; } TcpRow;
/* MIB_TCPROW_OWNER_PID; an entry keeps the socket's inode beside it while the table is built. */
typedef struct { TcpRow row; uint32_t owningPid; } TcpRowOwnerPid;
struct entry { TcpRowOwnerPid r; unsigned long inode; };

/* Linux's TCP states (1 ESTABLISHED .. 12 NEW_SYN_RECV) as MIB_TCP_STATE. */
static const uint32_t mibState[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4 };

/* Local address, local port, remote address, remote port: 16 bytes compared octet by octet. */
static int same_connection_order(const void *a, const void *b)
{
    return memcmp(&((const TcpRow *)a)->localAddr, &((const TcpRow *)b)->localAddr, 16);
}

static void set_port(uint8_t *port, unsigned number)
{
    port[0] = number >> 8;
    port[1] = number & 0xff;
}

static size_t read_table(struct entry **out)
{
    FILE *f = fopen("/proc/net/tcp", "r");
    char line[512];
    size_t n = 0, cap = 0;
    struct entry *e = NULL;
    if (!f)
        return 0;
    fgets(line, sizeof line, f);
    while (fgets(line, sizeof line, f)) {
        unsigned la, lp, ra, rp, st;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*d %lu",
                   &la, &lp, &ra, &rp, &st, &inode) != 6)
            continue;
        if (n == cap)
            e = realloc(e, (cap = cap * 2 + 64) * sizeof *e);
        memset(&e[n], 0, sizeof e[n]);
        e[n].r.row.state = st < sizeof mibState / sizeof *mibState ? mibState[st] : 0;
        /* /proc prints each address as the 32-bit word that holds it, so it reads back as it is in memory. */
        e[n].r.row.localAddr = la;
        e[n].r.row.remoteAddr = ra;
        set_port(e[n].r.row.localPort, lp);
        set_port(e[n].r.row.remotePort, rp);
        e[n++].inode = inode;
    }
    fclose(f);
    *out = e;
    return n;
}

/* Gives each row the id of the process that holds its socket; 0 stays where none does. */
static void find_owners(struct entry *e, size_t n)
{
    DIR *proc = opendir("/proc"), *fds;
    struct dirent *p, *fd;
    char path[300], link[64];
    unsigned long inode;
    if (!proc)
        return;
    while ((p = readdir(proc))) {
        int pid = atoi(p->d_name);
        snprintf(path, sizeof path, "/proc/%d/fd", pid);
        if (pid <= 0 || !(fds = opendir(path)))
            continue;
        while ((fd = readdir(fds))) {
            ssize_t len;
            snprintf(path, sizeof path, "/proc/%d/fd/%s", pid, fd->d_name);
            if ((len = readlink(path, link, sizeof link - 1)) <= 0)
                continue;
            link[len] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) == 1)
                for (size_t i = 0; i < n; i++)
                    if (e[i].inode == inode)
                        e[i].r.owningPid = pid;
        }
        closedir(fds);
    }
    closedir(proc);
}

uint32_t GetExtendedTcpTable(void *table, int *size, int sort, int af, int tableClass, uint32_t reserved)
{
    struct entry *e = NULL;
    size_t n, i, needed;
    if (af != AF_INET || tableClass != TCP_TABLE_OWNER_PID_ALL)
        return ERROR_INVALID_PARAMETER;
    n = read_table(&e);
    /* Never below one row: the caller reads the header with its first row. */
    needed = 4 + (n ? n : 1) * sizeof(TcpRowOwnerPid);
    if (!table || *size < (int)needed) {
        *size = needed;
        free(e);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    find_owners(e, n);
    if (sort)
        qsort(e, n, sizeof *e, same_connection_order);
    *(uint32_t *)table = n;
    for (i = 0; i < n; i++)
        memcpy((char *)table + 4 + i * sizeof(TcpRowOwnerPid), &e[i].r, sizeof(TcpRowOwnerPid));
    free(e);
    return NO_ERROR;
}

/* Asks the kernel for the tcp_info of the connection that the row names; 0 when it exists. */
static int query(const TcpRow *row, struct tcp_info *info)
{
    struct { struct nlmsghdr nlh; struct inet_diag_req_v2 req; } msg = { 0 };
    char buf[8192];
    int fd = socket(AF_NETLINK, SOCK_DGRAM | SOCK_CLOEXEC, NETLINK_SOCK_DIAG), len, found = -1;
    if (fd < 0)
        return -1;
    msg.nlh.nlmsg_len = sizeof msg;
    msg.nlh.nlmsg_type = SOCK_DIAG_BY_FAMILY;
    msg.nlh.nlmsg_flags = NLM_F_REQUEST;
    msg.req.sdiag_family = AF_INET;
    msg.req.sdiag_protocol = IPPROTO_TCP;
    msg.req.idiag_ext = 1 << (INET_DIAG_INFO - 1);
    msg.req.idiag_states = ~0u;
    memcpy(&msg.req.id.idiag_sport, row->localPort, 2);
    memcpy(&msg.req.id.idiag_dport, row->remotePort, 2);
    msg.req.id.idiag_src[0] = row->localAddr;
    msg.req.id.idiag_dst[0] = row->remoteAddr;
    msg.req.id.idiag_cookie[0] = msg.req.id.idiag_cookie[1] = INET_DIAG_NOCOOKIE;
    memset(info, 0, sizeof *info);
    if (send(fd, &msg, sizeof msg, 0) == sizeof msg && (len = recv(fd, buf, sizeof buf, 0)) > 0) {
        struct nlmsghdr *h = (struct nlmsghdr *)buf;
        struct inet_diag_msg *m = NLMSG_DATA(h);
        /* The lookup falls back to a listener on the local port, which is not this connection. */
        if (NLMSG_OK(h, len) && h->nlmsg_type == SOCK_DIAG_BY_FAMILY &&
            !memcmp(&m->id, &msg.req.id, offsetof(struct inet_diag_sockid, idiag_if))) {
            int rest = h->nlmsg_len - NLMSG_LENGTH(sizeof *m);
            for (struct rtattr *a = (struct rtattr *)(m + 1); RTA_OK(a, rest); a = RTA_NEXT(a, rest))
                if (a->rta_type == INET_DIAG_INFO)
                    memcpy(info, RTA_DATA(a), RTA_PAYLOAD(a) < sizeof *info ? RTA_PAYLOAD(a) : sizeof *info);
            found = 0;
        }
    }
    close(fd);
    return found;
}

/* Connections whose path statistics are on, with the largest SampleRtt given for each. */
static struct { int on; TcpRow row; uint32_t maxRtt; } stats[256];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The row's entry, else with add a free one; -1 when there is none. */
static int slot(const TcpRow *row, int add)
{
    int i, unused = -1;
    for (i = 0; i < 256; i++) {
        if (stats[i].on && !same_connection_order(&stats[i].row, row))
            return i;
        if (!stats[i].on && unused < 0)
            unused = i;
    }
    return add ? unused : -1;
}

/* Milliseconds rounded up, so that a measured RTT under 1 ms reads 1. */
static uint32_t ms(uint32_t us)
{
    return (uint32_t)(((uint64_t)us + 999) / 1000);
}

uint32_t SetPerTcpConnectionEStats(const TcpRow *row, int type, const uint8_t *rw, int rwVersion, int rwSize, int offset)
{
    struct tcp_info info;
    int i;
    if (query(row, &info))
        return ERROR_NOT_FOUND;
    pthread_mutex_lock(&lock);
    if ((i = slot(row, 1)) >= 0) {
        stats[i].on = rw[0] != 0;
        stats[i].row = *row;
        stats[i].maxRtt = 0;
    }
    pthread_mutex_unlock(&lock);
    return NO_ERROR;
}

uint32_t GetPerTcpConnectionEStats(const TcpRow *row, int type, void *rw, int rwVersion, int rwSize,
                                   void *ros, int rosVersion, int rosSize, void *rod, int rodVersion, int rodSize)
{
    struct tcp_info info;
    uint32_t *path = rod;
    int i;
    pthread_mutex_lock(&lock);
    if ((i = slot(row, 0)) < 0 || query(row, &info)) {
        pthread_mutex_unlock(&lock);
        return ERROR_NOT_FOUND;
    }
    /* TCP_ESTATS_PATH_ROD_v0: SampleRtt at byte 104, MaxRtt at 116, MinRtt at 120. */
    memset(rod, 0, rodSize);
    path[104 / 4] = ms(info.tcpi_rtt);
    path[120 / 4] = ms(info.tcpi_min_rtt);
    if (path[104 / 4] > stats[i].maxRtt)
        stats[i].maxRtt = path[104 / 4];
    path[116 / 4] = stats[i].maxRtt;
    pthread_mutex_unlock(&lock);
    return NO_ERROR;
}
