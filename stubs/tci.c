/*
 * Stand-in for the native fingerprint-sensor library tci.dll and its sensor, for building and
 * testing src/FingerPrintUsb.cs where neither can be had. It is not the vendor's library and
 * drives no device: the finger on its one 256 x 360 sensor is the file finger.raw in the
 * working directory (8-bit grey, row by row), read afresh by every call that senses. State
 * lives in the process; nothing is written to disk.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum
{
    STERR_OK = 0,
    STERR_NOTAUTHORIZED = -1,
    STERR_ERROR = -2,
    STERR_BADPARAMETER = -5,
    STERR_BAD_STATE = -11,
    STERR_NO_LATENT_INFO = -12,
    STERR_BUFFER_TOO_SMALL = -20,
    STERR_NO_FINGER = -25,
    STERR_FAINT_FINGER = -27,
    STERR_LATENT_FINGERPRINT = -28,
};

#define XMAX 256
#define YMAX 360
#define PIXELS (XMAX * YMAX)
#define S1C_SENSOR 6
#define SETTINGS 8
#define SLEEP_MODE 1
#define IMAGING_MODE 2
#define LATENT_CHECK_ONLY 1
#define LATENT_UPDATE_ONLY 2
#define MAX_NUM_READERS 5
#define MAX_DEVICE_STR_LEN 50
#define MAX_BAD_PIX 50

typedef struct
{
    unsigned char SensorVersion;
    unsigned short ImageWidth, ImageHeight;
} SensorDescr;

static int initialised, opened, chip = SLEEP_MODE, setting = 4;
static int win_x0, win_y0, win_x = XMAX, win_y = YMAX, win_incx = 1, win_incy = 1;
static unsigned char *latent;
static unsigned int latent_size;
static unsigned char app_field[32], oem_field[32];

/* Reads the finger into raw; 1 when a finger lies on the sensor. */
static int sense(unsigned char *raw)
{
    FILE *f = fopen("finger.raw", "rb");
    size_t got = 0;
    int finger = f != NULL;
    if (finger)
    {
        got = fread(raw, 1, PIXELS, f);
        fclose(f);
    }
    /* pixels past the end of the file, or with no finger, read 255 */
    memset(raw + got, 255, PIXELS - got);
    return finger;
}

static unsigned int frame_size(void)
{
    return ((win_x + win_incx - 1) / win_incx) * ((win_y + win_incy - 1) / win_incy);
}

/* Writes the window at setting k into out (when not NULL) and returns the sum of its pixels. */
static long long frame(const unsigned char *raw, int k, unsigned char *out)
{
    long long sum = 0;
    int x, y, v;
    for (y = win_y0; y < win_y0 + win_y; y += win_incy)
        for (x = win_x0; x < win_x0 + win_x; x += win_incx)
        {
            v = raw[y * XMAX + x] + (k - 4) * 16;
            v = v < 0 ? 0 : v > 255 ? 255 : v;
            if (out != NULL)
                *out++ = (unsigned char)v;
            sum += v;
        }
    return sum;
}

static void reset(void)
{
    win_x0 = win_y0 = 0;
    win_x = XMAX;
    win_y = YMAX;
    win_incx = win_incy = 1;
    setting = 4;
    chip = IMAGING_MODE;
    free(latent);
    latent = NULL;
    latent_size = 0;
}

/* Writes count frames, at settings k, k + 1, ..., one after another into buf. */
static int grab(unsigned char *buf, unsigned int size, int k, int count, int check_finger)
{
    unsigned char raw[PIXELS];
    int i;
    if (!opened || chip == SLEEP_MODE)
        return STERR_BAD_STATE;
    if (!sense(raw) && check_finger)
        return STERR_NO_FINGER;
    if (size < count * frame_size())
        return STERR_BUFFER_TOO_SMALL;
    for (i = 0; i < count; i++)
        frame(raw, k + i, buf + i * frame_size());
    return STERR_OK;
}

/* Makes current the setting whose frame has the mean nearest 128, the lowest on a tie. */
static int best_setting(int check_finger)
{
    unsigned char raw[PIXELS];
    long long n, d, best_d = -1;
    int k;
    if (!opened)
        return STERR_BAD_STATE;
    if (!sense(raw) && check_finger)
        return STERR_NO_FINGER;
    n = frame_size();
    for (k = 0; k < SETTINGS; k++)
    {
        d = llabs(frame(raw, k, NULL) - 128 * n);
        if (best_d < 0 || d < best_d)
        {
            best_d = d;
            setting = k;
        }
    }
    return STERR_OK;
}

static int grab_best(unsigned char *buf, unsigned int size, int check_finger)
{
    int rc;
    if (opened && chip == SLEEP_MODE)
        return STERR_BAD_STATE;
    rc = best_setting(check_finger);
    return rc == STERR_OK ? grab(buf, size, setting, 1, check_finger) : rc;
}

int STInitialize(unsigned int hFingerPresent, unsigned int hFingerLeft)
{
    initialised = 1;
    return STERR_OK;
}

int STTerminate(void)
{
    if (!initialised)
        return STERR_BAD_STATE;
    opened = initialised = 0;
    return STERR_OK;
}

int STListReaders(unsigned char *list)
{
    static const char *names[] = { "Fingerprint reader 1", "Fingerprint reader 2" };
    unsigned char *entry;
    int i, n = 2;
    if (!initialised)
        return STERR_BAD_STATE;
    memset(list, 0, 4 + MAX_NUM_READERS * (4 + 3 * MAX_DEVICE_STR_LEN));
    memcpy(list, &n, 4);
    for (i = 0; i < n; i++)
    {
        int busid = i + 1;
        entry = list + 4 + i * (4 + 3 * MAX_DEVICE_STR_LEN);
        memcpy(entry, &busid, 4);
        strcpy((char *)entry + 4, "Stand-in");
        strcpy((char *)entry + 4 + MAX_DEVICE_STR_LEN, "TCI stand-in sensor");
        strcpy((char *)entry + 4 + 2 * MAX_DEVICE_STR_LEN, names[i]);
    }
    return STERR_OK;
}

int STSelectReader(int readernum)
{
    if (!initialised)
        return STERR_BAD_STATE;
    return readernum == 0 || readernum == 1 ? STERR_OK : STERR_BADPARAMETER;
}

int STOpen(SensorDescr *info)
{
    if (!initialised)
        return STERR_BAD_STATE;
    info->SensorVersion = S1C_SENSOR;
    info->ImageWidth = XMAX;
    info->ImageHeight = YMAX;
    reset();
    opened = 1;
    return STERR_OK;
}

int STClose(void)
{
    if (!opened)
        return STERR_BAD_STATE;
    opened = 0;
    return STERR_OK;
}

int STSetWindow(int X0, int Y0, int X, int Y, int IncX, int IncY)
{
    if (!opened)
        return STERR_BAD_STATE;
    if (X0 < 0 || Y0 < 0 || X < 1 || Y < 1 || IncX < 1 || IncY < 1 || X0 + X > XMAX || Y0 + Y > YMAX)
        return STERR_BADPARAMETER;
    win_x0 = X0;
    win_y0 = Y0;
    win_x = X;
    win_y = Y;
    win_incx = IncX;
    win_incy = IncY;
    return STERR_OK;
}

int STGrab(unsigned char *buf, unsigned int size)
{
    return grab(buf, size, setting, 1, 1);
}

int STGrabNFD(unsigned char *buf, unsigned int size)
{
    return grab(buf, size, setting, 1, 0);
}

int STGetTotalSettings(void)
{
    return opened ? SETTINGS : STERR_BAD_STATE;
}

int STGetCurrentSetting(void)
{
    return opened ? setting : STERR_BAD_STATE;
}

int STInitSensorPar(int k)
{
    if (!opened)
        return STERR_BAD_STATE;
    if (k < 0 || k >= SETTINGS)
        return STERR_BADPARAMETER;
    setting = k;
    return STERR_OK;
}

int STGetBestSett(void)
{
    return best_setting(1);
}

int STGrabBestSett(unsigned char *buf, unsigned int size)
{
    return grab_best(buf, size, 1);
}

int STGrabBestSettNFD(unsigned char *buf, unsigned int size)
{
    return grab_best(buf, size, 0);
}

int STGrabSelSett(unsigned char *buf, unsigned int size, int k)
{
    if (!opened)
        return STERR_BAD_STATE;
    if (k < 0 || k >= SETTINGS)
        return STERR_BADPARAMETER;
    return grab(buf, size, k, 1, 1);
}

int STGrabMosaic(unsigned char *buf, unsigned int size)
{
    return grab(buf, size, 0, SETTINGS, 1);
}

int STImageQuality(const unsigned char *buf, unsigned int size)
{
    double sum = 0, sq = 0, mean;
    unsigned int i, light = 0;
    if (size == 0)
        return STERR_BADPARAMETER;
    for (i = 0; i < size; i++)
    {
        light += buf[i] >= 250;
        sum += buf[i];
        sq += (double)buf[i] * buf[i];
    }
    if (light == size)
        return STERR_NO_FINGER;
    mean = sum / size;
    return sq / size - mean * mean < 100 ? STERR_FAINT_FINGER : STERR_OK;
}

int STImage508DPITo500DPI(const unsigned char *in, int w, int h, unsigned char *out, int *ow, int *oh)
{
    int x, y;
    if (w < 1 || h < 1)
        return STERR_BADPARAMETER;
    *ow = w * 500 / 508;
    *oh = h * 500 / 508;
    for (y = 0; y < *oh; y++)
        for (x = 0; x < *ow; x++)
            out[y * *ow + x] = in[(y * 508 / 500) * w + x * 508 / 500];
    return STERR_OK;
}

int STCheckLatentEx(const unsigned char *buf, unsigned int size, int mode)
{
    unsigned long long diff = 0;
    unsigned int i;
    if (!opened)
        return STERR_BAD_STATE;
    if (mode == LATENT_UPDATE_ONLY)
    {
        free(latent);
        latent = malloc(size ? size : 1);
        if (latent == NULL)
            return STERR_ERROR;
        memcpy(latent, buf, size);
        latent_size = size;
        return STERR_OK;
    }
    if (mode != LATENT_CHECK_ONLY)
        return STERR_BADPARAMETER;
    if (latent == NULL || latent_size != size)
        return STERR_NO_LATENT_INFO;
    for (i = 0; i < size; i++)
        diff += abs(buf[i] - latent[i]);
    return diff < 8ULL * size ? STERR_LATENT_FINGERPRINT : STERR_OK;
}

int STCheckLatent(const unsigned char *buf, unsigned int size)
{
    int rc = STCheckLatentEx(buf, size, LATENT_CHECK_ONLY);
    if (rc == STERR_BAD_STATE || rc == STERR_LATENT_FINGERPRINT)
        return rc;
    return STCheckLatentEx(buf, size, LATENT_UPDATE_ONLY);
}

/* The licence check: the stand-in always refuses and writes nothing. */
int STAuthentify(unsigned char *AlgoID, unsigned char *PassPhrase)
{
    return STERR_NOTAUTHORIZED;
}

int STGetTCIRevision(unsigned char *rev, char *desc, int n)
{
    if (n < 1)
        return STERR_BADPARAMETER;
    rev[0] = 1;
    rev[1] = rev[2] = 0;
    snprintf(desc, n, "%s", "TCI stand-in");
    return STERR_OK;
}

int STResetDevice(void)
{
    if (!opened)
        return STERR_BAD_STATE;
    reset();
    return STERR_OK;
}

int STQueryDevice(unsigned int *level)
{
    if (!opened)
        return STERR_BAD_STATE;
    *level = S1C_SENSOR;
    return STERR_OK;
}

int STGetEntropy(void *p, int *n)
{
    FILE *f;
    size_t got;
    if (!opened)
        return STERR_BAD_STATE;
    if (*n < 1)
        return STERR_BADPARAMETER;
    f = fopen("/dev/urandom", "rb");
    if (f == NULL)
        return STERR_ERROR;
    got = fread(p, 1, *n, f);
    fclose(f);
    return got == (size_t)*n ? STERR_OK : STERR_ERROR;
}

int STGetChipState(void)
{
    return opened ? chip : SLEEP_MODE;
}

int STSetChipState(int state)
{
    if (!opened)
        return STERR_BAD_STATE;
    if (state != SLEEP_MODE && state != IMAGING_MODE)
        return STERR_BADPARAMETER;
    chip = state;
    return STERR_OK;
}

int STWriteAppReg(int data)
{
    unsigned int v = (unsigned int)data;
    if (!opened)
        return STERR_BAD_STATE;
    app_field[0] = v & 0xFF;
    app_field[1] = (v >> 8) & 0xFF;
    app_field[2] = (v >> 16) & 0xFF;
    app_field[3] = v >> 24;
    return STERR_OK;
}

int STReadAppReg(int *data)
{
    if (!opened)
        return STERR_BAD_STATE;
    *data = (int)(app_field[0] | app_field[1] << 8 | app_field[2] << 16 | (unsigned int)app_field[3] << 24);
    return STERR_OK;
}

int STWriteOEMField(const unsigned char *block, int flags)
{
    if (!opened)
        return STERR_BAD_STATE;
    if (flags < 1 || flags > 3)
        return STERR_BADPARAMETER;
    if (flags & 1)
        memcpy(app_field, block, 32);
    if (flags & 2)
        memcpy(oem_field, block + 32, 32);
    return STERR_OK;
}

int STReadOEMField(unsigned char *block, int flags)
{
    if (!opened)
        return STERR_BAD_STATE;
    if (flags < 1 || flags > 3)
        return STERR_BADPARAMETER;
    memset(block, 0, 64);
    if (flags & 1)
        memcpy(block, app_field, 32);
    if (flags & 2)
        memcpy(block + 32, oem_field, 32);
    return STERR_OK;
}

/* Fills the 4138-byte repair block: BadRow at 0, BadCol at 1440, BadPix at 2464, GainOffset at
   2666 and Gradient at 2698. */
int STSensorTest(unsigned char *block)
{
    unsigned char raw[PIXELS];
    int bad_row[YMAX], bad_col[XMAX], gradient[YMAX];
    unsigned short count = 0, xy[2];
    long long sum = 0, sq = 0;
    double go[4];
    int x, y, v, lo = 255, hi = 0;
    if (!opened)
        return STERR_BAD_STATE;
    sense(raw);
    memset(block, 0, 4 * (YMAX + XMAX) + 2 + 4 * MAX_BAD_PIX + 32 + 4 * YMAX);
    for (x = 0; x < XMAX; x++)
        for (bad_col[x] = 1, y = 0; y < YMAX; y++)
            bad_col[x] &= raw[y * XMAX + x] == 0;
    for (y = 0; y < YMAX; y++)
    {
        long row = 0;
        bad_row[y] = 1;
        for (x = 0; x < XMAX; x++)
        {
            v = raw[y * XMAX + x];
            bad_row[y] &= v == 0;
            row += v;
            sum += v;
            sq += v * v;
            lo = v < lo ? v : lo;
            hi = v > hi ? v : hi;
        }
        gradient[y] = (int)(row / XMAX);
    }
    for (y = 0; y < YMAX; y++)
        for (x = 0; x < XMAX; x++)
            if (raw[y * XMAX + x] == 0 && !bad_row[y] && !bad_col[x] && count < MAX_BAD_PIX)
            {
                xy[0] = (unsigned short)x;
                xy[1] = (unsigned short)y;
                memcpy(block + 2466 + 4 * count++, xy, 4);
            }
    go[0] = hi - lo;
    go[1] = lo;
    go[2] = sqrt((double)(sq * PIXELS - sum * sum)) / PIXELS;
    go[3] = (double)sum / PIXELS;
    memcpy(block, bad_row, sizeof bad_row);
    memcpy(block + 1440, bad_col, sizeof bad_col);
    memcpy(block + 2464, &count, 2);
    memcpy(block + 2666, go, sizeof go);
    memcpy(block + 2698, gradient, sizeof gradient);
    return STERR_OK;
}
