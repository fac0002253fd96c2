/*
 * Describes one SATA drive and works out which operations to offer for it. After the base
 * constructor stores the identifier, this constructor loads interface details, then reads Identify
 * Device entries, TCG details and the device data log security page through YadlSata. It sets
 * capability flags from these and then clears the ones the driver or RAID setup rules out.
 * GetSupportedActions converts the flags into an Actions list. GetSmartData also records the
 * life-remaining id and threshold state for the properties below.
 */
using System;
using System.Collections.Generic;
using static TalvoNo.YadlSata;

namespace TalvoNo.Resources
{
    class SataResource : Resource
    {
        private string wwn;
        private UInt32 rpm;
        /// <summary>
        /// lifeRemainingId and smartReturnThresholdExceeded stay at 0 and false until GetSmartData
        /// succeeds at least once.
        /// </summary>
        private int lifeRemainingId;
        private bool smartReturnThresholdExceeded;
        protected bool identifyDeviceSupported = true;
        /// <summary>
        /// The two write-zero flags are set together, and only when the security page reports the
        /// drive unlocked and media_type is not "ssd".
        /// </summary>
        protected bool quickWriteZerosSupported = false;
        protected bool fullWriteZerosSupported = false;

        public UInt32 RPM { get { return rpm; } }
        public String WWN { get { return wwn; } }
        public int LifeRemainingId { get { return lifeRemainingId; } }
        public bool SmartReturnThresholdExceeded { get { return smartReturnThresholdExceeded; } }

        public SataResource(string identifier, Dictionary<string, dynamic> data) : base(identifier, data)
        {
            
            Driver driver = data["driver"];
            // Needs identifier from the base constructor, and must run before the media_type check
            // below. It is outside the try, so its exceptions abort construction.
            GetInterfaceSpecificDetails();
            interfaceSpeedSupported = true;


            volumesSupported = true;
            capacitySupported = true;
            // The driver checks at the end of the constructor do not clear media scan.
            mediaScanSupported = true;

            try
            {
                // GetIdentify catches its own exceptions and returns an empty array, in which case
                // the loop below sets none of its three flags.
                IdentifyData[] identify = GetIdentify();

                TcgDetails tcgDetails = new TcgDetails();

                Yadl.GetTcgDetails(identifier, ref tcgDetails);

                foreach (IdentifyData identifyData in identify)
                {
                    // Matching is exact and case-sensitive on both the description and the value
                    // string "true". Any other spelling leaves the flag false.
                    if (identifyData.description.Equals("Security enabled") && identifyData.value.Equals("true"))
                    {
                        secureEraseSupported = true;
                    }

                    if (identifyData.description.Equals("SMART self test supported") && identifyData.value.Equals("true"))
                    {
                        selfTestSupported = true;
                    }

                    if (identifyData.description.Equals("Advanced Power Management feature set supported") && identifyData.value.Equals("true"))
                    {
                        advancedPowerManagementSupported = true;
                    }
                }

                // PSID revert is offered when TCG is enabled or locked and the drive reports it as
                // revertable. Unlike the NVMe path, no nevox condition applies.
                if (tcgDetails.tcgEnabledOrLocked)
                {
                    if (tcgDetails.psidRevertableOre)
                    {
                        psidRevertSupported = true;
                    }
                }
                
                YadlSata.IdentifyDeviceDataLogSecurityPage deviceLog = new YadlSata.IdentifyDeviceDataLogSecurityPage();

                YadlSata.GetIdentifyDeviceDataLogSecurityPage(identifier, ref deviceLog);

                // Each Sanitize option also requires the security page to report the drive
                // unlocked.
                if (deviceLog.overwrite_supported && !deviceLog.locked)
                {
                    Console.WriteLine("Device " + identifier + " supports Sanitize Overwrite Erase");
                    sanitizeOverwriteEraseSupported = true;

                }

                if (deviceLog.block_erase_supported && !deviceLog.locked)
                {
                    Console.WriteLine("Device " + identifier + " supports Sanitize Block Erase");
                    sanitizeBlockEraseSupported = true;
                }

                if (deviceLog.crypto_scramble_supported && !deviceLog.locked)
                {
                    Console.WriteLine("Device " + identifier + " supports Sanitize Crypto Erase");
                    sanitizeCryptoEraseSupported = true;
                }

                // The string comparison is ordinal and case-sensitive, so only the exact value
                // "ssd" excludes write zeros. A null media_type counts as not "ssd".
                if (!deviceLog.locked && media_type != "ssd")
                {
                    fullWriteZerosSupported = true;
                    quickWriteZerosSupported = true;
                }

                // A second path to Secure Erase besides the "Security enabled" identify entry:
                // security must be supported, enabled and locked, and not frozen. Either path
                // alone sets the flag.
                if (deviceLog.ata_security_supported && !deviceLog.frozen && deviceLog.enabled && deviceLog.locked)
                {
                    Console.WriteLine("Device " + identifier + " supports Secure Erase");
                    secureEraseSupported = true;
                }

            }
            catch (Exception e)
            {
                // Logged and swallowed. Flags already set keep their values, and the USB, RAID and
                // driver checks below still run.
                Console.WriteLine(String.Format("Exception while getting IdentifyDeviceDataLogSecurityPage. {0}", e));
            }



            if (data["raid_member"])
            {
                isRaid = true;
            }

            // USB drives get removal policy instead of write caching. Other drives get write
            // caching, which the RAID check below may clear again.
            if (isUsb)
            {
                removalPolicySupported = true;
            }
            else
            {
                writeCachingSupported = true;
            }


            // Example: a USB drive under Driver.NONE keeps removal policy, volumes, capacity,
            // media scan and any self-test and APM flags. It loses every erase option, both
            // write-zero options and interface speed.
            if (driver == Driver.INTEL_IRST || driver == Driver.NONE || driver == Driver.RAID || driver == Driver.AMD_RAID)
            {
                secureEraseSupported = false;
                sanitizeCryptoEraseSupported = false;
                sanitizeBlockEraseSupported = false;
                sanitizeOverwriteEraseSupported = false;
                psidRevertSupported = false;
                quickWriteZerosSupported = false;
                fullWriteZerosSupported = false;
                interfaceSpeedSupported = false;
            }

            if (driver == Driver.RAID || driver == Driver.AMD_RAID)
            {
                writeCachingSupported = false;
                volumesSupported = false;
                capacitySupported = false;
            }
        }

        /// <summary>
        /// SMART and IDENTIFY_DEVICE are added regardless of flags; every other entry reflects the
        /// constructor's result.
        /// </summary>
        public override List<Actions> GetSupportedActions()
        {

            List<Actions> supportedActions = new List<Actions>();

            if (selfTestSupported)
            {
                supportedActions.Add(Actions.SELFTEST);
            }

            if (secureEraseSupported)
            {
                supportedActions.Add(Actions.SECURE_ERASE);
            }

            if (sanitizeCryptoEraseSupported)
            {
                supportedActions.Add(Actions.SANITIZE_CRYPTO_ERASE);
            }

            if (sanitizeBlockEraseSupported)
            {
                supportedActions.Add(Actions.SANITIZE_BLOCK_ERASE);
            }

            if (sanitizeOverwriteEraseSupported)
            {
                supportedActions.Add(Actions.SANITIZE_OVERWRITE_ERASE);
            }

            if (psidRevertSupported)
            {
                supportedActions.Add(Actions.PSID_REVERT);
            }

            if (writeCachingSupported)
            {
                supportedActions.Add(Actions.WRITE_CACHING);
            }

            if (volumesSupported)
            {
                supportedActions.Add(Actions.VOLUMES);
            }

            if (capacitySupported)
            {
                supportedActions.Add(Actions.CAPACITY);
            }

            if (quickWriteZerosSupported)
            {
                supportedActions.Add(Actions.QUICK_WRITE_ZEROS);
            }

            if (fullWriteZerosSupported)
            {
                supportedActions.Add(Actions.FULL_WRITE_ZEROS);
            }

            if (mediaScanSupported)
            {
                supportedActions.Add(Actions.MEDIA_SCAN);
            }

            if (removalPolicySupported)
            {
                supportedActions.Add(Actions.REMOVAL_POLICY);
            }

            if (advancedPowerManagementSupported)
            {
                supportedActions.Add(Actions.ADVANCED_POWER_MANAGEMENT);
            }

            supportedActions.Add(Actions.SMART);
            supportedActions.Add(Actions.IDENTIFY_DEVICE);

            return supportedActions;
        }

        public override IdentifyData[] GetIdentify()
        {
            IdentifyData[] identify = new IdentifyData[0];
            try
            {
                IdentifyDevice identifyDevice = new IdentifyDevice();
                // The expected entry count is written before the by-ref native call. If the call
                // throws, the empty array is returned instead.
                identifyDevice.count = 195;
                YadlSata.GetIdentifyDevice(ref identifyDevice, identifier);
                identify = identifyDevice.data;
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception thrown while getting Identify Device for {0}. {1}", identifier, e));
            }
           
            return identify;
        }

        public List<YadlSata.SmartDataAttributes> GetSmartData()
        {
            List<YadlSata.SmartDataAttributes> smartDataList = new List<YadlSata.SmartDataAttributes>();

            try
            {
                YadlSata.SmartData smartData = new YadlSata.SmartData();
                smartData.count = 16;

                // If this call throws, the two fields below keep their previous values and an
                // empty list is returned.
                YadlSata.GetAtaSmartData(identifier, ref smartData);

                lifeRemainingId = smartData.lifeRemainingId;
                smartReturnThresholdExceeded = smartData.smartReturnThresholdExceeded;

                // Uses count as it stands after the call. An exception while reading entries
                // returns the ones already added.
                for (int i = 0; i < smartData.count; i++)
                {
                    YadlSata.SmartDataAttributes sda = new YadlSata.SmartDataAttributes();
                    sda.id = smartData.data[i].id;
                    sda.name = smartData.data[i].name;
                    sda.value = smartData.data[i].value;
                    sda.threshold = smartData.data[i].threshold;
                    sda.health = smartData.data[i].health;
                    sda.valueNormalized = smartData.data[i].valueNormalized;
                    sda.worstNormalized = smartData.data[i].worstNormalized;

                    Console.WriteLine(String.Format("id: {0}", smartData.data[i].id));
                    Console.WriteLine("name: " + smartData.data[i].name);
                    Console.WriteLine("value: " + smartData.data[i].value);
                    Console.WriteLine("threshold: " + smartData.data[i].threshold);
                    Console.WriteLine("health: " + smartData.data[i].health);
                    Console.WriteLine("\n");

                    smartDataList.Add(sda);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception while gathering ATA SMART data for {0}. {1}", identifier, e));
            }


            return smartDataList;
        }

        /// <summary>
        /// Copies native details into the shared base fields plus wwn and rpm. The constructor
        /// depends on media_type being set here.
        /// </summary>
        public void GetInterfaceSpecificDetails()
        {
            YadlSata.InterfaceDetails interfaceDetails = new YadlSata.InterfaceDetails();
            YadlSata.GetAtaInterfaceDetails(identifier, ref interfaceDetails);

            model = interfaceDetails.model;
            serial = interfaceDetails.serial;
            firmware = interfaceDetails.firmware;
            max_lba = interfaceDetails.max_lba;
            total = interfaceDetails.total;
            media_type = interfaceDetails.media_type;
            ieee_oui = interfaceDetails.ieee_oui;
            deviceInterface = interfaceDetails.device_interface;
            wwn = interfaceDetails.wwn;

            rpm = interfaceDetails.rpm;

        }
    }
}
