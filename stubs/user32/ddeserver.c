/* Stand-in for a DDE server program: "ddeserver <service> <topic> <file>" serves that service and
 * topic over the socket that user32.c's DdeConnect looks for, appends each execute command it
 * receives to <file>, one a line, and acknowledges it, or refuses it when it cannot be written.
 * Built with user32.c, which names the socket. */
#include <poll.h>
#include <stdio.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define CLIENTS 16

void dde_address(struct sockaddr_un *addr, const char *service, const char *topic);

int main(int argc, char **argv)
{
    struct sockaddr_un addr;
    struct pollfd fds[CLIENTS + 1];
    int n = 1, i, j;
    char buf[4096];
    const char *ack;
    ssize_t got;
    FILE *file;

    if (argc != 4)
    {
        fprintf(stderr, "usage: ddeserver <service> <topic> <file>\n");
        return 2;
    }

    dde_address(&addr, argv[1], argv[2]);
    unlink(addr.sun_path);
    fds[0].fd = socket(AF_UNIX, SOCK_STREAM, 0);
    fds[0].events = POLLIN;
    file = fopen(argv[3], "a");
    if (file == NULL || bind(fds[0].fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(fds[0].fd, CLIENTS) != 0)
    {
        perror("ddeserver");
        return 1;
    }

    for (;;)
    {
        poll(fds, n, -1);
        if ((fds[0].revents & POLLIN) && n <= CLIENTS)
        {
            fds[n].fd = accept(fds[0].fd, NULL, NULL);
            fds[n++].events = POLLIN;
        }

        for (i = 1; i < n; i++)
        {
            if (fds[i].revents == 0)
            {
                continue;
            }

            got = recv(fds[i].fd, buf, sizeof buf, 0);
            if (got <= 0)
            {
                close(fds[i].fd);
                fds[i--] = fds[--n];
                continue;
            }

            /* Each command is answered once its whole line is in the file, or could not be written. */
            fwrite(buf, 1, got, file);
            ack = fflush(file) == 0 && !ferror(file) ? "A" : "N";
            for (j = 0; j < got; j++)
            {
                if (buf[j] == '\n')
                {
                    send(fds[i].fd, ack, 1, MSG_NOSIGNAL);
                }
            }
        }
    }
}
