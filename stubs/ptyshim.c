/* Stand-in for a real serial port's modem lines and line settings (LD_PRELOAD library, Linux).
   Mono's SerialPort.Open always reads and sets DTR/RTS (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC);
   a pseudo-terminal refuses those with ENOTTY, so Open fails. This wraps ioctl so those four
   succeed on a terminal when the real call fails with ENOTTY (TIOCMGET then reads 0).
   It also wraps tcsetattr: a pty keeps CS8 and no parity whatever is asked, and glibc reports
   that as EINVAL when nothing else changed (so every second 7E1 open failed); on a pty slave
   that EINVAL is ignored.
   Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl   Use: LD_PRELOAD=/path/ptyshim.so mono ... */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>
#include <unistd.h>

int ioctl(int fd, unsigned long req, ...) /* glibc's prototype */
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == -1 && errno == ENOTTY &&
        (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC) && isatty(fd)) {
        if (req == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}

int tcsetattr(int fd, int action, const struct termios *t)
{
    static int (*real)(int, int, const struct termios *);
    struct stat st;
    if (!real)
        real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int r = real(fd, action, t);
    if (r == -1 && errno == EINVAL && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) &&
        major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) /* Unix98 pty slave */
        return 0;
    return r;
}
