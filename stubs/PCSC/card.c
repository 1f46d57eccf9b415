/* Stand-in for the smart card: connects to vsmartcard's vpcd (TCP localhost:35963, or the port given) as an
 * inserted card and answers it (vpcd protocol: 2-byte big-endian length, then data; 1-byte commands 0 off,
 * 1 on, 2 reset, 4 ATR; other data is an APDU). SELECT answers 90 00, other instructions 6D 00.
 * Ends on SIGTERM or when vpcd closes; the closed connection is the card's removal. */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

static int io(int fd, unsigned char *buf, int len, int out)
{
    for (int done = 0, n; done < len; done += n)
    {
        n = out ? write(fd, buf + done, len - done) : read(fd, buf + done, len - done);
        if (n <= 0)
            return -1;
    }
    return 0;
}

static int reply(int fd, const unsigned char *data, int len)
{
    unsigned char buf[2 + 32] = {len >> 8, len & 0xff};
    for (int i = 0; i < len; i++)
        buf[2 + i] = data[i];
    return io(fd, buf, 2 + len, 1);
}

int main(int argc, char **argv)
{
    static const unsigned char atr[] = {0x3b, 0x02, 0x14, 0x50}, ok[] = {0x90, 0x00}, bad[] = {0x6d, 0x00};
    struct sockaddr_in addr = {.sin_family = AF_INET, .sin_port = htons(argc > 1 ? atoi(argv[1]) : 35963)};
    unsigned char buf[65536];
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    inet_pton(AF_INET, "127.0.0.1", &addr.sin_addr);
    for (int tries = 0; connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0; tries++)
    {
        if (tries == 50)
        {
            perror("card: vpcd not reachable");
            return 1;
        }
        usleep(100000);
    }
    while (io(fd, buf, 2, 0) == 0)
    {
        int len = buf[0] << 8 | buf[1];
        if (io(fd, buf, len, 0) != 0)
            break;
        if (len == 1 && buf[0] == 4)
            reply(fd, atr, sizeof atr);
        else if (len >= 4)
            reply(fd, buf[1] == 0xa4 ? ok : bad, 2);
        else if (len != 1)
            reply(fd, bad, 2);
    }
    return 0;
}
