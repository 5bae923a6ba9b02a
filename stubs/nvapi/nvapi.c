/*
 * Stand-in for the NVIDIA driver's nvapi64.dll on machines without an NVIDIA driver: a small
 * native library (libnvapi64.so, which Mono loads for nvapi64.dll) implementing only the
 * nvapi_QueryInterface calls SmoothMotionNvapi makes, over a profile store kept in a text file.
 * Settings: NVAPI_STUB_STORE (the store file, default ~/.local/share/nvapi-stub/profiles.txt),
 * NVAPI_STUB_DRIVER (driver version, default 57602), NVAPI_STUB_BRANCH (default r575_00).
 * Like the driver, it refuses a non-default value of the allowed-APIs setting from a process
 * that is not elevated (root), with NVAPI_INVALID_USER_PRIVILEGE (-137).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define OK 0
#define ERR -1
#define SETTING_NOT_FOUND -160
#define EXECUTABLE_NOT_FOUND -166
#define PROFILE_NOT_FOUND -163
#define INVALID_USER_PRIVILEGE -137
#define PROFILE_NAME_IN_USE -175
#define MAX_PROFILES 256
#define MAX_ITEMS 64
#define NAME 2048
#define APIS_SETTING 0xB0CC0875u
#define APIS_DEFAULT 7u

typedef uint16_t ustr[NAME];
typedef struct { char name[512]; int apps; char app[MAX_ITEMS][260]; int settings; uint32_t id[MAX_ITEMS], value[MAX_ITEMS]; } profile;
typedef struct { uint32_t version; ustr profileName; uint32_t gpuSupport, isPredefined, numOfApps, numOfSettings; } drs_profile;
typedef struct { uint32_t version, isPredefined; ustr appName, userFriendlyName, launcher; } drs_app;
typedef struct { uint32_t version; ustr settingName; uint32_t settingId, settingType, settingLocation, isCurrentPredefined, isPredefinedValid;
                 union { uint32_t u32; uint8_t bin[4100]; } predefined, current; } drs_setting;

static profile store[MAX_PROFILES];
static int count;

static void from_u(const uint16_t *s, char *out, size_t n) { size_t i = 0; for (; s[i] && i + 1 < n; i++) out[i] = s[i] < 128 ? (char)s[i] : '?'; out[i] = 0; }
static void to_u(const char *s, uint16_t *out) { size_t i = 0; for (; s[i] && i + 1 < NAME; i++) out[i] = (unsigned char)s[i]; out[i] = 0; }
static const char *base_name(const char *p) { const char *b = p; for (; *p; p++) if (*p == '/' || *p == '\\') b = p + 1; return b; }
static void lower(char *s) { for (; *s; s++) if (*s >= 'A' && *s <= 'Z') *s += 32; }

static const char *store_path(void) {
    static char path[1024];
    const char *env = getenv("NVAPI_STUB_STORE");
    if (env && *env) return env;
    snprintf(path, sizeof path, "%s/.local/share/nvapi-stub/profiles.txt", getenv("HOME") ? getenv("HOME") : "/tmp");
    return path;
}

static int load(void) {
    memset(store, 0, sizeof store);
    count = 1;
    strcpy(store[0].name, "Base Profile");
    FILE *f = fopen(store_path(), "r");
    if (!f) return OK;
    char line[1024];
    profile *p = NULL;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, "profile ", 8)) {
            p = !strcmp(line + 8, "Base Profile") ? &store[0] : (count < MAX_PROFILES ? &store[count++] : NULL);
            if (p) snprintf(p->name, sizeof p->name, "%s", line + 8);
        } else if (p && !strncmp(line, "app ", 4) && p->apps < MAX_ITEMS) {
            snprintf(p->app[p->apps++], 260, "%s", line + 4);
        } else if (p && !strncmp(line, "setting ", 8) && p->settings < MAX_ITEMS) {
            unsigned id, v;
            if (sscanf(line + 8, "%x %u", &id, &v) == 2) { p->id[p->settings] = id; p->value[p->settings++] = v; }
        }
    }
    fclose(f);
    return OK;
}

static int save(void) {
    char dir[1024];
    snprintf(dir, sizeof dir, "%s", store_path());
    char *slash = strrchr(dir, '/');
    if (slash) { *slash = 0; char cmd[1100]; snprintf(cmd, sizeof cmd, "mkdir -p '%s'", dir); if (system(cmd) != 0) return ERR; }
    FILE *f = fopen(store_path(), "w");
    if (!f) return ERR;
    for (int i = 0; i < count; i++) {
        fprintf(f, "profile %s\n", store[i].name);
        for (int a = 0; a < store[i].apps; a++) fprintf(f, "app %s\n", store[i].app[a]);
        for (int s = 0; s < store[i].settings; s++) fprintf(f, "setting %08x %u\n", store[i].id[s], store[i].value[s]);
    }
    fclose(f);
    return OK;
}

static profile *by_handle(void *h) { intptr_t i = (intptr_t)h - 1; return i >= 0 && i < count ? &store[i] : NULL; }
static void *handle(int i) { return (void *)(intptr_t)(i + 1); }

static int Initialize(void) { return OK; }
static int GetDriverAndBranchVersion(uint32_t *version, char *branch) {
    const char *v = getenv("NVAPI_STUB_DRIVER"), *b = getenv("NVAPI_STUB_BRANCH");
    *version = v ? (uint32_t)strtoul(v, NULL, 10) : 57602;
    snprintf(branch, 64, "%s", b ? b : "r575_00");
    return OK;
}
static int CreateSession(void **s) { *s = (void *)1; return OK; }
static int SessionCall(void *s) { (void)s; return OK; }
static int LoadSettings(void *s) { (void)s; return load(); }
static int SaveSettings(void *s) { (void)s; return save(); }
static int GetBaseProfile(void *s, void **h) { (void)s; *h = handle(0); return OK; }

static int FindApplicationByName(void *s, uint16_t *name, void **h, drs_app *app) {
    (void)s;
    char want[NAME];
    from_u(name, want, sizeof want);
    char exe[260];
    snprintf(exe, sizeof exe, "%s", base_name(want));
    lower(exe);
    for (int i = 1; i < count; i++)
        for (int a = 0; a < store[i].apps; a++)
            if (!strcmp(store[i].app[a], exe)) { *h = handle(i); if (app) to_u(exe, app->appName); return OK; }
    return EXECUTABLE_NOT_FOUND;
}
static int FindProfileByName(void *s, uint16_t *name, void **h) {
    (void)s;
    char want[512];
    from_u(name, want, sizeof want);
    for (int i = 0; i < count; i++) if (!strcmp(store[i].name, want)) { *h = handle(i); return OK; }
    return PROFILE_NOT_FOUND;
}
static int CreateProfile(void *s, drs_profile *info, void **h) {
    void *existing;
    if (FindProfileByName(s, info->profileName, &existing) == OK) return PROFILE_NAME_IN_USE;
    if (count >= MAX_PROFILES) return ERR;
    memset(&store[count], 0, sizeof(profile));
    from_u(info->profileName, store[count].name, sizeof store[count].name);
    *h = handle(count++);
    return OK;
}
static int CreateApplication(void *s, void *h, drs_app *app) {
    (void)s;
    profile *p = by_handle(h);
    if (!p || p->apps >= MAX_ITEMS) return ERR;
    char exe[NAME];
    from_u(app->appName, exe, sizeof exe);
    snprintf(p->app[p->apps], 260, "%s", base_name(exe));
    lower(p->app[p->apps++]);
    return OK;
}
static int GetProfileInfo(void *s, void *h, drs_profile *info) {
    (void)s;
    profile *p = by_handle(h);
    if (!p) return PROFILE_NOT_FOUND;
    to_u(p->name, info->profileName);
    info->numOfApps = p->apps;
    info->numOfSettings = p->settings;
    return OK;
}
static int GetSetting(void *s, void *h, uint32_t id, drs_setting *out) {
    (void)s;
    profile *p = by_handle(h);
    if (!p) return PROFILE_NOT_FOUND;
    for (int i = 0; i < p->settings; i++)
        if (p->id[i] == id) { out->settingId = id; out->current.u32 = p->value[i]; return OK; }
    return SETTING_NOT_FOUND;
}
static int SetSetting(void *s, void *h, drs_setting *in) {
    (void)s;
    profile *p = by_handle(h);
    if (!p) return PROFILE_NOT_FOUND;
    if (in->settingId == APIS_SETTING && in->current.u32 != APIS_DEFAULT && geteuid() != 0) return INVALID_USER_PRIVILEGE;
    for (int i = 0; i < p->settings; i++) if (p->id[i] == in->settingId) { p->value[i] = in->current.u32; return OK; }
    if (p->settings >= MAX_ITEMS) return ERR;
    p->id[p->settings] = in->settingId;
    p->value[p->settings++] = in->current.u32;
    return OK;
}
static int DeleteProfileSetting(void *s, void *h, uint32_t id) {
    (void)s;
    profile *p = by_handle(h);
    if (!p) return PROFILE_NOT_FOUND;
    for (int i = 0; i < p->settings; i++)
        if (p->id[i] == id) {
            if (id == APIS_SETTING && p->value[i] != APIS_DEFAULT && geteuid() != 0) return INVALID_USER_PRIVILEGE;
            p->id[i] = p->id[p->settings - 1]; p->value[i] = p->value[--p->settings];
            return OK;
        }
    return SETTING_NOT_FOUND;
}

void *nvapi_QueryInterface(uint32_t id) {
    switch (id) {
    case 0x0150E828: return (void *)Initialize;
    case 0x2926AAAD: return (void *)GetDriverAndBranchVersion;
    case 0x0694D52E: return (void *)CreateSession;
    case 0xDAD9CFF8: return (void *)SessionCall; /* DestroySession */
    case 0x375DBD6B: return (void *)LoadSettings;
    case 0xFCBC7E14: return (void *)SaveSettings;
    case 0xDA8466A0: return (void *)GetBaseProfile;
    case 0xEEE566B2: return (void *)FindApplicationByName;
    case 0x7E4A9A0B: return (void *)FindProfileByName;
    case 0xCC176068: return (void *)CreateProfile;
    case 0x4347A9DE: return (void *)CreateApplication;
    case 0x61CD6FD6: return (void *)GetProfileInfo;
    case 0x73BF8338: return (void *)GetSetting;
    case 0x577DD202: return (void *)SetSetting;
    case 0xE4A26362: return (void *)DeleteProfileSetting;
    default: return NULL;
    }
}
