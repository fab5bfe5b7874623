/* Stand-in for Kernel32's SetConsoleCtrlHandler, the one Windows call of the launcher, built as
   libKernel32.so beside it. It keeps the handler and, on SIGINT, SIGTERM or SIGHUP, calls it with
   the matching console event from a thread of its own, never from inside the signal handler. A
   signal that no handler takes ends the process as it would have without one. */
#include <pthread.h>
#include <signal.h>
#include <stddef.h>
#include <unistd.h>

enum { CTRL_C_EVENT = 0, CTRL_CLOSE_EVENT = 2, CTRL_SHUTDOWN_EVENT = 6 };

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine handler;
static int signalPipe[2] = { -1, -1 };

static void OnSignal(int sig)
{
    unsigned char signalNumber = (unsigned char)sig;
    (void)write(signalPipe[1], &signalNumber, 1);
}

static void *DispatchSignals(void *unused)
{
    unsigned char sig;
    while (read(signalPipe[0], &sig, 1) == 1)
    {
        int ctrlType = sig == SIGINT ? CTRL_C_EVENT : sig == SIGHUP ? CTRL_CLOSE_EVENT : CTRL_SHUTDOWN_EVENT;
        HandlerRoutine routine = handler;
        if (routine == NULL || !routine(ctrlType))
        {
            signal(sig, SIG_DFL);
            raise(sig);
        }
    }
    return NULL;
}

int SetConsoleCtrlHandler(HandlerRoutine routine, int add)
{
    if (signalPipe[0] < 0)
    {
        pthread_t dispatcher;
        struct sigaction action = { 0 };
        if (pipe(signalPipe) != 0 || pthread_create(&dispatcher, NULL, DispatchSignals, NULL) != 0)
        {
            return 0;
        }
        action.sa_handler = OnSignal;
        sigaction(SIGINT, &action, NULL);
        sigaction(SIGTERM, &action, NULL);
        sigaction(SIGHUP, &action, NULL);
    }
    if (add)
    {
        handler = routine;
    }
    else if (handler == routine)
    {
        handler = NULL;
    }
    return 1;
}
