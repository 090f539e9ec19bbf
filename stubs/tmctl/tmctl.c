/*
 * Stand-in for the instrument library tmctl.dll that 037 (MelviRix.TMCTL.TMCTLComm / TMCTLProxy)
 * calls. Written from its callers only (037 TMCTLComm, 029 SyncTMComm/CommParam, 003 ProxyImpl);
 * it speaks plain text lines and IEEE-488.2 blocks over a TCP socket.
 *
 * Wire types (029 CommType, cast to int by its callers) and the address strings they pass:
 *    4 TM_CTL_ETHER   "host,user,password"  -> host, port 10001
 *    8 TM_CTL_VXI11   "host"                -> host, port 10001 (037/003 default wire type)
 *   10 TM_CTL_SOCKET  "host,port"           -> host, that port
 * For 4 and 8 the host may carry ":port" to pick another port. 10001 is the callers' default
 * Ethernet.Port. Every other wire type (GPIB, RS-232, USB, VISA USB) fails with TMC_ERR_WIRE.
 *
 * Functions return 0 on success and 1 on failure; TmcGetLastError(id) then gives the error code
 * below (for an id that is not open, the code of the last failure of any call).
 * Timeouts are in units of 100 ms (037 Open sets 30 = 3 s); 0 waits without limit.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <netdb.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

#define TMC_OK          0
#define TMC_ERR_TIMEOUT 1   /* no reply within the timeout */
#define TMC_ERR_CONNECT 2   /* host not found or connection refused */
#define TMC_ERR_COMM    4   /* send/receive failed or the peer closed the link */
#define TMC_ERR_PARAM   8   /* bad id, address string or argument */
#define TMC_ERR_WIRE    16  /* wire type not supported by this stand-in */
#define TMC_ERR_BLOCK   32  /* reply is not a "#<n><len>" block header */
#define TMC_ERR_NOID    64  /* no free connection id */

#define WIRE_ETHER  4
#define WIRE_VXI11  8
#define WIRE_SOCKET 10
#define DEFAULT_PORT "10001"
#define MAX_CONN 64
#define RBUF_SIZE 65536

typedef struct {
    int fd;
    int last_error;
    long block_remaining;    /* bytes of the current block not yet read */
    size_t rpos, rlen;       /* buffered input */
    unsigned char rbuf[RBUF_SIZE];
} tmc_conn;

static tmc_conn *conns[MAX_CONN];
static int global_last_error;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

static int fail(tmc_conn *c, int code)
{
    if (c) c->last_error = code;
    global_last_error = code;
    return 1;
}

static tmc_conn *get_conn(int id)
{
    tmc_conn *c = NULL;
    pthread_mutex_lock(&table_lock);
    if (id >= 0 && id < MAX_CONN)
        c = conns[id];
    pthread_mutex_unlock(&table_lock);
    return c;
}

static void set_timeout(int fd, int tmo)
{
    struct timeval tv;
    tv.tv_sec = (tmo / 10);
    tv.tv_usec = (tmo % 10) * 100000;
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
}

/* Splits the address string into host and port by the wire type's rule. */
static int parse_address(int wire, const char *comm, char *host, size_t hlen, char *port, size_t plen)
{
    char buf[512];
    if (!comm || strlen(comm) >= sizeof buf)
        return 0;
    strcpy(buf, comm);
    char *comma = strchr(buf, ',');
    if (wire == WIRE_SOCKET) {
        if (!comma || comma[1] == '\0')
            return 0;
        *comma = '\0';
        snprintf(port, plen, "%s", comma + 1);
    } else {
        if (comma)
            *comma = '\0';   /* ETHER: user and password follow; no login is made */
        char *colon = strrchr(buf, ':');
        if (colon && strchr(buf, ':') == colon) {   /* one colon: host:port (not an IPv6 address) */
            *colon = '\0';
            snprintf(port, plen, "%s", colon + 1);
        } else {
            snprintf(port, plen, "%s", DEFAULT_PORT);
        }
    }
    /* trim blanks around the host */
    char *h = buf;
    while (*h == ' ') h++;
    size_t n = strlen(h);
    while (n > 0 && h[n - 1] == ' ') h[--n] = '\0';
    if (n == 0 || n >= hlen)
        return 0;
    strcpy(host, h);
    return 1;
}

int TmcInitialize(int wire, const char *comm, int *id)
{
    char host[256], port[32];
    struct addrinfo hints, *res = NULL, *ai;
    int fd = -1;

    if (wire != WIRE_ETHER && wire != WIRE_VXI11 && wire != WIRE_SOCKET)
        return fail(NULL, TMC_ERR_WIRE);
    if (!id || !parse_address(wire, comm, host, sizeof host, port, sizeof port))
        return fail(NULL, TMC_ERR_PARAM);

    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &res) != 0)
        return fail(NULL, TMC_ERR_CONNECT);
    for (ai = res; ai; ai = ai->ai_next) {
        fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (fd < 0)
            continue;
        set_timeout(fd, 30);   /* the send timeout also bounds connect() */
        if (connect(fd, ai->ai_addr, ai->ai_addrlen) == 0)
            break;
        close(fd);
        fd = -1;
    }
    freeaddrinfo(res);
    if (fd < 0)
        return fail(NULL, TMC_ERR_CONNECT);
    int one = 1;
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);

    tmc_conn *c = calloc(1, sizeof *c);
    if (!c) {
        close(fd);
        return fail(NULL, TMC_ERR_NOID);
    }
    c->fd = fd;
    int slot = -1;
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_CONN && slot < 0; i++) {
        if (!conns[i]) {
            conns[i] = c;
            slot = i;
        }
    }
    pthread_mutex_unlock(&table_lock);
    if (slot < 0) {
        close(fd);
        free(c);
        return fail(NULL, TMC_ERR_NOID);
    }
    *id = slot;
    return 0;
}

int TmcFinish(int id)
{
    tmc_conn *c = NULL;
    pthread_mutex_lock(&table_lock);
    if (id >= 0 && id < MAX_CONN) {
        c = conns[id];
        conns[id] = NULL;
    }
    pthread_mutex_unlock(&table_lock);
    if (!c)
        return fail(NULL, TMC_ERR_PARAM);
    close(c->fd);
    free(c);
    return 0;
}

int TmcSetTimeout(int id, int tmo)
{
    tmc_conn *c = get_conn(id);
    if (!c || tmo < 0)
        return fail(c, TMC_ERR_PARAM);
    set_timeout(c->fd, tmo);
    return 0;
}

/* Writes the command and, unless it already ends with one, a line feed. */
int TmcSend(int id, const char *msg)
{
    tmc_conn *c = get_conn(id);
    if (!c || !msg)
        return fail(c, TMC_ERR_PARAM);
    size_t n = strlen(msg);
    int add_lf = (n == 0 || msg[n - 1] != '\n');
    char *out = malloc(n + 2);
    if (!out)
        return fail(c, TMC_ERR_COMM);
    memcpy(out, msg, n);
    if (add_lf)
        out[n++] = '\n';
    size_t sent = 0;
    while (sent < n) {
        ssize_t r = send(c->fd, out + sent, n - sent, MSG_NOSIGNAL);
        if (r < 0 && errno == EINTR)
            continue;
        if (r <= 0) {
            free(out);
            return fail(c, (r < 0 && (errno == EAGAIN || errno == EWOULDBLOCK)) ? TMC_ERR_TIMEOUT : TMC_ERR_COMM);
        }
        sent += (size_t)r;
    }
    free(out);
    c->block_remaining = 0;
    return 0;
}

/* Makes at least one byte available in the input buffer. */
static int fill(tmc_conn *c)
{
    if (c->rpos < c->rlen)
        return TMC_OK;
    c->rpos = c->rlen = 0;
    for (;;) {
        ssize_t r = recv(c->fd, c->rbuf, RBUF_SIZE, 0);
        if (r > 0) {
            c->rlen = (size_t)r;
            return TMC_OK;
        }
        if (r < 0 && errno == EINTR)
            continue;
        if (r < 0 && (errno == EAGAIN || errno == EWOULDBLOCK))
            return TMC_ERR_TIMEOUT;
        return TMC_ERR_COMM;
    }
}

static int read_byte(tmc_conn *c, unsigned char *b)
{
    int e = fill(c);
    if (e != TMC_OK)
        return e;
    *b = c->rbuf[c->rpos++];
    return TMC_OK;
}

/* Reads one line (with its line feed) into the caller's buffer of blen bytes, NUL-terminated;
 * a longer line is returned in pieces of blen - 1 bytes. */
int TmcReceive(int id, char *buff, int blen, int *rlen)
{
    tmc_conn *c = get_conn(id);
    if (!c || !buff || blen < 2 || !rlen)
        return fail(c, TMC_ERR_PARAM);
    int n = 0;
    while (n < blen - 1) {
        unsigned char b;
        int e = read_byte(c, &b);
        if (e != TMC_OK) {
            buff[n] = '\0';
            *rlen = n;
            return fail(c, e);
        }
        buff[n++] = (char)b;
        if (b == '\n')
            break;
    }
    buff[n] = '\0';
    *rlen = n;
    return 0;
}

/* Reads "#<n><len>" and gives len; "#0" (indefinite length) gives 0. */
int TmcReceiveBlockHeader(int id, int *length)
{
    tmc_conn *c = get_conn(id);
    unsigned char b;
    int e;
    if (!c || !length)
        return fail(c, TMC_ERR_PARAM);
    *length = 0;
    if ((e = read_byte(c, &b)) != TMC_OK)
        return fail(c, e);
    if (b != '#')
        return fail(c, TMC_ERR_BLOCK);
    if ((e = read_byte(c, &b)) != TMC_OK)
        return fail(c, e);
    if (b < '0' || b > '9')
        return fail(c, TMC_ERR_BLOCK);
    int digits = b - '0';
    long len = 0;
    for (int i = 0; i < digits; i++) {
        if ((e = read_byte(c, &b)) != TMC_OK)
            return fail(c, e);
        if (b < '0' || b > '9')
            return fail(c, TMC_ERR_BLOCK);
        len = len * 10 + (b - '0');
        if (len > 0x7fffffffL)
            return fail(c, TMC_ERR_BLOCK);
    }
    c->block_remaining = len;
    *length = (int)len;
    return 0;
}

/* Reads blen bytes of block data (037 also reads the tail after the block this way);
 * end becomes 1 once the block's own bytes have all been read. */
int TmcReceiveBlockData(int id, unsigned char *buff, int blen, int *rlen, int *end)
{
    tmc_conn *c = get_conn(id);
    if (!c || !buff || blen < 0 || !rlen || !end)
        return fail(c, TMC_ERR_PARAM);
    int n = 0;
    *rlen = 0;
    *end = 0;
    while (n < blen) {
        int e = fill(c);
        if (e != TMC_OK) {
            *rlen = n;
            return fail(c, e);
        }
        size_t avail = c->rlen - c->rpos;
        size_t take = (size_t)(blen - n) < avail ? (size_t)(blen - n) : avail;
        memcpy(buff + n, c->rbuf + c->rpos, take);
        c->rpos += take;
        n += (int)take;
    }
    c->block_remaining -= n;
    if (c->block_remaining <= 0) {
        c->block_remaining = 0;
        *end = 1;
    }
    *rlen = n;
    return 0;
}

/* Drops unread input and any block in progress. */
int TmcDeviceClear(int id)
{
    tmc_conn *c = get_conn(id);
    if (!c)
        return fail(NULL, TMC_ERR_PARAM);
    unsigned char scratch[4096];
    c->rpos = c->rlen = 0;
    c->block_remaining = 0;
    while (recv(c->fd, scratch, sizeof scratch, MSG_DONTWAIT) > 0)
        ;
    return 0;
}

int TmcGetLastError(int id)
{
    tmc_conn *c = get_conn(id);
    return c ? c->last_error : global_last_error;
}
