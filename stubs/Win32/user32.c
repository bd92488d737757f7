/* Stand-in for the Windows user32.dll functions that the parts import (built as libuser32.so and libUser32.so).
   SetAutoRotation is the function that Windows exports only as ordinal #2507: objcopy renames its symbol to "#2507".
   Slate mode and auto-rotation are the machine folder's `slatemode` and `autorotation` files (README). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SM_CONVERTIBLESLATEMODE 0x2003

static const char *machine_path(char *path, size_t size, const char *name)
{
    const char *folder = getenv("STANDIN_MACHINE");
    if (folder == NULL || *folder == '\0')
        folder = "machine";
    mkdir(folder, 0777);
    snprintf(path, size, "%s/%s", folder, name);
    return path;
}

static intptr_t registrations;

/* A registration handle: never null. */
void *RegisterPowerSettingNotification(void *recipient, const void *powerSettingGuid, int flags)
{
    return (void *)__sync_add_and_fetch(&registrations, 1);
}

void *RegisterSuspendResumeNotification(void *recipient, int flags)
{
    return (void *)__sync_add_and_fetch(&registrations, 1);
}

static char *messageNames[0x4000];
static unsigned messageCount;
static pthread_mutex_t messageLock = PTHREAD_MUTEX_INITIALIZER;

/* One id from 0xC000 up for each distinct name, the same id for the same name. */
unsigned RegisterWindowMessage(const char *name)
{
    unsigned i;
    pthread_mutex_lock(&messageLock);
    for (i = 0; i < messageCount && strcmp(messageNames[i], name) != 0; i++)
        ;
    if (i == messageCount)
        messageNames[messageCount++] = strdup(name);
    pthread_mutex_unlock(&messageLock);
    return 0xC000 + i;
}

int ChangeWindowMessageFilterEx(void *window, unsigned message, unsigned action, void *changeFilter)
{
    return 1;
}

/* SM_CONVERTIBLESLATEMODE: 0 slate mode, nonzero laptop mode (`slatemode`, missing: 1); other metrics: 0. */
int GetSystemMetrics(int index)
{
    char path[4096];
    int value = 1;
    FILE *file;
    if (index != SM_CONVERTIBLESLATEMODE)
        return 0;
    file = fopen(machine_path(path, sizeof path, "slatemode"), "r");
    if (file != NULL)
    {
        if (fscanf(file, "%d", &value) != 1)
            value = 1;
        fclose(file);
    }
    return value;
}

/* Exported as "#2507": writes `autorotation` 1 or 0; TRUE when written. */
int SetAutoRotation(int enable)
{
    char path[4096];
    FILE *file = fopen(machine_path(path, sizeof path, "autorotation"), "w");
    if (file == NULL)
        return 0;
    fprintf(file, "%d\n", enable ? 1 : 0);
    fclose(file);
    return 1;
}
