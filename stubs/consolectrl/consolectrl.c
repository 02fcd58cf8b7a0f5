/*
 * Stand-in for the console control handler calls of the Windows kernel32.dll, built as
 * libconsolectrl.so for Mono. Torlanex.dll.config maps kernel32's SetConsoleCtrlHandler here.
 * On SIGINT (Ctrl+C) the registered handlers are called with CTRL_C_EVENT (0) on a thread of
 * their own, the last registered first, until one returns TRUE; when none does, the process ends
 * by SIGINT as it would without a handler.
 */
#include <pthread.h>
#include <signal.h>
#include <string.h>
#include <unistd.h>

typedef int (*HandlerRoutine)(unsigned int ctrlType);

static HandlerRoutine handlers[64];
static int handlerCount;
static int signalPipe[2];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void onSignal(int signal)
{
    char c = 0;
    (void)!write(signalPipe[1], &c, 1);
}

static void *dispatch(void *unused)
{
    char c;
    while (read(signalPipe[0], &c, 1) == 1)
    {
        HandlerRoutine called[64];
        int handled = 0;
        pthread_mutex_lock(&lock);
        int count = handlerCount;
        memcpy(called, handlers, sizeof handlers);
        pthread_mutex_unlock(&lock);
        for (int i = count - 1; i >= 0 && !handled; i--)
            handled = called[i](0);
        if (!handled)
        {
            signal(SIGINT, SIG_DFL);
            raise(SIGINT);
        }
    }
    return NULL;
}

/* add: appends the handler; otherwise removes its last registration. */
int SetConsoleCtrlHandler(HandlerRoutine routine, int add)
{
    int done = 0;
    pthread_mutex_lock(&lock);
    if (!signalPipe[1])
    {
        pthread_t thread;
        if (pipe(signalPipe) == 0 && pthread_create(&thread, NULL, dispatch, NULL) == 0)
            signal(SIGINT, onSignal);
    }
    if (add && handlerCount < 64)
    {
        handlers[handlerCount++] = routine;
        done = 1;
    }
    for (int i = handlerCount - 1; !add && i >= 0 && !done; i--)
        if (handlers[i] == routine)
        {
            memmove(&handlers[i], &handlers[i + 1], (--handlerCount - i) * sizeof(HandlerRoutine));
            done = 1;
        }
    pthread_mutex_unlock(&lock);
    return done;
}
