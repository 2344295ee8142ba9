/* Stand-in for TWCAPkcs11ATL.dll, the card library that P11dll/PKCS11Wrapper.cs calls. Built as
 * libTWCAPkcs11ATL.so beside DeviceApp.exe. The program calls only GetDLLVersion (tray item
 * "About TWCA DLL"), so only that is here: it returns this stand-in's version as a BSTR, UTF-16 text
 * preceded by its byte length in 4 bytes, which PKCS11Wrapper reads with PtrToStringBSTR. */
#include <stdint.h>
#include <string.h>

#define VERSION "1.0.0.0 (Linux stand-in)"

static struct {
    uint32_t bytes;
    uint16_t text[sizeof VERSION];
} version;

uint16_t *GetDLLVersion(void)
{
    for (size_t i = 0; i < sizeof VERSION; i++)
        version.text[i] = (unsigned char)VERSION[i];
    version.bytes = (sizeof VERSION - 1) * 2;
    return version.text;
}
