/* The magnetic-stripe card that the stripe unit stand-ins (WNT77MAG.c, MRW.c) share: the file that
 * the environment variable CARD_FILE names holds tracks 1, 2 and 3 as three lines of text. A
 * missing or empty file is a blank card. With CARD_FILE unset or empty, no unit is attached. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TRACK_MAX 256

static const char *card_file(void)
{
    const char *f = getenv("CARD_FILE");
    return f && *f ? f : NULL;
}

static void card_load(char tracks[3][TRACK_MAX])
{
    memset(tracks, 0, 3 * TRACK_MAX);
    FILE *f = card_file() ? fopen(card_file(), "r") : NULL;
    if (!f)
        return;
    for (int i = 0; i < 3 && fgets(tracks[i], TRACK_MAX, f); i++)
        tracks[i][strcspn(tracks[i], "\n")] = 0;
    fclose(f);
}

static int card_save(char tracks[3][TRACK_MAX])
{
    FILE *f = card_file() ? fopen(card_file(), "w") : NULL;
    if (!f)
        return -1;
    fprintf(f, "%s\n%s\n%s\n", tracks[0], tracks[1], tracks[2]);
    return fclose(f);
}
