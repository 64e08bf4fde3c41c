/* Test double of user32 for the tray's tests, built over the stand-in in the test output: each
 * process named by FakeWindow owns one visible top-level window, and a message posted to one is
 * taken. */
#include <stdint.h>

static int owners[16], count;

void FakeWindow(int process) { if (count < 16) owners[count++] = process; }
int ShowWindow(intptr_t window, int command) { return 1; }
int SetWindowPos(intptr_t window, intptr_t after, int x, int y, int width, int height, unsigned flags) { return 1; }
int EnumWindows(int (*callback)(intptr_t, intptr_t), intptr_t param)
{
    for (int i = 0; i < count && callback(i + 1, param); i++) { }
    return 1;
}
unsigned GetWindowThreadProcessId(intptr_t window, unsigned *process) { *process = owners[window - 1]; return 1; }
int IsWindowVisible(intptr_t window) { return 1; }
int PostMessage(intptr_t window, unsigned message, intptr_t wParam, intptr_t lParam) { return 1; }
intptr_t GetShellWindow(void) { return 0; }
