/*
 * Stand-in for the MFS100 scanner's driver (MFS100Dll.dll): not the maker's code, and no device.
 * Written from the calls of GALVEVIK.MFS100 (GALVEVIK/src/Dll64.cs).
 *
 * The USB port is the folder named by the environment variable USB_DEVICES, read at every call: each
 * subfolder is a plugged device named by its caption. The scanner is connected while $USB_DEVICES/MFS100
 * exists, and the finger on its glass is the 8-bit binary PGM file $USB_DEVICES/MFS100/finger.pgm,
 * centred on a white frame (no file: no finger).
 *
 * MFS100ExtractWSQImage is not a real WSQ codec: it run-length codes the frame between WSQ's start and
 * end of image markers. Templates and matching are handed on to the stand-in engine iengine_ansi_iso.dll.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <time.h>
#include <unistd.h>

#include "iengine_ansi_iso.h"
#include "usb.h"

#define DEVICE "MFS100"
#define WIDTH 300
#define HEIGHT 400
#define FRAME_MS 40
#define SDK_VERSION 1
#define SERIAL_NO "2010001"
#define CAPTURE_QUALITY 60
#define BLANK_GRAY 240
#define FULL_AREA 0.4      /* share of the frame from which a finger counts as whole */
#define FULL_CONTRAST 40.0 /* ridge contrast from which a finger counts as sharp */

#define MFS100_E_SUCCESS 0
#define MFS100_E_NULLPARAM -1121
#define MFS100_E_TIMEOUT -1140
#define MFS100_E_NO_DEVICE -1307
#define MFS100_E_NOT_INITIALIZED -1309
#define MFS100_E_INVALID_KEY -1322
#define MFS100_E_IMPROPER_OR_NO_FINGER_PLACEMENT -1324

typedef void (*MFS100AutoCaptureCallback)(unsigned char *rawImage);

static int initialized = 0;
static int rotated = 0;
static unsigned char *wsqImage = NULL;

static int Ready(void)
{
    if (!initialized)
    {
        return MFS100_E_NOT_INITIALIZED;
    }
    return Connected(DEVICE) ? MFS100_E_SUCCESS : MFS100_E_NO_DEVICE;
}

/* The next number of a PGM header, past white space and comments; -1 if there is none. */
static int PgmNumber(FILE *f)
{
    int c = fgetc(f), n = 0;

    while (c == '#' || isspace(c))
    {
        if (c == '#')
        {
            while (c != '\n' && c != EOF)
            {
                c = fgetc(f);
            }
        }
        c = fgetc(f);
    }
    if (!isdigit(c))
    {
        return -1;
    }
    while (isdigit(c))
    {
        n = n * 10 + c - '0';
        c = fgetc(f);
    }
    return n;
}

/* The finger on the glass, centred on a white frame, turned 180 degrees while rotated. */
static void ReadFrame(unsigned char *frame)
{
    char path[4096];
    FILE *f;
    int width, height, maxval;

    memset(frame, 255, WIDTH * HEIGHT);
    if (DevicePath(DEVICE, "finger.pgm", path, sizeof path) != NULL && (f = fopen(path, "rb")) != NULL)
    {
        if (fgetc(f) == 'P' && fgetc(f) == '5' && (width = PgmNumber(f)) > 0 && (height = PgmNumber(f)) > 0
            && (maxval = PgmNumber(f)) > 0 && maxval < 256)
        {
            unsigned char *image = malloc((size_t)width * height);

            if (fread(image, 1, (size_t)width * height, f) == (size_t)width * height)
            {
                for (int y = 0; y < height; y++)
                {
                    int fy = y + (HEIGHT - height) / 2;

                    for (int x = 0; x < width; x++)
                    {
                        int fx = x + (WIDTH - width) / 2;

                        if (fy >= 0 && fy < HEIGHT && fx >= 0 && fx < WIDTH)
                        {
                            frame[fy * WIDTH + fx] = image[y * width + x];
                        }
                    }
                }
            }
            free(image);
        }
        fclose(f);
    }
    for (int i = 0; rotated && i < WIDTH * HEIGHT / 2; i++)
    {
        unsigned char pixel = frame[i];

        frame[i] = frame[WIDTH * HEIGHT - 1 - i];
        frame[WIDTH * HEIGHT - 1 - i] = pixel;
    }
}

static long Milliseconds(void)
{
    struct timespec t;

    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

static void Put16(unsigned char *p, int value)
{
    p[0] = (unsigned char)(value >> 8);
    p[1] = (unsigned char)value;
}

int MFS100DeviceConnected(void)
{
    return Connected(DEVICE) ? MFS100_E_SUCCESS : MFS100_E_NO_DEVICE;
}

int MFS100Init(char *serialno)
{
    if (serialno == NULL)
    {
        return MFS100_E_NULLPARAM;
    }
    if (!Connected(DEVICE))
    {
        return MFS100_E_NO_DEVICE;
    }
    memset(serialno, 0, 10);
    memcpy(serialno, SERIAL_NO, strlen(SERIAL_NO));
    initialized = 1;
    return MFS100_E_SUCCESS;
}

/* The stand-in holds no key: every key is refused. */
int MFS100InitWithKey(char *serialno, unsigned char *unlockkey)
{
    return MFS100_E_INVALID_KEY;
}

int MFS100Uninit(void)
{
    initialized = 0;
    return MFS100_E_SUCCESS;
}

int MFS100GetInfo(char *make, char *model)
{
    strcpy(make, "GALVEVIK");
    strcpy(model, "MFS100");
    return MFS100_E_SUCCESS;
}

int MFS100GetWidth(void)
{
    return WIDTH;
}

int MFS100GetHeight(void)
{
    return HEIGHT;
}

int MFS100GetSDKVersion(void)
{
    return SDK_VERSION;
}

int MFS100StartXcan(void)
{
    return Ready();
}

int MFS100StopXcan(void)
{
    return MFS100_E_SUCCESS;
}

/* Waits for the sensor's next frame. */
int MFS100GetFrame(unsigned char *finalFrame)
{
    int ret = Ready();

    if (ret != MFS100_E_SUCCESS)
    {
        return ret;
    }
    usleep(FRAME_MS * 1000);
    ReadFrame(finalFrame);
    return MFS100_E_SUCCESS;
}

void MFS100RotateImage(int direction)
{
    rotated = direction != 0;
}

/* Quality rises with the share of the frame the finger covers and its ridge contrast; contrast is the
 * finger's mean gray, 255 for a blank frame. */
int MFS100GetQuality(unsigned char *rawImage, int *quality, int *contrast, int *nfiq)
{
    IEngineSegmentation seg;
    double area, sharpness;

    if (rawImage == NULL || quality == NULL || contrast == NULL || nfiq == NULL)
    {
        return MFS100_E_NULLPARAM;
    }
    IEngine_Segment(rawImage, WIDTH, HEIGHT, NULL, &seg);
    area = (double)seg.fingerBlocks / seg.blocks / FULL_AREA;
    sharpness = seg.ridgeContrast / FULL_CONTRAST;
    *quality = (int)(100 * (area < 1 ? area : 1) * (sharpness < 1 ? sharpness : 1) + 0.5);
    *contrast = seg.fingerGray;
    *nfiq = *quality >= 80 ? 1 : *quality >= 60 ? 2 : *quality >= 40 ? 3 : *quality >= 20 ? 4 : 5;
    return MFS100_E_SUCCESS;
}

int MFS100ExtractISOTemplate(unsigned char *rawImage, unsigned char *template, int *templateLength)
{
    return IEngine_ExtractTemplate(rawImage, WIDTH, HEIGHT, IENGINE_FORMAT_ISO, template, templateLength);
}

int MFS100ExtractANSITemplate(unsigned char *rawImage, unsigned char *template, int *templateLength)
{
    return IEngine_ExtractTemplate(rawImage, WIDTH, HEIGHT, IENGINE_FORMAT_ANSI, template, templateLength);
}

int MFS100MatchISO(unsigned char *probeTemplate, unsigned char *galleryTemplate, int maxRotation, int *score)
{
    return IEngine_MatchTemplates(probeTemplate, galleryTemplate, IENGINE_FORMAT_ISO, score);
}

int MFS100MatchANSI(unsigned char *probeTemplate, unsigned char *galleryTemplate, int maxRotation, int *score)
{
    return IEngine_MatchTemplates(probeTemplate, galleryTemplate, IENGINE_FORMAT_ANSI, score);
}

/* Grabs frames until one reaches the capture quality, or the timeout (none when 0 or less) runs out. */
int MFS100AutoCapture(MFS100AutoCaptureCallback callback, int timeout, unsigned char *finalFrame, unsigned char *bitmapImageData,
                      unsigned char *isoTemplate, int *isoTemplateLength, unsigned char *ansiTemplate, int *ansiTemplateLength,
                      int *quality, int *nfiq, int detectFinger)
{
    long start = Milliseconds();
    int contrast, fingerSeen = 0, ret;

    do
    {
        if (timeout > 0 && Milliseconds() - start >= timeout)
        {
            return detectFinger && !fingerSeen ? MFS100_E_IMPROPER_OR_NO_FINGER_PLACEMENT : MFS100_E_TIMEOUT;
        }
        if ((ret = MFS100GetFrame(finalFrame)) != MFS100_E_SUCCESS
            || (ret = MFS100GetQuality(finalFrame, quality, &contrast, nfiq)) != MFS100_E_SUCCESS)
        {
            return ret;
        }
        if (callback != NULL)
        {
            callback(finalFrame);
        }
        fingerSeen = fingerSeen || contrast < BLANK_GRAY;
    }
    while (*quality < CAPTURE_QUALITY);

    if ((ret = MFS100ExtractISOTemplate(finalFrame, isoTemplate, isoTemplateLength)) != MFS100_E_SUCCESS)
    {
        return ret;
    }
    return MFS100ExtractANSITemplate(finalFrame, ansiTemplate, ansiTemplateLength);
}

/* An ISO/IEC 19794-4:2005 finger image record: the frame uncompressed at 500 ppi. */
int MFS100ExtractISOImage(unsigned char *rawImage, unsigned char *isoImage, int *isoImageSize, unsigned char fingerPosition)
{
    int quality, contrast, nfiq, length = 32 + 14 + WIDTH * HEIGHT;

    if (rawImage == NULL || isoImage == NULL || isoImageSize == NULL)
    {
        return MFS100_E_NULLPARAM;
    }
    MFS100GetQuality(rawImage, &quality, &contrast, &nfiq);
    memset(isoImage, 0, 46);
    memcpy(isoImage, "FIR\0" "010\0", 8);
    Put16(isoImage + 10, length >> 16);
    Put16(isoImage + 12, length);
    Put16(isoImage + 16, 31); /* image acquisition level: 500 ppi, 8 bits */
    isoImage[18] = 1;         /* fingers */
    isoImage[19] = 1;         /* scale units: pixels per inch */
    for (int i = 20; i < 28; i += 2)
    {
        Put16(isoImage + i, 500); /* scan and image resolutions */
    }
    isoImage[28] = 8; /* pixel depth; compression 0: none */

    Put16(isoImage + 32, (14 + WIDTH * HEIGHT) >> 16);
    Put16(isoImage + 34, 14 + WIDTH * HEIGHT);
    isoImage[36] = fingerPosition;
    isoImage[37] = 1; /* views */
    isoImage[38] = 1; /* view number */
    isoImage[39] = quality;
    Put16(isoImage + 41, WIDTH);
    Put16(isoImage + 43, HEIGHT);
    memcpy(isoImage + 46, rawImage, WIDTH * HEIGHT);
    *isoImageSize = length;
    return MFS100_E_SUCCESS;
}

/* The library keeps the image until its next call. */
int MFS100ExtractWSQImage(unsigned char *finalFrame, unsigned char **wsq, int *wsqImageSize, float compressionRatio)
{
    int n = 0;

    if (finalFrame == NULL || wsq == NULL || wsqImageSize == NULL)
    {
        return MFS100_E_NULLPARAM;
    }
    free(wsqImage);
    wsqImage = malloc(2 * WIDTH * HEIGHT + 10);
    memcpy(wsqImage, "\xFF\xA0\xFF\xA2", 4); /* start of image, frame header */
    Put16(wsqImage + 4, WIDTH);
    Put16(wsqImage + 6, HEIGHT);
    n = 8;
    for (int i = 0; i < WIDTH * HEIGHT;)
    {
        int run = 1;

        while (i + run < WIDTH * HEIGHT && run < 255 && finalFrame[i + run] == finalFrame[i])
        {
            run++;
        }
        wsqImage[n++] = (unsigned char)run;
        wsqImage[n++] = finalFrame[i];
        i += run;
    }
    wsqImage[n++] = 0xFF;
    wsqImage[n++] = 0xA1; /* end of image */
    *wsq = wsqImage;
    *wsqImageSize = n;
    return MFS100_E_SUCCESS;
}
