/* Stand-in for user32.dll on Linux (Mono loads it as libuser32.so), with the two functions
 * DalnoRia's Program calls. The message registry gives one id to one text, as Windows does, in
 * the range 0xC000-0xFFFF. There is no other window here, so a posted message reaches nobody. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static uint16_t *names[0x4000];
static unsigned int count;

static size_t length(const uint16_t *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    return n;
}

unsigned int RegisterWindowMessage(const uint16_t *text)
{
    size_t size = (length(text) + 1) * sizeof(uint16_t);
    for (unsigned int i = 0; i < count; i++)
        if (memcmp(names[i], text, size) == 0)
            return 0xC000 + i;
    if (count == 0x4000 || !(names[count] = malloc(size)))
        return 0;
    memcpy(names[count], text, size);
    return 0xC000 + count++;
}

int PostMessage(void *hwnd, unsigned int msg, void *wparam, void *lparam)
{
    return 1;
}
