/* Stand-in for the Windows kernel32.dll functions that BelbeTra-Chat calls, for Linux/Mono.
   SetDllDirectory and GetModuleHandle only report success; OpenProcess, GetProcessTimes,
   ProcessIdToSessionId, WaitForSingleObject and CloseHandle do the real work through /proc, so
   the update helper really identifies and waits for the old process. A "handle" is the pid. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

int SetDllDirectory(const void *path) { (void)path; return 1; }
void *GetModuleHandle(const char *name) { (void)name; return (void *)1; }

/* Reads field 3 (state) and field 22 (start time in clock ticks) of /proc/pid/stat. */
static int stat_of(int pid, char *state, unsigned long long *start)
{
    char path[64], line[4096];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(line, 1, sizeof line - 1, f);
    fclose(f);
    line[n] = 0;
    char *p = strrchr(line, ')');
    if (!p) return 0;
    int field = 2;
    for (p++; *p && field < 22; p++) {
        if (*p == ' ') {
            field++;
            if (field == 3) *state = p[1];
            if (field == 22) sscanf(p + 1, "%llu", start);
        }
    }
    return field == 22;
}

static int alive(int pid)
{
    char state = 0; unsigned long long start = 0;
    return stat_of(pid, &state, &start) && state != 'Z' && state != 'X';
}

void *OpenProcess(unsigned access, int inherit, int pid)
{
    (void)access; (void)inherit;
    if (pid <= 0 || !alive(pid)) { errno = 87; return NULL; }
    return (void *)(intptr_t)pid;
}

/* Creation time as a FILETIME (100 ns since 1601), from the boot time and the start ticks. */
int GetProcessTimes(void *handle, long long *created, long long *exited, long long *kernel, long long *user)
{
    char state = 0, line[256]; unsigned long long start = 0, boot = 0;
    if (!stat_of((int)(intptr_t)handle, &state, &start)) { errno = 6; return 0; }
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) if (sscanf(line, "btime %llu", &boot) == 1) break;
    fclose(f);
    long hz = sysconf(_SC_CLK_TCK);
    *created = (long long)((boot + 11644473600ULL) * 10000000ULL + start * 10000000ULL / (unsigned long long)hz);
    *exited = *kernel = *user = 0;
    return 1;
}

int ProcessIdToSessionId(int pid, unsigned *session)
{
    if (!alive(pid)) { errno = 87; return 0; }
    *session = 0;
    return 1;
}

/* 0 once the process has ended, 0x102 (WAIT_TIMEOUT) when it still runs after the wait. */
unsigned WaitForSingleObject(void *handle, unsigned milliseconds)
{
    int pid = (int)(intptr_t)handle;
    struct timespec step = { 0, 20 * 1000000 };
    for (unsigned waited = 0;; waited += 20) {
        if (!alive(pid)) return 0;
        if (waited >= milliseconds) return 0x102;
        nanosleep(&step, NULL);
    }
}

int CloseHandle(void *handle) { (void)handle; return 1; }
