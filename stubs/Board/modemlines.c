/* Stands in for the modem lines (RTS, DTR, ...) of the kiosk board's serial port, which a pty lacks.
 * LD_PRELOAD shim: TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC that fail on a pty succeed on a per-process
 * modem-line word; every other ioctl goes to the real one.
 * Build: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;
    int saved_errno;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    rc = real_ioctl(fd, request, arg);
    if (rc == 0 || arg == 0)
        return rc;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return rc;

    /* Only a terminal without modem lines (a pty) gets the stand-in word. */
    saved_errno = errno;
    if (!isatty(fd))
    {
        errno = saved_errno;
        return rc;
    }

    switch (request)
    {
    case TIOCMGET: *(int *)arg = modem_lines; break;
    case TIOCMSET: modem_lines = *(int *)arg; break;
    case TIOCMBIS: modem_lines |= *(int *)arg; break;
    case TIOCMBIC: modem_lines &= ~*(int *)arg; break;
    }
    return 0;
}
