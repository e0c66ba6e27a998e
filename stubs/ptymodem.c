/*
 * Stand-in for a serial port's modem-control lines on a pseudo-terminal.
 *
 * socat links two pseudo-terminals in place of a serial cable, but Mono's SerialPort.Open sets DTR
 * and RTS with modem-control ioctls that a pseudo-terminal refuses with ENOTTY. Preloaded
 * (LD_PRELOAD), this library wraps ioctl: when the real call fails with ENOTTY for TIOCMGET,
 * TIOCMSET, TIOCMBIS or TIOCMBIC, it answers from a line state kept in memory and returns 0. Every
 * other call is passed through unchanged.
 *
 * Build: gcc -shared -fPIC -o ptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int line_state;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && arg)
    {
        switch (request)
        {
        case TIOCMGET: *(int *)arg = line_state; return 0;
        case TIOCMSET: line_state = *(int *)arg; return 0;
        case TIOCMBIS: line_state |= *(int *)arg; return 0;
        case TIOCMBIC: line_state &= ~*(int *)arg; return 0;
        }
    }
    return result;
}
