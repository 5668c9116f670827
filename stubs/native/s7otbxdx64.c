/* Stand-in for s7otbxdx64.dll of the device-access stack (see README): s7dos_release only. */
#include <stdint.h>

#define STUB_RELEASE "S7DOS stand-in release 1.0"

/* BOOL s7dos_release(wchar_t *): writes the release text. */
int s7dos_release(uint16_t *release)
{
    const char *text = STUB_RELEASE;
    int i = 0;
    for (; text[i]; i++)
        release[i] = (uint16_t)text[i];
    release[i] = 0;
    return 1;
}
