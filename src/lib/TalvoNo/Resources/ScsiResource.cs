/*
 * Describes one SCSI drive and the operations offered for it. The constructor loads interface
 * details, then reads the Inquiry entries through GetIdentify to set the three Sanitize flags. It
 * picks removal policy or write caching depending on whether the drive is on USB. Unlike the SATA
 * and NVMe resources, it reads no driver or RAID setting from data.
 */
using System;
using System.Collections.Generic;
using static TalvoNo.YadlScsi;

namespace TalvoNo.Resources
{
    class ScsiResource : Resource
    {
        private string wwn;
        public String WWN { get { return wwn; } }

        public ScsiResource(string identifier, Dictionary<string, dynamic> data) : base(identifier, data)
        {
            this.identifier = identifier;

            // Not wrapped in a try, so an exception from the native details call aborts
            // construction.
            GetInterfaceSpecificDetails();

            // GetIdentify swallows its exceptions and returns an empty array, so a failed inquiry
            // leaves all three Sanitize flags false.
            IdentifyData[] identify = GetIdentify();
            foreach (IdentifyData identifyData in identify)
            {
                // Exact, case-sensitive match on both the description and the value "true".
                if (identifyData.description.Equals("Crypto Erase Sanitize Supported") && identifyData.value.Equals("true"))
                {
                    sanitizeCryptoEraseSupported = true;
                }

                if (identifyData.description.Equals("Block Erase Sanitize Supported") && identifyData.value.Equals("true"))
                {
                    sanitizeBlockEraseSupported = true;
                }

                if (identifyData.description.Equals("Overwrite Sanitize Supported") && identifyData.value.Equals("true"))
                {
                    sanitizeOverwriteEraseSupported = true;
                }
            }

            // Example: a non-USB drive that reports crypto sanitize yields SANITIZE_CRYPTO_ERASE,
            // WRITE_CACHING, INQUIRY_DEVICE, SMART and SELFTEST from GetSupportedActions.
            if (isUsb)
            {
                removalPolicySupported = true;
            }
            else
            {
                writeCachingSupported = true;
            }
        }

        /// <summary>
        /// INQUIRY_DEVICE, SMART and SELFTEST are always appended at the end; the other entries
        /// follow the flags.
        /// </summary>
        public override List<Actions> GetSupportedActions()
        {
            List<Actions> supportedActions = new List<Actions>();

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

            if (removalPolicySupported)
            {
                supportedActions.Add(Actions.REMOVAL_POLICY);
            }

            if (volumesSupported)
            {
                supportedActions.Add(Actions.VOLUMES);
            }

            if (capacitySupported)
            {
                supportedActions.Add(Actions.CAPACITY);
            }

            if (mediaScanSupported)
            {
                supportedActions.Add(Actions.MEDIA_SCAN);
            }

            supportedActions.Add(Actions.INQUIRY_DEVICE);
            supportedActions.Add(Actions.SMART);
            supportedActions.Add(Actions.SELFTEST);

            return supportedActions;
        }

        public List<YadlScsi.SmartDataAttributes> GetSmartData()
        {
            List<YadlScsi.SmartDataAttributes> smartDataList = new List<YadlScsi.SmartDataAttributes>();

            try
            {
                YadlScsi.SmartData smartData = new SmartData();
                // The entry count is set before the by-ref call. The loop below uses the count
                // left after the call, and an exception while reading returns the entries already
                // collected.
                smartData.count = 19;

                YadlScsi.GetScsiSmartData(identifier, ref smartData);

                for (int i = 0; i < smartData.count; i++)
                {
                    Console.WriteLine("Name: " + smartData.data[i].name);
                    Console.WriteLine("Value: " + smartData.data[i].value);

                    YadlScsi.SmartDataAttributes sda = new SmartDataAttributes();
                    sda.name = smartData.data[i].name;
                    sda.value = smartData.data[i].value;
                    smartDataList.Add(sda);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception thrown while getting SCSI SMART data for {0}. {1}", identifier, e));
            }
            return smartDataList;
        }

        /// <summary>
        /// Supplies SCSI Inquiry data as the identify result, and returns an empty array when the
        /// native call throws.
        /// </summary>
        public override IdentifyData[] GetIdentify()
        {
            IdentifyData[] identify = new IdentifyData[0];

            try
            {

                YadlScsi.InquiryDevice identifyDevice = new InquiryDevice();
                identifyDevice.count = 13;
                YadlScsi.GetInquiryDevice(ref identifyDevice, identifier);
                identify = identifyDevice.data;
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception thrown while getting Identify Device for {0}. {1}", identifier, e));
            }

            return identify;

        }

        /// <summary>
        /// Fills the shared base fields and wwn; the constructor calls it before anything else.
        /// </summary>
        public void GetInterfaceSpecificDetails()
        {
            YadlScsi.InterfaceDetails interfaceDetails = new YadlScsi.InterfaceDetails();
            YadlScsi.GetScsiInterfaceDetails(identifier, ref interfaceDetails);

            model = interfaceDetails.model;
            serial = interfaceDetails.serial;
            firmware = interfaceDetails.firmware;
            max_lba = interfaceDetails.max_lba;
            total = interfaceDetails.total;
            media_type = interfaceDetails.media_type;
            ieee_oui = interfaceDetails.ieee_oui;
            deviceInterface = interfaceDetails.device_interface;
            wwn = interfaceDetails.wwn;
        }
    }
}
