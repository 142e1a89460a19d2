/* Stand-in for the three kernel32 named-pipe calls that PipeServer makes, for Linux
 * under Mono (load it with LD_PRELOAD). A pipe \\.\pipe\NAME is a Unix socket of type
 * SOCK_SEQPACKET at $TMPDIR/NAME (/tmp when TMPDIR is unset), so that each WriteFile
 * reaches the client as one message. A handle is the socket's file descriptor. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

intptr_t CreateNamedPipe(const char *name, int access, int mode, int maxInstances,
                         int outBufferSize, int inBufferSize, int defaultTimeout, void *security)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    const char *dir = getenv("TMPDIR");
    const char *base = strrchr(name, '\\');
    snprintf(addr.sun_path, sizeof addr.sun_path, "%s/%s", dir ? dir : "/tmp", base ? base + 1 : name);
    int fd = socket(AF_UNIX, SOCK_SEQPACKET, 0);
    if (fd < 0)
        return -1;
    unlink(addr.sun_path);
    if (bind(fd, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(fd, 1) < 0) {
        int err = errno;
        close(fd);
        errno = err;
        return -1;
    }
    return fd;
}

int ConnectNamedPipe(intptr_t pipe, void *overlapped)
{
    int client = accept((int)pipe, NULL, NULL);
    if (client < 0)
        return 0;
    dup2(client, (int)pipe);
    close(client);
    return 1;
}

int WriteFile(intptr_t file, const void *buffer, int count, int *written, void *overlapped)
{
    ssize_t n = send((int)file, buffer, count, MSG_NOSIGNAL);
    *written = n < 0 ? 0 : (int)n;
    return n >= 0;
}
