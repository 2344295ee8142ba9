/* Stand-in for WNTDFPRT.dll, the IBM 9068 passbook printer driver that TorleRio/IBM9068Dll.cs
 * calls. Built as libWNTDFPRT.so beside DeviceApp.exe. Only the calls the code makes are here.
 * The printer is attached when the environment variable PRINTER_FILE names a file: every byte
 * PrtWriteDevice receives is appended to that file, and a passbook is always in the slot
 * (status[0] bit value 8). With PRINTER_FILE unset or empty, opening fails with 1294, "No such
 * device name exists on this system", which IBM9068Dll.checkRC knows. With PRINTER_COVER set, the
 * cover is open: the status query answers 1292. */
#include <stdio.h>
#include <stdlib.h>

#define RC_COVER_OPEN 1292
#define RC_NO_DEVICE 1294
#define RC_HARDWARE 1295
#define RC_IN_TRANSACTION 1299
#define ST_PASSBOOK_IN 8

static int opened, in_trans;

static const char *printer_file(void)
{
    const char *f = getenv("PRINTER_FILE");
    return f && *f ? f : NULL;
}

unsigned short PrtOpenDeviceParms(int *handle, unsigned short device, unsigned int wait,
                                  unsigned short com_port, unsigned short baud, unsigned short stop_bits)
{
    if (!printer_file())
        return RC_NO_DEVICE;
    opened = 1;
    in_trans = 0;
    *handle = 1;
    return 0;
}

unsigned short PrtCloseDevice(int handle)
{
    if (!opened || handle != 1)
        return RC_NO_DEVICE;
    opened = 0;
    return 0;
}

unsigned short PrtBeginTrans(int handle, unsigned short device)
{
    if (!opened || handle != 1)
        return RC_NO_DEVICE;
    if (in_trans)
        return RC_IN_TRANSACTION;
    in_trans = 1;
    return 0;
}

unsigned short PrtEndTrans(int handle)
{
    if (!opened || handle != 1)
        return RC_NO_DEVICE;
    in_trans = 0;
    return 0;
}

unsigned short PrtDeviceStatus(int handle, unsigned short device, unsigned int wait,
                               unsigned short *status, unsigned short *count)
{
    if (!opened || handle != 1)
        return RC_NO_DEVICE;
    if (getenv("PRINTER_COVER") && *getenv("PRINTER_COVER"))
        return RC_COVER_OPEN;
    for (int i = 0; i < *count; i++)
        status[i] = 0;
    if (*count > 0 && printer_file())
        status[0] = ST_PASSBOOK_IN;
    return 0;
}

unsigned short PrtGetEnvVars(int handle, unsigned short component, unsigned short *value, unsigned short var_id)
{
    if (!opened || handle != 1 || var_id >= 16)
        return RC_NO_DEVICE;
    *value = 0;
    return 0;
}

unsigned short PrtWriteDevice(int handle, unsigned short device, const unsigned char *data, unsigned short *length)
{
    if (!opened || handle != 1 || !printer_file())
        return RC_NO_DEVICE;
    FILE *f = fopen(printer_file(), "ab");
    if (!f)
        return RC_HARDWARE;
    size_t n = fwrite(data, 1, *length, f);
    if (fclose(f) != 0 || n != *length)
        return RC_HARDWARE;
    return 0;
}
