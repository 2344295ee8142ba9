/* Stand-in for WNT77MAG.dll, the IBM 4777 magnetic-stripe unit driver that TorleRio/IBM4777Dll.cs
 * calls. Built as libWNT77MAG.so beside DeviceApp.exe. Only the calls the code makes are here.
 * The card in the unit is the one card.h keeps (CARD_FILE). MagEncodeData takes the records that
 * IBM4777Dll packs, [length, track flag, data values...], the length counting the bytes after it
 * and each value being the character less '0'; an encoded track replaces that track of the card,
 * and a record with no data blanks it. MagReadData gives back, for the tracks asked for that hold
 * data, [length, track flag, status 0, data values..., check byte], the check byte being the XOR of
 * the values, followed by a 0 length; a card with none of those tracks reads as 1552 (empty
 * stripe). With CARD_FILE unset or empty no unit is attached and opening fails with 1294. */
#include "card.h"

#define RC_NO_DEVICE 1294
#define RC_HARDWARE 1295
#define RC_EMPTY_STRIPE 1552

static const unsigned short track_flags[3] = { 0x04, 0x02, 0x01 };
static int opened;
static unsigned short open_port, open_mode;
static int open_option_s;

unsigned short MagOpenParms(int *handle, unsigned short com_port, unsigned short mode, int option_s)
{
    if (!card_file())
        return RC_NO_DEVICE;
    opened = 1;
    open_port = com_port;
    open_mode = mode;
    open_option_s = option_s;
    *handle = 1;
    return 0;
}

unsigned short MagClose(int handle)
{
    if (!opened || handle != 1)
        return RC_NO_DEVICE;
    opened = 0;
    return 0;
}

/* Nothing waits for a card here, so there is no request to end. */
unsigned short MagAbort(int handle)
{
    return opened && handle == 1 ? 0 : RC_NO_DEVICE;
}

/* The parameters the unit was opened with: port and mode (little-endian words), option S. */
unsigned short MagReadDevParms(int handle, unsigned char *param, unsigned short *count)
{
    if (!opened || handle != 1)
        return RC_NO_DEVICE;
    unsigned char p[5] = { open_port & 0xff, open_port >> 8, open_mode & 0xff, open_mode >> 8, open_option_s != 0 };
    *count = *count < 5 ? *count : 5;
    memcpy(param, p, *count);
    return 0;
}

unsigned short MagReadData(int handle, unsigned short track, unsigned char *buf, unsigned short *count)
{
    if (!opened || handle != 1)
        return RC_NO_DEVICE;
    char tracks[3][TRACK_MAX];
    card_load(tracks);
    int pos = 0;
    for (int t = 0; t < 3; t++) {
        int n = strlen(tracks[t]);
        if (!(track & track_flags[t]) || n == 0 || pos + n + 5 > *count || n > 252)
            continue;
        unsigned char check = 0;
        buf[pos++] = n + 3;
        buf[pos++] = track_flags[t];
        buf[pos++] = 0;
        for (int i = 0; i < n; i++)
            check ^= buf[pos++] = (unsigned char)(tracks[t][i] - '0');
        buf[pos++] = check;
    }
    if (pos == 0) {
        *count = 0;
        return RC_EMPTY_STRIPE;
    }
    buf[pos] = 0;
    *count = pos;
    return 0;
}

unsigned short MagEncodeData(int handle, unsigned short length, const unsigned char *data)
{
    if (!opened || handle != 1)
        return RC_NO_DEVICE;
    char tracks[3][TRACK_MAX];
    card_load(tracks);
    for (int pos = 0; pos < length; pos += data[pos] + 1) {
        int len = data[pos], t = 0;
        if (len < 1 || pos + len >= length)
            return RC_HARDWARE;
        while (t < 3 && data[pos + 1] != track_flags[t])
            t++;
        if (t == 3)
            return RC_HARDWARE;
        for (int i = 0; i < len - 1; i++)
            tracks[t][i] = (char)(data[pos + 2 + i] + '0');
        tracks[t][len - 1] = 0;
    }
    return card_save(tracks) == 0 ? 0 : RC_HARDWARE;
}
