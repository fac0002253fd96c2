/*
 * Common base for drive resources. It holds the identity and size details and the capability flags
 * that each subclass fills in, and exposes them through read-only properties. It also maps each
 * Actions value to a display name. Subclasses implement GetSupportedActions and may override the
 * two identify methods, which return empty arrays here.
 */
using System;
using System.Collections.Generic;

namespace TalvoNo.Resources
{
    abstract class Resource
    {
        public string model;
        /// <summary>
        /// Each of these strings stays null until the constructor or a subclass assigns it. vidPid
        /// stays null when the data has no "vidpid" key.
        /// </summary>
        protected string serial, identifier, firmware, media_type, deviceInterface, vidPid;
        protected double max_lba, total;
        protected uint ieee_oui;
        protected bool isRaid, isUsb;
        /// <summary>
        /// All capability flags default to false, and each subclass constructor decides which to
        /// turn on.
        /// </summary>
        protected bool selfTestSupported, secureEraseSupported, sanitizeCryptoEraseSupported, 
            sanitizeBlockEraseSupported, sanitizeOverwriteEraseSupported, psidRevertSupported, 
            interfaceSpeedSupported, writeCachingSupported, volumesSupported, capacitySupported, 
            mediaScanSupported, advancedPowerManagementSupported, removalPolicySupported;

        /// <summary>
        /// Static display names keyed by action, shared by all resources. Looking up an action that
        /// is not listed here throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<Actions, String> actions = new Dictionary<Actions, string>()
        {
            {Actions.SECURE_ERASE, "Secure Erase"},
            {Actions.SANITIZE_CRYPTO_ERASE, "Sanitize Cryto Erase"},
            {Actions.SANITIZE_BLOCK_ERASE, "Sanitize Block Erase"},
            {Actions.SANITIZE_OVERWRITE_ERASE, "Sanitize Overwrite Erase"},
            {Actions.PSID_REVERT, "PSID Revert"},
            {Actions.FORMAT_CRYPTO_ERASE, "Format Crypto Erase"},
            {Actions.FORMAT_USER_ERASE, "Format User Erase"},
            {Actions.WRITE_CACHING, "Write Caching"},
            {Actions.VOLUMES, "Volumes"},
            {Actions.CAPACITY, "Capacity"},
            {Actions.IDENTIFY_CONTROLLER, "Identify Controller"},
            {Actions.IDENTIFY_NAMESPACE, "Identify Namespace"},
            {Actions.IDENTIFY_DEVICE, "Identify Device"},
            {Actions.INQUIRY_DEVICE, "Inquiry Device"},
            {Actions.FIRMWARE_SLOT_INFORMATION, "Firmware Slot Information"},
            {Actions.FIRMWARE_UPDATE, "Firmware Update"},
            {Actions.QUICK_WRITE_ZEROS, "Quick Write Zeros"},
            {Actions.FULL_WRITE_ZEROS, "Full Write Zeros"},
            {Actions.SMART, "SMART"},
            {Actions.SELFTEST, "Self Test"},
            {Actions.MEDIA_SCAN, "Media Scan"},
            {Actions.REMOVAL_POLICY, "Removal Policy"},
            {Actions.ADVANCED_POWER_MANAGEMENT, "Advanced Power Management"}
        };

       

        public String ModelNumber { get { return model; } }
        public String SerialNumber { get { return serial; } }
        public String Identifier { get { return identifier; } }
        public String Firmware { get { return firmware; } }
        public double MaxLba { get { return max_lba; } }
        public double Total { get { return total; } }
        public String MediaType { get { return media_type; } }
        public UInt32 IEEE_OUI { get { return ieee_oui; } }
        public String DeviceInterface { get { return deviceInterface; } }
        public bool IsRaid { get { return isRaid; } }
        public bool IsUsb { get { return isUsb; } }
        public String VidPid { get { return vidPid; } }

        public Resource()
        {

        }

        /// <summary>
        /// Runs before any subclass constructor body, so identifier and isUsb are set by the time a
        /// subclass queries the drive. The "usb" key is required, and its dynamic value is
        /// converted to bool. The "vidpid" key is optional.
        /// </summary>
        public Resource(String identifier, Dictionary<String, dynamic> data)
        {
            this.identifier = identifier;
            isUsb = data["usb"];

            if (data.ContainsKey("vidpid"))
            {
                vidPid = data["vidpid"];
            }
        }

        public abstract List<Actions> GetSupportedActions();

        /// <summary>
        /// Returns a fresh empty array on each call, never null.
        /// </summary>
        public virtual IdentifyData[] GetIdentify()
        {
            return new IdentifyData[0];
        }

        public virtual IdentifyData[] GetIdentifyNamespace()
        {
            return new IdentifyData[0];
        }
    }
}
