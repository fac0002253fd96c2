/*
 * Describes one NVMe drive and decides which drive operations the program offers for it. The base
 * Resource constructor runs first and stores the identifier. This constructor then pulls model,
 * serial and size details through YadlNvme, probes TCG, ATA security and erase capabilities, and
 * finally clears any capabilities the detected driver rules out. GetSupportedActions turns the
 * resulting flags into an Actions list. GetIdentify, GetIdentifyNamespace and GetSmartData each
 * query the drive on demand and return an empty result if the native call throws.
 */
using System;
using System.Collections.Generic;
using static TalvoNo.YadlNvme;

namespace TalvoNo.Resources
{
    class NvmeResource : Resource
    {
        /// <summary>
        /// Filled only by GetInterfaceSpecificDetails, together with pci_vendor_id below.
        /// </summary>
        private string eui;
        private UInt32 pci_vendor_id;
        /// <summary>
        /// Set by the constructor from the erase options. At most one of these two ends up true,
        /// because they are chosen with if/else-if.
        /// </summary>
        protected bool formatCryptoEraseSupported;
        protected bool formatUserDataEraseSupported;
        protected bool firmwareSlotInformationSupported = true;
        protected bool firmwareUpdateSupported = true;
        protected bool identifyControllerSupported = true;
        protected bool identifyNamespaceSupported = true;

        public string EUI { get { return eui; } }
        public UInt32 PciVendorId { get { return pci_vendor_id; } }

        public NvmeResource(string identifier, Dictionary<string, dynamic> data) : base(identifier, data)
        {

            // Read first so the driver checks at the end can use it. The line is outside the try,
            // so a missing "driver" key throws KeyNotFoundException out of the constructor.
            Driver driver = data["driver"];
            // Relies on the base constructor having already set identifier. An exception here is
            // not caught and aborts construction.
            GetInterfaceSpecificDetails();
            interfaceSpeedSupported = true;

            volumesSupported = true;
            capacitySupported = true;

            // Any exception inside this block is logged and swallowed. Flags set before the
            // failure keep their values, and the RAID and driver checks below still run.
            try
            {
                TcgDetails tcgDetails = new TcgDetails();

                Yadl.GetTcgDetails(identifier, ref tcgDetails);

                // A missing "nevox" key throws here, inside the try, so all erase detection below
                // is skipped.
                bool isNevoX = data["nevox"];

                bool isFrozen = false;

                SelletorNvmeAtaSecurityStatus ataSecurity = new SelletorNvmeAtaSecurityStatus();

                YadlNvme.GetAtaSecuritySupported(identifier, ref ataSecurity);
                // The frozen state is only used when the drive reports ATA security support.
                // Otherwise isFrozen stays false and does not block the Format erases.
                if (ataSecurity.ata_security_supported)
                {
                    isFrozen = ataSecurity.frozen;
                }

                // When TCG is enabled or locked, PSID revert is the only erase capability
                // considered. The Format and Sanitize options in the else branch are not queried
                // at all.
                if (tcgDetails.tcgEnabledOrLocked)
                {
                    if (tcgDetails.psidRevertableOre && !isNevoX)
                    {
                        psidRevertSupported = true;
                    }
                }
                else
                {
                    NvmeSupportedEraseOptions eraseOptions = new NvmeSupportedEraseOptions();

                    YadlNvme.GetNvmeEraseOptions(identifier, ref eraseOptions);

                    // Crypto erase takes priority: a drive that is not frozen and reports both
                    // crypto and user-data Format erase gets only formatCryptoEraseSupported. If
                    // the drive is frozen, neither flag is set.
                    if (eraseOptions.cryptographic_erase_supported && !isFrozen)
                    {
                        Console.WriteLine("Device " + identifier + " supports Format Crypto Erase");
                        formatCryptoEraseSupported = true;
                    }
                    else if (eraseOptions.format_user_erase_supported && !isFrozen)
                    {
                        Console.WriteLine("Device " + identifier + " supports Format User Data");
                        formatUserDataEraseSupported = true;

                    }

                    // The three Sanitize checks are independent of each other and of the frozen
                    // state, but all are suppressed when the drive is flagged as nevox.
                    if (eraseOptions.sanitize_overwrite_supported && !isNevoX)
                    {
                        Console.WriteLine("Device " + identifier + " supports Sanitize Overwrite Erase");
                        sanitizeOverwriteEraseSupported = true;

                    }

                    if (eraseOptions.sanitize_block_erase_supported && !isNevoX)
                    {
                        Console.WriteLine("Device " + identifier + " supports Sanitize Block Erase");
                        sanitizeBlockEraseSupported = true;
                    }

                    if (eraseOptions.sanitize_crypto_erase_supported && !isNevoX)
                    {
                        Console.WriteLine("Device " + identifier + " supports Sanitize Crypto Erase");
                        sanitizeCryptoEraseSupported = true;
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception getting supported erase options for NVMe resource. {0}", e));
            }



            // Outside the try, so a missing "raid_member" key throws. This line can only move the
            // flag from false to true.
            if (data["raid_member"])
            {
                isRaid = true;
            }

            // Runs after detection, so for these drivers every erase capability and interface
            // speed are forced off, whatever the drive reported.
            if (driver == Driver.INTEL_IRST || driver == Driver.NONE || driver == Driver.RAID || driver == Driver.AMD_RAID)
            {
                secureEraseSupported = false;
                sanitizeCryptoEraseSupported = false;
                sanitizeBlockEraseSupported = false;
                sanitizeOverwriteEraseSupported = false;
                psidRevertSupported = false;
                formatCryptoEraseSupported = false;
                formatUserDataEraseSupported = false;
                interfaceSpeedSupported = false;
            }

            // RAID and AMD_RAID also lose write caching, volumes and capacity. Example: an NVMe
            // drive under Driver.RAID ends up with only the six unconditional actions: SELFTEST,
            // SMART, IDENTIFY_CONTROLLER, IDENTIFY_NAMESPACE, FIRMWARE_SLOT_INFORMATION and
            // FIRMWARE_UPDATE. Under INTEL_IRST it also keeps VOLUMES and CAPACITY, for eight.
            if (driver == Driver.RAID || driver == Driver.AMD_RAID)
            {
                writeCachingSupported = false;
                volumesSupported = false;
                capacitySupported = false;
            }
        }

        /// <summary>
        /// Builds a fresh list on each call from the flags computed in the constructor, and callers
        /// receive the actions in the order they are added. SELFTEST always comes first, and the
        /// SMART, identify and firmware entries always come last.
        /// </summary>
        public override List<Actions> GetSupportedActions()
        {

            List<Actions> supportedActions = new List<Actions>();

            supportedActions.Add(Actions.SELFTEST);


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
            
            if (formatCryptoEraseSupported)
            {
                supportedActions.Add(Actions.FORMAT_CRYPTO_ERASE);
            }

            if (formatUserDataEraseSupported)
            {
                supportedActions.Add(Actions.FORMAT_USER_ERASE);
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

            supportedActions.Add(Actions.SMART);
            supportedActions.Add(Actions.IDENTIFY_CONTROLLER);

            supportedActions.Add(Actions.IDENTIFY_NAMESPACE);

            supportedActions.Add(Actions.FIRMWARE_SLOT_INFORMATION);

            supportedActions.Add(Actions.FIRMWARE_UPDATE);


            return supportedActions;
        }

        public override IdentifyData[] GetIdentify()
        {
            // Returned unchanged if the native call throws, so callers get an empty array instead
            // of an exception.
            IdentifyData[] identify = new IdentifyData[0];

            try
            {

                YadlNvme.IdentifyController identifyController = new YadlNvme.IdentifyController();
                // The expected entry count is written into the struct before the struct is passed
                // by ref to the native call.
                identifyController.count = 54;

                YadlNvme.GetIdentifyController(ref identifyController, identifier);
                identify = identifyController.data;
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception thrown while getting Identify Controller for {0}. {1}", identifier, e));
            }
            return identify;
        }

        public override IdentifyData[] GetIdentifyNamespace()
        {
            IdentifyData[] identifyNamespace = new IdentifyData[0];

            try
            {

                YadlNvme.IdentifyNamespace identifyNs = new YadlNvme.IdentifyNamespace();
                identifyNs.count = 34;

                YadlNvme.GetIdentifyNamespace(ref identifyNs, identifier);
                identifyNamespace = identifyNs.data;
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception thrown while getting Identify Namespace for {0}. {1}", identifier, e));
            }
            return identifyNamespace;
        }

        /// <summary>
        /// Not an override, so only callers holding an NvmeResource can reach it.
        /// </summary>
        public List<YadlNvme.SmartDataAttributes> GetSmartData()
        {
            List<YadlNvme.SmartDataAttributes> smartDataList = new List<YadlNvme.SmartDataAttributes>();

            try
            {
                YadlNvme.SmartData smartData = new YadlNvme.SmartData();
                smartData.count = 29;
                YadlNvme.GetNvmeSmartData(identifier, ref smartData);

                // Loops up to count as it stands after the native call. If reading data[i] throws,
                // the catch returns the entries already added, so a partial list is possible.
                for (int i = 0; i < smartData.count; i++)
                {
                    Console.WriteLine("Name: " + smartData.data[i].name);
                    Console.WriteLine("Value: " + smartData.data[i].value);

                    YadlNvme.SmartDataAttributes sda = new YadlNvme.SmartDataAttributes();
                    sda.name = smartData.data[i].name;
                    sda.value = smartData.data[i].value;
                    smartDataList.Add(sda);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Exception while gathering NVME SMART data for {0}. {1}", identifier, e));
            }
            return smartDataList;
        }

        /// <summary>
        /// Copies the native interface details into the base-class fields behind the Resource
        /// properties, plus eui and pci_vendor_id. Calling it again overwrites the same fields.
        /// </summary>
        public void GetInterfaceSpecificDetails()
        {
            InterfaceDetails interfaceDetails = new InterfaceDetails();
            YadlNvme.GetNvmeInterfaceDetails(identifier, ref interfaceDetails);


            model = interfaceDetails.model;
            serial = interfaceDetails.serial;
            firmware = interfaceDetails.firmware;
            max_lba = interfaceDetails.max_lba;
            total = interfaceDetails.total;
            media_type = interfaceDetails.media_type;
            ieee_oui = interfaceDetails.ieee_oui;
            deviceInterface = interfaceDetails.device_interface;
            eui = interfaceDetails.eui;
            pci_vendor_id = interfaceDetails.pci_vendor_id;
        }


    }
}
