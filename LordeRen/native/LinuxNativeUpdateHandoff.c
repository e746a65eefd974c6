/*
 * LinuxNativeUpdateHandoff: the native half of the Linux client update, built by LordeRen.csproj
 * into LinuxNativeUpdateHandoff.so beside the program.
 *
 * LinuxProcessUtilities.NativeUpdateHandoffExecve calls wait_handoff_execve(argv, envp, pid): it
 * waits until the update script (pid) has ended, then replaces this process with argv (the newly
 * installed client) and envp through execve. It returns only when execve fails.
 */
#include <errno.h>
#include <signal.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

int wait_handoff_execve(char **argv, char **envp, int pid)
{
    int status;
    pid_t res;

    do {
        res = waitpid(pid, &status, 0);
    } while (res == -1 && errno == EINTR);

    // ECHILD: the script is not our child, or the runtime's own SIGCHLD handling reaped it first,
    // so poll until the pid is gone.
    if (res == -1) {
        struct timespec delay = { 0, 10 * 1000 * 1000 };
        while (kill(pid, 0) == 0 || errno == EPERM) {
            nanosleep(&delay, NULL);
        }
    }

    return execve(argv[0], argv, envp);
}
