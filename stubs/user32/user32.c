/* Stand-in for the few user32.dll functions the tray and the setup call, for Mono off Windows.
 * Mono resolves [DllImport("user32.dll")] to a libuser32.so beside the exe or on the system's
 * library path, where the README's Prerequisites build this one as the machine's; without one these
 * calls throw EntryPointNotFoundException. It is no window manager: it reports success where the
 * code only asks for something to be shown or placed, and knows no windows of other programs, so
 * the tray's game closer finds none to close and the setup finds no shell, hence no interactive
 * user. See the README. */
#include <stdint.h>

typedef int (*WindowCallback)(intptr_t window, intptr_t param);

/* Showing, hiding and placing a window report success; Mono's own window stays as it was. */
int ShowWindow(intptr_t window, int command) { return 1; }
int SetWindowPos(intptr_t window, intptr_t after, int x, int y, int width, int height, unsigned flags) { return 1; }

/* No top-level windows to enumerate, so the callback never runs; the enumeration succeeds. */
int EnumWindows(WindowCallback callback, intptr_t param) { return 1; }

/* An unknown window has no owner: thread and process id 0. */
unsigned GetWindowThreadProcessId(intptr_t window, unsigned *process)
{
    if (process) *process = 0;
    return 0;
}

int IsWindowVisible(intptr_t window) { return 0; }

/* No window receives the message. Mono asks for the plain name with CharSet.Auto. */
int PostMessage(intptr_t window, unsigned message, intptr_t wParam, intptr_t lParam) { return 0; }

/* 0: no shell window, so no interactive user. */
intptr_t GetShellWindow(void) { return 0; }
