/* Stand-in for NVDA's nvdaControllerClient.dll (the screen reader), for Linux/Mono. It reports
   NVDA as running and appends every spoken and brailled text, one line each, to the file named
   by BELBETRA_SPEECH_FILE, so speech output can be read after a run. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

static int record(const char *kind, const uint16_t *text)
{
    const char *name = getenv("BELBETRA_SPEECH_FILE");
    if (!name || !*name) return 0;
    FILE *f = fopen(name, "a");
    if (!f) return 0;
    fprintf(f, "%s: ", kind);
    /* UTF-16 to UTF-8; line breaks become spaces so each text stays on one line. */
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00); text++; }
        if (c == '\r' || c == '\n') c = ' ';
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), f); fputc(0x80 | (c & 0x3F), f); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
        else { fputc(0xF0 | (c >> 18), f); fputc(0x80 | ((c >> 12) & 0x3F), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    }
    fputc('\n', f);
    fclose(f);
    return 0;
}

int nvdaController_testIfRunning(void) { return 0; }
int nvdaController_speakText(const uint16_t *text) { return record("Sprache", text); }
int nvdaController_brailleMessage(const uint16_t *text) { return record("Braille", text); }
int nvdaController_cancelSpeech(void) { return 0; }
