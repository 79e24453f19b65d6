/* Stand-in for winmm.dll (a sound device: not rebuilt), built as libwinmm.so beside
 * CefTools.exe: the waveOut calls of NAudio's WaveOutEvent. Each written buffer is marked done
 * at once; with WINMM_OUT set, the PCM it holds is appended to that file. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10

typedef struct {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

static int device;

int waveOutGetNumDevs(void) { return 1; }

int waveOutGetDevCaps(uintptr_t deviceId, void *caps, int size)
{
    memset(caps, 0, size);
    return 0;
}

int waveOutOpen(void **handle, uintptr_t deviceId, void *format, uintptr_t callback, uintptr_t instance, int flags)
{
    *handle = &device;
    return 0;
}

int waveOutClose(void *handle) { return 0; }

int waveOutPrepareHeader(void *handle, WAVEHDR *header, int size)
{
    header->dwFlags |= WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(void *handle, WAVEHDR *header, int size)
{
    header->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(void *handle, WAVEHDR *header, int size)
{
    const char *path = getenv("WINMM_OUT");
    if (path && *path) {
        FILE *f = fopen(path, "ab");
        if (f) {
            fwrite(header->lpData, 1, header->dwBufferLength, f);
            fclose(f);
        }
    }
    header->dwFlags = (header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    return 0;
}

int waveOutPause(void *handle) { return 0; }
int waveOutRestart(void *handle) { return 0; }
int waveOutReset(void *handle) { return 0; }

int waveOutGetPosition(void *handle, void *time, int size) { return 0; }

static uint32_t volume = 0xFFFFFFFF;

int waveOutGetVolume(void *handle, uint32_t *value)
{
    *value = volume;
    return 0;
}

int waveOutSetVolume(void *handle, uint32_t value)
{
    volume = value;
    return 0;
}
