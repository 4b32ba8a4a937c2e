/* Stand-in for kernel32.dll's ExitProcess: ends the process with the given code at once. */
#include <stdio.h>
#include <unistd.h>

void ExitProcess(unsigned int code)
{
    /* Like the real call, no managed shutdown runs, so what was printed is flushed first. */
    fflush(NULL);
    _exit((int)code);
}
