/* Stand-in for the modem lines of a USB serial adapter, preloaded with LD_PRELOAD.
 * Mono's SerialPort reads and sets DTR and RTS; a pseudo-terminal has no modem lines and answers
 * ENOTTY, which Mono does not forgive. Where the real call fails so for one of those requests,
 * this answers as a port with DTR, RTS, CTS, DSR and CD set. Every other call is passed on. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/syscall.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    long result = syscall(SYS_ioctl, fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        if (request == TIOCMGET) {
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
            return 0;
        }
        if (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET)
            return 0;
    }
    return (int)result;
}
