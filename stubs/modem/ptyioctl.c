/*
 * Stand-in for the modem control lines of a serial port, for the SMS modem stand-in (modem.sh).
 * Mono's SerialPort.Open sets DTR and RTS, and a pty has no such lines, so there the ioctls fail
 * with "Inappropriate ioctl for device". Loaded with LD_PRELOAD, this library lets TIOCMGET,
 * TIOCMSET, TIOCMBIS and TIOCMBIC succeed on a terminal that refuses them (TIOCMGET reports no
 * line set) and passes every other call on unchanged.
 * Build: gcc -shared -fPIC -o stubs/modem/ptyioctl.so stubs/modem/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && isatty(fd)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
