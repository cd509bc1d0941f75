/*
 * Stand-in, not part of the product: the Windows calls that src/Module1.cs declares from
 * kernel32.dll, setupapi.dll, hid.dll and cfgmgr32.dll, and the device behind them, so that the
 * program runs under Mono on a machine with no Windows and no device attached.
 *
 * One simulated bootloader: six regions of 64 KiB and the commands QUERY, ERASE, PROGRAM, CRC and
 * FINISH, each a 64-byte packet answered by one 64-byte packet. It is built two ways:
 *   gcc -shared -fPIC -o stubs/libbootdevice.so stubs/bootdevice.c
 *     the library that App.config's dllmaps name: SetupDi lists the device as one HID interface;
 *     CreateFileA opens it by that path, or by any COM port name ("\\.\" + name).
 *   gcc -DUDP_SERVER -o stubs/bootdevice stubs/bootdevice.c
 *     a program that serves the device on UDP port 4000 of this machine, and exits after FINISH.
 */
#include <stdint.h>
#include <string.h>

#define REGIONS 6
#define REGION_SIZE 0x10000u
#define PACKET 64
#define PROGRAM_BYTES 56

static uint8_t memory[REGIONS][REGION_SIZE];

/* CRC-16: poly 0x1021, init 0xFFFF, MSB first, no final XOR */
static uint16_t crc16(const uint8_t *p, uint32_t n)
{
    uint16_t crc = 0xFFFF;
    int bit;

    while (n--)
    {
        crc ^= (uint16_t)(*p++ << 8);
        for (bit = 0; bit < 8; bit++)
            crc = (crc & 0x8000) ? (uint16_t)((crc << 1) ^ 0x1021) : (uint16_t)(crc << 1);
    }
    return crc;
}

/* One command in, its answer out */
static void device_command(const uint8_t *in, uint8_t *out)
{
    /* BL rev 1.4, HW rev 2.1, FW rev 3.0, released 24.11.2026 */
    static const uint8_t identity[] = { 1, 4, 2, 1, 3, 0, 24, 11, 2026 & 0xFF, 2026 >> 8 };
    uint8_t region = in[1], count = in[6];
    uint32_t number = in[2] | in[3] << 8 | in[4] << 16 | (uint32_t)in[5] << 24;
    uint16_t crc;

    memset(out, 0, PACKET);
    out[0] = in[0];
    switch (in[0])
    {
    case 0x01:
        memcpy(out + 1, identity, sizeof identity);
        break;
    case 0x02:
        if (region < REGIONS)
            memset(memory[region], 0xFF, REGION_SIZE);
        else
            out[1] = 1;
        break;
    case 0x03:
        if (region < REGIONS && count >= 1 && count <= PROGRAM_BYTES && number <= REGION_SIZE - count)
            memcpy(memory[region] + number, in + 8, count);
        else
            out[1] = 1;
        break;
    case 0x04:
        if (region < REGIONS && number <= REGION_SIZE)
        {
            crc = crc16(memory[region], number);
            out[2] = (uint8_t)crc;
            out[3] = (uint8_t)(crc >> 8);
        }
        else
            out[1] = 1;
        break;
    case 0x05:
        break;
    default:
        out[1] = 1;
    }
}

#ifdef UDP_SERVER
#include <arpa/inet.h>
#include <stdio.h>
#include <sys/socket.h>

int main(void)
{
    uint8_t in[PACKET], out[PACKET];
    struct sockaddr_in address, from;
    socklen_t size;
    int s = socket(AF_INET, SOCK_DGRAM, 0);

    /* Bound to every address, as a broadcast reaches no socket bound to 127.0.0.1 */
    memset(&address, 0, sizeof address);
    address.sin_family = AF_INET;
    address.sin_port = htons(4000);
    address.sin_addr.s_addr = htonl(INADDR_ANY);
    if (bind(s, (struct sockaddr *)&address, sizeof address) != 0)
    {
        perror("bootdevice: bind");
        return 1;
    }
    for (;;)
    {
        size = sizeof from;
        if (recvfrom(s, in, PACKET, 0, (struct sockaddr *)&from, &size) != PACKET)
            continue;
        /* Only senders on this machine are answered */
        if ((ntohl(from.sin_addr.s_addr) >> 24) != 127)
            continue;
        device_command(in, out);
        sendto(s, out, PACKET, 0, (struct sockaddr *)&from, size);
        if (in[0] == 0x05)
            return 0;
    }
}

#else
/* The Windows calls. A handle is HANDLE_BASE plus its index in handles. */
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define HANDLE_BASE 0x100
#define HANDLES 64
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define PURGE_RXCLEAR 0x0008

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

static const GUID hid_guid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const char hid_path[] = "\\\\?\\hid#vid_1209&pid_0001#6&2b7c1e0&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
static const int device_info_set = 1;

/* An open handle: a HID or a COM handle of the device. After FINISH it answers nothing more. */
enum { CLOSED, HID, COM };
static struct { int kind, finished; } handles[HANDLES];
static uint8_t answer[PACKET];
static uint32_t answer_left;
static uint32_t last_error;

static int handle_index(void *h)
{
    int i = (int)((intptr_t)h - HANDLE_BASE);

    if (i < 0 || i >= HANDLES || handles[i].kind == CLOSED)
    {
        last_error = ERROR_INVALID_HANDLE;
        return -1;
    }
    return i;
}

uint32_t GetLastError(void)
{
    return last_error;
}

void *CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
                  uint32_t creation, uint32_t flags, void *template_file)
{
    int i, kind = strcmp(name, hid_path) == 0 ? HID : strncmp(name, "\\\\.\\", 4) == 0 ? COM : CLOSED;

    for (i = 0; kind != CLOSED && i < HANDLES; i++)
    {
        if (handles[i].kind == CLOSED)
        {
            handles[i].kind = kind;
            handles[i].finished = 0;
            last_error = 0;
            return (void *)(intptr_t)(HANDLE_BASE + i);
        }
    }
    last_error = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE;
}

int CloseHandle(void *h)
{
    int i = handle_index(h);

    if (i < 0)
        return 0;
    handles[i].kind = CLOSED;
    return 1;
}

/* A packet: for HID a 65-byte report (report ID 0, then 64 bytes), for COM 64 bytes */
int WriteFile(void *h, const uint8_t *buffer, uint32_t n, uint32_t *written, void *overlapped)
{
    int i = handle_index(h);
    uint32_t size = (i >= 0 && handles[i].kind == HID) ? PACKET + 1 : PACKET;

    *written = 0;
    if (i < 0)
        return 0;
    if (handles[i].finished)
    {
        /* The device has left its bootloader: a HID handle is gone, a COM port hears nothing */
        if (handles[i].kind == HID)
        {
            last_error = ERROR_DEVICE_NOT_CONNECTED;
            return 0;
        }
        *written = n;
        return 1;
    }
    if (n != size)
    {
        last_error = ERROR_INVALID_PARAMETER;
        return 0;
    }
    device_command(buffer + size - PACKET, answer);
    answer_left = PACKET;
    if (answer[0] == 0x05)
    {
        for (i = 0; i < HANDLES; i++)
            handles[i].finished = 1;
    }
    *written = n;
    return 1;
}

/* HID reads a whole report; COM reads up to n bytes of the answer, 0 when none is waiting */
int ReadFile(void *h, uint8_t *buffer, uint32_t n, uint32_t *read, void *overlapped)
{
    int i = handle_index(h);
    uint32_t count;

    *read = 0;
    if (i < 0)
        return 0;
    if (handles[i].kind == HID)
    {
        if (answer_left != PACKET || n < PACKET + 1)
        {
            last_error = answer_left ? ERROR_INVALID_PARAMETER : ERROR_DEVICE_NOT_CONNECTED;
            return 0;
        }
        buffer[0] = 0;
        memcpy(buffer + 1, answer, PACKET);
        answer_left = 0;
        *read = PACKET + 1;
        return 1;
    }
    count = n < answer_left ? n : answer_left;
    memcpy(buffer, answer + PACKET - answer_left, count);
    answer_left -= count;
    *read = count;
    return 1;
}

int PurgeComm(void *h, uint32_t flags)
{
    if (handle_index(h) < 0)
        return 0;
    if (flags & PURGE_RXCLEAR)
        answer_left = 0;
    return 1;
}

/* Every call completes before it returns, so there is no I/O to cancel */
int CancelIo(void *h)
{
    return handle_index(h) >= 0;
}

void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

void *SetupDiGetClassDevsA(const GUID *guid, const char *enumerator, void *parent, uint32_t flags)
{
    return (void *)&device_info_set;
}

/* The set holds the one HID interface */
int SetupDiEnumDeviceInterfaces(void *set, void *device, const GUID *guid, uint32_t index,
                                void *interface_data)
{
    if (set != &device_info_set || memcmp(guid, &hid_guid, sizeof hid_guid) != 0 || index != 0)
    {
        last_error = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_A: cbSize, then DevicePath at +4 */
int SetupDiGetDeviceInterfaceDetailA(void *set, void *interface_data, uint8_t *detail,
                                     uint32_t size, uint32_t *required, void *device)
{
    uint32_t needed = 4 + sizeof hid_path;

    if (required)
        *required = needed;
    if (detail == NULL || size < needed)
    {
        last_error = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(detail + 4, hid_path, sizeof hid_path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return set == &device_info_set;
}

uint32_t CM_Locate_DevNodeA(uint32_t *device, const char *id, uint32_t flags)
{
    *device = 1;
    return 0;
}

uint32_t CM_Reenumerate_DevNode(uint32_t device, uint32_t flags)
{
    return 0;
}
#endif
