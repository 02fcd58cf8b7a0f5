/*
 * Stand-in for the Windows SetupAPI (setupapi.dll), built as libsetupapi.so for Mono. It holds
 * only the SetupDi* calls that Torlanex.Warpper.NativeMethods declares. The present devices and
 * their drivers are read from devices.txt in the folder WINBIO_STUB_DIR names (default
 * <temp>/winbio-stub) when SetupDiGetClassDevsA is called: one device a line,
 * "<deviceInstanceId>\t<driverProvider>\t<driverVersion a.b.c.d>", '#' lines ignored. Each device
 * has that one compatible driver. Missing file: no device.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct
{
    uint32_t cbSize, DriverType;
    uintptr_t Reserved;
    char Description[256], MfgName[256], ProviderName[256];
    uint32_t DriverDate[2];
    uint64_t DriverVersion;
} SP_DRVINFO_DATA_A;

typedef struct { char id[512], provider[256]; uint64_t version; } Device;
typedef struct { int count; Device devices[64]; } DeviceSet;

void *SetupDiGetClassDevsA(const void *classGuid, const char *enumerator, void *hwndParent, uint32_t flags)
{
    DeviceSet *set = calloc(1, sizeof(DeviceSet));
    const char *dir = getenv("WINBIO_STUB_DIR"), *tmp = getenv("TMPDIR");
    char path[1024], line[1024];
    if (dir && *dir)
        snprintf(path, sizeof path, "%s/devices.txt", dir);
    else
        snprintf(path, sizeof path, "%s/winbio-stub/devices.txt", tmp && *tmp ? tmp : "/tmp");
    FILE *file = fopen(path, "r");
    while (file && set->count < 64 && fgets(line, sizeof line, file))
    {
        Device *d = &set->devices[set->count];
        unsigned a = 0, b = 0, c = 0, e = 0;
        if (line[0] == '#' || sscanf(line, "%511[^\t\r\n]\t%255[^\t\r\n]\t%u.%u.%u.%u", d->id, d->provider, &a, &b, &c, &e) < 2)
            continue;
        d->version = (uint64_t)a << 48 | (uint64_t)b << 32 | (uint64_t)c << 16 | e;
        set->count++;
    }
    if (file)
        fclose(file);
    return set;
}

int SetupDiEnumDeviceInfo(DeviceSet *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (data->cbSize != sizeof(SP_DEVINFO_DATA) || index >= (uint32_t)set->count)
        return 0;
    data->DevInst = index;
    return 1;
}

/* Like Windows, requiredSize counts the terminating NUL. */
int SetupDiGetDeviceInstanceIdA(DeviceSet *set, SP_DEVINFO_DATA *data, char *buffer, uint32_t size, uint32_t *requiredSize)
{
    const char *id = set->devices[data->DevInst].id;
    uint32_t length = (uint32_t)strlen(id) + 1;
    if (requiredSize)
        *requiredSize = length;
    if (length > size)
        return 0;
    memcpy(buffer, id, length);
    return 1;
}

int SetupDiBuildDriverInfoList(DeviceSet *set, SP_DEVINFO_DATA *data, uint32_t driverType)
{
    return 1;
}

int SetupDiEnumDriverInfoA(DeviceSet *set, SP_DEVINFO_DATA *data, uint32_t driverType, uint32_t index, SP_DRVINFO_DATA_A *info)
{
    if (info->cbSize != sizeof(SP_DRVINFO_DATA_A) || index > 0)
        return 0;
    const Device *d = &set->devices[data->DevInst];
    memset((char *)info + 4, 0, sizeof(SP_DRVINFO_DATA_A) - 4);
    info->DriverType = driverType;
    strcpy(info->ProviderName, d->provider);
    info->DriverVersion = d->version;
    return 1;
}

int SetupDiDestroyDeviceInfoList(DeviceSet *set)
{
    free(set);
    return 1;
}
