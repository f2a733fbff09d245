/* Stand-in for the low-level keyboard hook of Windows' user32.dll, for Linux/Mono. Without
   BELBETRA_KEY_FIFO it only registers the hook. With it, a thread reads lines "VK down" or
   "VK up" (VK as a decimal virtual key, "injected" may follow) from that FIFO and hands each to
   the registered procedure from that thread, not from the one that installed the hook as Windows
   does: nCode 0, wParam 256 (WM_KEYDOWN) or 257 (WM_KEYUP)
   and a KBDLLHOOKSTRUCT with vkCode and flags (0x10 marks injected input). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef intptr_t (*HookProc)(int code, intptr_t w, intptr_t l);
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KeyData;

static HookProc hook;
static pthread_t reader;
static int started;

static void *deliver(void *arg)
{
    (void)arg;
    const char *name = getenv("BELBETRA_KEY_FIFO");
    for (;;) {
        FILE *f = fopen(name, "r");
        if (!f) return NULL;
        char line[128];
        while (fgets(line, sizeof line, f)) {
            unsigned vk; char state[16] = "", extra[16] = "";
            if (sscanf(line, "%u %15s %15s", &vk, state, extra) < 2 || !hook) continue;
            KeyData data = { vk, 0, strcmp(extra, "injected") == 0 ? 0x10u : 0u, 0, 0 };
            hook(0, strcmp(state, "down") == 0 ? 256 : 257, (intptr_t)&data);
        }
        fclose(f);
    }
}

void *SetWindowsHookEx(int id, HookProc fn, void *module, unsigned thread)
{
    (void)id; (void)module; (void)thread;
    hook = fn;
    const char *name = getenv("BELBETRA_KEY_FIFO");
    if (name && *name && !started) { started = 1; pthread_create(&reader, NULL, deliver, NULL); pthread_detach(reader); }
    return (void *)1;
}

intptr_t CallNextHookEx(void *handle, int code, intptr_t w, intptr_t l) { (void)handle; (void)code; (void)w; (void)l; return 0; }
int UnhookWindowsHookEx(void *handle) { (void)handle; hook = NULL; return 1; }
