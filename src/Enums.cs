/*
 * Lists the storage driver kinds and the device operations as internal enums.
 */
namespace TalvoNo.Resources
{
    /// <summary>
    /// Values follow declaration order from 0, so NONE is 12; adding a member before NONE shifts
    /// its value.
    /// </summary>
    enum Driver
    {
        INTEL_RSTE,
        INTEL_IRST,
        INBOX,
        INBOX_NVME,
        INBOX_AHCI,
        RAID,
        USB_MASS_STORAGE,
        UAS_MASS_STORAGE,
        INTERNAL_WD_NVME,
        USB_VIDEO_CLASS,
        AMD_RAID,
        STORAGE_SPACE,
        NONE
    };

    /// <summary>
    /// Numbered 0 to 22 in order, with SECURE_ERASE as 0 and ADVANCED_POWER_MANAGEMENT as 22;
    /// reordering changes any stored or compared numeric value.
    /// </summary>
    enum Actions
    {
        SECURE_ERASE,
        SANITIZE_CRYPTO_ERASE,
        SANITIZE_BLOCK_ERASE,
        SANITIZE_OVERWRITE_ERASE,
        PSID_REVERT,
        FORMAT_CRYPTO_ERASE,
        FORMAT_USER_ERASE,
        WRITE_CACHING,
        VOLUMES,
        CAPACITY,
        IDENTIFY_CONTROLLER,
        IDENTIFY_NAMESPACE,
        IDENTIFY_DEVICE,
        INQUIRY_DEVICE,
        FIRMWARE_SLOT_INFORMATION,
        FIRMWARE_UPDATE,
        QUICK_WRITE_ZEROS,
        FULL_WRITE_ZEROS,
        SMART,
        SELFTEST,
        MEDIA_SCAN,
        REMOVAL_POLICY,
        ADVANCED_POWER_MANAGEMENT
    };
}
