/*
 * Stand-in for a serial port's modem lines on a pseudo-terminal (LD_PRELOAD library).
 * A pseudo-terminal has no RTS/DTR/CTS/DSR/CD, and refuses the modem-line ioctls that mono's
 * SerialPort uses. Where the real ioctl fails with ENOTTY for TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC,
 * this keeps the lines itself in two files per port, in $IXVALIN_MODEMLINES (default
 * /tmp/ixvalin-modemlines), named after the port with '/' as '_':
 *   <port>.host    RTS/DTR as the program set them (TIOCM_* bits, decimal), read by the stand-in,
 *                  and <port>.host.log, every setting in turn;
 *                  and HOST_BREAK while the program sends a break (mono's BreakState = true calls
 *                  tcsendbreak, which a pseudo-terminal ignores; kept here for its 0.25 s);
 *   <port>.device  CTS/DSR/CD/RI as the stand-in sets them, read here.
 * Build: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <termios.h>
#include <unistd.h>

#define HOST_BREAK 0x10000

static int (*real_ioctl)(int, unsigned long, ...);

static void state_path(int fd, const char *suffix, char *out, size_t size)
{
    const char *dir = getenv("IXVALIN_MODEMLINES");
    char name[256];
    if (!dir || !*dir)
        dir = "/tmp/ixvalin-modemlines";
    mkdir(dir, 0777);
    if (ttyname_r(fd, name, sizeof name) != 0)
        snprintf(name, sizeof name, "fd%d", fd);
    for (char *c = name; *c; c++)
        if (*c == '/')
            *c = '_';
    snprintf(out, size, "%s/%s.%s", dir, name, suffix);
}

static int read_bits(int fd, const char *suffix)
{
    char path[512];
    int bits = 0;
    state_path(fd, suffix, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (f) {
        if (fscanf(f, "%d", &bits) != 1)
            bits = 0;
        fclose(f);
    }
    return bits;
}

static void write_host_bits(int fd, int bits)
{
    char path[512], tmp[520];
    state_path(fd, "host", path, sizeof path);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "w");
    if (f) {
        fprintf(f, "%d\n", bits & (TIOCM_RTS | TIOCM_DTR | HOST_BREAK));
        fclose(f);
        rename(tmp, path);
    }
    snprintf(tmp, sizeof tmp, "%s.log", path);
    f = fopen(tmp, "a");
    if (f) {
        fprintf(f, "%d\n", bits & (TIOCM_RTS | TIOCM_DTR | HOST_BREAK));
        fclose(f);
    }
}

static int is_pty(int fd)
{
    char name[64];
    return ttyname_r(fd, name, sizeof name) == 0 && strncmp(name, "/dev/pts/", 9) == 0;
}

int tcsendbreak(int fd, int duration)
{
    static int (*real_tcsendbreak)(int, int);
    if (!real_tcsendbreak)
        real_tcsendbreak = (int (*)(int, int))dlsym(RTLD_NEXT, "tcsendbreak");
    int rc = real_tcsendbreak(fd, duration);
    if (rc == 0 && is_pty(fd)) {
        write_host_bits(fd, read_bits(fd, "host") | HOST_BREAK);
        usleep(250000);
        write_host_bits(fd, read_bits(fd, "host") & ~HOST_BREAK);
    }
    return rc;
}

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == 0 || errno != ENOTTY)
        return rc;
    int *bits = (int *)arg;
    int host = read_bits(fd, "host");
    switch (request) {
    case TIOCMGET:
        *bits = (host & ~HOST_BREAK) | (read_bits(fd, "device") & ~(TIOCM_RTS | TIOCM_DTR));
        return 0;
    case TIOCMSET:
        write_host_bits(fd, (host & HOST_BREAK) | (*bits & ~HOST_BREAK));
        return 0;
    case TIOCMBIS:
        write_host_bits(fd, host | *bits);
        return 0;
    case TIOCMBIC:
        write_host_bits(fd, host & ~*bits);
        return 0;
    }
    return rc;
}
