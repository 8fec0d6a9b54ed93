/*
 * Stand-in for the MFS110 device and its firmware-deployment library (NativeFwDeploy.dll): not the
 * maker's code, and no device. Written from the calls of galvevik.mfs110.FwDeploy (class Dll).
 *
 * The device is connected while $USB_DEVICES/MFS110 exists (USB_DEVICES names the USB port's folder,
 * read at every call). Its PEM certificate is the file certificate.pem there, and a deployed firmware
 * image is written there as firmware.bin.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <sys/stat.h>

#include "usb.h"

#define L1_LOG_LEVEL_OFF 0
#define L1_LOG_LEVEL_ERROR 1
#define L1_LOG_LEVEL_INFO 2

#define DEVICE "MFS110"

#define L1_MAX_PEM_CERT_LENGTH 2000 /* clsfw's buffer */

#define L1_SUCCESS 0
#define L1_E_NOT_CONNECTED -101
#define L1_E_INVALID_PARAM -102
#define L1_E_NO_CERTIFICATE -103
#define L1_E_CERTIFICATE_TOO_LONG -104
#define L1_E_NO_LOG_FOLDER -105
#define L1_E_WRITE_FAILED -106

static int logLevel = L1_LOG_LEVEL_OFF;
static char logFolder[4096];

/* Writes a line for the call to the log, as the log level asks, and gives back its result. */
static int Log(int ret, const char *format, ...)
{
    char path[4200];
    time_t now = time(NULL);
    char stamp[32];
    va_list args;
    FILE *f;

    if (logLevel == L1_LOG_LEVEL_OFF || (logLevel == L1_LOG_LEVEL_ERROR && ret == L1_SUCCESS))
    {
        return ret;
    }
    snprintf(path, sizeof path, "%s/NativeFwDeploy.log", logFolder);
    if ((f = fopen(path, "a")) != NULL)
    {
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        fprintf(f, "%s\t", stamp);
        va_start(args, format);
        vfprintf(f, format, args);
        va_end(args);
        fprintf(f, " = %d\n", ret);
        fclose(f);
    }
    return ret;
}

const char *L1_GetErrDescription(int t_errorNo)
{
    const char *text;

    switch (t_errorNo)
    {
        case L1_SUCCESS: text = "Success"; break;
        case L1_E_NOT_CONNECTED: text = "Device not connected"; break;
        case L1_E_INVALID_PARAM: text = "Invalid parameter"; break;
        case L1_E_NO_CERTIFICATE: text = "Device has no certificate"; break;
        case L1_E_CERTIFICATE_TOO_LONG: text = "Certificate longer than the PEM maximum"; break;
        case L1_E_NO_LOG_FOLDER: text = "Log folder not found"; break;
        case L1_E_WRITE_FAILED: text = "Firmware could not be written to the device"; break;
        default: text = "Unknown error"; break;
    }
    Log(L1_SUCCESS, "L1_GetErrDescription(%d)", t_errorNo);
    return text;
}

int L1_EnableLogs(int t_eLogLevel, const char *t_pFolderPath)
{
    struct stat st;

    if (t_pFolderPath == NULL || stat(t_pFolderPath, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        return Log(L1_E_NO_LOG_FOLDER, "L1_EnableLogs(%d, %s)", t_eLogLevel, t_pFolderPath ? t_pFolderPath : "(null)");
    }
    snprintf(logFolder, sizeof logFolder, "%s", t_pFolderPath);
    logLevel = t_eLogLevel;
    return Log(L1_SUCCESS, "L1_EnableLogs(%d, %s)", t_eLogLevel, t_pFolderPath);
}

int L1_GetCertificate(unsigned char *out_cert, int *out_cert_len)
{
    char path[4096];
    FILE *f;
    long length;

    if (out_cert == NULL || out_cert_len == NULL)
    {
        return Log(L1_E_INVALID_PARAM, "L1_GetCertificate");
    }
    if (!Connected(DEVICE))
    {
        return Log(L1_E_NOT_CONNECTED, "L1_GetCertificate");
    }
    if ((f = fopen(DevicePath(DEVICE, "certificate.pem", path, sizeof path), "rb")) == NULL)
    {
        return Log(L1_E_NO_CERTIFICATE, "L1_GetCertificate");
    }
    fseek(f, 0, SEEK_END);
    length = ftell(f);
    rewind(f);
    if (length > L1_MAX_PEM_CERT_LENGTH)
    {
        fclose(f);
        return Log(L1_E_CERTIFICATE_TOO_LONG, "L1_GetCertificate");
    }
    *out_cert_len = (int)fread(out_cert, 1, length, f);
    fclose(f);
    return Log(L1_SUCCESS, "L1_GetCertificate(%d bytes)", *out_cert_len);
}

int L1_DeployFirmware(const unsigned char *t_BlobImage, int t_BlobLen)
{
    char path[4096];
    FILE *f;
    int written;

    if (t_BlobImage == NULL || t_BlobLen <= 0)
    {
        return Log(L1_E_INVALID_PARAM, "L1_DeployFirmware(%d bytes)", t_BlobLen);
    }
    if (!Connected(DEVICE))
    {
        return Log(L1_E_NOT_CONNECTED, "L1_DeployFirmware(%d bytes)", t_BlobLen);
    }
    if ((f = fopen(DevicePath(DEVICE, "firmware.bin", path, sizeof path), "wb")) == NULL)
    {
        return Log(L1_E_WRITE_FAILED, "L1_DeployFirmware(%d bytes)", t_BlobLen);
    }
    written = (int)fwrite(t_BlobImage, 1, t_BlobLen, f);
    return Log(fclose(f) == 0 && written == t_BlobLen ? L1_SUCCESS : L1_E_WRITE_FAILED, "L1_DeployFirmware(%d bytes)", t_BlobLen);
}
