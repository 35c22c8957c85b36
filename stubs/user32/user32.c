/* Stand-in for Windows' user32.dll, which is not on these machines: only the calls that the
 * library imports and runs. Built into libuser32.so beside the library, where Mono looks for it.
 * A DDE conversation runs over a Unix-domain socket that its service and topic name; a command is
 * sent as one line, and the server answers each line with one byte: A when it took the command. */
#include <ctype.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define XTYP_EXECUTE 0x4050
#define TIMEOUT_ASYNC 0xFFFFFFFF

typedef struct
{
    int fd;
    /* Commands sent whose acknowledgement has not been read yet. */
    unsigned pending;
} conversation;

/* No window messages are ever posted in this process, so the queue is always empty. */
int PeekMessage(void *msg, void *hwnd, unsigned int min, unsigned int max, unsigned int remove)
{
    return 0;
}

/* The socket of a service and topic, which DDE compares case-insensitively. */
void dde_address(struct sockaddr_un *addr, const char *service, const char *topic)
{
    char *c;

    memset(addr, 0, sizeof *addr);
    addr->sun_family = AF_UNIX;
    snprintf(addr->sun_path, sizeof addr->sun_path, "/tmp/dde.%s.%s", service, topic);
    for (c = addr->sun_path; *c; c++)
    {
        *c = tolower((unsigned char)*c);
    }
}

/* A client-only instance never calls its callback. */
unsigned int DdeInitialize(unsigned int *instance, void *callback, unsigned int commands, unsigned int reserved)
{
    static unsigned int instances = 0;

    *instance = ++instances;
    return 0;
}

char *DdeCreateStringHandle(unsigned int instance, const char *text, int codePage)
{
    return strdup(text);
}

int DdeFreeStringHandle(unsigned int instance, char *handle)
{
    free(handle);
    return 1;
}

/* Returns NULL when no server listens on the service and topic. */
conversation *DdeConnect(unsigned int instance, const char *service, const char *topic, void *context)
{
    struct sockaddr_un addr;
    conversation *conv;
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);

    dde_address(&addr, service, topic);
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0)
    {
        close(fd);
        return NULL;
    }

    conv = calloc(1, sizeof *conv);
    conv->fd = fd;
    return conv;
}

/* Sends an execute command. TIMEOUT_ASYNC returns once it is sent; any other timeout waits that
 * many milliseconds for the server to answer it. NULL when it is not sent, answered or taken. */
void *DdeClientTransaction(const char *data, unsigned int size, conversation *conv, void *item,
                           unsigned int format, unsigned int type, unsigned int timeout, unsigned int *result)
{
    char ack;

    *result = 0;
    if (conv == NULL || type != XTYP_EXECUTE
        || send(conv->fd, data, size, MSG_NOSIGNAL) != (ssize_t)size || send(conv->fd, "\n", 1, MSG_NOSIGNAL) != 1)
    {
        return NULL;
    }

    conv->pending++;
    while (timeout != TIMEOUT_ASYNC && conv->pending > 0)
    {
        struct pollfd p = { conv->fd, POLLIN, 0 };

        if (poll(&p, 1, (int)timeout) <= 0 || recv(conv->fd, &ack, 1, 0) != 1)
        {
            return NULL;
        }
        conv->pending--;
    }
    return timeout == TIMEOUT_ASYNC || ack == 'A' ? (void *)1 : NULL;
}

/* An execute transaction returns no data to free. */
int DdeFreeDataHandle(void *data)
{
    return 1;
}

int DdeDisconnect(conversation *conv)
{
    close(conv->fd);
    free(conv);
    return 1;
}

int DdeUninitialize(unsigned int instance)
{
    return 1;
}
