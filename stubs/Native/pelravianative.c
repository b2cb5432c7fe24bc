/* Stand-in for the Windows system calls Pelravia makes through [DllImport] (dwmapi, uxtheme, user32,
   shell32), so they run under Mono on Linux. Pelravia.exe.config maps each of those libraries here
   with a <dllmap>. There is no Windows title bar, themed scroll bar, voice typing (Win+H) or emoji
   panel (Win+.) here: the calls succeed, and key presses are written to standard error. */
#include <stdint.h>
#include <stdio.h>

/* dwmapi DwmSetWindowAttribute(hwnd, attr, ref int value, size): S_OK. */
int DwmSetWindowAttribute(void *hwnd, int attr, const int *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0;
}

/* uxtheme SetWindowTheme(hwnd, app, idList), UTF-16 strings: S_OK. */
int SetWindowTheme(void *hwnd, const uint16_t *app, const uint16_t *idList)
{
    (void)hwnd; (void)app; (void)idList;
    return 0;
}

/* user32 keybd_event(vk, scan, flags, extra): Windows' own shortcuts have no counterpart here. */
static int winDown;

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    (void)scan; (void)extra;
    int up = (flags & 2) != 0;
    if (vk == 0x5B)
        winDown = !up;
    else if (winDown && !up)
        fprintf(stderr, "keybd_event: Win+%s (%s) has no counterpart outside Windows\n",
                vk == 0xBE ? "." : vk == 'H' ? "H" : "?",
                vk == 0xBE ? "emoji panel" : vk == 'H' ? "voice typing" : "shortcut");
}

/* shell32 SHQueryUserNotificationState(out int state): QUNS_ACCEPTS_NOTIFICATIONS (5), S_OK. */
int SHQueryUserNotificationState(int *state)
{
    *state = 5;
    return 0;
}
