/* Stand-in for the few user32.dll calls that DORMEZO makes on the jobs that run under Mono on
 * Linux. There is no Windows desktop here: there are no desktop, shell or WorkerW windows to
 * repaint, and no wallpaper to set, so each call answers as Windows does when there is nothing
 * to act on. Built by src/DORMEZO.csproj as libuser32.so beside the exe. */
#include <stddef.h>
#include <stdint.h>

/* DesktopRefresh.Repaint */
void *GetDesktopWindow(void) { return (void *)(intptr_t)1; }
void *GetShellWindow(void) { return NULL; }
void *FindWindowEx(void *parent, void *after, const void *cls, const void *title) { return NULL; }
int RedrawWindow(void *window, void *rect, void *region, unsigned int flags) { return window != NULL; }

/* DesktopBackground.Restore: SPI_SETDESKWALLPAPER (0x14) with a path is accepted. */
int SystemParametersInfo(unsigned int action, unsigned int param, void *value, unsigned int flags) {
    return action == 0x14 && value != NULL;
}
