/*
 * Stand-in for Windows' hid.dll, setupapi.dll, kernel32.dll and user32.dll, and for the
 * ROG OC Key itself, so that the updater runs on Linux under Mono. Built into libhid.so,
 * libsetupapi.so, libkernel32.so and libuser32.so (see Makefile); it holds exactly the
 * Windows calls that the project's classes make. Errors are handed back through errno,
 * which Mono reads as the last Win32 error.
 *
 * The key is the folder named by the setting ROG_OC_KEY: plugged in while it exists. Its
 * state lives in files there: mode (0xEC application, 0xBB boot loader; missing = 0xEC),
 * bank0..bank2 (64 KiB each, 0xFF where never written) and spi (page n at n*512, 0xFF past
 * its end). Each 513-byte output report (report id, then 512 bytes) is a command frame, or
 * the data of the block that the command before it selected; a command's answer frame
 * [cmd, result] is the next input report, else an input report is the selected block.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define DBT_DEVTYP_DEVICEINTERFACE 5

#define REPORT_SIZE (512 + 1)
#define BLOCK 512
#define MODE_APP 0xEC
#define MODE_BOOT 0xBB
#define DONE 0xCE
#define FAIL 0xCF

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const char key_path[] = "\\\\?\\hid#vid_0b05&pid_1867#rog_oc_key#{4d1e55b2-f16f-11cf-88cb-001111000030}";

/* what the key holds between reports */
static struct
{
    int bank, address, page;
    int spi_open;
    char selected;              /* 'M' an MCU block, 'S' an SPI page */
    int expect_data;            /* the next output report is the selected block's data */
    int answered;               /* an answer frame waits to be read */
    uint8_t answer[REPORT_SIZE];
    uint8_t page_buffer[BLOCK];
} key;
static intptr_t handles;

static int present(void)
{
    struct stat st;
    const char *dir = getenv("ROG_OC_KEY");
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

static int key_open(const char *name, int flags)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", getenv("ROG_OC_KEY"), name);
    return open(path, flags, 0644);
}

/* reads n bytes at off; what the file does not hold reads as erased (0xFF); -1 when there is no file */
static int load(const char *name, long off, uint8_t *buf, int n)
{
    int fd = key_open(name, O_RDONLY), got = -1;
    memset(buf, 0xFF, n);
    if (fd >= 0)
    {
        got = pread(fd, buf, n, off);
        close(fd);
    }
    return got;
}

/* writes n bytes at off, after filling the file with 0xFF up to fill bytes */
static int store(const char *name, long off, const uint8_t *buf, int n, long fill)
{
    uint8_t erased[BLOCK];
    int fd = key_open(name, O_RDWR | O_CREAT), ok;
    long size;
    if (fd < 0)
        return 0;
    memset(erased, 0xFF, sizeof erased);
    for (size = lseek(fd, 0, SEEK_END); size < fill; size += BLOCK)
        pwrite(fd, erased, fill - size < BLOCK ? fill - size : BLOCK, size);
    ok = pwrite(fd, buf, n, off) == n;
    close(fd);
    return ok;
}

static int mode(void)
{
    uint8_t m;
    return load("mode", 0, &m, 1) == 1 ? m : MODE_APP;
}

static int set_mode(uint8_t m)
{
    return store("mode", 0, &m, 1, 0);
}

static char *bank_name(void)
{
    static char name[8];
    snprintf(name, sizeof name, "bank%d", key.bank);
    return name;
}

/* one command frame; returns the result byte of the answer */
static uint8_t command(const uint8_t *cmd)
{
    int boot = mode() == MODE_BOOT, hi_lo = (cmd[1] << 8) | cmd[2];
    uint8_t flash[BLOCK];
    int idx, fd;

    switch (cmd[0])
    {
    case 0xBB:
        if (cmd[1] == 0x00)
            return mode();
        return (cmd[1] == MODE_BOOT || cmd[1] == MODE_APP) && set_mode(cmd[1]) ? DONE : FAIL;
    case 0xAB:
        if (!boot || cmd[1] > 2)
            return FAIL;
        key.bank = cmd[1];
        return DONE;
    case 0xAA:
        if (!boot || hi_lo % BLOCK != 0)
            return FAIL;
        key.address = hi_lo;
        key.selected = 'M';
        key.expect_data = 1;
        return DONE;
    case 0x0A:
        key.spi_open = !boot && cmd[1] == 0x01;
        return key.spi_open ? DONE : FAIL;
    case 0x0B:
        key.spi_open = 0;
        key.selected = 0;
        return DONE;
    }
    if (!key.spi_open || (cmd[0] != 0x01 && cmd[1] != 0x01))
        return FAIL;
    switch (cmd[0])
    {
    case 0x0E:                  /* erase: the whole flash reads 0xFF */
        fd = key_open("spi", O_RDWR | O_CREAT | O_TRUNC);
        close(fd);
        return fd >= 0 ? DONE : FAIL;
    case 0x01:
        key.page = hi_lo;
        key.selected = 'S';
        key.expect_data = 1;
        return DONE;
    case 0x02:                  /* programming only clears bits, as on NOR flash */
        load("spi", (long)key.page * BLOCK, flash, BLOCK);
        for (idx = 0; idx < BLOCK; idx++)
            flash[idx] &= key.page_buffer[idx];
        return store("spi", (long)key.page * BLOCK, flash, BLOCK, (long)key.page * BLOCK) ? DONE : FAIL;
    case 0x03:
        load("spi", (long)key.page * BLOCK, key.page_buffer, BLOCK);
        return DONE;
    }
    return FAIL;
}

/* a block of data for the block that the last command selected */
static uint8_t block(const uint8_t *data)
{
    if (key.selected == 'S')
    {
        memcpy(key.page_buffer, data, BLOCK);
        return DONE;
    }
    return store(bank_name(), key.address, data, BLOCK, 0x10000) ? DONE : FAIL;
}

/* hid.dll */
void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

/* setupapi.dll: the HID class holds one interface, the key's, while it is plugged in */
HANDLE SetupDiGetClassDevsW(const GUID *guid, const WCHAR *enumerator, HANDLE parent, DWORD flags)
{
    static int device_info_set;
    return &device_info_set;
}

BOOL SetupDiEnumDeviceInterfaces(HANDLE set, void *info, const GUID *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (data->cbSize != sizeof *data)
    {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    if (index != 0 || memcmp(guid, &hid_guid, sizeof hid_guid) != 0 || !present())
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->InterfaceClassGuid = hid_guid;
    data->Flags = 1;
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(HANDLE set, SP_DEVICE_INTERFACE_DATA *data, void *detail, DWORD size, DWORD *required, void *info)
{
    DWORD need = 4 + sizeof key_path * sizeof(WCHAR);
    WCHAR *path;
    size_t idx;

    if (required)
        *required = need;
    if (!detail || size < need)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    if (*(DWORD *)detail != 4 + sizeof(WCHAR) + (sizeof(void *) == 8 ? 2 : 0))
    {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    path = (WCHAR *)((uint8_t *)detail + 4);
    for (idx = 0; idx < sizeof key_path; idx++)
        path[idx] = (uint8_t)key_path[idx];
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set)
{
    return 1;
}

/* kernel32.dll: the key's path opens a handle on the key */
HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE template_file)
{
    size_t idx;

    for (idx = 0; idx < sizeof key_path; idx++)
    {
        if (name[idx] != (uint8_t)key_path[idx])
            break;
    }
    if (idx != sizeof key_path || !present())
    {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    return (HANDLE)++handles;
}

static int usable(HANDLE file, DWORD size)
{
    if (file == INVALID_HANDLE_VALUE || file == NULL)
        errno = ERROR_INVALID_HANDLE;
    else if (size != REPORT_SIZE)
        errno = ERROR_INVALID_PARAMETER;
    else if (!present())
        errno = ERROR_DEVICE_NOT_CONNECTED;
    else
        return 1;
    return 0;
}

BOOL WriteFile(HANDLE file, const void *buffer, DWORD size, DWORD *written, void *overlapped)
{
    const uint8_t *report = buffer;

    if (!usable(file, size))
        return 0;
    memset(key.answer, 0, sizeof key.answer);
    if (key.expect_data)
    {
        key.expect_data = 0;
        key.answer[2] = block(report + 1);
    }
    else
    {
        key.answer[1] = report[1];
        key.answer[2] = command(report + 1);
    }
    key.answered = 1;
    *written = size;
    return 1;
}

BOOL ReadFile(HANDLE file, void *buffer, DWORD size, DWORD *read, void *overlapped)
{
    uint8_t *report = buffer;

    if (!usable(file, size))
        return 0;
    memset(report, 0, size);
    if (key.answered)
        memcpy(report, key.answer, size);
    else if (key.selected == 'S')
        memcpy(report + 1, key.page_buffer, BLOCK);
    else
        load(bank_name(), key.address, report + 1, BLOCK);
    key.answered = 0;
    *read = size;
    return 1;
}

BOOL CloseHandle(HANDLE file)
{
    if (file == INVALID_HANDLE_VALUE || file == NULL)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}

/* user32.dll: nothing here sends WM_DEVICECHANGE; registering only hands back a handle */
HANDLE RegisterDeviceNotificationW(HANDLE recipient, const DWORD *filter, DWORD flags)
{
    static int notification;
    if (!filter || filter[1] != DBT_DEVTYP_DEVICEINTERFACE)
    {
        errno = ERROR_INVALID_DATA;
        return NULL;
    }
    return &notification;
}
