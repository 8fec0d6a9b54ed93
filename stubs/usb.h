/*
 * Part of the stand-ins for the devices: the USB port is the folder named by the environment variable
 * USB_DEVICES, read at every call, and each subfolder is a plugged device named by its caption.
 */
#ifndef USB_H
#define USB_H

#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

/* The path of a file of the plugged device ("" for its folder), or NULL when USB_DEVICES is unset. */
static const char *DevicePath(const char *device, const char *name, char *path, size_t size)
{
    const char *usb = getenv("USB_DEVICES");

    if (usb == NULL)
    {
        return NULL;
    }
    snprintf(path, size, "%s/%s/%s", usb, device, name);
    return path;
}

static int Connected(const char *device)
{
    char path[4096];
    struct stat st;

    return DevicePath(device, "", path, sizeof path) != NULL && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

#endif
