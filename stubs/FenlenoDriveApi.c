/*
 * Stand-in for FenlenoDriveApi.dll, the drive maker's native library that TalvoNo P/Invokes
 * (src/talvono/Yadl.cs, YadlNvme.cs, YadlSata.cs, YadlScsi.cs). It touches no device: it describes
 * the drives of a simulated machine read from the text file named by FENLENO_DRIVES, re-read on
 * every call (see stubs/drives.txt). Built as libFenlenoDriveApi.so, which Mono loads for
 * "FenlenoDriveApi.dll". Each struct mirrors its C# declaration; strings are BSTRs laid out as
 * Mono allocates and frees them on Linux.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t *BSTR;
typedef uint8_t U1;

/* ---- the drive file ---- */

#define MAX_LINES 1024

typedef struct
{
    char *text;
    char *key[MAX_LINES];
    char *value[MAX_LINES];
    int count;
} Drive;

static char *read_file(void)
{
    const char *path = getenv("FENLENO_DRIVES");
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    char *text = calloc(1, size + 1);
    if (fread(text, 1, size, file) != (size_t)size)
        text[0] = 0;
    fclose(file);
    return text;
}

/* Splits the text into trimmed lines in place; returns the next line or NULL at the end. */
static char *next_line(char **cursor)
{
    char *line = *cursor;
    if (!line || !*line)
        return NULL;
    char *end = strchr(line, '\n');
    *cursor = end ? end + 1 : line + strlen(line);
    if (end)
        *end = 0;
    size_t n = strlen(line);
    while (n && (line[n - 1] == '\r' || line[n - 1] == ' '))
        line[--n] = 0;
    return line;
}

static void utf16_to_utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++)
    {
        if (*w < 0x80)
            out[n++] = (char)*w;
        else if (*w < 0x800)
        {
            out[n++] = (char)(0xC0 | (*w >> 6));
            out[n++] = (char)(0x80 | (*w & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xE0 | (*w >> 12));
            out[n++] = (char)(0x80 | ((*w >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (*w & 0x3F));
        }
    }
    out[n] = 0;
}

/* Loads the key=value lines of the section [identifier]; none when the file doesn't hold it. */
static void load(Drive *d, const uint16_t *identifier)
{
    char name[1024];
    utf16_to_utf8(identifier, name, sizeof name);
    d->count = 0;
    d->text = read_file();
    char *cursor = d->text, *line;
    int inside = 0;
    while ((line = next_line(&cursor)))
    {
        if (line[0] == '#')
            continue;
        if (line[0] == '[')
        {
            char *close = strchr(line, ']');
            if (close)
                *close = 0;
            inside = strcmp(line + 1, name) == 0;
            continue;
        }
        char *eq = strchr(line, '=');
        if (inside && eq && d->count < MAX_LINES)
        {
            *eq = 0;
            d->key[d->count] = line;
            d->value[d->count++] = eq + 1;
        }
    }
}

static const char *get(Drive *d, const char *key)
{
    for (int i = 0; i < d->count; i++)
        if (strcmp(d->key[i], key) == 0)
            return d->value[i];
    return NULL;
}

static double num(Drive *d, const char *key)
{
    const char *value = get(d, key);
    return value ? strtod(value, NULL) : 0;
}

/* A BSTR: one malloc'd block, a 4-byte length in bytes, the UTF-16 text, a 0; the text is handed out. */
static BSTR bstr(const char *utf8)
{
    uint32_t *block = malloc(4 + 2 * strlen(utf8) + 2);
    uint16_t *text = (uint16_t *)(block + 1);
    uint32_t n = 0;
    for (const unsigned char *p = (const unsigned char *)utf8; *p; n++)
    {
        uint32_t c = *p++;
        if (c >= 0xE0 && p[0] && p[1])
        {
            c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
            p += 2;
        }
        else if (c >= 0xC0 && p[0])
            c = ((c & 0x1F) << 6) | (*p++ & 0x3F);
        text[n] = (uint16_t)c;
    }
    text[n] = 0;
    block[0] = n * 2;
    return text;
}

static BSTR str(Drive *d, const char *key)
{
    const char *value = get(d, key);
    return bstr(value ? value : "");
}

/* The index-th row of a repeated key, split at '|' into n fields ("" where missing); 0 when there is none. */
static int row(Drive *d, const char *key, int index, char **fields, int n)
{
    char *p = NULL;
    for (int i = 0; i < d->count && !p; i++)
        if (strcmp(d->key[i], key) == 0 && index-- == 0)
            p = d->value[i];
    int found = p != NULL;
    for (int k = 0; k < n; k++)
    {
        fields[k] = p ? p : "";
        if (p && (p = strchr(p, '|')))
            *p++ = 0;
    }
    return found;
}

#define STR(s, f) (s)->f = str(&d, #f)
#define NUM(s, f) (s)->f = num(&d, #f)
#define FLAG(s, f) (s)->f = num(&d, #f) != 0
#define BEGIN(identifier) \
    Drive d;              \
    load(&d, identifier)
#define END free(d.text)
/* The fields that the three InterfaceDetails structs share. */
#define INTERFACE_DETAILS(s)      \
    STR(s, serial);               \
    STR(s, model);                \
    STR(s, firmware);             \
    STR(s, device_interface);     \
    NUM(s, max_lba);              \
    NUM(s, total);                \
    STR(s, media_type);           \
    NUM(s, ieee_oui)

/* ---- structs, as declared in C# ---- */

typedef struct
{
    BSTR path, description, value;
} IdentifyData;

typedef struct
{
    BSTR name;
    U1 is_csmi, is_disk, is_sat, is_nvme, is_scsi, is_ata, is_intel_rste, is_intel_rst, is_inbox, is_inbox_nvme,
        is_inbox_ahci, is_usb, is_uas, is_raid_member, is_amd_raid, is_usb_hub, is_uvc, is_nevox,
        is_asmedia_scsi_nvme, is_cfexpress_scsi_nvme;
    BSTR parent;
    uint32_t disk_number;
    BSTR device_path;
} DeviceData;

typedef struct
{
    U1 psidRevertableOre, tcgEnabledOrLocked;
} TcgDetails;

typedef struct
{
    U1 commandSuccess, value;
    BSTR error;
} BoolValueSetting;

typedef struct
{
    BSTR controllerDeviceId;
    uint16_t pathId;
    BSTR removalPolicy, instanceId, service;
} ControllerInformation;

#pragma pack(push, 4)
typedef struct
{
    int32_t count;
    IdentifyData data[54];
} IdentifyController;

typedef struct
{
    int32_t count;
    IdentifyData data[34];
} IdentifyNamespace;

typedef struct
{
    int32_t count;
    IdentifyData data[195];
} IdentifyDevice;

typedef struct
{
    int32_t count;
    IdentifyData data[13];
} InquiryDevice;

typedef struct
{
    BSTR serial, model, firmware, device_interface;
    double max_lba, total;
    BSTR media_type;
    uint32_t ieee_oui;
    BSTR eui;
    uint32_t pci_vendor_id;
} NvmeInterfaceDetails;

typedef struct
{
    BSTR serial, model, firmware, device_interface;
    double max_lba, total;
    BSTR media_type;
    uint32_t ieee_oui;
    BSTR wwn;
    uint32_t rpm;
} AtaInterfaceDetails;

typedef struct
{
    BSTR serial, model, firmware, device_interface;
    double max_lba, total;
    BSTR media_type;
    uint32_t ieee_oui;
    BSTR wwn;
} ScsiInterfaceDetails;

typedef struct
{
    U1 format_user_erase_supported, cryptographic_erase_supported, sanitize_overwrite_supported,
        sanitize_block_erase_supported, sanitize_crypto_erase_supported;
} NvmeSupportedEraseOptions;

typedef struct
{
    U1 ata_security_supported;
    uint32_t security_erase_time, enhanced_security_erase_time, master_password_identifier;
    U1 maxset, en_er_sup, pwcntex, frozen, locked, s_enabled, s_support;
} SelletorNvmeAtaSecurityStatus;

typedef struct
{
    U1 ata_security_supported, master_password_capability, enhanced_secure_erase_supported, count_expired, frozen,
        locked, enabled, sanitize_overrides_security, acs3_allowed_by_sanitize, sanitize_antifreeze_lock_supported,
        block_erase_supported, overwrite_supported, crypto_scramble_supported, sanitize_supported,
        encrypt_all_supported;
} IdentifyDeviceDataLogSecurityPage;
#pragma pack(pop)

#pragma pack(push, 1)
typedef struct
{
    BSTR name, value;
} SmartDataAttributes;

typedef struct
{
    int32_t count;
    SmartDataAttributes data[29];
} NvmeSmartData;

typedef struct
{
    int32_t count;
    SmartDataAttributes data[19];
} ScsiSmartData;

typedef struct
{
    int32_t id;
    BSTR name, value, threshold, health;
    uint32_t valueNormalized, worstNormalized;
} AtaSmartDataAttributes;

typedef struct
{
    int32_t count, lifeRemainingId;
    U1 smartReturnThresholdExceeded;
    AtaSmartDataAttributes data[16];
} AtaSmartData;
#pragma pack(pop)

/* ---- tables ---- */

static void identify_table(Drive *d, const char *key, IdentifyData *table, int size)
{
    char *f[3];
    for (int i = 0; i < size; i++)
    {
        row(d, key, i, f, 3);
        table[i].path = bstr(f[0]);
        table[i].description = bstr(f[1]);
        table[i].value = bstr(f[2]);
    }
}

static int smart_table(Drive *d, SmartDataAttributes *table, int size)
{
    char *f[2];
    int count = 0;
    for (int i = 0; i < size; i++)
    {
        count += row(d, "smart", i, f, 2);
        table[i].name = bstr(f[0]);
        table[i].value = bstr(f[1]);
    }
    return count;
}

/* The size of a fixed table, its SizeConst in C#. */
#define ROWS(table) (int)(sizeof(table) / sizeof((table)[0]))

/* An identify table of the section's rows under key, "" rows to its size. */
#define IDENTIFY_EXPORT(name, type, key)                          \
    void name(type *s, const uint16_t *identifier)                \
    {                                                             \
        BEGIN(identifier);                                        \
        identify_table(&d, key, s->data, ROWS(s->data));          \
        END;                                                      \
    }

/* A name|value SMART table; count is the number of rows given. */
#define SMART_EXPORT(name, type)                                  \
    void name(const uint16_t *identifier, type *s)                \
    {                                                             \
        BEGIN(identifier);                                        \
        s->count = smart_table(&d, s->data, ROWS(s->data));       \
        END;                                                      \
    }

/* ---- Yadl ---- */

BSTR GetDeviceList(void)
{
    char *text = read_file(), *cursor = text, *line;
    char *list = calloc(1, text ? strlen(text) + 1 : 1);
    while ((line = next_line(&cursor)))
    {
        char *close = strchr(line, ']');
        if (line[0] != '[' || !close)
            continue;
        *close = 0;
        if (list[0])
            strcat(list, ",");
        strcat(list, line + 1);
    }
    BSTR result = bstr(list);
    free(list);
    free(text);
    return result;
}

void GetDeviceData(DeviceData *s, const uint16_t *identifier)
{
    BEGIN(identifier);
    STR(s, name);
    FLAG(s, is_csmi);
    FLAG(s, is_disk);
    FLAG(s, is_sat);
    FLAG(s, is_nvme);
    FLAG(s, is_scsi);
    FLAG(s, is_ata);
    FLAG(s, is_intel_rste);
    FLAG(s, is_intel_rst);
    FLAG(s, is_inbox);
    FLAG(s, is_inbox_nvme);
    FLAG(s, is_inbox_ahci);
    FLAG(s, is_usb);
    FLAG(s, is_uas);
    FLAG(s, is_raid_member);
    FLAG(s, is_amd_raid);
    FLAG(s, is_usb_hub);
    FLAG(s, is_uvc);
    FLAG(s, is_nevox);
    FLAG(s, is_asmedia_scsi_nvme);
    FLAG(s, is_cfexpress_scsi_nvme);
    STR(s, parent);
    NUM(s, disk_number);
    STR(s, device_path);
    END;
}

void GetTcgDetails(const uint16_t *identifier, TcgDetails *s)
{
    BEGIN(identifier);
    FLAG(s, psidRevertableOre);
    FLAG(s, tcgEnabledOrLocked);
    END;
}

int IsBootDrive(const uint16_t *identifier)
{
    BEGIN(identifier);
    int boot = num(&d, "boot_drive") != 0;
    END;
    return boot;
}

static void bool_setting(const uint16_t *identifier, const char *key, BoolValueSetting *s)
{
    BEGIN(identifier);
    s->commandSuccess = get(&d, key) != NULL;
    s->value = num(&d, key) != 0;
    STR(s, error);
    END;
}

void GetWriteCaching(const uint16_t *identifier, BoolValueSetting *s)
{
    bool_setting(identifier, "write_caching", s);
}

void GetWriteCacheBufferFlushingDisabled(const uint16_t *identifier, BoolValueSetting *s)
{
    bool_setting(identifier, "write_cache_buffer_flushing_disabled", s);
}

void GetControllerInfo(const uint16_t *identifier, ControllerInformation *s)
{
    BEGIN(identifier);
    STR(s, controllerDeviceId);
    NUM(s, pathId);
    STR(s, removalPolicy);
    STR(s, instanceId);
    STR(s, service);
    END;
}

/* ---- YadlNvme ---- */

IDENTIFY_EXPORT(GetIdentifyController, IdentifyController, "identify")

IDENTIFY_EXPORT(GetIdentifyNamespace, IdentifyNamespace, "namespace")

SMART_EXPORT(GetNvmeSmartData, NvmeSmartData)

void GetNvmeInterfaceDetails(const uint16_t *identifier, NvmeInterfaceDetails *s)
{
    BEGIN(identifier);
    INTERFACE_DETAILS(s);
    STR(s, eui);
    NUM(s, pci_vendor_id);
    END;
}

void GetNvmeEraseOptions(const uint16_t *identifier, NvmeSupportedEraseOptions *s)
{
    BEGIN(identifier);
    FLAG(s, format_user_erase_supported);
    FLAG(s, cryptographic_erase_supported);
    FLAG(s, sanitize_overwrite_supported);
    FLAG(s, sanitize_block_erase_supported);
    FLAG(s, sanitize_crypto_erase_supported);
    END;
}

void GetAtaSecuritySupported(const uint16_t *identifier, SelletorNvmeAtaSecurityStatus *s)
{
    BEGIN(identifier);
    FLAG(s, ata_security_supported);
    NUM(s, security_erase_time);
    NUM(s, enhanced_security_erase_time);
    NUM(s, master_password_identifier);
    FLAG(s, maxset);
    FLAG(s, en_er_sup);
    FLAG(s, pwcntex);
    FLAG(s, frozen);
    FLAG(s, locked);
    FLAG(s, s_enabled);
    FLAG(s, s_support);
    END;
}

/* ---- YadlSata ---- */

IDENTIFY_EXPORT(GetIdentifyDevice, IdentifyDevice, "identify")

void GetAtaSmartData(const uint16_t *identifier, AtaSmartData *s)
{
    BEGIN(identifier);
    NUM(s, lifeRemainingId);
    FLAG(s, smartReturnThresholdExceeded);
    char *f[7];
    s->count = 0;
    for (int i = 0; i < ROWS(s->data); i++)
    {
        s->count += row(&d, "smart", i, f, 7);
        s->data[i].id = atoi(f[0]);
        s->data[i].name = bstr(f[1]);
        s->data[i].value = bstr(f[2]);
        s->data[i].threshold = bstr(f[3]);
        s->data[i].health = bstr(f[4]);
        s->data[i].valueNormalized = strtoul(f[5], NULL, 10);
        s->data[i].worstNormalized = strtoul(f[6], NULL, 10);
    }
    END;
}

void GetAtaInterfaceDetails(const uint16_t *identifier, AtaInterfaceDetails *s)
{
    BEGIN(identifier);
    INTERFACE_DETAILS(s);
    STR(s, wwn);
    NUM(s, rpm);
    END;
}

void GetIdentifyDeviceDataLogSecurityPage(const uint16_t *identifier, IdentifyDeviceDataLogSecurityPage *s)
{
    BEGIN(identifier);
    FLAG(s, ata_security_supported);
    FLAG(s, master_password_capability);
    FLAG(s, enhanced_secure_erase_supported);
    FLAG(s, count_expired);
    FLAG(s, frozen);
    FLAG(s, locked);
    FLAG(s, enabled);
    FLAG(s, sanitize_overrides_security);
    FLAG(s, acs3_allowed_by_sanitize);
    FLAG(s, sanitize_antifreeze_lock_supported);
    FLAG(s, block_erase_supported);
    FLAG(s, overwrite_supported);
    FLAG(s, crypto_scramble_supported);
    FLAG(s, sanitize_supported);
    FLAG(s, encrypt_all_supported);
    END;
}

/* ---- YadlScsi ---- */

IDENTIFY_EXPORT(GetInquiryDevice, InquiryDevice, "identify")

void GetScsiInterfaceDetails(const uint16_t *identifier, ScsiInterfaceDetails *s)
{
    BEGIN(identifier);
    INTERFACE_DETAILS(s);
    STR(s, wwn);
    END;
}

SMART_EXPORT(GetScsiSmartData, ScsiSmartData)
