/* Stand-in for user32.dll (the Windows shell, a host program: not rebuilt) and for kernel32's
 * GetCurrentThreadId, built as libuser32.so beside CefTools.exe. Only the entry points that
 * CefTools declares, with plain answers: no other window can be found or messaged here. */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef void *HWND;

int IsIconic(HWND hWnd) { return 0; }
int IsZoomed(HWND hWnd) { return 0; }
void *MonitorFromWindow(HWND hWnd, uint32_t flags) { return 0; }
void *MonitorFromPoint(int64_t pt, uint32_t flags) { return 0; }
int GetMonitorInfo(void *monitor, void *info) { return 0; }
int GetMonitorInfoW(void *monitor, void *info) { return 0; }
void *FindWindow(const void *className, const void *windowName) { return 0; }
void *FindWindowW(const void *className, const void *windowName) { return 0; }
intptr_t SendMessage(HWND hWnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t SendMessageW(HWND hWnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t PostMessage(HWND hWnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t PostMessageW(HWND hWnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
int ReleaseCapture(void) { return 1; }
uint32_t GetDpiForWindow(HWND hWnd) { return 96; }
int GetWindowRect(intptr_t hWnd, int *rect) { return 0; }
int SetForegroundWindow(HWND hWnd) { return 1; }
HWND GetForegroundWindow(void) { return 0; }
void SwitchToThisWindow(HWND hWnd, int altTab) { }
int AttachThreadInput(int idAttach, int idAttachTo, int attach) { return 0; }

int GetWindowThreadProcessId(HWND hWnd, int *processId)
{
    if (processId) *processId = 0;
    return 0;
}

int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }
