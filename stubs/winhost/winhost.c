/*
 * winhost: stand-in for the parts of the Windows host that Mono lacks here, loaded with LD_PRELOAD.
 *
 * 1. Serial ports on pseudo-terminals. Mono's SerialPort sets the modem lines (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC)
 *    and, for a baud rate termios cannot name (such as 250000), a custom divisor (TIOCGSERIAL/TIOCSSERIAL). A
 *    pseudo-terminal refuses these ioctls; here they are answered as a serial port would: the modem lines are kept
 *    per descriptor, and the serial settings report a 24 MHz base clock and keep the divisor that was set.
 * 2. kernel32's MoveFileExW: renames a file, with the flags' meaning (replace an existing target only with
 *    MOVEFILE_REPLACE_EXISTING, copy across file systems with MOVEFILE_COPY_ALLOWED, sync with
 *    MOVEFILE_WRITE_THROUGH; MOVEFILE_DELAY_UNTIL_REBOOT is not possible here and fails).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <linux/serial.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_FDS 1024
static int modem_lines[MAX_FDS];
static struct serial_struct serial_settings[MAX_FDS];

static int is_pty(int fd)
{
    char path[64], target[256];
    ssize_t n;
    snprintf(path, sizeof path, "/proc/self/fd/%d", fd);
    n = readlink(path, target, sizeof target - 1);
    if (n < 0) return 0;
    target[n] = 0;
    return strncmp(target, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    rc = real_ioctl(fd, request, arg);
    if (rc == 0 || fd < 0 || fd >= MAX_FDS || !is_pty(fd)) return rc;

    switch (request)
    {
    case TIOCMGET:
        *(int *)arg = modem_lines[fd];
        return 0;
    case TIOCMSET:
        modem_lines[fd] = *(int *)arg;
        return 0;
    case TIOCMBIS:
        modem_lines[fd] |= *(int *)arg;
        return 0;
    case TIOCMBIC:
        modem_lines[fd] &= ~*(int *)arg;
        return 0;
    case TIOCGSERIAL:
        if (serial_settings[fd].baud_base == 0) serial_settings[fd].baud_base = 24000000;
        *(struct serial_struct *)arg = serial_settings[fd];
        return 0;
    case TIOCSSERIAL:
        serial_settings[fd] = *(struct serial_struct *)arg;
        return 0;
    }
    return rc;
}

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_COPY_ALLOWED 0x2
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4
#define MOVEFILE_WRITE_THROUGH 0x8

static void to_utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; *w && n + 4 < size; w++)
    {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static int copy_file(const char *from, const char *to, int sync)
{
    char buf[65536];
    ssize_t n;
    struct stat st;
    int in = open(from, O_RDONLY), out;
    if (in < 0) return -1;
    fstat(in, &st);
    out = open(to, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 0777);
    if (out < 0) { close(in); return -1; }
    while ((n = read(in, buf, sizeof buf)) > 0)
        if (write(out, buf, n) != n) { n = -1; break; }
    if (sync) fsync(out);
    close(in);
    close(out);
    return n < 0 ? -1 : unlink(from);
}

int MoveFileExW(const uint16_t *existing, const uint16_t *target, uint32_t flags)
{
    char from[4096], to[4096];
    struct stat st;

    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) { errno = ENOSYS; return 0; }
    to_utf8(existing, from, sizeof from);
    to_utf8(target, to, sizeof to);
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(to, &st) == 0) { errno = EEXIST; return 0; }
    if (rename(from, to) == 0)
    {
        if (flags & MOVEFILE_WRITE_THROUGH) sync();
        return 1;
    }
    if (errno == EXDEV && (flags & MOVEFILE_COPY_ALLOWED))
        return copy_file(from, to, flags & MOVEFILE_WRITE_THROUGH) == 0;
    return 0;
}
