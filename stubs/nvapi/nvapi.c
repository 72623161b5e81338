/*
 * Stand-in for the NVIDIA driver library (nvapi64): nvapi_QueryInterface hands out the NvAPI
 * functions the plug-in calls. NvAPI_Initialize reads the cards from the file named by
 * NVAPI_STUB_FILE, one "key=value;..." line each ("#" starts a comment line): a "driver=...;branch=..."
 * line, an optional "missing=<id>,<id>" line of functions not handed out, and a line per card.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NVAPI_OK 0
#define NVAPI_INVALID_ARGUMENT -5
#define NVAPI_NVIDIA_DEVICE_NOT_FOUND -6
#define NVAPI_END_ENUMERATION -7
#define NVAPI_INVALID_HANDLE -8
#define NVAPI_INCOMPATIBLE_STRUCT_VERSION -9

#define MAX_GPUS 64
#define PHYSICAL_HANDLE_BASE 0x1000
#define DISPLAY_HANDLE_BASE 0x2000
#define THERMAL_TARGET_ALL 15
#define VERSION(type, v) ((uint32_t)sizeof(type) | ((v) << 16))
#define CHECK_VERSION(s, type, v) if ((s)->version != VERSION(type, v)) return NVAPI_INCOMPATIBLE_STRUCT_VERSION

typedef struct {
    char name[64], vbios[64];
    int display;
    uint32_t dedicated_kb, available_kb, base_graphics_khz, base_memory_khz, graphics_khz, memory_khz, slot30;
    int utilization[4]; /* graphics, frame buffer, video engine, bus; -1 when not present */
    uint32_t fan;
    int temperature;
} gpu_t;

typedef struct { uint32_t version, dedicated, available, system, shared, current_available; } memory_info_t;
typedef struct { uint32_t version, clock_type; struct { uint32_t present, frequency; } domain[32]; } clock_frequencies_t;
typedef struct { uint32_t version, clock[288]; } clocks_t;
typedef struct { uint32_t version, flags; struct { uint32_t present, percentage; } domain[8]; } pstates_t;
typedef struct {
    uint32_t version, count;
    struct { int32_t type, controller, default_min, default_max, current_min, current_max, current_level,
             default_policy, current_policy, target, control_type, active; } cooler[20];
} cooler_settings_t;
typedef struct {
    uint32_t version, count;
    uint64_t reserved[4];
    struct { uint32_t type, rpm, min_level, max_level, level, reserved[8]; } item[32];
} fan_coolers_status_t;
typedef struct {
    uint32_t version, count;
    struct { int32_t controller, default_min, default_max, current, target; } sensor[3];
} thermal_settings_t;

static gpu_t gpus[MAX_GPUS];
static int gpu_count;
static uint32_t driver_version;
static char branch[64];
static uint32_t missing[32];
static int missing_count;

static void set_card_value(gpu_t *gpu, const char *key, const char *value)
{
    static const char *utilization_keys[] = { "gpu", "fb", "video", "bus" };
    uint32_t number = (uint32_t)strtoul(value, NULL, 10);
    if (!strcmp(key, "name")) snprintf(gpu->name, sizeof gpu->name, "%s", value);
    else if (!strcmp(key, "vbios")) snprintf(gpu->vbios, sizeof gpu->vbios, "%s", value);
    else if (!strcmp(key, "display")) gpu->display = (int)number;
    else if (!strcmp(key, "dedicated_kb")) gpu->dedicated_kb = number;
    else if (!strcmp(key, "available_kb")) gpu->available_kb = number;
    else if (!strcmp(key, "base_graphics_khz")) gpu->base_graphics_khz = number;
    else if (!strcmp(key, "base_memory_khz")) gpu->base_memory_khz = number;
    else if (!strcmp(key, "graphics_khz")) gpu->graphics_khz = number;
    else if (!strcmp(key, "memory_khz")) gpu->memory_khz = number;
    else if (!strcmp(key, "slot30")) gpu->slot30 = number;
    else if (!strcmp(key, "fan")) gpu->fan = number;
    else if (!strcmp(key, "temperature")) gpu->temperature = atoi(value);
    for (int i = 0; i < 4; i++)
        if (!strcmp(key, utilization_keys[i])) gpu->utilization[i] = (int)number;
}

static void read_line(char *line)
{
    gpu_t *gpu = NULL;
    char *pair_end, *pair = strtok_r(line, ";", &pair_end);
    for (; pair; pair = strtok_r(NULL, ";", &pair_end)) {
        char *value = strchr(pair, '=');
        if (!value) continue;
        *value++ = '\0';
        if (!strcmp(pair, "driver")) driver_version = (uint32_t)strtoul(value, NULL, 10);
        else if (!strcmp(pair, "branch")) snprintf(branch, sizeof branch, "%s", value);
        else if (!strcmp(pair, "missing")) {
            char *id_end, *id = strtok_r(value, ",", &id_end);
            for (; id && missing_count < 32; id = strtok_r(NULL, ",", &id_end))
                missing[missing_count++] = (uint32_t)strtoul(id, NULL, 16);
        } else {
            if (!gpu) {
                if (gpu_count == MAX_GPUS) return;
                gpu = &gpus[gpu_count++];
                memset(gpu, 0, sizeof *gpu);
                for (int i = 0; i < 4; i++) gpu->utilization[i] = -1;
            }
            set_card_value(gpu, pair, value);
        }
    }
}

static int NvAPI_Initialize(void)
{
    const char *path = getenv("NVAPI_STUB_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024];
    gpu_count = missing_count = 0;
    driver_version = 0;
    branch[0] = '\0';
    if (!file) return NVAPI_NVIDIA_DEVICE_NOT_FOUND;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] != '#') read_line(line);
    }
    fclose(file);
    return gpu_count ? NVAPI_OK : NVAPI_NVIDIA_DEVICE_NOT_FOUND;
}

/* A physical handle is PHYSICAL_HANDLE_BASE plus the card's index, a display handle
 * DISPLAY_HANDLE_BASE plus the index of the card that drives it. */
static gpu_t *find_gpu(void *handle, intptr_t base)
{
    intptr_t index = (intptr_t)handle - base;
    if (index < 0 || index >= gpu_count) return NULL;
    if (base == DISPLAY_HANDLE_BASE && !gpus[index].display) return NULL;
    return &gpus[index];
}

static int NvAPI_EnumPhysicalGPUs(void *handles[64], uint32_t *count)
{
    if (!handles || !count) return NVAPI_INVALID_ARGUMENT;
    for (int i = 0; i < gpu_count; i++) handles[i] = (void *)(PHYSICAL_HANDLE_BASE + (intptr_t)i);
    *count = (uint32_t)gpu_count;
    return NVAPI_OK;
}

static int NvAPI_EnumNvidiaDisplayHandle(int32_t index, void **display)
{
    if (index < 0 || !display) return NVAPI_INVALID_ARGUMENT;
    for (int i = 0; i < gpu_count; i++)
        if (gpus[i].display && index-- == 0) {
            *display = (void *)(DISPLAY_HANDLE_BASE + (intptr_t)i);
            return NVAPI_OK;
        }
    return NVAPI_END_ENUMERATION;
}

static int NvAPI_GetPhysicalGPUsFromDisplay(void *display, void *handles[64], uint32_t *count)
{
    gpu_t *gpu = find_gpu(display, DISPLAY_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    handles[0] = (void *)(PHYSICAL_HANDLE_BASE + (gpu - gpus));
    *count = 1;
    return NVAPI_OK;
}

static int NvAPI_GPU_GetFullName(void *handle, char name[64])
{
    gpu_t *gpu = find_gpu(handle, PHYSICAL_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    snprintf(name, 64, "%s", gpu->name);
    return NVAPI_OK;
}

static int NvAPI_GPU_GetVbiosVersionString(void *handle, char version[64])
{
    gpu_t *gpu = find_gpu(handle, PHYSICAL_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    snprintf(version, 64, "%s", gpu->vbios);
    return NVAPI_OK;
}

static int NvAPI_SYS_GetDriverAndBranchVersion(uint32_t *version, char build_branch[64])
{
    if (!version || !build_branch) return NVAPI_INVALID_ARGUMENT;
    *version = driver_version;
    snprintf(build_branch, 64, "%s", branch);
    return NVAPI_OK;
}

static int NvAPI_GetDisplayDriverMemoryInfo(void *display, memory_info_t *info)
{
    gpu_t *gpu = find_gpu(display, DISPLAY_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    CHECK_VERSION(info, memory_info_t, 2);
    info->dedicated = gpu->dedicated_kb;
    info->available = info->current_available = gpu->available_kb;
    info->system = info->shared = 0;
    return NVAPI_OK;
}

static int NvAPI_GPU_GetAllClockFrequencies(void *handle, clock_frequencies_t *frequencies)
{
    gpu_t *gpu = find_gpu(handle, PHYSICAL_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    CHECK_VERSION(frequencies, clock_frequencies_t, 3);
    uint32_t type = frequencies->clock_type & 0xF; /* 0: current, 1: base */
    if (type > 1) return NVAPI_INVALID_ARGUMENT;
    memset(frequencies->domain, 0, sizeof frequencies->domain);
    frequencies->domain[0].present = frequencies->domain[4].present = 1; /* graphics, memory */
    frequencies->domain[0].frequency = type ? gpu->base_graphics_khz : gpu->graphics_khz;
    frequencies->domain[4].frequency = type ? gpu->base_memory_khz : gpu->memory_khz;
    return NVAPI_OK;
}

static int NvAPI_GPU_GetAllClocks(void *handle, clocks_t *clocks)
{
    gpu_t *gpu = find_gpu(handle, PHYSICAL_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    CHECK_VERSION(clocks, clocks_t, 2);
    memset(clocks->clock, 0, sizeof clocks->clock);
    clocks->clock[0] = gpu->graphics_khz;
    clocks->clock[8] = gpu->memory_khz;
    clocks->clock[30] = gpu->slot30;
    return NVAPI_OK;
}

/* NvAPI_GPU_GetDynamicPstatesInfoEx and NvAPI_GPU_GetDynamicPstatesInfo share one layout. */
static int NvAPI_GPU_GetDynamicPstatesInfo(void *handle, pstates_t *info)
{
    gpu_t *gpu = find_gpu(handle, PHYSICAL_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    CHECK_VERSION(info, pstates_t, 1);
    memset(info->domain, 0, sizeof info->domain);
    info->flags = 1;
    for (int i = 0; i < 4; i++) {
        info->domain[i].present = gpu->utilization[i] >= 0;
        info->domain[i].percentage = gpu->utilization[i] >= 0 ? (uint32_t)gpu->utilization[i] : 0;
    }
    return NVAPI_OK;
}

static int NvAPI_GPU_GetCoolerSettings(void *handle, uint32_t cooler_index, cooler_settings_t *settings)
{
    gpu_t *gpu = find_gpu(handle, PHYSICAL_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    CHECK_VERSION(settings, cooler_settings_t, 2);
    (void)cooler_index; /* the one cooler answers for every index */
    memset(settings->cooler, 0, sizeof settings->cooler);
    settings->count = 1;
    settings->cooler[0].default_max = settings->cooler[0].current_max = 100;
    settings->cooler[0].current_level = (int32_t)gpu->fan;
    settings->cooler[0].target = settings->cooler[0].active = 1;
    return NVAPI_OK;
}

static int NvAPI_GPU_ClientFanCoolersGetStatus(void *handle, fan_coolers_status_t *status)
{
    gpu_t *gpu = find_gpu(handle, PHYSICAL_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    CHECK_VERSION(status, fan_coolers_status_t, 1);
    memset(status->item, 0, sizeof status->item);
    status->count = 1;
    status->item[0].max_level = 100;
    status->item[0].level = gpu->fan;
    return NVAPI_OK;
}

static int NvAPI_GPU_GetThermalSettings(void *handle, uint32_t sensor_index, thermal_settings_t *settings)
{
    gpu_t *gpu = find_gpu(handle, PHYSICAL_HANDLE_BASE);
    if (!gpu) return NVAPI_INVALID_HANDLE;
    CHECK_VERSION(settings, thermal_settings_t, 2);
    if (sensor_index != 0 && sensor_index != THERMAL_TARGET_ALL) return NVAPI_INVALID_ARGUMENT;
    memset(settings->sensor, 0, sizeof settings->sensor);
    settings->count = 1;
    settings->sensor[0].controller = 1; /* GPU internal */
    settings->sensor[0].default_max = 127;
    settings->sensor[0].current = gpu->temperature;
    settings->sensor[0].target = 1; /* GPU */
    return NVAPI_OK;
}

static const struct { uint32_t id; void *function; } functions[] = {
    { 0x0150E828, NvAPI_Initialize },
    { 0xE5AC921F, NvAPI_EnumPhysicalGPUs },
    { 0x9ABDD40D, NvAPI_EnumNvidiaDisplayHandle },
    { 0x34EF9506, NvAPI_GetPhysicalGPUsFromDisplay },
    { 0xCEEE8E9F, NvAPI_GPU_GetFullName },
    { 0xA561FD7D, NvAPI_GPU_GetVbiosVersionString },
    { 0x2926AAAD, NvAPI_SYS_GetDriverAndBranchVersion },
    { 0x774AA982, NvAPI_GetDisplayDriverMemoryInfo },
    { 0xDCB616C3, NvAPI_GPU_GetAllClockFrequencies },
    { 0x1BD69F49, NvAPI_GPU_GetAllClocks },
    { 0x60DED2ED, NvAPI_GPU_GetDynamicPstatesInfo },
    { 0x189A1FDF, NvAPI_GPU_GetDynamicPstatesInfo },
    { 0xDA141340, NvAPI_GPU_GetCoolerSettings },
    { 0x35AED5E8, NvAPI_GPU_ClientFanCoolersGetStatus },
    { 0xE3640A56, NvAPI_GPU_GetThermalSettings },
};

void *nvapi_QueryInterface(uint32_t id)
{
    for (int i = 0; i < missing_count; i++)
        if (missing[i] == id) return NULL;
    for (size_t i = 0; i < sizeof functions / sizeof functions[0]; i++)
        if (functions[i].id == id) return functions[i].function;
    return NULL;
}
