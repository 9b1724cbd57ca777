/* Stand-in for libpsrpclient, the WSMan client library that PowerShell's remoting loads on Linux.
 * Exchange Online can't be reached here: this library carries the PSRP bytes unchanged to a local
 * PowerShell server child process (ExchangeStandIn.dll beside the program, in PowerShell's
 * out-of-process server mode over stdin/stdout) instead of the network, whatever URI is named.
 * Only the WSMan calls that System.Management.Automation makes on this project's paths are here.
 * Built by stubs/StandIns.targets into runtimes/linux-<arch>/native/ of the program's output. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/prctl.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t u16;
typedef void (*callback_t)(void *ctx, uint32_t flags, void *error, void *shell, void *cmd, void *op, void *data);
typedef struct { void *ctx; callback_t fn; } async_t;
typedef struct { uint32_t code; const u16 *detail, *language, *machine; } wsman_error;
typedef struct { uint32_t type; struct { uint32_t length; void *buffer; } u; } wsman_data;
typedef struct { uint32_t mechanism; const u16 *user, *password; } wsman_creds;
typedef struct { int32_t count; const u16 **args; } wsman_argset;
typedef struct { const u16 *stream; wsman_data data; const u16 *state; uint32_t exitCode; } wsman_receive;
typedef struct { char *user, *password; } session_t;

/* A target is the runspace pool (GUID of zeros) or one command, each with its own operations. */
typedef struct target {
    char guid[40];
    struct shell *sh;
    async_t op, recv, signal, close;   /* op: create, command or send waiting for its ack */
    char **pending; int npending;      /* server data that came before the receive was posted */
    int flushing;                      /* pending data is being handed to a new receive */
    char *first;                       /* a command's first fragment, sent after CommandAck */
    struct target *next;
} target;

typedef struct shell {
    pid_t pid; int in, out, dead, opened;
    pthread_mutex_t lock;
    target pool;
    wsman_error error;
} shell_t;

static const u16 ACCESS_DENIED[] = u"Access is denied.", SERVER_ENDED[] = u"The stand-in server ended.";
static const u16 STDOUT_ID[] = u"stdout";
static int api_handle;

static char *narrow(const u16 *s) /* UTF-16 to UTF-8 */
{
    size_t n = 0; while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static char *base64(const unsigned char *d, size_t n)
{
    char *out = malloc(n / 3 * 4 + 5), *p = out;
    for (size_t i = 0; i < n; i += 3) {
        uint32_t v = d[i] << 16 | (i + 1 < n ? d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        *p++ = B64[v >> 18]; *p++ = B64[v >> 12 & 63];
        *p++ = i + 1 < n ? B64[v >> 6 & 63] : '='; *p++ = i + 2 < n ? B64[v & 63] : '=';
    }
    *p = 0;
    return out;
}

static size_t unbase64(const char *s, unsigned char *out)
{
    size_t n = 0; uint32_t v = 0; int bits = 0;
    for (; *s; s++) {
        const char *c = strchr(B64, *s);
        if (!c) continue;
        v = v << 6 | (uint32_t)(c - B64); bits += 6;
        if (bits >= 8) { bits -= 8; out[n++] = v >> bits & 0xFF; }
    }
    return n;
}

static void send_line(shell_t *sh, const char *fmt, const char *guid, const char *stream, const char *body)
{
    char *line;
    int n = stream ? asprintf(&line, fmt, stream, guid, body) : asprintf(&line, fmt, guid);
    for (int off = 0, w; off < n && !sh->dead; off += w)
        if ((w = write(sh->in, line + off, n - off)) <= 0) break;
    free(line);
}

static void send_data(shell_t *sh, const char *guid, const char *stream, const char *b64)
{
    send_line(sh, "<Data Stream='%s' PSGuid='%s'>%s</Data>\n", guid, stream, b64);
}

static void complete(shell_t *sh, target *t, async_t *a, uint32_t flags, wsman_error *err, void *data)
{
    async_t copy = *a;
    a->fn = NULL;
    if (copy.fn) copy.fn(copy.ctx, flags, err, sh, t == &sh->pool ? NULL : t, a, data);
}

static void deliver(shell_t *sh, target *t, const char *b64)
{
    unsigned char *bytes = malloc(strlen(b64));
    wsman_receive r = { STDOUT_ID, { 2, { (uint32_t)unbase64(b64, bytes), bytes } }, NULL, 0 };
    if (t->recv.fn) t->recv.fn(t->recv.ctx, 0, NULL, sh, t == &sh->pool ? NULL : t, &t->recv, &r);
    free(bytes);
}

static target *find(shell_t *sh, const char *guid)
{
    for (target *t = &sh->pool; t; t = t->next)
        if (!strcasecmp(t->guid, guid)) return t;
    return NULL;
}

typedef struct { shell_t *sh; target *t; async_t a; int ms; } late_t;

/* Completes a close a little later, from another thread; a shell's close then lets its server go. */
static void *close_later(void *arg)
{
    late_t *l = arg;
    shell_t *sh = l->sh;
    struct timespec ts = { 0, l->ms * 1000000L };
    nanosleep(&ts, NULL);
    if (l->a.fn) l->a.fn(l->a.ctx, 1, NULL, sh, l->t == &sh->pool ? NULL : l->t, NULL, NULL);
    if (l->t != &sh->pool) { free(l); return NULL; }
    for (int i = 0; i < 50 && waitpid(sh->pid, NULL, WNOHANG) == 0; i++) usleep(100000);
    if (waitpid(sh->pid, NULL, WNOHANG) == 0) { kill(sh->pid, SIGKILL); waitpid(sh->pid, NULL, 0); }
    close(sh->in);
    free(l);
    return NULL;
}

static void close_target(shell_t *sh, target *t, int ms)
{
    late_t *l = malloc(sizeof *l);
    *l = (late_t){ sh, t, t->close, ms };
    t->close.fn = NULL;
    pthread_t th;
    pthread_create(&th, NULL, close_later, l);
    pthread_detach(th);
}

static void *reader(void *arg)
{
    shell_t *sh = arg;
    FILE *f = fdopen(sh->out, "r");
    char *line = NULL; size_t cap = 0;
    wsman_error aborted = { 995, NULL, NULL, NULL };
    while (getline(&line, &cap, f) > 0) {
        char name[16] = "", guid[40] = "", *g = strstr(line, "PSGuid='");
        sscanf(line, "<%15[A-Za-z]", name);
        if (g) sscanf(g + 8, "%39[^']", guid);
        pthread_mutex_lock(&sh->lock);
        target *t = find(sh, guid);
        pthread_mutex_unlock(&sh->lock);
        if (!t) continue;
        if (!strcmp(name, "Data")) {
            char *body = strchr(line, '>') + 1, *end = strstr(body, "</Data>");
            if (end) *end = 0;
            pthread_mutex_lock(&sh->lock);
            int later = !t->recv.fn || t->flushing;
            if (later) {
                t->pending = realloc(t->pending, ++t->npending * sizeof(char *));
                t->pending[t->npending - 1] = strdup(body);
            }
            pthread_mutex_unlock(&sh->lock);
            if (!later) deliver(sh, t, body);
        } else if (!strcmp(name, "DataAck")) {
            if (t == &sh->pool) sh->opened = 1;
            complete(sh, t, &t->op, 1, NULL, NULL);
        } else if (!strcmp(name, "CommandAck")) {
            send_data(sh, t->guid, "Default", t->first);
        } else if (!strcmp(name, "SignalAck")) {
            complete(sh, t, &t->signal, 1, NULL, NULL);
        } else if (!strcmp(name, "CloseAck")) {
            complete(sh, t, &t->recv, 1, &aborted, NULL);
            if (t != &sh->pool) complete(sh, t, &t->close, 1, NULL, NULL);
            else close_target(sh, t, 150);
        }
    }
    /* The server ended: a refused sign-in before the pool opened, or a crash after. */
    sh->dead = 1;
    sh->error = (wsman_error){ sh->opened ? 1726 : 5, sh->opened ? SERVER_ENDED : ACCESS_DENIED, NULL, NULL };
    for (target *t = &sh->pool; t; t = t->next) {
        complete(sh, t, &t->op, 1, &sh->error, NULL);
        complete(sh, t, &t->signal, 1, &sh->error, NULL);
        complete(sh, t, &t->recv, 1, &sh->error, NULL);
        if (t != &sh->pool) complete(sh, t, &t->close, 1, NULL, NULL);
    }
    free(line);
    fclose(f);
    return NULL;
}

uint32_t WSManInitialize(uint32_t flags, void **api) { *api = &api_handle; return 0; }
uint32_t WSManDeinitialize(void *api, uint32_t flags) { return 0; }

uint32_t WSManCreateSession(void *api, const u16 *connection, uint32_t flags, wsman_creds *creds, void *proxy, void **session)
{
    session_t *s = calloc(1, sizeof *s);
    s->user = narrow(creds ? creds->user : NULL);
    s->password = narrow(creds ? creds->password : NULL);
    *session = s;
    return 0;
}

uint32_t WSManCloseSession(void *session, uint32_t flags)
{
    session_t *s = session;
    free(s->user); free(s->password); free(s);
    return 0;
}

uint32_t WSManSetSessionOption(void *session, uint32_t option, wsman_data *data) { return 0; }

uint32_t WSManGetSessionOptionAsDword(void *session, uint32_t option, uint32_t *value)
{
    *value = option == 29 ? 32 : 0; /* 32 KB fragments; 18: no skipping of the CA check */
    return 0;
}

uint32_t WSManGetErrorMessage(void *api, uint32_t flags, const u16 *lang, uint32_t code, uint32_t length, u16 *buffer, uint32_t *used)
{
    const u16 *text = code == 5 ? ACCESS_DENIED : SERVER_ENDED;
    uint32_t n = 0; while (text[n]) n++;
    *used = n + 1;
    if (!buffer || length < n + 1) return 122;
    memcpy(buffer, text, (n + 1) * sizeof(u16));
    return 0;
}

static char *server_path(void)
{
    Dl_info info;
    dladdr((void *)WSManInitialize, &info);
    char *path = malloc(strlen(info.dli_fname) + 32);
    strcpy(path, info.dli_fname);
    for (int up = 0; up < 4; up++) { char *slash = strrchr(path, '/'); if (slash) *slash = 0; }
    strcat(path, "/ExchangeStandIn.dll");
    return path;
}

uint32_t WSManCreateShellEx(void *session, uint32_t flags, const u16 *uri, const u16 *shellId, void *startup,
                            void *options, wsman_data *createXml, async_t *async, void **shell)
{
    session_t *s = session;
    shell_t *sh = calloc(1, sizeof *sh);
    pthread_mutex_init(&sh->lock, NULL);
    strcpy(sh->pool.guid, "00000000-0000-0000-0000-000000000000");
    sh->pool.op = *async;
    sh->pool.sh = sh;
    *shell = sh;

    extern char **environ;
    int n = 0; while (environ[n]) n++;
    char **env = calloc(n + 3, sizeof(char *));
    memcpy(env, environ, n * sizeof(char *));
    asprintf(&env[n], "PSRP_USER=%s", s->user);
    asprintf(&env[n + 1], "PSRP_PASSWORD=%s", s->password);
    const char *dotnet = getenv("DOTNET_HOST_PATH") ? getenv("DOTNET_HOST_PATH") : "dotnet";
    char *argv[] = { (char *)dotnet, server_path(), NULL };
    int in[2], out[2];
    pipe2(in, O_CLOEXEC); pipe2(out, O_CLOEXEC);
    if ((sh->pid = fork()) == 0) {
        dup2(in[0], 0); dup2(out[1], 1);
        prctl(PR_SET_PDEATHSIG, SIGKILL);
        execvpe(dotnet, argv, env);
        _exit(127);
    }
    close(in[0]); close(out[1]);
    free(argv[1]); free(env[n]); free(env[n + 1]); free(env);
    sh->in = in[1]; sh->out = out[0];

    char *xml = narrow(createXml->u.buffer), *b64 = strchr(xml, '>') + 1;
    *strstr(b64, "</") = 0;
    send_data(sh, sh->pool.guid, "Default", b64);
    free(xml);
    pthread_t th;
    pthread_create(&th, NULL, reader, sh);
    pthread_detach(th);
    return 0;
}

uint32_t WSManRunShellCommandEx(void *shell, uint32_t flags, const u16 *commandId, const u16 *commandLine,
                                wsman_argset *args, void *options, async_t *async, void **command)
{
    shell_t *sh = shell;
    target *t = calloc(1, sizeof *t);
    char *id = narrow(commandId);
    snprintf(t->guid, sizeof t->guid, "%s", id);
    free(id);
    t->first = narrow(args->args[0]);
    t->sh = sh;
    t->op = *async;
    pthread_mutex_lock(&sh->lock);
    t->next = sh->pool.next; sh->pool.next = t;
    pthread_mutex_unlock(&sh->lock);
    *command = t;
    send_line(sh, "<Command PSGuid='%s' />\n", t->guid, NULL, NULL);
    return 0;
}

/* Hands the data that came before the receive was posted to it, in order, from another thread. */
static void *flush(void *arg)
{
    target *t = arg;
    pthread_mutex_lock(&t->sh->lock);
    while (t->npending) {
        char **list = t->pending; int n = t->npending;
        t->pending = NULL; t->npending = 0;
        pthread_mutex_unlock(&t->sh->lock);
        for (int i = 0; i < n; i++) { deliver(t->sh, t, list[i]); free(list[i]); }
        free(list);
        pthread_mutex_lock(&t->sh->lock);
    }
    t->flushing = 0;
    pthread_mutex_unlock(&t->sh->lock);
    return NULL;
}

uint32_t WSManReceiveShellOutput(void *shell, void *command, uint32_t flags, void *streams, async_t *async, void **op)
{
    shell_t *sh = shell;
    target *t = command ? command : &sh->pool;
    *op = &t->recv;
    pthread_mutex_lock(&sh->lock);
    t->recv = *async;
    if (t->npending && !t->flushing) {
        pthread_t th;
        t->flushing = 1;
        pthread_create(&th, NULL, flush, t);
        pthread_detach(th);
    }
    pthread_mutex_unlock(&sh->lock);
    return 0;
}

uint32_t WSManSendShellInput(void *shell, void *command, uint32_t flags, const u16 *stream, wsman_data *data,
                             int32_t endOfStream, async_t *async, void **op)
{
    shell_t *sh = shell;
    target *t = command ? command : &sh->pool;
    char *b64 = base64(data->u.buffer, data->u.length);
    *op = &t->op;
    t->op = *async;
    send_data(sh, t->guid, stream && stream[0] == 'p' ? "PromptResponse" : "Default", b64);
    free(b64);
    return 0;
}

uint32_t WSManSignalShell(void *shell, void *command, uint32_t flags, const u16 *code, async_t *async, void **op)
{
    shell_t *sh = shell;
    target *t = command ? command : &sh->pool;
    *op = &t->signal;
    t->signal = *async;
    send_line(sh, "<Signal PSGuid='%s' />\n", t->guid, NULL, NULL);
    return 0;
}

uint32_t WSManCloseCommand(void *command, uint32_t flags, async_t *async)
{
    target *t = command;
    t->close = *async;
    if (t->sh->dead) close_target(t->sh, t, 0);
    else send_line(t->sh, "<Close PSGuid='%s' />\n", t->guid, NULL, NULL);
    return 0;
}

uint32_t WSManCloseShell(void *shell, uint32_t flags, async_t *async)
{
    shell_t *sh = shell;
    sh->pool.close = *async;
    if (sh->dead) close_target(sh, &sh->pool, 0);
    else send_line(sh, "<Close PSGuid='%s' />\n", sh->pool.guid, NULL, NULL);
    return 0;
}

uint32_t WSManCloseOperation(void *op, uint32_t flags) { return 0; }
