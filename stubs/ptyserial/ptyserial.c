/*
 * Stand-in for a serial line's modem signals, for Mono's SerialPort on a pseudo-terminal.
 * Mono refuses a pty only because the modem-signal ioctls (TIOCMGET, TIOCMSET, TIOCMBIS,
 * TIOCMBIC) fail there with ENOTTY. Loaded with LD_PRELOAD, this library answers just
 * those four, when the real call fails with ENOTTY, as a line with all signals up, and
 * passes every other call through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    void *arg;
    va_list ap;
    int rc;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMGET:
            *(int *)arg = TIOCM_LE | TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_CAR | TIOCM_RNG | TIOCM_DSR;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            return 0;
        }
    }
    return rc;
}
