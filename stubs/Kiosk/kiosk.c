/* Stand-in for the kiosk program (the host program the kiosk SDK talks to, with its signing display).
   Serves the pipe "KioskSdk" as the Unix socket /tmp/CoreFxPipe_KioskSdk to one client at a time (a
   second one gets "BUSY"), prints to stdout each command it is sent with its arguments, and answers
   each with an "R" line; GetMetaData gets the size of the X screen named by SignScreenIndex in
   config/_global.xml beside it (the number after XVFB; screen 1 of $DISPLAY is the second Xvfb screen),
   or nothing when that screen is missing (no signing device). Each line written to the FIFO "input"
   beside it ("Name [p1 [p2]]") is sent to the client as the event "E<tab>Name<tab>p1<tab>p2". */
#include <X11/Xlib.h>
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define SOCKET_PATH "/tmp/CoreFxPipe_KioskSdk"
#define BUF 65536

static const char *events[] = { "PdfAccept", "PdfReject", "SignatureFieldSigned", "SignatureBiometricVerification",
    "SignatureNoSignatureBoxBiometricVerification", "SignatureSigningFailed", "SdkError", "FormScreenReturnCode", 0 };
static int client = -1, width, height;
static char cbuf[BUF], fbuf[BUF];
static size_t clen, flen;

static void send_line(const char *s)
{
    if (client >= 0 && write(client, s, strlen(s)) < 0)
        perror("kiosk: write");
}

static void escape(char *out, const char *in, size_t max)
{
    size_t n = 0;
    for (; *in && n + 3 < max; in++)
    {
        if (*in == '\\' || *in == '\t')
        {
            out[n++] = '\\';
            out[n++] = *in == '\t' ? 't' : '\\';
        }
        else
            out[n++] = *in;
    }
    out[n] = 0;
}

static void unescape(char *s)
{
    char *o = s;
    for (; *s; s++)
    {
        if (*s == '\\' && s[1])
        {
            s++;
            *o++ = *s == 'n' ? '\n' : *s == 't' ? '\t' : *s == 'r' ? '\r' : *s;
        }
        else
            *o++ = *s;
    }
    *o = 0;
}

static void drop_client(const char *why)
{
    close(client);
    client = -1;
    clen = 0;
    printf("Client %s\n", why);
    fflush(stdout);
}

static void command(char *line)
{
    char *args[16] = { line }, *p = line, reply[64] = "R\n";
    int n = 0;
    while (p && n < 16)
    {
        args[n++] = p;
        if ((p = strchr(p, '\t')))
            *p++ = 0;
    }
    for (int i = 0; i < n; i++)
        unescape(args[i]);
    if (!strcmp(args[0], "GetMetaData"))
    {
        if (width > 0)
            snprintf(reply, sizeof reply, "R\t%d\t%d\n", width, height);
        send_line(reply);
        return;
    }
    fputs(args[0], stdout);
    for (int i = 1; i < n; i++)
        printf(strchr(args[i], '\n') ? "\n%s" : " %s", args[i]);
    printf("\n");
    fflush(stdout);
    send_line(reply);
    if (!strcmp(args[0], "Disconnect"))
        drop_client("disconnected");
}

static void event(char *line)
{
    char *name = strtok(line, " "), *p1 = strtok(NULL, " "), *p2 = strtok(NULL, "");
    char msg[BUF], a[BUF / 4], b[BUF / 4];
    int known = 0;
    if (!name)
        return;
    for (int i = 0; events[i]; i++)
        known |= !strcmp(events[i], name);
    if (!known)
        printf("Unknown event: %s\n", name);
    else if (client < 0)
        printf("No client for event: %s\n", name);
    else
    {
        escape(a, p1 ? p1 : "", sizeof a);
        escape(b, p2 ? p2 : "", sizeof b);
        snprintf(msg, sizeof msg, "E\t%s%s%s%s%s\n", name, p1 ? "\t" : "", p1 ? a : "", p2 ? "\t" : "", p2 ? b : "");
        send_line(msg);
        printf("Event: %s %s %s\n", name, p1 ? p1 : "", p2 ? p2 : "");
    }
    fflush(stdout);
}

/* Reads what fd has, hands each complete line to handle; returns 0 at end of input. */
static int read_lines(int fd, char *buf, size_t *len, void (*handle)(char *))
{
    ssize_t r = read(fd, buf + *len, BUF - 1 - *len);
    char *nl;
    if (r <= 0)
        return r < 0 && errno == EAGAIN;
    *len += r;
    buf[*len] = 0;
    while ((nl = memchr(buf, '\n', *len)))
    {
        size_t used = nl - buf + 1;
        *nl = 0;
        if (nl > buf && nl[-1] == '\r')
            nl[-1] = 0;
        handle(buf);
        if (buf == cbuf && client < 0)
            return 1;
        memmove(buf, nl + 1, *len - used);
        *len -= used;
    }
    if (*len == BUF - 1)
        *len = 0;
    return 1;
}

static int sign_screen(const char *dir)
{
    char path[PATH_MAX + 32], xml[8192], *s, *e;
    snprintf(path, sizeof path, "%s/config/_global.xml", dir);
    FILE *f = fopen(path, "r");
    size_t n = f ? fread(xml, 1, sizeof xml - 1, f) : 0;
    if (f)
        fclose(f);
    xml[n] = 0;
    if (!(s = strstr(xml, "<SignScreenIndex>")) || !(e = strstr(s, "</SignScreenIndex>")))
        return -1;
    while (e > s && !isdigit((unsigned char)e[-1]))
        e--;
    while (e > s && isdigit((unsigned char)e[-1]))
        e--;
    return isdigit((unsigned char)*e) ? atoi(e) : -1;
}

int main(void)
{
    char dir[PATH_MAX], path[PATH_MAX + 8];
    ssize_t n = readlink("/proc/self/exe", dir, sizeof dir - 1);
    dir[n > 0 ? n : 0] = 0;
    *(strrchr(dir, '/') ? strrchr(dir, '/') : dir) = 0;
    signal(SIGPIPE, SIG_IGN);

    int screen = sign_screen(dir);
    Display *d = XOpenDisplay(NULL);
    if (d && screen >= 0 && screen < ScreenCount(d))
    {
        width = DisplayWidth(d, screen);
        height = DisplayHeight(d, screen);
    }
    if (d)
        XCloseDisplay(d);

    snprintf(path, sizeof path, "%s/input", dir);
    if (mkfifo(path, 0666) < 0 && errno != EEXIST)
    {
        perror("kiosk: mkfifo");
        return 1;
    }
    int fifo = open(path, O_RDWR | O_NONBLOCK);

    struct sockaddr_un addr = { .sun_family = AF_UNIX, .sun_path = SOCKET_PATH };
    int server = socket(AF_UNIX, SOCK_STREAM, 0);
    unlink(SOCKET_PATH);
    if (fifo < 0 || server < 0 || bind(server, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(server, 4) < 0)
    {
        perror("kiosk");
        return 1;
    }
    printf("Listening on %s, screen %d: %dx%d (0x0: no signing device), events from %s\n", SOCKET_PATH, screen, width, height, path);
    fflush(stdout);

    for (;;)
    {
        struct pollfd p[3] = { { server, POLLIN, 0 }, { fifo, POLLIN, 0 }, { client, POLLIN, 0 } };
        if (poll(p, client >= 0 ? 3 : 2, -1) < 0)
            continue;
        if (p[0].revents & POLLIN)
        {
            int c = accept(server, NULL, NULL);
            if (c >= 0 && client >= 0)
            {
                if (write(c, "BUSY\n", 5) < 0)
                    perror("kiosk: write");
                close(c);
                printf("Refused a second client\n");
            }
            else if (c >= 0)
            {
                client = c;
                send_line("READY\n");
                printf("Client connected\n");
            }
            fflush(stdout);
        }
        if (p[1].revents & POLLIN)
            read_lines(fifo, fbuf, &flen, event);
        if (client >= 0 && p[2].revents & (POLLIN | POLLHUP | POLLERR) && !read_lines(client, cbuf, &clen, command))
            drop_client("gone");
    }
}
