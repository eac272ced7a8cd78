/*
 * Stand-in for the few kernel32.dll functions that the program calls, for Mono on Linux. The
 * program's .exe.config maps kernel32.dll to this library with a dllmap. Each function reads the
 * Linux counterpart of what Windows reports and fills the Windows struct layout:
 * GetSystemTimes from /proc/stat (100 ns units; kernel time includes idle, as on Windows),
 * GetActiveProcessorGroupCount (one group), GlobalMemoryStatusEx from /proc/meminfo and
 * GetSystemPowerStatus from /sys/class/power_supply (no battery gives BatteryFlag 128).
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
        ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    uint32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    unsigned long long v[8] = {0};
    FILE *stat = fopen("/proc/stat", "r");
    if (!stat) return 0;
    int read = fscanf(stat, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
        &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    fclose(stat);
    if (read < 4) { errno = EIO; return 0; }
    uint64_t unit = 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK);
    /* user, nice, system, idle, iowait, irq, softirq, steal */
    uint64_t idled = (v[3] + v[4]) * unit;
    if (idle) *idle = idled;
    if (kernel) *kernel = (v[2] + v[5] + v[6]) * unit + idled;
    if (user) *user = (v[0] + v[1]) * unit;
    return 1;
}

unsigned short GetActiveProcessorGroupCount(void)
{
    return 1;
}

/* One "Name: value kB" line of a /proc file, in bytes; 0 when it is absent. */
static uint64_t ProcValue(const char *path, const char *name)
{
    char line[256];
    unsigned long long value = 0;
    size_t length = strlen(name);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    while (fgets(line, sizeof line, file))
        if (strncmp(line, name, length) == 0 && line[length] == ':') {
            sscanf(line + length + 1, "%llu", &value);
            break;
        }
    fclose(file);
    return (uint64_t)value * 1024;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    if (!status || status->dwLength != sizeof *status) { errno = EINVAL; return 0; }
    uint64_t total = ProcValue("/proc/meminfo", "MemTotal");
    if (total == 0) { errno = EIO; return 0; }
    uint64_t available = ProcValue("/proc/meminfo", "MemAvailable");
    status->dwMemoryLoad = (uint32_t)(100 - available * 100 / total);
    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->ullTotalPageFile = total + ProcValue("/proc/meminfo", "SwapTotal");
    status->ullAvailPageFile = available + ProcValue("/proc/meminfo", "SwapFree");
    /* A 64-bit process's user address space, less what this process has mapped. */
    status->ullTotalVirtual = 0x7FFFFFFE0000ULL;
    status->ullAvailVirtual = status->ullTotalVirtual - ProcValue("/proc/self/status", "VmSize");
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

/* The first line of /sys/class/power_supply/<name>/<field>, or an empty string. */
static void Supply(const char *name, const char *field, char *text, size_t size)
{
    char path[512];
    text[0] = 0;
    snprintf(path, sizeof path, "/sys/class/power_supply/%s/%s", name, field);
    FILE *file = fopen(path, "r");
    if (!file) return;
    if (fgets(text, (int)size, file)) text[strcspn(text, "\n")] = 0;
    fclose(file);
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    char type[64], value[64];
    int line = -1, percent = -1, charging = 0;
    if (!status) { errno = EINVAL; return 0; }
    DIR *supplies = opendir("/sys/class/power_supply");
    struct dirent *entry;
    while (supplies && (entry = readdir(supplies))) {
        if (entry->d_name[0] == '.') continue;
        Supply(entry->d_name, "type", type, sizeof type);
        if (strcmp(type, "Mains") == 0) {
            Supply(entry->d_name, "online", value, sizeof value);
            if (value[0]) line = (line == 1 || value[0] == '1') ? 1 : 0;
        } else if (strcmp(type, "Battery") == 0 && percent < 0) {
            Supply(entry->d_name, "capacity", value, sizeof value);
            if (value[0]) sscanf(value, "%d", &percent);
            Supply(entry->d_name, "status", value, sizeof value);
            charging = strcmp(value, "Charging") == 0;
        }
    }
    if (supplies) closedir(supplies);
    status->ACLineStatus = line < 0 ? 255 : (uint8_t)line;
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = status->BatteryFullLifeTime = 0xFFFFFFFFu;
    if (percent < 0) {
        status->BatteryFlag = 128;
        status->BatteryLifePercent = 255;
        return 1;
    }
    status->BatteryLifePercent = (uint8_t)(percent > 100 ? 100 : percent);
    status->BatteryFlag = (uint8_t)((percent > 66 ? 1 : percent < 5 ? 2 | 4 : percent < 33 ? 2 : 0) | (charging ? 8 : 0));
    return 1;
}
