/* Stand-in for s7otbxdx64.dll of the device-access stack (see README): s7dos_release only. */
#include "utf16.h"

#define STUB_RELEASE "S7DOS stand-in release 1.0"

/* BOOL s7dos_release(wchar_t *): writes the release text. */
int s7dos_release(uint16_t *release)
{
    write_utf16(release, STUB_RELEASE);
    return 1;
}
