/* Stand-in for the serial-port driver behaviour that Mono's SerialPort expects and a pty
 * (the virtual serial port of socat) lacks. Preloaded with LD_PRELOAD into the program that
 * opens the port:
 * - the modem-line ioctls (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) that a pty refuses with
 *   ENOTTY are answered from modem bits kept here, so SerialPort.Open succeeds;
 * - the single-descriptor POLLIN poll that directly follows a FIONREAD of 0 on the same
 *   descriptor is answered at once as readable, so the zero-byte read behind ReadExisting on an
 *   empty buffer returns "" as on Windows instead of waiting for the read timeout.
 * Everything else goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096

static int modem_bits[MAX_FD];
static __thread int empty_fd = -1;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (request == FIONREAD) {
        empty_fd = (result == 0 && arg && *(int *)arg == 0) ? fd : -1;
        return result;
    }
    empty_fd = -1;
    if (result == -1 && errno == ENOTTY && fd >= 0 && fd < MAX_FD && isatty(fd)) {
        int *bits = (int *)arg;
        switch (request) {
        case TIOCMGET: *bits = modem_bits[fd]; return 0;
        case TIOCMSET: modem_bits[fd] = *bits; return 0;
        case TIOCMBIS: modem_bits[fd] |= *bits; return 0;
        case TIOCMBIC: modem_bits[fd] &= ~*bits; return 0;
        }
    }
    return result;
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);
    int fd = empty_fd;
    empty_fd = -1;
    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    if (nfds == 1 && fd >= 0 && fds[0].fd == fd && (fds[0].events & POLLIN)) {
        fds[0].revents = POLLIN;
        return 1;
    }
    return real_poll(fds, nfds, timeout);
}
