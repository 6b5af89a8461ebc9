/*
 * Stand-in for RayComposer's native driver library (rcdev64) and the laser DACs it reaches:
 * the device can't be had here. It simulates two devices and prints what each does on stdout,
 * one line each, starting "rcdev:". A frame plays as soon as it is written; what DMX universe 0
 * sends, universe 1 takes in on its next update, as if a cable ran from DMX out to DMX in.
 */
#include <stdarg.h>
#include <stdio.h>
#include <string.h>

#define DEVICES 2
#define CHANNELS 512

enum { RC_NOT_INITIALISED = -1, RC_NOT_ENUMERATED = -2, RC_UNKNOWN_DEVICE = -3, RC_NOT_OPEN = -4,
       RC_NOT_STARTED = -5, RC_OUT_OF_RANGE = -6 };

typedef struct { short x, y; unsigned short red, green, blue, intensity, user1, user2; } RCPoint;

typedef struct
{
    const char *id;
    int maxSpeed;
    int open, started;
    unsigned char out[CHANNELS], cable[CHANNELS], in[CHANNELS];
    unsigned int written; /* highest channel written to universe 0, plus one */
} Device;

static Device devices[DEVICES] = { { "RC Laser A", 30000 }, { "RC Laser B", 60000 } };
static int initialised, enumerated;

static void say(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    printf("rcdev: ");
    vprintf(format, args);
    printf("\n");
    fflush(stdout);
    va_end(args);
}

/* 0 when the library is initialised and the handle is that of an open device, else the error. */
static int check(int handle)
{
    if (!initialised)
        return RC_NOT_INITIALISED;
    if (handle < 0 || handle >= DEVICES || !devices[handle].open)
        return RC_NOT_OPEN;
    return 0;
}

int RCInit(void)
{
    initialised = 1;
    say("init");
    return 1;
}

int RCExit(void)
{
    if (!initialised)
        return RC_NOT_INITIALISED;
    initialised = enumerated = 0;
    say("exit");
    return 0;
}

int RCEnumerateDevices(void)
{
    if (!initialised)
        return RC_NOT_INITIALISED;
    enumerated = 1;
    return DEVICES;
}

int RCDeviceID(unsigned int index, char *id, unsigned int length)
{
    if (!initialised)
        return RC_NOT_INITIALISED;
    if (!enumerated)
        return RC_NOT_ENUMERATED;
    if (index >= DEVICES)
        return RC_UNKNOWN_DEVICE;
    if (strlen(devices[index].id) + 1 > length)
        return RC_OUT_OF_RANGE;
    strcpy(id, devices[index].id);
    return (int)strlen(id) + 1;
}

int RCOpenDevice(const char *id)
{
    if (!initialised)
        return RC_NOT_INITIALISED;
    if (!enumerated)
        return RC_NOT_ENUMERATED;
    for (int handle = 0; handle < DEVICES; handle++)
    {
        if (strcmp(devices[handle].id, id) == 0)
        {
            devices[handle].open = 1;
            say("open %s", id);
            return handle;
        }
    }
    return RC_UNKNOWN_DEVICE;
}

int RCCloseDevice(int handle)
{
    int result = check(handle);
    if (result < 0)
        return result;
    devices[handle].open = devices[handle].started = 0;
    say("close %s", devices[handle].id);
    return 0;
}

int RCStartOutput(int handle)
{
    int result = check(handle);
    if (result < 0)
        return result;
    devices[handle].started = 1;
    say("start output %s", devices[handle].id);
    return 0;
}

int RCStopOutput(int handle)
{
    int result = check(handle);
    if (result < 0)
        return result;
    devices[handle].started = 0;
    say("stop output %s", devices[handle].id);
    return 0;
}

/* The number of free frame buffers: one, as each frame plays as soon as it is written. */
int RCWaitForReady(int handle, unsigned int timeout)
{
    int result = check(handle);
    if (result < 0)
        return result;
    return devices[handle].started ? 1 : RC_NOT_STARTED;
}

int RCMaxSpeed(int handle)
{
    int result = check(handle);
    return result < 0 ? result : devices[handle].maxSpeed;
}

int RCWriteFrame(int handle, const RCPoint *points, unsigned int count, unsigned int speed, unsigned int repeat)
{
    int result = check(handle);
    if (result < 0)
        return result;
    if (!devices[handle].started)
        return RC_NOT_STARTED;
    if (speed < 1 || speed > (unsigned int)devices[handle].maxSpeed)
        return RC_OUT_OF_RANGE;
    say("frame %s points %u speed %u repeat %u", devices[handle].id, count, speed, repeat);
    for (unsigned int ii = 0; ii < count; ii++)
    {
        const RCPoint *p = &points[ii];
        say("point %d %d %u %u %u %u %u %u", p->x, p->y, p->red, p->green, p->blue, p->intensity, p->user1, p->user2);
    }
    return 0;
}

/* Writes channels of the output universe 0. */
int RCUniverseWrite(int handle, unsigned int universe, unsigned int offset, const unsigned char *data, unsigned int count)
{
    int result = check(handle);
    if (result < 0)
        return result;
    if (universe != 0 || offset > CHANNELS || count > CHANNELS - offset)
        return RC_OUT_OF_RANGE;
    Device *device = &devices[handle];
    memcpy(device->out + offset, data, count);
    if (offset + count > device->written)
        device->written = offset + count;
    return 0;
}

/* Universe 0 sends what was written; universe 1 takes in what universe 0 sent. */
int RCUniverseUpdate(int handle, unsigned int universe)
{
    int result = check(handle);
    if (result < 0)
        return result;
    Device *device = &devices[handle];
    if (universe == 1)
    {
        memcpy(device->in, device->cable, CHANNELS);
        return 0;
    }
    if (universe != 0)
        return RC_OUT_OF_RANGE;
    memcpy(device->cable, device->out, CHANNELS);
    char line[CHANNELS * 4 + 1] = "";
    for (unsigned int ii = 0; ii < device->written; ii++)
        sprintf(line + strlen(line), " %u", device->out[ii]);
    say("dmx send %s:%s", device->id, line);
    return 0;
}

/* Reads channels of the input universe 1. */
int RCUniverseRead(int handle, unsigned int universe, unsigned int offset, unsigned char *data, unsigned int count)
{
    int result = check(handle);
    if (result < 0)
        return result;
    if (universe != 1 || offset > CHANNELS || count > CHANNELS - offset)
        return RC_OUT_OF_RANGE;
    memcpy(data, devices[handle].in + offset, count);
    return (int)count;
}
