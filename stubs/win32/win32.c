/* Stand-in for the Windows functions that the upgrade program calls through P/Invoke
 * (Gdi32 RoundRect, User32 GetSystemMenu/RemoveMenu/ExitWindowsEx, kernel32 GetCurrentProcess,
 * advapi32 OpenProcessToken/LookupPrivilegeValue/AdjustTokenPrivileges), so that it runs under
 * Mono on Linux. Nothing is drawn, no menu is changed and no machine is rebooted: each call
 * succeeds, and ExitWindowsEx prints the reboot request on standard error. */
#include <stdio.h>

int RoundRect(void *hdc, int left, int top, int right, int bottom, int width, int height)
{
    return 1;
}

void *GetSystemMenu(void *hwnd, int revert)
{
    return hwnd;
}

int RemoveMenu(void *menu, int position, int flags)
{
    return 1;
}

void *GetCurrentProcess(void)
{
    return (void *)-1;
}

int OpenProcessToken(void *process, int access, void **token)
{
    *token = process;
    return 1;
}

int LookupPrivilegeValue(const char *host, const char *name, long long *luid)
{
    *luid = 19;
    return 1;
}

int AdjustTokenPrivileges(void *token, int disableAll, void *newState, int length, void *previous, void *returnLength)
{
    return 1;
}

int ExitWindowsEx(int flags, int reason)
{
    fprintf(stderr, "ExitWindowsEx: reboot requested, flags %d, reason %d\n", flags, reason);
    return 1;
}
