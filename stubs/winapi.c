/*
 * Stand-in for the parts of Windows that FwUpdateUI calls through NativeMethods (kernel32,
 * advapi32, user32), for running the program under Mono on Linux. One library: preloaded into
 * mono for kernel32, and reached as libadvapi32.so and libuser32.so through links to it.
 *
 * Registry: HKEY_LOCAL_MACHINE is the folder named by REGISTRY_ROOT (stubs/registry when unset),
 * a key is a subfolder, a value is a file that holds its REG_DWORD in decimal. Change
 * notifications come from inotify. Events are kept in a handle table in this process.
 * The power request and the shutdown-block reason only print what they were asked.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define REG_DWORD 4
#define WAIT_FAILED 0xFFFFFFFFu
#define HKLM_LOW 0x80000002u

enum kind { FREE, EVENT, KEY, POWER };

struct notification {
    int inotify_fd;
    int cancel_fd[2];
    uintptr_t key, event;
    struct notification *next;
};

struct handle {
    enum kind kind;
    int manual_reset, signaled;        /* EVENT */
    char *path;                        /* KEY: folder of the key; POWER: reason */
    struct notification *pending;      /* KEY: asynchronous notifications not yet fired */
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static struct handle *table;
static size_t table_size;

/* Handles are never reused, so a late notification cannot signal a newer event. */
#define HANDLE_BASE 0x1000
static uintptr_t to_handle(size_t i) { return HANDLE_BASE + 4 * i; }

static struct handle *lookup(uintptr_t h, enum kind kind)
{
    if (h < HANDLE_BASE || (h - HANDLE_BASE) % 4) return NULL;
    size_t i = (h - HANDLE_BASE) / 4;
    if (i >= table_size || table[i].kind != kind) return NULL;
    return &table[i];
}

static uintptr_t new_handle(enum kind kind)
{
    table = realloc(table, (table_size + 1) * sizeof *table);
    memset(&table[table_size], 0, sizeof *table);
    table[table_size].kind = kind;
    return to_handle(table_size++);
}

static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(4 * n + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* ---------------------------------------------------------------- kernel32: events */

uintptr_t CreateEventW(void *attributes, BOOL manual_reset, BOOL initial_state, const WCHAR *name)
{
    (void)attributes; (void)name;
    pthread_mutex_lock(&lock);
    uintptr_t h = new_handle(EVENT);
    struct handle *e = lookup(h, EVENT);
    e->manual_reset = manual_reset;
    e->signaled = initial_state;
    pthread_mutex_unlock(&lock);
    return h;
}

static BOOL set_signaled(uintptr_t h, int value)
{
    pthread_mutex_lock(&lock);
    struct handle *e = lookup(h, EVENT);
    if (e) e->signaled = value;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return e != NULL;
}

BOOL SetEvent(uintptr_t h) { return set_signaled(h, 1); }
BOOL ResetEvent(uintptr_t h) { return set_signaled(h, 0); }

BOOL CloseHandle(uintptr_t h)
{
    pthread_mutex_lock(&lock);
    struct handle *e = lookup(h, EVENT);
    if (!e) e = lookup(h, POWER);
    if (e) { free(e->path); e->path = NULL; e->kind = FREE; }
    pthread_mutex_unlock(&lock);
    return e != NULL;
}

/* Waits for any one of the events (bWaitAll FALSE, timeout INFINITE), as the program calls it. */
DWORD WaitForMultipleObjects(DWORD count, const uintptr_t *handles, BOOL wait_all, DWORD milliseconds)
{
    (void)wait_all; (void)milliseconds;
    pthread_mutex_lock(&lock);
    for (;;) {
        for (DWORD i = 0; i < count; i++) {
            struct handle *e = lookup(handles[i], EVENT);
            if (!e) { pthread_mutex_unlock(&lock); return WAIT_FAILED; }
            if (e->signaled) {
                if (!e->manual_reset) e->signaled = 0;
                pthread_mutex_unlock(&lock);
                return i;
            }
        }
        pthread_cond_wait(&changed, &lock);
    }
}

/* ---------------------------------------------------------------- kernel32: power requests */

struct reason_context { DWORD version; DWORD flags; const WCHAR *simple_reason; };

static const char *power_type(int type)
{
    static const char *names[] = { "DisplayRequired", "SystemRequired", "AwayModeRequired", "ExecutionRequired" };
    return type >= 0 && type < 4 ? names[type] : "?";
}

uintptr_t PowerCreateRequest(const struct reason_context *context)
{
    char *reason = utf8(context->simple_reason);
    fprintf(stderr, "PowerCreateRequest: %s\n", reason);
    pthread_mutex_lock(&lock);
    uintptr_t h = new_handle(POWER);
    lookup(h, POWER)->path = reason;
    pthread_mutex_unlock(&lock);
    return h;
}

static BOOL power_request(const char *call, uintptr_t h, int type)
{
    pthread_mutex_lock(&lock);
    struct handle *p = lookup(h, POWER);
    if (p) fprintf(stderr, "%s(%s): %s\n", call, power_type(type), p->path);
    pthread_mutex_unlock(&lock);
    return p != NULL;
}

BOOL PowerSetRequest(uintptr_t h, int type) { return power_request("PowerSetRequest", h, type); }
BOOL PowerClearRequest(uintptr_t h, int type) { return power_request("PowerClearRequest", h, type); }

/* ---------------------------------------------------------------- user32 */

BOOL ShutdownBlockReasonCreate(void *hwnd, const WCHAR *reason)
{
    (void)hwnd;
    char *text = utf8(reason);
    fprintf(stderr, "ShutdownBlockReasonCreate: %s\n", text);
    free(text);
    return 1;
}

BOOL ShutdownBlockReasonDestroy(void *hwnd)
{
    (void)hwnd;
    fprintf(stderr, "ShutdownBlockReasonDestroy\n");
    return 1;
}

/* ---------------------------------------------------------------- advapi32: registry */

static char *registry_root(void)
{
    const char *root = getenv("REGISTRY_ROOT");
    if (root && *root) return strdup(root);
    Dl_info info;
    char *out;
    dladdr((void *)registry_root, &info);
    char *dir = strdup(info.dli_fname);
    char *slash = strrchr(dir, '/');
    if (slash) *slash = 0; else strcpy(dir, ".");
    if (asprintf(&out, "%s/registry", dir) < 0) out = NULL;
    free(dir);
    return out;
}

long RegOpenKeyExW(uintptr_t root, const WCHAR *sub_key, DWORD options, DWORD sam, uintptr_t *result)
{
    (void)options; (void)sam;
    if ((uint32_t)root != HKLM_LOW) return ERROR_INVALID_HANDLE;
    char *sub = utf8(sub_key), *base = registry_root();
    char *path = malloc(strlen(base) + strlen(sub) + 2), *o = path;
    o += sprintf(o, "%s/", base);
    /* Repeated backslashes count as one, as in the Windows registry. */
    for (char *s = sub; *s; s++) {
        if (*s == '\\') { if (o[-1] != '/') *o++ = '/'; }
        else *o++ = *s;
    }
    *o = 0;
    free(sub); free(base);
    struct stat st;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) { free(path); return ERROR_FILE_NOT_FOUND; }
    pthread_mutex_lock(&lock);
    *result = new_handle(KEY);
    lookup(*result, KEY)->path = path;
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

long RegQueryValueExW(uintptr_t key, const WCHAR *value_name, DWORD *reserved, DWORD *type, DWORD *data, DWORD *size)
{
    (void)reserved;
    char *name = utf8(value_name), *file = NULL;
    pthread_mutex_lock(&lock);
    struct handle *k = lookup(key, KEY);
    if (k && asprintf(&file, "%s/%s", k->path, name) < 0) file = NULL;
    pthread_mutex_unlock(&lock);
    free(name);
    if (!k) return ERROR_INVALID_HANDLE;
    FILE *f = file ? fopen(file, "r") : NULL;
    free(file);
    if (!f) return ERROR_FILE_NOT_FOUND;
    long long number = 0;
    int read = fscanf(f, "%lld", &number);
    fclose(f);
    if (read != 1) return ERROR_FILE_NOT_FOUND;
    if (type) *type = REG_DWORD;
    if (data && (!size || *size < sizeof(DWORD))) {
        if (size) *size = sizeof(DWORD);
        return ERROR_MORE_DATA;
    }
    if (data) *data = (DWORD)number;
    if (size) *size = sizeof(DWORD);
    return ERROR_SUCCESS;
}

/* Blocks until a value under the folder is set or deleted, or the key is closed. */
static void wait_for_change(struct notification *n)
{
    char buffer[sizeof(struct inotify_event) + NAME_MAX + 1]
        __attribute__((aligned(__alignof__(struct inotify_event))));
    struct pollfd fds[2] = { { n->inotify_fd, POLLIN, 0 }, { n->cancel_fd[0], POLLIN, 0 } };
    for (;;) {
        if (poll(fds, 2, -1) < 0) { if (errno == EINTR) continue; return; }
        if (fds[1].revents) return;
        ssize_t len = read(n->inotify_fd, buffer, sizeof buffer);
        if (len <= 0) return;
        for (char *p = buffer; p < buffer + len; ) {
            struct inotify_event *ev = (struct inotify_event *)p;
            p += sizeof *ev + ev->len;
            /* Files whose names begin with a dot are temporaries, not values. */
            if (ev->len && ev->name[0] == '.') continue;
            if (ev->mask & (IN_CLOSE_WRITE | IN_MOVED_TO | IN_DELETE | IN_MOVED_FROM | IN_DELETE_SELF | IN_IGNORED))
                return;
        }
    }
}

static void free_notification(struct notification *n)
{
    close(n->inotify_fd);
    close(n->cancel_fd[0]);
    close(n->cancel_fd[1]);
    free(n);
}

static void *notify_thread(void *arg)
{
    struct notification *n = arg;
    wait_for_change(n);
    pthread_mutex_lock(&lock);
    /* A closed key has already dropped its pending list; its handle is never reused. */
    struct handle *k = lookup(n->key, KEY);
    for (struct notification **p = k ? &k->pending : NULL; p && *p; p = &(*p)->next)
        if (*p == n) { *p = n->next; break; }
    pthread_mutex_unlock(&lock);
    SetEvent(n->event);
    free_notification(n);
    return NULL;
}

long RegNotifyChangeKeyValue(uintptr_t key, BOOL watch_subtree, DWORD filter, uintptr_t event, BOOL asynchronous)
{
    (void)watch_subtree; (void)filter;
    struct notification *n = calloc(1, sizeof *n);
    n->key = key;
    n->event = event;
    pthread_mutex_lock(&lock);
    struct handle *k = lookup(key, KEY);
    if (!k) { pthread_mutex_unlock(&lock); free(n); return ERROR_INVALID_HANDLE; }
    n->inotify_fd = inotify_init1(IN_CLOEXEC);
    if (pipe(n->cancel_fd) != 0 || n->inotify_fd < 0 ||
        inotify_add_watch(n->inotify_fd, k->path,
            IN_CLOSE_WRITE | IN_MOVED_TO | IN_DELETE | IN_MOVED_FROM | IN_DELETE_SELF) < 0) {
        pthread_mutex_unlock(&lock);
        free_notification(n);
        return ERROR_FILE_NOT_FOUND;
    }
    if (asynchronous) {
        n->next = k->pending;
        k->pending = n;
    }
    pthread_mutex_unlock(&lock);
    if (!asynchronous) {
        wait_for_change(n);
        free_notification(n);
        return ERROR_SUCCESS;
    }
    pthread_t thread;
    pthread_create(&thread, NULL, notify_thread, n);
    pthread_detach(thread);
    return ERROR_SUCCESS;
}

/* Closing the key signals the notifications still pending on it, as Windows does. */
long RegCloseKey(uintptr_t key)
{
    pthread_mutex_lock(&lock);
    struct handle *k = lookup(key, KEY);
    if (!k) { pthread_mutex_unlock(&lock); return ERROR_INVALID_HANDLE; }
    for (struct notification *n = k->pending; n; n = n->next)
        if (write(n->cancel_fd[1], "x", 1) < 0) perror("RegCloseKey");
    k->pending = NULL;
    free(k->path);
    k->path = NULL;
    k->kind = FREE;
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}
