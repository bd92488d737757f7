/* Stand-in for the Windows kernel32.dll function that FlipAngleCompute imports (built as libkernel32.so).
   The HID handles it closes belong to the HIDDeviceTool stand-in, which holds nothing open: TRUE for a valid handle. */
#include <stddef.h>
#include <stdint.h>

int CloseHandle(void *handle)
{
    return handle != NULL && (intptr_t)handle != -1;
}
