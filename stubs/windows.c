/* Stand-in for Windows' ws2_32, kernel32 and msvcrt on Linux, not those libraries:
   Mono sends the three names here (src/App.config). It holds only what libc lacks and
   Module1 calls; the rest (socket ... gethostname, malloc, free) is libc's own, found
   through this library, which depends on libc. */
#include <stdio.h>
#include <unistd.h>

int WSAStartup(unsigned short version, unsigned short *data)
{
    data[0] = version; /* wVersion */
    data[1] = version; /* wHighVersion */
    return 0;
}

int WSACleanup(void)
{
    return 0;
}

int closesocket(unsigned int s)
{
    return close(s);
}

void _cexit(void)
{
    fflush(NULL);
}

void _amsg_exit(int rterrnum)
{
    fprintf(stderr, "runtime error R60%02d\n", rterrnum);
    _exit(255);
}
