/*
 * Stand-in for the Windows DLL kernel32 under Mono on Linux: only the two console calls that
 * BcConsole.Init makes through com.sap.nw.nwbc.util.win32.Native. A terminal's font cannot be
 * set from a program here, so the font call leaves it as it is and reports failure, as Windows
 * does for a handle that is not a console. Mapped by the dllmap in com.sap.nw.nwbc.common.dll.config.
 */
#include <stdint.h>

/* Returns the standard handle number itself as the handle. */
intptr_t GetStdHandle(int32_t nStdHandle)
{
    return (intptr_t)nStdHandle;
}

/* FALSE: the font of a Linux terminal stays as it is. */
int32_t SetCurrentConsoleFontEx(intptr_t hConsoleOutput, int32_t bMaximumWindow, void *lpConsoleCurrentFontEx)
{
    (void)hConsoleOutput;
    (void)bMaximumWindow;
    (void)lpConsoleCurrentFontEx;
    return 0;
}
