/* Part of the native stand-ins (see README): writes ASCII text as a 0-terminated UTF-16 string,
 * for s7epaapi64x.c and s7otbxdx64.c. */
#pragma once
#include <stdint.h>

static void write_utf16(uint16_t *buffer, const char *text)
{
    int i = 0;
    for (; text[i]; i++)
        buffer[i] = (uint16_t)text[i];
    buffer[i] = 0;
}
