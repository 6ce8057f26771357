/* Stand-in for the Windows host's native calls: virtdisk.dll (OpenVirtualDisk, AttachVirtualDisk,
 * DetachVirtualDisk, GetVirtualDiskPhysicalPath) and kernel32 (QueryDosDeviceW,
 * SetVolumeMountPoint, DeleteVolumeMountPoint, CloseHandle). The attached disks and mount points
 * live in the files "disks" and "mounts" of the state folder $VHD_HOST_DIR (default /tmp/vhd-host).
 * Errors: the virtdisk calls return them; the kernel32 calls set errno, which Mono reads as the
 * last Win32 error. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_READY 21
#define ERROR_BAD_COMMAND 22
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_VIRTDISK_NOT_VIRTUAL_DISK 0xC03A0015u
#define MAX_LINE 4200

typedef struct { char path[4096]; } disk_handle;

static const char *state_file(const char *name)
{
    static char path[4096];
    const char *dir = getenv("VHD_HOST_DIR");
    if (dir == NULL || *dir == 0) dir = "/tmp/vhd-host";
    mkdir(dir, 0777);
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return path;
}

/* UTF-16 to UTF-8 (no surrogates); "\" read as "/" and a leading "//" as "/" when is_path. */
static void narrow(const uint16_t *w, char *out, size_t size, int is_path)
{
    size_t n = 0;
    for (; *w && n + 4 < size; w++) {
        uint16_t c = (is_path && *w == '\\') ? '/' : *w;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    if (is_path && strncmp(out, "//", 2) == 0) memmove(out, out + 1, n);
}

static void widen(const char *s, uint16_t *out)
{
    while ((*out++ = (unsigned char)*s++) != 0) {}
}

/* The disk number under which path is attached, or 0. */
static int disk_number(const char *path)
{
    char line[MAX_LINE], file[MAX_LINE];
    int number, found = 0;
    FILE *f = fopen(state_file("disks"), "r");
    if (f == NULL) return 0;
    while (!found && fgets(line, sizeof line, f))
        if (sscanf(line, "%d\t%4199[^\n]", &number, file) == 2 && strcmp(file, path) == 0) found = number;
    fclose(f);
    return found;
}

/* The file attached as disk number, or 0 when none is. */
static int disk_path(int number, char *path)
{
    char line[MAX_LINE];
    int n, found = 0;
    FILE *f = fopen(state_file("disks"), "r");
    if (f == NULL) return 0;
    while (!found && fgets(line, sizeof line, f))
        found = sscanf(line, "%d\t%4095[^\n]", &n, path) == 2 && n == number;
    fclose(f);
    return found;
}

/* The number of non-empty MBR entries of the disk's file. */
static int partition_count(int number)
{
    char path[4096];
    unsigned char mbr[512];
    int count = 0;
    FILE *f;
    if (!disk_path(number, path) || (f = fopen(path, "rb")) == NULL) return 0;
    if (fread(mbr, 1, sizeof mbr, f) == sizeof mbr)
        for (int i = 0; i < 4; i++) count += mbr[446 + 16 * i + 4] != 0;
    fclose(f);
    return count;
}

static int volume_exists(int number, int partition)
{
    return number > 0 && partition >= 0 && partition < partition_count(number);
}

/* Reads a volume GUID path or name (\\?\Volume{NNNNNNNN-MMMM-...}\ or Volume{...}). */
static int parse_volume(const char *name, int *number, int *partition)
{
    const char *p = strcasestr(name, "Volume{");
    return p != NULL && sscanf(p + 7, "%8x-%4x-", (unsigned *)number, (unsigned *)partition) == 2;
}

/* Copies the state file without the lines for which drop returns true. */
static void rewrite(const char *name, int (*drop)(const char *line, const void *arg), const void *arg)
{
    char line[MAX_LINE], temp[4200];
    FILE *in = fopen(state_file(name), "r"), *out;
    if (in == NULL) return;
    snprintf(temp, sizeof temp, "%s.new", state_file(name));
    out = fopen(temp, "w");
    while (fgets(line, sizeof line, in))
        if (!drop(line, arg)) fputs(line, out);
    fclose(in);
    fclose(out);
    rename(temp, state_file(name));
}

static void append(const char *name, const char *a, const char *b)
{
    FILE *f = fopen(state_file(name), "a");
    fprintf(f, "%s\t%s\n", a, b);
    fclose(f);
}

/* The mount point line's volume, or NULL. */
static const char *mount_volume(const char *line, char *name)
{
    const char *tab = strchr(line, '\t');
    if (tab == NULL) return NULL;
    memcpy(name, line, tab - line);
    name[tab - line] = 0;
    return tab + 1;
}

static int drop_disk(const char *line, const void *arg)
{
    return atoi(line) == *(const int *)arg;
}

static int drop_disk_mounts(const char *line, const void *arg)
{
    char name[MAX_LINE];
    int number, partition;
    const char *volume = mount_volume(line, name);
    return volume != NULL && parse_volume(volume, &number, &partition) && number == *(const int *)arg;
}

static int drop_mount(const char *line, const void *arg)
{
    char name[MAX_LINE];
    return mount_volume(line, name) != NULL && strcasecmp(name, (const char *)arg) == 0;
}

static int mount_exists(const char *mountPoint)
{
    char line[MAX_LINE];
    int found = 0;
    FILE *f = fopen(state_file("mounts"), "r");
    if (f == NULL) return 0;
    while (!found && fgets(line, sizeof line, f)) found = drop_mount(line, mountPoint);
    fclose(f);
    return found;
}

uint32_t OpenVirtualDisk(void *storageType, const uint16_t *path, uint32_t accessMask, uint32_t flags,
                         void *parameters, disk_handle **handle)
{
    char footer[512];
    disk_handle *disk = calloc(1, sizeof *disk);
    FILE *f;
    narrow(path, disk->path, sizeof disk->path, 1);
    if ((f = fopen(disk->path, "rb")) == NULL) { free(disk); return ERROR_FILE_NOT_FOUND; }
    int ok = fseek(f, -512, SEEK_END) == 0 && fread(footer, 1, 512, f) == 512 && memcmp(footer, "conectix", 8) == 0;
    fclose(f);
    if (!ok) { free(disk); return ERROR_VIRTDISK_NOT_VIRTUAL_DISK; }
    *handle = disk;
    errno = 0;
    return 0;
}

uint32_t AttachVirtualDisk(disk_handle *disk, void *securityDescriptor, uint32_t flags, uint32_t providerFlags,
                           void *parameters, void *overlapped)
{
    char number[16], path[4096];
    int n = 1;
    if (disk_number(disk->path)) return ERROR_BAD_COMMAND;
    while (disk_path(n, path)) n++;
    snprintf(number, sizeof number, "%d", n);
    append("disks", number, disk->path);
    errno = 0;
    return 0;
}

uint32_t DetachVirtualDisk(disk_handle *disk, uint32_t flags, uint32_t providerFlags)
{
    int n = disk_number(disk->path);
    if (n == 0) return ERROR_NOT_READY;
    rewrite("mounts", drop_disk_mounts, &n);
    rewrite("disks", drop_disk, &n);
    errno = 0;
    return 0;
}

uint32_t GetVirtualDiskPhysicalPath(disk_handle *disk, uint32_t *sizeInBytes, uint16_t *path)
{
    char physical[64];
    int n = disk_number(disk->path);
    if (n == 0) return ERROR_NOT_READY;
    snprintf(physical, sizeof physical, "\\\\.\\PhysicalDrive%d", n);
    uint32_t needed = (strlen(physical) + 1) * 2;
    if (*sizeInBytes < needed) { *sizeInBytes = needed; return ERROR_INSUFFICIENT_BUFFER; }
    widen(physical, path);
    *sizeInBytes = needed;
    errno = 0;
    return 0;
}

int CloseHandle(disk_handle *disk)
{
    free(disk);
    errno = 0;
    return 1;
}

uint32_t QueryDosDeviceW(const uint16_t *deviceName, uint16_t *targetPath, uint32_t max)
{
    char name[MAX_LINE], target[64];
    int number = 0, partition = 0;
    narrow(deviceName, name, sizeof name, 0);
    if (sscanf(name, "Harddisk%dPartition%d", &number, &partition) == 2) partition--;
    else if (!parse_volume(name, &number, &partition)) number = 0;
    if (!volume_exists(number, partition)) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    snprintf(target, sizeof target, "\\Device\\HarddiskVolume%d", number * 100 + partition + 1);
    uint32_t length = strlen(target) + 2;
    if (max < length) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    widen(target, targetPath);
    targetPath[length - 1] = 0;
    errno = 0;
    return length;
}

int SetVolumeMountPoint(const uint16_t *mountPoint, const uint16_t *volumeName)
{
    char name[MAX_LINE], volume[MAX_LINE];
    int number, partition;
    narrow(mountPoint, name, sizeof name, 0);
    narrow(volumeName, volume, sizeof volume, 0);
    if (strcasecmp(name, "C:\\") == 0 || mount_exists(name)) { errno = ERROR_ALREADY_ASSIGNED; return 0; }
    if (!parse_volume(volume, &number, &partition) || !volume_exists(number, partition)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    append("mounts", name, volume);
    errno = 0;
    return 1;
}

int DeleteVolumeMountPoint(const uint16_t *mountPoint)
{
    char name[MAX_LINE];
    narrow(mountPoint, name, sizeof name, 0);
    if (!mount_exists(name)) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    rewrite("mounts", drop_mount, name);
    errno = 0;
    return 1;
}
