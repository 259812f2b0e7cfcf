/* Stand-in for the two user32.dll functions that TraceForm imports itself and reaches when the
   spreadsheet's window handle is 0. There is no Windows window manager here: plain answers. */
#include <stdint.h>

int BringWindowToTop(void *window)
{
    (void)window;
    return 1;
}

intptr_t SendMessage(void *window, int message, intptr_t wParam, intptr_t lParam)
{
    (void)window;
    (void)message;
    (void)wParam;
    (void)lParam;
    return 0;
}
