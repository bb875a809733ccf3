/*
 * Stand-in for Windows CE's coredll.dll, the host OS library that cTcpClient calls.
 * Only the four event calls cTcpClient makes, with the Win32 meaning it relies on:
 * manual- and auto-reset events with an initial state, EventModify Set and Reset,
 * and WaitForMultipleObjects returning the index of the first signalled handle
 * (the wait that an auto-reset event satisfies resets it), INFINITE or timed.
 * Each CreateEvent makes its own event: the name is not shared. A handle is a number
 * that is never reused, so that closing a handle twice is only refused; an event
 * lives on while a wait that holds it is still returning.
 * Mono loads this library as libcoredll.so from the folder of MobileAPI.dll.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define INFINITE 0xFFFFFFFFu
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED (-1)
#define MAX_WAIT_OBJECTS 64
enum { EVENT_RESET = 2, EVENT_SET = 3 };

typedef struct {
    int manual_reset;
    int signalled;
    int refs; /* the open handle and each wait that holds the event */
} event_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static event_t **events; /* handle h is events[h - 1]; NULL once closed */
static size_t count, capacity;

static event_t *lookup(intptr_t handle)
{
    return handle > 0 && (size_t)handle <= count ? events[handle - 1] : NULL;
}

static void release(event_t *e)
{
    if (--e->refs == 0)
        free(e);
}

intptr_t CreateEvent(void *attributes, int manualReset, int initialState, const void *name)
{
    event_t *e = malloc(sizeof *e);
    intptr_t handle = 0;
    (void)attributes;
    (void)name;
    if (e == NULL)
        return 0;
    e->manual_reset = manualReset;
    e->signalled = initialState;
    e->refs = 1;
    pthread_mutex_lock(&lock);
    if (count == capacity) {
        size_t grown = capacity ? capacity * 2 : 64;
        event_t **table = realloc(events, grown * sizeof *table);
        if (table != NULL) {
            events = table;
            capacity = grown;
        }
    }
    if (count < capacity) {
        events[count++] = e;
        handle = (intptr_t)count;
    } else {
        free(e);
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int EventModify(intptr_t handle, int action)
{
    int ok = 0;
    event_t *e;
    pthread_mutex_lock(&lock);
    e = lookup(handle);
    if (e != NULL && (action == EVENT_SET || action == EVENT_RESET)) {
        e->signalled = action == EVENT_SET;
        if (e->signalled)
            pthread_cond_broadcast(&changed);
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int WaitForMultipleObjects(int n, const intptr_t *handles, int waitAll, uint32_t milliseconds)
{
    event_t *held[MAX_WAIT_OBJECTS];
    struct timespec deadline;
    int i, result = WAIT_TIMEOUT;
    (void)waitAll; /* cTcpClient waits for any one */
    if (n <= 0 || n > MAX_WAIT_OBJECTS)
        return WAIT_FAILED;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&lock);
    for (i = 0; i < n; i++) {
        held[i] = lookup(handles[i]);
        if (held[i] == NULL) {
            while (i-- > 0)
                release(held[i]);
            pthread_mutex_unlock(&lock);
            return WAIT_FAILED;
        }
        held[i]->refs++;
    }
    for (;;) {
        for (i = 0; i < n && !held[i]->signalled; i++)
            ;
        if (i < n) {
            if (!held[i]->manual_reset)
                held[i]->signalled = 0;
            result = i;
            break;
        }
        if (milliseconds == INFINITE)
            pthread_cond_wait(&changed, &lock);
        else if (pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT)
            break;
    }
    for (i = 0; i < n; i++)
        release(held[i]);
    pthread_mutex_unlock(&lock);
    return result;
}

int CloseHandle(intptr_t handle)
{
    event_t *e;
    pthread_mutex_lock(&lock);
    e = lookup(handle);
    if (e != NULL) {
        events[handle - 1] = NULL;
        release(e);
    }
    pthread_mutex_unlock(&lock);
    return e != NULL;
}
