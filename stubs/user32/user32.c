/* Stand-in for the two user32.dll functions that the receiver imports, which Mono on Linux lacks.
 * Built by gcc into libuser32.so beside each program that loads the receiver (see Directory.Build.targets). */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **names;
static unsigned int count;

/* One number per distinct name, from 0xC000 up; the same name always gets the same number. */
unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int index;
    pthread_mutex_lock(&lock);
    for (index = 0; index < count && strcmp(names[index], name) != 0; index++)
        ;
    if (index == count)
    {
        names = realloc(names, (count + 1) * sizeof *names);
        names[count++] = strdup(name);
    }
    pthread_mutex_unlock(&lock);
    return 0xC000 + index;
}

/* There is no window manager to ask: a window that exists comes to the front. */
int SetForegroundWindow(void *hWnd)
{
    return hWnd != NULL;
}
