/* Stand-in for a USB instrument (E1, E3) or the Bluegiga BLED112 dongle on Linux/Mono.
   "device E1|E3|BLE" opens a pseudo-terminal, adds its line "<PNPDeviceID>\t<Name>" to the
   port list named by $SOLLABEX_PORTS (what the WMI and USBClassLibrary stand-ins read) while
   it runs, and removes it on EOF on stdin, SIGINT or SIGTERM.
   Everything the program writes on the port is printed in hex and text; each line typed on
   stdin is sent to the program followed by CR LF ("12.5" -> "12.5\r\n"). A line starting with
   "x " is sent as raw hex bytes instead ("x 00 01 06 00" -> 4 bytes, no CR LF), for the dongle.
   Build: gcc -o device device.c */
#define _GNU_SOURCE
#include <ctype.h>
#include <fcntl.h>
#include <libgen.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <termios.h>
#include <unistd.h>

static volatile sig_atomic_t stop;
static void on_signal(int sig) { (void)sig; stop = 1; }

/* Rewrites the list without the line `drop` and with the line `add` (either may be NULL).
   The new list is written to a temp file and renamed, so readers never see a half list;
   writers are serialised with flock on the list's directory. */
static void update_list(const char *list, const char *drop, const char *add)
{
    char dir[4096], tmp[4200], line[1024];
    snprintf(dir, sizeof dir, "%s", list);
    int dfd = open(dirname(dir), O_RDONLY);
    if (dfd >= 0) flock(dfd, LOCK_EX);
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", list, (int)getpid());
    FILE *in = fopen(list, "r"), *out = fopen(tmp, "w");
    if (out) {
        while (in && fgets(line, sizeof line, in))
            if (!drop || strcmp(line, drop) != 0) fputs(line, out);
        if (add) fputs(add, out);
        fclose(out);
        if (rename(tmp, list) != 0) perror("device: rename");
    } else perror("device: list");
    if (in) fclose(in);
    if (dfd >= 0) close(dfd); /* releases the lock */
}

int main(int argc, char **argv)
{
    const char *vidpid, *label;
    if (argc == 2 && !strcmp(argv[1], "E1"))       vidpid = "VID_0483&PID_5740", label = "USB Serial Device";
    else if (argc == 2 && !strcmp(argv[1], "E3"))  vidpid = "VID_0525&PID_A4A7", label = "USB Serial Device";
    else if (argc == 2 && !strcmp(argv[1], "BLE")) vidpid = "VID_2458&PID_0001", label = "Bluegiga Bluetooth Low Energy";
    else { fprintf(stderr, "usage: device E1|E3|BLE   (port list: $SOLLABEX_PORTS)\n"); return 2; }

    int m = posix_openpt(O_RDWR | O_NOCTTY);
    if (m < 0 || grantpt(m) || unlockpt(m)) { perror("device: pty"); return 1; }
    char pts[64];
    snprintf(pts, sizeof pts, "%s", ptsname(m));
    /* Our own slave fd: keeps the master from reading EIO while the program has the port closed. */
    int s = open(pts, O_RDWR | O_NOCTTY);
    struct termios t;
    if (s < 0 || tcgetattr(s, &t)) { perror("device: slave"); return 1; }
    cfmakeraw(&t);
    tcsetattr(s, TCSANOW, &t);

    char entry[256];
    snprintf(entry, sizeof entry, "USB\\%s\\SB%08d\t%s (%s)\n", vidpid, (int)getpid(), label, pts);
    const char *list = getenv("SOLLABEX_PORTS");
    if (list && *list) update_list(list, NULL, entry);
    else fprintf(stderr, "device: SOLLABEX_PORTS not set, port not listed\n");

    struct sigaction sa = {0};
    sa.sa_handler = on_signal; /* no SA_RESTART: poll returns EINTR */
    sigaction(SIGINT, &sa, NULL);
    sigaction(SIGTERM, &sa, NULL);
    signal(SIGPIPE, SIG_IGN);
    setvbuf(stdout, NULL, _IOLBF, 0);
    setvbuf(stdin, NULL, _IONBF, 0); /* no lines hidden in a stdio buffer from poll */
    printf("%s on %s\n%s", argv[1], pts, entry);

    char buf[4096];
    while (!stop) {
        struct pollfd p[2] = { { m, POLLIN, 0 }, { 0, POLLIN, 0 } };
        if (poll(p, 2, -1) < 0) continue; /* EINTR: stop is checked */
        if (p[0].revents & POLLIN) {      /* from the program */
            ssize_t n = read(m, buf, sizeof buf);
            if (n > 0) {
                printf("<- %zd bytes:", n);
                for (ssize_t i = 0; i < n; i++) printf(" %02X", (unsigned char)buf[i]);
                printf("  \"");
                for (ssize_t i = 0; i < n; i++) {
                    unsigned char c = buf[i];
                    if (c == '\r') printf("\\r"); else if (c == '\n') printf("\\n");
                    else putchar(isprint(c) ? c : '.');
                }
                printf("\"\n");
            }
        }
        if (p[1].revents & (POLLIN | POLLHUP)) { /* typed lines, to the program */
            if (!fgets(buf, sizeof buf - 2, stdin)) break; /* EOF */
            buf[strcspn(buf, "\r\n")] = 0;
            size_t n = strlen(buf);
            if (buf[0] == 'x' && buf[1] == ' ') { /* raw hex bytes */
                char *q = buf + 2, *e;
                n = 0;
                for (long v; (v = strtol(q, &e, 16)), e != q; q = e) buf[n++] = (char)v;
            } else {
                memcpy(buf + n, "\r\n", 2);
                n += 2;
            }
            if (write(m, buf, n) != (ssize_t)n) perror("device: write");
            else printf("-> %zu bytes sent\n", n);
        }
    }
    if (list && *list) update_list(list, entry, NULL);
    printf("%s on %s removed\n", argv[1], pts);
    return 0;
}
