/*
 * Stand-in for the Windows calls RageMate makes, for Mono on Linux (RageMate.exe.config maps
 * kernel32.dll and user32.dll here): job objects that end their processes on close when the
 * kill-on-close limit is set, and global hotkeys held as locks so a combination taken elsewhere
 * is refused.
 */
#include <dirent.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define JOBS 64
#define PIDS 64
#define JOB_TAG 0x4a000

typedef struct { int used, kill_on_close, count; pid_t pids[PIDS]; } job_t;
static job_t jobs[JOBS];

static job_t *job_of(void *h) {
    intptr_t i = (intptr_t)h - JOB_TAG;
    return i >= 0 && i < JOBS && jobs[i].used ? &jobs[i] : NULL;
}

void *CreateJobObject(void *attrs, const char *name) {
    for (int i = 0; i < JOBS; i++)
        if (!jobs[i].used) { memset(&jobs[i], 0, sizeof jobs[i]); jobs[i].used = 1; return (void *)(intptr_t)(JOB_TAG + i); }
    return NULL;
}

/* Class 9 is the extended limit information; its flags follow two 64-bit times. */
int SetInformationJobObject(void *h, int info, void *limits, int length) {
    job_t *job = job_of(h);
    if (!job || info != 9 || length < 20) return 0;
    job->kill_on_close = (*(uint32_t *)((char *)limits + 16) & 0x2000) != 0;
    return 1;
}

static int assigned(pid_t pid) {
    for (int i = 0; i < JOBS; i++)
        for (int j = 0; j < jobs[i].count; j++)
            if (jobs[i].used && jobs[i].pids[j] == pid) return 1;
    return 0;
}

/* Mono's process handle is not a pid, so the process taken is this process's newest child that no
 * job holds yet: the one the launcher has just started. */
int AssignProcessToJobObject(void *h, void *process) {
    job_t *job = job_of(h);
    if (!job || job->count == PIDS) return 0;
    DIR *dir = opendir("/proc");
    struct dirent *entry;
    pid_t best = 0;
    unsigned long long newest = 0;
    while (dir && (entry = readdir(dir))) {
        pid_t pid = atoi(entry->d_name);
        char path[64], stat[1024];
        if (pid <= 0 || assigned(pid)) continue;
        snprintf(path, sizeof path, "/proc/%d/stat", pid);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        size_t n = fread(stat, 1, sizeof stat - 1, f);
        fclose(f);
        stat[n] = 0;
        char *p = strrchr(stat, ')');
        int ppid;
        unsigned long long start;
        /* After the name: state ppid and 17 more fields, then the start time. */
        if (p && sscanf(p + 2, "%*c %d %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %llu", &ppid, &start) == 2
            && ppid == getpid() && start >= newest) { best = pid; newest = start; }
    }
    if (dir) closedir(dir);
    if (!best) return 0;
    job->pids[job->count++] = best;
    return 1;
}

int CloseHandle(void *h) {
    job_t *job = job_of(h);
    if (!job) return 0;
    if (job->kill_on_close)
        for (int i = 0; i < job->count; i++) kill(job->pids[i], SIGKILL);
    job->used = 0;
    return 1;
}

#define KEYS 64
typedef struct { void *window; int id, fd; } hotkey_t;
static hotkey_t keys[KEYS];

/* A combination is held by a lock on a file named after it, so it is refused while any process
 * holds it. The no-repeat flag 0x4000 is not part of the combination. */
int RegisterHotKey(void *window, int id, unsigned mods, unsigned vk) {
    char path[256];
    const char *tmp = getenv("TMPDIR");
    snprintf(path, sizeof path, "%s/winapi-hotkey-%x-%x", tmp && *tmp ? tmp : "/tmp", mods & ~0x4000u, vk);
    for (int i = 0; i < KEYS; i++)
        if (!keys[i].window) {
            int fd = open(path, O_CREAT | O_RDWR | O_CLOEXEC, 0666);
            if (fd < 0) return 0;
            if (flock(fd, LOCK_EX | LOCK_NB) != 0) { close(fd); return 0; }
            keys[i].window = window; keys[i].id = id; keys[i].fd = fd;
            return 1;
        }
    return 0;
}

int UnregisterHotKey(void *window, int id) {
    for (int i = 0; i < KEYS; i++)
        if (keys[i].window == window && keys[i].id == id) {
            close(keys[i].fd);
            keys[i].window = NULL;
            return 1;
        }
    return 0;
}
