/* Stand-in for the user32 calls of DbMigrate's NativeMethods, built as libuser32.so beside
 * DbMigrate.exe where the OS is not Windows (Mono looks there for "user32"). Window messages of
 * other programs do not exist here: RegisterWindowMessage hands out one id per name in this
 * process, and PostMessage delivers nothing and reports failure. */
#include <string.h>
#include <stdint.h>
#include <stdlib.h>

#define FIRST_ID 0xC000
#define MAX_NAMES 64

static char *names[MAX_NAMES];
static int count;

int RegisterWindowMessage(const char *name)
{
    int i;
    for (i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0)
            return FIRST_ID + i;
    if (count == MAX_NAMES)
        return 0;
    names[count] = strdup(name);
    return FIRST_ID + count++;
}

int PostMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    return 0;
}
