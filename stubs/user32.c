/*
 * Stand-in for Windows' user32.dll, for running under Mono on Linux, where there is none.
 * It holds only RegisterWindowMessage, which Program.cs calls. As on Windows, a name gets the
 * same message id every time (names compare without case), and a new name gets the next free
 * id from 0xC000 up; 0 when the range is used up.
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define FIRST_ID 0xC000u
#define LAST_ID 0xFFFFu

static char *names[LAST_ID - FIRST_ID + 1];
static unsigned int count;
static pthread_mutex_t names_lock = PTHREAD_MUTEX_INITIALIZER;

unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int id = 0;
    if (name == NULL || *name == '\0')
        return 0;

    pthread_mutex_lock(&names_lock);
    for (unsigned int i = 0; i < count; i++)
        if (strcasecmp(names[i], name) == 0)
            id = FIRST_ID + i;
    if (id == 0 && count <= LAST_ID - FIRST_ID && (names[count] = strdup(name)) != NULL)
        id = FIRST_ID + count++;
    pthread_mutex_unlock(&names_lock);
    return id;
}
