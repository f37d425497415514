/* Stand-in for kernel32's IsWow64Process, the one kernel32 call of PlatformWindowsNet (through
 * WindowsInvoke), for machines without kernel32. The tests' build compiles it next to the tests as
 * libkernel32.dll.so, the name the runtime looks for when a DllImport names "kernel32.dll".
 * A process runs under WOW64 when it is a 32-bit process on a 64-bit system. The process handle
 * is not used: the answer is the same for every process of this build. */
#include <string.h>
#include <sys/utsname.h>

int IsWow64Process(void *hProcess, int *wow64)
{
    struct utsname system;
    (void)hProcess;
    if (uname(&system) != 0)
    {
        return 0;
    }
    *wow64 = sizeof(void *) == 4 && strstr(system.machine, "64") != NULL;
    return 1;
}
