/* Stand-in for MRW.dll, the Promag magnetic-stripe reader/writer driver that
 * TorleRio/PromagMrwDll.cs calls. Built as libMRW.so beside DeviceApp.exe. Only the calls the code
 * makes are here. The card in the unit is the one card.h keeps (CARD_FILE), shared with the IBM 4777
 * stand-in. Write puts each non-empty track buffer on the card and leaves the other tracks as they
 * are; Read gives the three tracks back as NUL-terminated text. Codes of this stand-in: 0 done,
 * -1 no unit attached (CARD_FILE unset or empty) or not open, -2 the card file cannot be written,
 * -3 blank card (no track holds data). */
#include "card.h"

#define MRW_NO_DEVICE -1
#define MRW_WRITE_FAILED -2
#define MRW_NO_DATA -3

static int opened;

int Open(int com_port, const char *settings)
{
    if (!card_file())
        return MRW_NO_DEVICE;
    opened = 1;
    return 0;
}

int Close(void)
{
    opened = 0;
    return 0;
}

/* The unit's settings change nothing here. */
int SetDeviceType(int type)
{
    return 0;
}

int SetErrorCheck(int on)
{
    return 0;
}

/* Nothing waits for a card here, so there is no request to end. */
int CancelRequest(void)
{
    return 0;
}

int Read(unsigned int timeout, char *track1, char *track2, char *track3)
{
    if (!opened)
        return MRW_NO_DEVICE;
    char tracks[3][TRACK_MAX];
    char *out[3] = { track1, track2, track3 };
    card_load(tracks);
    if (!tracks[0][0] && !tracks[1][0] && !tracks[2][0])
        return MRW_NO_DATA;
    for (int t = 0; t < 3; t++)
        strcpy(out[t], tracks[t]);
    return 0;
}

int Write(unsigned int timeout, const char *track1, const char *track2, const char *track3)
{
    if (!opened)
        return MRW_NO_DEVICE;
    char tracks[3][TRACK_MAX];
    const char *in[3] = { track1, track2, track3 };
    card_load(tracks);
    for (int t = 0; t < 3; t++)
        if (in[t][0]) {
            strncpy(tracks[t], in[t], TRACK_MAX - 1);
            tracks[t][TRACK_MAX - 1] = 0;
        }
    return card_save(tracks) == 0 ? 0 : MRW_WRITE_FAILED;
}
