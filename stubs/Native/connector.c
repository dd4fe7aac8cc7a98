/* Stand-in for the ZenlaRio native connector (AdoServerConnectorV3.dll / AdoServerConnectorV4.dll),
 * with the entry points that NxDLLDB64 and NxDLLDB32 bind. It does a connector's work against the
 * stand-in server: each call is one request in the framing NxSimpleTCPDB uses (4-byte length,
 * "Start=N&Action=...&End=N"; the answer a 4-byte length and its bytes, or a negative length and
 * the error message), to the Server and Port of the connect text. Strings arrive as Mono's BSTR
 * (UTF-16 with a 4-byte byte count before them); results are handed back in malloc'ed memory
 * that FreeMemory releases. */
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_HANDLES 4096

typedef struct {
    int used;
    char host[256];
    char port[16];
    char *connect;      /* the connect text as "Name=value;..." pairs */
    int64_t server_cid; /* 0 until opened */
    char *last_error;
} connection;

typedef struct {
    int used;
    int cid;
    int64_t server_sid;
} statement;

static connection conns[MAX_HANDLES];
static statement stmts[MAX_HANDLES];
static int counter = 1;

static char *bstr_to_utf8(const uint16_t *s)
{
    size_t n = s ? ((const uint32_t *)s)[-1] / 2 : 0, o = 0;
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = c;
        else if (c < 0x800) { r[o++] = 0xC0 | c >> 6; r[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { r[o++] = 0xE0 | c >> 12; r[o++] = 0x80 | (c >> 6 & 63); r[o++] = 0x80 | (c & 63); }
        else { r = realloc(r, n * 3 + 2); r[o++] = 0xF0 | c >> 18; r[o++] = 0x80 | (c >> 12 & 63); r[o++] = 0x80 | (c >> 6 & 63); r[o++] = 0x80 | (c & 63); }
    }
    r[o] = 0;
    return r;
}

static void set_error(connection *c, const char *msg, size_t len)
{
    free(c->last_error);
    c->last_error = malloc(len + 1);
    memcpy(c->last_error, msg, len);
    c->last_error[len] = 0;
}

static connection *conn(int64_t cid)
{
    return cid > 0 && cid < MAX_HANDLES && conns[cid].used ? &conns[cid] : NULL;
}

static statement *stmt(int64_t sid)
{
    return sid > 0 && sid < MAX_HANDLES && stmts[sid].used ? &stmts[sid] : NULL;
}

static int io(int fd, void *buf, size_t len, int reading)
{
    for (size_t done = 0; done < len;) {
        ssize_t n = reading ? recv(fd, (char *)buf + done, len - done, 0) : send(fd, (char *)buf + done, len - done, 0);
        if (n <= 0) return -1;
        done += n;
    }
    return 0;
}

/* Sends one action; on success gives the answer (malloc'ed) and its length, on failure keeps the
 * reason as the connection's last error and answers -1. */
static int request(connection *c, const char *action, int bufsize, const char *params, char **answer, int *len)
{
    char *req = malloc(strlen(params) + 128);
    int n = sprintf(req, "Start=%d&Action=%s&BufSize=%d&%s&End=%d\n\r", counter, action, bufsize, params, counter);
    counter++;
    struct addrinfo hints = {0}, *ai = NULL;
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_STREAM;
    int fd = -1, rc = getaddrinfo(c->host, c->port, &hints, &ai);
    if (rc != 0) {
        const char *m = gai_strerror(rc);
        set_error(c, m, strlen(m));
    } else {
        fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (fd < 0 || connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) {
            char m[400];
            snprintf(m, sizeof m, "Couldn't connect to the server at %s:%s", c->host, c->port);
            set_error(c, m, strlen(m));
            if (fd >= 0) close(fd);
            fd = -1;
        }
        freeaddrinfo(ai);
    }
    int32_t size = n;
    if (fd >= 0 && (io(fd, &size, 4, 0) || io(fd, req, n, 0) || io(fd, &size, 4, 1))) {
        set_error(c, "Connection to the server lost", 29);
        close(fd);
        fd = -1;
    }
    free(req);
    if (fd < 0) return -1;
    int32_t body = size < 0 ? -size : size;
    char *data = malloc(body + 1);
    rc = io(fd, data, body, 1);
    close(fd);
    if (rc != 0 || size < 0) {
        if (rc != 0) set_error(c, "Connection to the server lost", 29);
        else set_error(c, data, body);
        free(data);
        return -1;
    }
    data[body] = 0;
    *answer = data;
    *len = body;
    return 0;
}

/* An action answered by a 4-byte code or id. */
static int64_t action_code(connection *c, const char *action, const char *params)
{
    char *answer;
    int len;
    if (!c || request(c, action, 100, params, &answer, &len) != 0) return -1;
    int64_t code = len >= 4 ? *(uint32_t *)answer : -1;
    free(answer);
    return code;
}

static int64_t on_connection(int64_t cid, const char *action)
{
    connection *c = conn(cid);
    char params[64];
    snprintf(params, sizeof params, "CID=%lld", c ? (long long)c->server_cid : 0LL);
    return action_code(c, action, params) < 0 ? -1 : 0;
}

/* "\"Server=h\",\"Database=d\",Port=1,..." -> host, port and "Server=h;Database=d;Port=1;..." */
int CreateConnection(const uint16_t *connect_text, int64_t *cid)
{
    int id = 1;
    while (id < MAX_HANDLES && conns[id].used) id++;
    if (id == MAX_HANDLES) { *cid = 1; return -1; }
    connection *c = &conns[id];
    memset(c, 0, sizeof *c);
    c->used = 1;
    strcpy(c->host, "127.0.0.1");
    strcpy(c->port, "16080");
    char *text = bstr_to_utf8(connect_text), *out = malloc(strlen(text) + 2), *o = out;
    for (char *p = text; *p;) {
        char *item = o;
        int quoted = 0;
        for (; *p && (quoted || *p != ','); p++)
            if (*p == '"' && quoted && p[1] == '"') *o++ = *p++;
            else if (*p == '"') quoted = !quoted;
            else *o++ = *p;
        *o = 0;
        if (!strncmp(item, "Server=", 7)) snprintf(c->host, sizeof c->host, "%s", item + 7);
        if (!strncmp(item, "Port=", 5)) snprintf(c->port, sizeof c->port, "%s", item + 5);
        *o++ = ';';
        if (*p) p++;
    }
    *o = 0;
    free(text);
    c->connect = out;
    *cid = id;
    return 0;
}

int64_t OpenConnection(int64_t cid)
{
    connection *c = conn(cid);
    if (!c) return -1;
    int64_t server = c->server_cid ? c->server_cid : action_code(c, "CreateConnection", c->connect);
    if (server < 0) return -1;
    c->server_cid = server;
    return on_connection(cid, "OpenConnection");
}

int CloseConnection(int64_t cid) { return (int)on_connection(cid, "CloseConnection"); }
int StartTransaction(int64_t cid) { return (int)on_connection(cid, "StartTransaction"); }
int Commit(int64_t cid) { return (int)on_connection(cid, "Commit"); }
int Rollback(int64_t cid) { return (int)on_connection(cid, "Rollback"); }

int FreeConnection(int64_t cid)
{
    connection *c = conn(cid);
    if (!c) return -1;
    int rc = c->server_cid ? (int)on_connection(cid, "FreeConnection") : 0;
    free(c->connect);
    free(c->last_error);
    memset(c, 0, sizeof *c);
    return rc;
}

int CreateStatement(int64_t cid, int64_t *sid)
{
    *sid = 0;
    connection *c = conn(cid);
    char params[64];
    snprintf(params, sizeof params, "CID=%lld", c ? (long long)c->server_cid : 0LL);
    int64_t server = action_code(c, "CreateStatement", params);
    int id = 1;
    while (id < MAX_HANDLES && stmts[id].used) id++;
    if (server < 0 || id == MAX_HANDLES) return -1;
    stmts[id].used = 1;
    stmts[id].cid = (int)cid;
    stmts[id].server_sid = server;
    *sid = id;
    return 0;
}

int FreeStatement(int64_t sid)
{
    statement *s = stmt(sid);
    if (!s) return -1;
    char params[64];
    snprintf(params, sizeof params, "SID=%lld", (long long)s->server_sid);
    int64_t rc = action_code(conn(s->cid), "FreeStatement", params);
    memset(s, 0, sizeof *s);
    return rc < 0 ? -1 : 0;
}

int SetParam(int64_t sid, const uint16_t *name, uint8_t type, int32_t length, const uint8_t *data, int32_t is_null)
{
    statement *s = stmt(sid);
    if (!s) return -1;
    char *n = bstr_to_utf8(name), *params = malloc(strlen(n) + 2 * (size_t)(length > 0 ? length : 0) + 128);
    int o = sprintf(params, "SID=%lld&ParamName=%s&Type=%d&Data=", (long long)s->server_sid, n, type);
    for (int i = 0; data && i < length; i++) o += sprintf(params + o, "%02X", data[i]);
    sprintf(params + o, "&IsNull=%d", is_null ? 1 : 0);
    int64_t rc = action_code(conn(s->cid), "SetParam", params);
    free(n);
    free(params);
    return rc < 0 ? -1 : 0;
}

/* ExecB and NR: the result block goes to *data, its size to *bufsize. */
static int batch(int64_t sid, const char *action, const char *cmd, int blobs, int32_t *bufsize, void **data, void **cls)
{
    statement *s = stmt(sid);
    *data = *cls = NULL;
    if (!s) return -1;
    size_t cl = cmd ? strlen(cmd) : 0;
    char *params = malloc(cl * 3 + 128);
    int o = sprintf(params, "SID=%lld&Blobs=%s", (long long)s->server_sid, blobs ? "True" : "False");
    if (cmd) {
        o += sprintf(params + o, "&ParamCount=0&CMD=");
        for (size_t i = 0; i < cl; i++) {
            unsigned char ch = cmd[i];
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) params[o++] = ch;
            else o += sprintf(params + o, "%%%02X", ch);
        }
        params[o] = 0;
    }
    char *answer;
    int len;
    connection *c = conn(s->cid);
    int rc = c ? request(c, action, *bufsize, params, &answer, &len) : -1;
    free(params);
    if (rc != 0) { *bufsize = 0; return -1; }
    *data = answer;
    *bufsize = len;
    return 0;
}

int ExecuteStatementBatch(int64_t sid, const uint16_t *cmd, int32_t include_blobs, int32_t *bufsize, void **data, void **cls)
{
    char *text = bstr_to_utf8(cmd);
    int rc = batch(sid, "ExecB", text, include_blobs, bufsize, data, cls);
    free(text);
    return rc;
}

int GetRecordsBatch(int64_t sid, int32_t include_blobs, int32_t *bufsize, void **data, void **cls)
{
    return batch(sid, "NR", NULL, include_blobs, bufsize, data, cls);
}

int FreeMemory(int64_t data, int64_t cls)
{
    free((void *)(intptr_t)data);
    free((void *)(intptr_t)cls);
    return 0;
}

int GetLastError(int64_t cid, uint8_t *buffer, int32_t *bufsize)
{
    connection *c = conn(cid);
    const char *m = c && c->last_error ? c->last_error : "Unknown connection";
    int n = (int)strlen(m);
    if (n > *bufsize) n = *bufsize;
    memcpy(buffer, m, n);
    *bufsize = n;
    return 0;
}
