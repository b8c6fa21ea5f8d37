/*
 * A plain stand-in for the board driver msiBoardDriver.dll (a device), built to
 * libmsiBoardDriver.so where the OS is not Windows. The board is a text file of Name=value lines
 * whose path is in the environment variable BOARD_FILE. Each getter returns the value stored under
 * its own function name (0 when absent), read afresh at each call; each write goes back to the
 * file. Only the functions that HWMonitorService calls are here.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_LINES 256
#define LINE_SIZE 128

static pthread_mutex_t board_lock = PTHREAD_MUTEX_INITIALIZER;

static int read_board(char lines[MAX_LINES][LINE_SIZE])
{
    const char *path = getenv("BOARD_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    int count = 0;

    if (!file)
        return -1;
    while (count < MAX_LINES && fgets(lines[count], LINE_SIZE, file))
    {
        lines[count][strcspn(lines[count], "\r\n")] = '\0';
        if (lines[count][0])
            count++;
    }
    fclose(file);
    return count;
}

static int find(char lines[MAX_LINES][LINE_SIZE], int count, const char *name)
{
    size_t length = strlen(name);

    for (int i = 0; i < count; i++)
        if (strncmp(lines[i], name, length) == 0 && lines[i][length] == '=')
            return i;
    return -1;
}

static int get(const char *name)
{
    char lines[MAX_LINES][LINE_SIZE];
    int value = 0;

    pthread_mutex_lock(&board_lock);
    int count = read_board(lines);
    int index = find(lines, count, name);
    if (index >= 0)
        value = atoi(lines[index] + strlen(name) + 1);
    pthread_mutex_unlock(&board_lock);
    return value;
}

/* Sets name to value, or adds value to it when add is set, and writes the board back whole. */
static void put(const char *name, int value, int add)
{
    char lines[MAX_LINES][LINE_SIZE];
    const char *path = getenv("BOARD_FILE");
    char temporary[4096];

    pthread_mutex_lock(&board_lock);
    int count = read_board(lines);
    if (count >= 0)
    {
        int index = find(lines, count, name);
        if (index < 0 && count < MAX_LINES)
            index = count++;
        else if (index >= 0 && add)
            value += atoi(lines[index] + strlen(name) + 1);
        if (index >= 0)
            snprintf(lines[index], LINE_SIZE, "%s=%d", name, value);

        /* A new file renamed over the old one, so that a reader never sees half a board. */
        snprintf(temporary, sizeof temporary, "%s.tmp", path);
        FILE *file = fopen(temporary, "w");
        if (file)
        {
            for (int i = 0; i < count; i++)
                fprintf(file, "%s\n", lines[i]);
            fclose(file);
            rename(temporary, path);
        }
    }
    pthread_mutex_unlock(&board_lock);
}

int IsMsiDriverOpen(void)
{
    char lines[MAX_LINES][LINE_SIZE];

    return read_board(lines) >= 0;
}

#define GETTER(name) short name(void) { return (short)get(#name); }
GETTER(HWM_GetCPUTemperature)
GETTER(HWM_GetSYSTemperature)
GETTER(HWM_GetCPUFAN1Speed)
GETTER(HWM_GetSYSFAN1Speed)
GETTER(HWM_GetSYSFAN2Speed)
GETTER(HWM_GetSYSFAN3Speed)
GETTER(HWM_GetVCOREVoltage)
GETTER(HWM_GetVCC3Voltage)
GETTER(HWM_GetVCC5Voltage)
GETTER(HWM_GetP12VVoltage)
GETTER(HWM_GetVCC_DDRVoltage)
GETTER(HWM_GetVCC3VVoltage)
GETTER(HWM_GetVSB3VVoltage)
GETTER(HWM_GetVSB5VVoltage)
GETTER(HWM_GetVBATVoltage)
GETTER(HWM_GetDCINVoltage)
GETTER(LVDS_GetnLVDS)
GETTER(WDT_GetTimerStatus)

int WDT_GetResetFlag(void)
{
    return get("WDT_GetResetFlag") != 0;
}

int WDT_ClearResetFlag(void)
{
    put("WDT_GetResetFlag", 0, 0);
    return 1;
}

/* Stores the mode (1: minutes) and the time, and counts the loads in WDT_Reloads. */
int WDT_SetTimer(int mode, short time)
{
    put("WDT_Mode", mode != 0, 0);
    put("WDT_Time", time, 0);
    put("WDT_Reloads", 1, 1);
    return 1;
}

/* A timer status of -1 means that the board has no watchdog. */
int WDT_EnableTimer(void)
{
    if (get("WDT_GetTimerStatus") == -1)
        return 0;
    put("WDT_GetTimerStatus", 1, 0);
    return 1;
}

int WDT_DisableTimer(void)
{
    put("WDT_GetTimerStatus", 0, 0);
    return 1;
}

/* Stores the level of panel n as LVDS_Level<n>. */
int LVDS_SetBacklightLevel(short number, short level)
{
    char name[32];

    snprintf(name, sizeof name, "LVDS_Level%d", number);
    put(name, level, 0);
    return 1;
}
