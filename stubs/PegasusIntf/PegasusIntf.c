/*
 * Stand-in for the keypad driver PegasusIntf.dll, for machines that have neither the driver nor
 * the USB keypad. It exports the entry points that PegasusInterface.NativeMethods declares and
 * keeps a pretend device's state in memory; it does not talk to any hardware.
 */
#include <stdint.h>

/* The stand-in device's own fixed identity. */
#define FIRMWARE_MAJOR       1
#define FIRMWARE_MINOR       4
#define HARDWARE_TYPE        0x0030
#define HARDWARE_BOARD_ID    0x0002
#define SERIAL_NUMBER        0x00012345u
#define POWER_UP_MODE        1              /* HostPowerUpMode.Single */
#define BOOTLOADER1_VERSION  0x01020304u    /* 1.2.3.4 */
#define BOOTLOADER2_VERSION  0x02000105u    /* 2.0.1.5 */

enum { SUCCESS = 0, FAILURE = 1, NOT_CONNECTED = 2, UNINITIALISED = 3 };

#define KEY_MAP_TABLES       3
#define KEY_MAP_ENTRIES      40
#define MOUSE_ENTRIES        10

typedef struct
{
    uint16_t op30Key;
    uint16_t op30KeyTimeout;
    uint8_t  op30KeyMapType;
    uint8_t  asKeyModifier;
    uint8_t  asKey;
    int8_t   asMouseSpeedX;
    int8_t   asMouseSpeedY;
    uint8_t  asMouseButton;
} KeyMapTableEntry;

typedef struct
{
    uint16_t count;
    KeyMapTableEntry entries[KEY_MAP_ENTRIES];
} KeyMapTable;

#pragma pack(push, 1)
typedef struct
{
    uint16_t msElapsed;
    uint16_t pixelsPerSecond;
} MouseAccelerationTableEntry;

typedef struct
{
    uint8_t count;
    MouseAccelerationTableEntry entries[MOUSE_ENTRIES];
} MouseAccelerationTable;
#pragma pack(pop)

typedef struct
{
    uint8_t  minor;
    uint8_t  major;
    uint16_t hardwareType;
    uint16_t hardwareBoardId;
    uint32_t serialNumber;
} TargetDescription;

static int loads;
static int connected;
static uint32_t masterId, groupId, nmea2kAddress;
static KeyMapTable keyMaps[KEY_MAP_TABLES];
static uint8_t activeKeyMap;
static MouseAccelerationTable mouseTable;

/* Answer for a call that needs the device: Success only while loaded and connected. */
static int DeviceState(void)
{
    if (loads == 0)
        return UNINITIALISED;
    return connected ? SUCCESS : NOT_CONNECTED;
}

int DriverLoad(void)
{
    ++loads;
    return SUCCESS;
}

int DriverUnload(void)
{
    if (loads == 0)
        return UNINITIALISED;
    --loads;
    return SUCCESS;
}

int DriverUsbConnect(void)
{
    if (loads == 0)
        return UNINITIALISED;
    connected = 1;
    return SUCCESS;
}

int DriverUsbDisconnect(void)
{
    if (loads == 0)
        return UNINITIALISED;
    connected = 0;
    return SUCCESS;
}

int Reboot(int32_t rebootCmd, uint32_t *status)
{
    int result = DeviceState();
    *status = 0;
    if (result != SUCCESS)
        return result;
    switch (rebootCmd)
    {
    case 0x1000: case 0x1001: case 0x1002:
        return SUCCESS;
    case 0x2000:
        *status = BOOTLOADER1_VERSION;
        return SUCCESS;
    case 0x2001:
        *status = BOOTLOADER2_VERSION;
        return SUCCESS;
    }
    return FAILURE;
}

int GetPowerUpMode(uint8_t *howItPoweredUp)
{
    int result = DeviceState();
    if (result == SUCCESS)
        *howItPoweredUp = POWER_UP_MODE;
    return result;
}

int GetTargetDescriptor(TargetDescription *descriptor)
{
    int result = DeviceState();
    if (result == SUCCESS)
    {
        descriptor->major = FIRMWARE_MAJOR;
        descriptor->minor = FIRMWARE_MINOR;
        descriptor->hardwareType = HARDWARE_TYPE;
        descriptor->hardwareBoardId = HARDWARE_BOARD_ID;
        descriptor->serialNumber = SERIAL_NUMBER;
    }
    return result;
}

/* Set and read back one 32-bit setting. */
static int SetValue(uint32_t *setting, uint32_t value)
{
    int result = DeviceState();
    if (result == SUCCESS)
        *setting = value;
    return result;
}

static int GetValue(const uint32_t *setting, uint32_t *value)
{
    int result = DeviceState();
    if (result == SUCCESS)
        *value = *setting;
    return result;
}

int SetMasterId(uint32_t value)        { return SetValue(&masterId, value); }
int GetMasterId(uint32_t *value)       { return GetValue(&masterId, value); }
int SetGroupId(uint32_t value)         { return SetValue(&groupId, value); }
int GetGroupId(uint32_t *value)        { return GetValue(&groupId, value); }
int SetNmea2kAddress(uint32_t value)   { return SetValue(&nmea2kAddress, value); }
int GetNmea2kAddress(uint32_t *value)  { return GetValue(&nmea2kAddress, value); }

/* Device state, then Failure for a table index outside Reset, Application and Disable. */
static int TableState(uint8_t tableIndex)
{
    int result = DeviceState();
    if (result == SUCCESS && tableIndex >= KEY_MAP_TABLES)
        return FAILURE;
    return result;
}

int SetKeyMapping(uint8_t tableIndex, const KeyMapTable *tableMap)
{
    int result = TableState(tableIndex);
    if (result == SUCCESS)
        keyMaps[tableIndex] = *tableMap;
    return result;
}

int GetKeyMapping(uint8_t tableIndex, KeyMapTable *tableMap)
{
    int result = TableState(tableIndex);
    if (result == SUCCESS)
        *tableMap = keyMaps[tableIndex];
    return result;
}

int SetActiveKeyMap(uint8_t tableIndex)
{
    int result = TableState(tableIndex);
    if (result == SUCCESS)
        activeKeyMap = tableIndex;
    return result;
}

int GetActiveKeyMap(uint8_t *tableIndex)
{
    int result = DeviceState();
    if (result == SUCCESS)
        *tableIndex = activeKeyMap;
    return result;
}

int SetMouseAccelerationTable(const MouseAccelerationTable *table)
{
    int result = DeviceState();
    if (result == SUCCESS)
        mouseTable = *table;
    return result;
}

int GetMouseAccelerationTable(MouseAccelerationTable *table)
{
    int result = DeviceState();
    if (result == SUCCESS)
        *table = mouseTable;
    return result;
}
