/*
 * Stand-in for the modem lines of the serial cable to a GPS receiver. A socat pty pair plays the
 * cable, and a pty refuses the modem-line ioctls with which SerialPort raises RTS and DTR. Loaded
 * with LD_PRELOAD into the process that opens the port, this lets TIOCMBIS, TIOCMBIC, TIOCMGET and
 * TIOCMSET succeed on a terminal that refuses them, as over a null-modem cable: RTS is seen back
 * as CTS, DTR as DSR and DCD. Every other ioctl goes through untouched.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines = 0;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = NULL;
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY || !isatty(fd))
        return result;
    switch (request) {
    case TIOCMGET:
        *arg = modem_lines | ((modem_lines & TIOCM_RTS) ? TIOCM_CTS : 0)
                           | ((modem_lines & TIOCM_DTR) ? TIOCM_DSR | TIOCM_CAR : 0);
        return 0;
    case TIOCMSET:
        modem_lines = *arg;
        return 0;
    case TIOCMBIS:
        modem_lines |= *arg;
        return 0;
    case TIOCMBIC:
        modem_lines &= ~*arg;
        return 0;
    }
    errno = ENOTTY;
    return result;
}
