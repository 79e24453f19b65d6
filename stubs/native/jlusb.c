/* Stand-in for the vendor's USB device library libjlusbC.dll (a device: not rebuilt), built as
 * an ELF library under that name in ../JLTools beside the program's folder. The device is a
 * removable drive given by its folder; its name is the folder's name, and the vendor commands
 * write and read one image file in it (jlusb.img), at the 512-byte block that bytes 2..5 of the
 * command give (big-endian), so what is written reads back. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SLOTS 64
#define BLOCK 512

static char *devices[SLOTS];

static char *device(void *handle)
{
    intptr_t slot = (intptr_t)handle / 4 - 1;
    return slot >= 0 && slot < SLOTS ? devices[slot] : NULL;
}

void *JL_openDevice(const char *devName)
{
    struct stat st;
    if (strncmp(devName, "\\\\?\\", 4) == 0) devName += 4;
    if (stat(devName, &st) != 0 || !S_ISDIR(st.st_mode)) return NULL;
    for (int i = 0; i < SLOTS; i++) {
        if (!devices[i]) {
            devices[i] = strdup(devName);
            return (void *)(intptr_t)((i + 1) * 4);
        }
    }
    return NULL;
}

int JL_closeDevice(void *handle)
{
    char *path = device(handle);
    if (!path) return -1;
    free(path);
    devices[(intptr_t)handle / 4 - 1] = NULL;
    return 0;
}

int JL_queryDeviceName(void *handle, char *buffer, int len)
{
    char *path = device(handle);
    if (!path || len <= 0) return -1;
    size_t end = strlen(path);
    while (end > 1 && path[end - 1] == '/') end--;
    size_t start = end;
    while (start > 0 && path[start - 1] != '/') start--;
    size_t n = end - start < (size_t)len - 1 ? end - start : (size_t)len - 1;
    memcpy(buffer, path + start, n);
    buffer[n] = 0;
    return 0;
}

static FILE *image(void *handle, const unsigned char *cmd, int cmdLen, long *offset)
{
    char *path = device(handle);
    if (!path || cmdLen < 6) return NULL;
    *offset = (long)(((uint32_t)cmd[2] << 24) | ((uint32_t)cmd[3] << 16) | ((uint32_t)cmd[4] << 8) | cmd[5]) * BLOCK;
    char file[4200];
    snprintf(file, sizeof file, "%s/jlusb.img", path);
    FILE *f = fopen(file, "r+b");
    return f ? f : fopen(file, "w+b");
}

int JL_writeDataToDevice(void *handle, unsigned char *cmd, int cmdLen, unsigned char *data, int len)
{
    long offset;
    FILE *f = image(handle, cmd, cmdLen, &offset);
    if (!f) return -1;
    int ok = fseek(f, offset, SEEK_SET) == 0 && fwrite(data, 1, len, f) == (size_t)len;
    fclose(f);
    return ok ? 0 : -2;
}

int JL_readDataFromDevice(void *handle, unsigned char *cmd, int cmdLen, unsigned char *out, int len)
{
    long offset;
    FILE *f = image(handle, cmd, cmdLen, &offset);
    if (!f) return -1;
    memset(out, 0, len);
    if (fseek(f, offset, SEEK_SET) == 0) fread(out, 1, len, f);
    fclose(f);
    return 0;
}
