/* Stand-in for the microphone functions of Windows' winmm.dll (waveIn*), for Linux/Mono. A
   thread fills the queued buffers in order, paced in real time, with the samples of the
   16 kHz mono 16-bit WAV named by BELBETRA_MICROPHONE_WAV (silence without one or after its
   end), and marks each one done (WHDR_DONE) as Windows does. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct Header { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct Header *next; uintptr_t reserved; } Header;
enum { DONE = 1, PREPARED = 2, INQUEUE = 16, MAXQUEUE = 64 };

typedef struct {
    pthread_mutex_t lock;
    pthread_t thread;
    Header *queue[MAXQUEUE];
    int count, running;
    FILE *source;
    uint32_t rate;
} Device;

static void wav_open(Device *d)
{
    const char *name = getenv("BELBETRA_MICROPHONE_WAV");
    if (!name || !*name || !(d->source = fopen(name, "rb"))) return;
    char id[4]; uint32_t size;
    fseek(d->source, 12, SEEK_SET);
    while (fread(id, 1, 4, d->source) == 4 && fread(&size, 4, 1, d->source) == 1) {
        if (memcmp(id, "data", 4) == 0) return;
        fseek(d->source, size + (size & 1), SEEK_CUR);
    }
    fclose(d->source); d->source = NULL;
}

static void *fill(void *arg)
{
    Device *d = arg;
    for (;;) {
        pthread_mutex_lock(&d->lock);
        Header *h = d->running && d->count > 0 ? d->queue[0] : NULL;
        int running = d->running;
        pthread_mutex_unlock(&d->lock);
        if (!running) return NULL;
        if (!h) { struct timespec idle = { 0, 10 * 1000000 }; nanosleep(&idle, NULL); continue; }
        /* Wait as long as the buffer takes to record, then hand it back full. */
        long long ns = (long long)h->length * 1000000000LL / (d->rate * 2);
        struct timespec wait = { ns / 1000000000LL, ns % 1000000000LL };
        nanosleep(&wait, NULL);
        pthread_mutex_lock(&d->lock);
        if (d->running && d->count > 0 && d->queue[0] == h) {
            size_t got = d->source ? fread(h->data, 1, h->length, d->source) : 0;
            memset(h->data + got, 0, h->length - got);
            h->recorded = h->length;
            __sync_synchronize();
            h->flags = (h->flags & ~INQUEUE) | DONE;
            memmove(d->queue, d->queue + 1, sizeof(Header *) * (size_t)--d->count);
        }
        pthread_mutex_unlock(&d->lock);
    }
}

unsigned waveInOpen(Device **handle, unsigned device, const uint16_t *format, void *callback, void *instance, unsigned flags)
{
    (void)device; (void)callback; (void)instance; (void)flags;
    Device *d = calloc(1, sizeof *d);
    pthread_mutex_init(&d->lock, NULL);
    d->rate = *(const uint32_t *)(format + 2);
    wav_open(d);
    *handle = d;
    return 0;
}

unsigned waveInPrepareHeader(Device *d, Header *h, unsigned size) { (void)d; (void)size; h->flags |= PREPARED; return 0; }
unsigned waveInUnprepareHeader(Device *d, Header *h, unsigned size) { (void)d; (void)size; h->flags &= ~PREPARED; return 0; }

unsigned waveInAddBuffer(Device *d, Header *h, unsigned size)
{
    (void)size;
    pthread_mutex_lock(&d->lock);
    if (d->count == MAXQUEUE) { pthread_mutex_unlock(&d->lock); return 11; }
    h->flags = (h->flags & ~DONE) | INQUEUE;
    h->recorded = 0;
    d->queue[d->count++] = h;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

unsigned waveInStart(Device *d)
{
    pthread_mutex_lock(&d->lock);
    if (!d->running) { d->running = 1; pthread_create(&d->thread, NULL, fill, d); }
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* Stops recording and hands back every queued buffer as done. */
unsigned waveInReset(Device *d)
{
    pthread_mutex_lock(&d->lock);
    int running = d->running;
    d->running = 0;
    for (int i = 0; i < d->count; i++) d->queue[i]->flags = (d->queue[i]->flags & ~INQUEUE) | DONE;
    d->count = 0;
    pthread_mutex_unlock(&d->lock);
    if (running) pthread_join(d->thread, NULL);
    return 0;
}

unsigned waveInClose(Device *d)
{
    waveInReset(d);
    if (d->source) fclose(d->source);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}
