/* Stand-in for s7epaapi64x.dll, the EPA API of the device-access stack (see README). The
 * manager's log devices and log names are the files in logdev/ and logname/ beside bin/, where
 * this library lies. A file added, removed or renamed there, watched with inotify, sets the event
 * that LogDeviceNotifyChange or LogNameNotifyChange handed out: a
 * System.Threading.AutoResetEvent made through Mono's embedding API, which the mono executable
 * exports, and set from a thread attached to Mono. The tunnel is up while the SCP stand-in's
 * server folder (setting SCP_SERVER_FOLDER) exists. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <libgen.h>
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
#include "utf16.h"

#define STUB_VERSION "S7DOS stand-in V1.0"
#define DLL_PROCESS_DETACH 0

/* Mono's embedding API. */
extern void *mono_domain_get(void);
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_object_new(void *domain, void *klass);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern void *mono_object_unbox(void *obj);
extern uint32_t mono_gchandle_new(void *obj, int pinned);
extern void *mono_gchandle_get_target(uint32_t gchandle);
extern void *mono_thread_attach(void *domain);
extern void mono_thread_detach(void *thread);
extern void *mono_threads_enter_gc_safe_region(void **stackdata);
extern void mono_threads_exit_gc_safe_region(void *cookie, void **stackdata);

enum { LOG_DEV, LOG_NAME };
static const char *const folders[] = { "logdev", "logname" };

/* Per watched folder: its inotify watch and the GC handle of its event. */
static struct { int wd; uint32_t event; } watches[2];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int inotify_fd = -1;
static int stop_pipe[2];
static pthread_t watcher;
static void *domain;
static void *set_method;

/* The folder named sub beside bin/. */
static void oam_path(char *path, const char *sub)
{
    Dl_info info;
    char lib[PATH_MAX];

    dladdr((void *)oam_path, &info);
    snprintf(lib, sizeof lib, "%s", info.dli_fname);
    snprintf(path, PATH_MAX, "%s/%s", dirname(dirname(lib)), sub);
}

static void *watch_folders(void *unused)
{
    void *thread = mono_thread_attach(domain);
    char buf[4096] __attribute__((aligned(__alignof__(struct inotify_event))));
    struct pollfd fds[2] = { { inotify_fd, POLLIN, 0 }, { stop_pipe[0], POLLIN, 0 } };
    void *stackdata;

    for (;;)
    {
        /* While it waits, the thread must not hold up Mono's garbage collector. */
        void *cookie = mono_threads_enter_gc_safe_region(&stackdata);
        int ready = poll(fds, 2, -1);
        int poll_error = (ready < 0) ? errno : 0;
        ssize_t len = (ready > 0 && fds[0].revents != 0) ? read(inotify_fd, buf, sizeof buf) : 0;
        mono_threads_exit_gc_safe_region(cookie, &stackdata);

        if ((ready > 0 && fds[1].revents != 0) || (ready < 0 && poll_error != EINTR))
            break;

        int changed[2] = { 0, 0 };
        for (char *p = buf; p < buf + len; p += sizeof(struct inotify_event) + ((struct inotify_event *)p)->len)
            for (int i = 0; i < 2; i++)
                if (((struct inotify_event *)p)->wd == watches[i].wd)
                    changed[i] = 1;

        /* One Set per folder and read, however many files changed. */
        for (int i = 0; i < 2; i++)
            if (changed[i])
                mono_runtime_invoke(set_method, mono_gchandle_get_target(watches[i].event), NULL, NULL);
    }

    mono_thread_detach(thread);
    return NULL;
}

/* Watches the folder and writes the handle of a new AutoResetEvent to event_handle. */
static int notify_change(int which, intptr_t *event_handle)
{
    char path[PATH_MAX];
    int error = 0;

    oam_path(path, folders[which]);
    pthread_mutex_lock(&lock);

    void *corlib = mono_get_corlib();
    if (inotify_fd < 0)
    {
        inotify_fd = inotify_init1(IN_CLOEXEC);
        if (inotify_fd < 0 || pipe2(stop_pipe, O_CLOEXEC) != 0)
        {
            error = errno;
            inotify_fd = -1;
            goto done;
        }
        domain = mono_domain_get();
        set_method = mono_class_get_method_from_name(mono_class_from_name(corlib, "System.Threading", "EventWaitHandle"), "Set", 0);
        pthread_create(&watcher, NULL, watch_folders, NULL);
    }

    int wd = inotify_add_watch(inotify_fd, path, IN_CREATE | IN_DELETE | IN_MOVED_FROM | IN_MOVED_TO);
    if (wd < 0)
    {
        error = errno;
        goto done;
    }

    void *event_class = mono_class_from_name(corlib, "System.Threading", "AutoResetEvent");
    void *event = mono_object_new(domain, event_class);
    uint8_t initial_state = 0;
    void *args[] = { &initial_state };
    mono_runtime_invoke(mono_class_get_method_from_name(event_class, ".ctor", 1), event, args, NULL);

    void *handle = mono_runtime_invoke(mono_class_get_method_from_name(mono_class_from_name(corlib, "System.Threading", "WaitHandle"), "get_Handle", 0), event, NULL, NULL);
    *event_handle = *(intptr_t *)mono_object_unbox(handle);
    watches[which].event = mono_gchandle_new(event, 0);
    watches[which].wd = wd;

done:
    pthread_mutex_unlock(&lock);
    return error;
}

int LogDeviceNotifyChange(const uint16_t *log_device_name, int watch_subtree, uint32_t filter, const uint16_t *event_name, intptr_t *event_handle, void *key_handle)
{
    return notify_change(LOG_DEV, event_handle);
}

int LogNameNotifyChange(const uint16_t *log_name, int watch_subtree, uint32_t filter, const uint16_t *event_name, intptr_t *event_handle, void *key_handle)
{
    return notify_change(LOG_NAME, event_handle);
}

/* Called by the loader before the library is freed: ends the watching thread. */
int DllMain(void *module, unsigned reason, void *reserved)
{
    if (reason == DLL_PROCESS_DETACH && inotify_fd >= 0)
    {
        write(stop_pipe[1], "", 1);
        pthread_join(watcher, NULL);
        close(inotify_fd);
        close(stop_pipe[0]);
        close(stop_pipe[1]);
        inotify_fd = -1;
    }
    return 1;
}

/* BOOL LogDeviceExists(wchar_t *, DWORD): the named file is in logdev/. */
int LogDeviceExists(const uint16_t *log_device, uint32_t flag)
{
    char name[NAME_MAX * 4], path[PATH_MAX], file[PATH_MAX + sizeof name];
    char *in = (char *)log_device, *out = name;
    size_t in_left = 0, out_left = sizeof name - 1;

    while (log_device[in_left / 2] != 0)
        in_left += 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    if (converted == (size_t)-1)
        return 0;
    *out = 0;

    oam_path(path, folders[LOG_DEV]);
    snprintf(file, sizeof file, "%s/%s", path, name);
    return access(file, F_OK) == 0;
}

/* int GetTunnelStatus(): non-zero while the SCP server folder exists. */
int GetTunnelStatus(void)
{
    const char *folder = getenv("SCP_SERVER_FOLDER");
    struct stat st;
    return folder != NULL && stat(folder, &st) == 0 && S_ISDIR(st.st_mode);
}

/* uint GetS7DOSVersion(wchar_t *): writes the version text. */
uint32_t GetS7DOSVersion(uint16_t *buffer)
{
    write_utf16(buffer, STUB_VERSION);
    return 0;
}

/* uint PGSP_Scan(): reads logdev/; 0 when it could. */
uint32_t PGSP_Scan(void)
{
    char path[PATH_MAX];
    oam_path(path, folders[LOG_DEV]);

    DIR *dir = opendir(path);
    if (dir == NULL)
        return errno;
    while (readdir(dir) != NULL)
        ;
    closedir(dir);
    return 0;
}
