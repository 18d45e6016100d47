/* Stands in for user32.dll (Windows): the window, hotkey, input and desktop calls memo_terminal
   makes. Windows Forms on Mono owns the real windows, so these give plain answers: 96 DPI, hotkeys
   and hooks accepted (they never fire), no foreground window known, the input desktop named
   "Default" (not locked). */
#include "w32.h"

DWORD GetDpiForWindow(HANDLE h) { return h ? 96 : 0; }
DWORD GetDpiForSystem(void) { return 96; }
BOOL RegisterHotKey(HANDLE h, int id, DWORD mods, DWORD vk) { return 1; }
BOOL UnregisterHotKey(HANDLE h, int id) { return 1; }
BOOL FlashWindowEx(void *info) { return 0; }
HANDLE SetWinEventHook(DWORD min, DWORD max, HANDLE mod, void *proc, DWORD pid, DWORD thread, DWORD flags) { return 1; }
BOOL UnhookWinEvent(HANDLE hook) { return hook != 0; }
HANDLE GetForegroundWindow(void) { return 0; }
DWORD GetWindowThreadProcessId(HANDLE h, DWORD *pid) /* every window here is this process's */
{
    if (pid) *pid = h ? (DWORD)getpid() : 0;
    return h ? (DWORD)getpid() : 0;
}
HANDLE GetAncestor(HANDLE h, DWORD flags) { return h; }
void keybd_event(uint8_t vk, uint8_t scan, DWORD flags, uintptr_t extra) { }
HANDLE SetFocus(HANDLE h) { return 0; }
BOOL SetWindowPos(HANDLE h, HANDLE after, int x, int y, int w, int hh, DWORD flags) { return 1; }
BOOL SetForegroundWindow(HANDLE h) { return h != 0; }
BOOL ShowWindow(HANDLE h, int cmd) { return h != 0; }
BOOL GetLastInputInfo(void *li) { return 0; } /* unknown: callers take the user as present */
HANDLE OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access) { return 0x44; }
BOOL CloseDesktop(HANDLE h) { return h == 0x44; }
BOOL GetUserObjectInformation(HANDLE h, int index, void *info, DWORD len, DWORD *needed)
{
    static const WCHAR name[] = { 'D', 'e', 'f', 'a', 'u', 'l', 't', 0 };
    if (needed) *needed = sizeof name;
    if (h != 0x44 || index != 2) return FAIL(87);
    if (len < sizeof name) return FAIL(122);
    memcpy(info, name, sizeof name);
    return 1;
}
