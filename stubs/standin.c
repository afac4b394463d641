/* Stand-in, not the real program: plays the application etp.exe and the servers
 * ETP_server_default.exe, ETP_server_message.exe, ETP_server_value.exe, which the
 * updater starts and stops. Built under each of those names. It appends the name it
 * was started as and its arguments to standin.log in its own folder, then stays
 * running for 30 s unless it is killed. It has no window: as CloseMainWindow can't
 * close it on Windows, the SIGTERM that Mono sends for it is ignored. */
#include <libgen.h>
#include <signal.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[PATH_MAX];
    signal(SIGTERM, SIG_IGN);
    ssize_t n = readlink("/proc/self/exe", path, sizeof path - 16);
    if (n < 0)
        return 1;
    path[n] = 0;
    strcat(dirname(path), "/standin.log");
    FILE *log = fopen(path, "a");
    if (!log)
        return 1;
    fputs(basename(argv[0]), log);
    for (int i = 1; i < argc; i++)
        fprintf(log, " %s", argv[i]);
    fputc('\n', log);
    fclose(log);
    sleep(30);
    return 0;
}
