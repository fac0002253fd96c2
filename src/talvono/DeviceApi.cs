/*
 * Wraps the native Yadl calls that list storage devices and read their properties and settings,
 * and turns the results into loosely typed dictionaries or booleans. Scan splits a comma-separated
 * device list into strings, and the other public methods take one such identifier string.
 * GetDeviceData fills a DeviceData through a ref call, then maps its flags to a primary interface,
 * alternate interfaces, a driver and a USB vendor/product tag. The two write-cache getters call
 * GetDeviceData first and query Yadl only when a usable disk number is present. All members are
 * static and keep no state between calls.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using TalvoNo.Resources;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;

namespace TalvoNo
{
    class DeviceApi
    {
        /// <summary>
        /// Bus or bridge types reported by GetDeviceData; UNKNOWN is used when none of the checked
        /// flags is set.
        /// </summary>
        public enum DeviceInterface
        {
            NVME,
            SATA,
            SCSI,
            ASMEDIA,
            USB_HUB,

            UNKNOWN
        }

        /// <summary>
        /// String.Split on an empty list gives a one-element array holding an empty string, not an
        /// empty array.
        /// </summary>
        public static string[] Scan()
        {
            Console.WriteLine("SCANNING!");
            string deviceList = Yadl.GetDeviceList();
            string[] devices = deviceList.Split(',');
            return devices;
        }

        /// <summary>
        /// Writes the name, each classification flag, the parent, the disk number and the device
        /// path to the console, one per line, for debugging.
        /// </summary>
        public static void PrintDeviceData(DeviceData deviceData)
        {
            Console.WriteLine("name: " + deviceData.name);
            Console.WriteLine($"is_csmi: {deviceData.is_csmi}");
            Console.WriteLine($"is_disk: {deviceData.is_disk}");
            Console.WriteLine($"is_sat: {deviceData.is_sat}");
            Console.WriteLine($"is_nvme: {deviceData.is_nvme}");
            Console.WriteLine($"is_scsi: {deviceData.is_scsi}");
            Console.WriteLine($"is_ata: {deviceData.is_ata}");
            Console.WriteLine($"is_intel_rste: {deviceData.is_intel_rste}");
            Console.WriteLine($"is_intel_rst: {deviceData.is_intel_rst}");
            Console.WriteLine($"is_inbox: {deviceData.is_inbox}");
            Console.WriteLine($"is_inbox_nvme: {deviceData.is_inbox_nvme}");
            Console.WriteLine($"is_inbox_ahci: {deviceData.is_inbox_ahci}");
            Console.WriteLine($"is_usb: {deviceData.is_usb}");
            Console.WriteLine($"is_uas: {deviceData.is_uas}");
            Console.WriteLine($"is_raid_member: {deviceData.is_raid_member}");
            Console.WriteLine($"is_amd_raid: {deviceData.is_amd_raid}");
            Console.WriteLine($"is_usb_hub: {deviceData.is_usb_hub}");
            Console.WriteLine($"is_uvc: {deviceData.is_uvc}");
            Console.WriteLine($"is_nevox: {deviceData.is_nevox}");
            Console.WriteLine($"is_asmedia_scsi_nvme: {deviceData.is_asmedia_scsi_nvme}");
            Console.WriteLine($"is_cfexpress_scsi_nvme: {deviceData.is_cfexpress_scsi_nvme}");
            Console.WriteLine("parent: " + deviceData.parent);
            Console.WriteLine($"disk_number: {deviceData.disk_number}");
            Console.WriteLine("device_path: " + deviceData.device_path);
        }

        /// <summary>
        /// Several flags can be true at once, so the checks run in a fixed priority: ASMEDIA, NVME,
        /// SATA, SCSI, USB_HUB. The first match becomes "interface" and later matches go to
        /// "alternateInterfaces"; for example, a device with is_asmedia_scsi_nvme and is_nvme set
        /// gets ASMEDIA with alternates [NVME].
        /// </summary>
        public static Dictionary<string, object> GetDeviceData(string identifier)
        {
            DeviceData deviceData = new DeviceData();
            Yadl.GetDeviceData(ref deviceData, identifier);
            int diskNum = (int)deviceData.disk_number;

            Dictionary<string, object> dict = new Dictionary<string, object>();
            List<DeviceApi.DeviceInterface> alternateInterfaces = new List<DeviceApi.DeviceInterface>();

            if (deviceData.is_asmedia_scsi_nvme)
            {
                dict["interface"] = DeviceApi.DeviceInterface.ASMEDIA;
            }

            if (deviceData.is_nvme)
            {
                if (!dict.ContainsKey("interface"))
                {
                    dict["interface"] = DeviceApi.DeviceInterface.NVME;
                }
                else
                {
                    alternateInterfaces.Add(DeviceApi.DeviceInterface.NVME);
                }

            }
            if (deviceData.is_ata)
            {
                if (!dict.ContainsKey("interface"))
                {
                    dict["interface"] = DeviceApi.DeviceInterface.SATA;
                }
                else
                {
                    alternateInterfaces.Add(DeviceApi.DeviceInterface.SATA);
                }

            }
            if (deviceData.is_scsi)
            {
                if (!dict.ContainsKey("interface"))
                {
                    dict["interface"] = DeviceApi.DeviceInterface.SCSI;
                }
                else
                {
                    alternateInterfaces.Add(DeviceApi.DeviceInterface.SCSI);
                }


            }

            if (deviceData.is_usb_hub)
            {
                if (!dict.ContainsKey("interface"))
                {
                    dict["interface"] = DeviceApi.DeviceInterface.USB_HUB;
                }
                else
                {
                    alternateInterfaces.Add(DeviceApi.DeviceInterface.USB_HUB);
                }
            }

            // With no recognised interface the method returns early, so the dictionary holds only
            // "interface" and callers must check for other keys before reading them.
            if (!dict.ContainsKey("interface"))
            {
                dict["interface"] = DeviceApi.DeviceInterface.UNKNOWN;
                return dict;
            }

            dict["alternateInterfaces"] = alternateInterfaces;

            // Driver precedence is Intel RST, then RSTE, then AMD RAID, with INBOX as the fallback
            // when no flag is set.
            if (deviceData.is_intel_rst)
                dict["driver"] = Driver.INTEL_IRST;
            else if (deviceData.is_intel_rste)
                dict["driver"] = Driver.INTEL_RSTE;
            else if (deviceData.is_amd_raid)
                dict["driver"] = Driver.AMD_RAID;
            else
                dict["driver"] = Driver.INBOX;

            dict["usb"] = deviceData.is_usb;
            dict["uas"] = deviceData.is_uas;

            dict["nevox"] = deviceData.is_nevox;

            dict["asmedia"] = deviceData.is_asmedia_scsi_nvme;
            dict["diskname"] = deviceData.name;
            dict["disknum"] = diskNum;

            dict["raid_member"] = deviceData.is_raid_member;
            // A device counts as a dongle only when both the USB and ATA flags are set.
            dict["is_dongle"] = deviceData.is_usb && deviceData.is_ata;

            // "parent" is added only for a non-empty parent string, so its absence means no parent
            // was reported.
            if (!deviceData.parent.Equals(String.Empty))
            {
                dict["parent"] = deviceData.parent;
            }

            // Defaults to an empty string so the key exists even when the device is not USB or the
            // parent has no VID/PID.
            dict["vidpid"] = "";
            if(deviceData.is_usb && !deviceData.parent.Equals(String.Empty))
            {
                // In this verbatim string, \\ matches one literal backslash, so the pattern
                // matches text like USB\VID_1A2B&PID_0001 and captures the two hex runs.
                string pattern = @"USB\\VID_([0-9a-fA-F]+)&PID_([0-9a-fA-F]+)";

                Match match = Regex.Match(deviceData.parent, pattern);
                if (match.Success)
                {
                    string vid = match.Groups[1].Value;
                    string pid = match.Groups[2].Value;

                    // The ids are written in decimal, not hex: VID 1A2B and PID 0001 become
                    // "vid6699pid1", so leading zeros are lost.
                    dict["vidpid"] = $"vid{Convert.ToInt32(vid, 16)}pid{Convert.ToInt32(pid, 16)}";
                    
                }
                else
                {
                    Console.WriteLine("No match found for VID PID.");
                }


            }
            return dict;

        }

        /// <summary>
        /// Any exception from Yadl is caught and reported on the console, so a failure and a
        /// non-boot drive both return false.
        /// </summary>
        public static bool IsBootDrive(string identifier)
        {
            bool isBootDrive = false;
            try
            {
                isBootDrive = Yadl.IsBootDrive(identifier);

            }catch(Exception)
            {
                Console.WriteLine("Error pulling boot drive information");
            }
            return isBootDrive;
        }

        /// <summary>
        /// Returns false both when caching is off and when the state cannot be read: the disk
        /// number is missing or -1, or the command reports no success.
        /// </summary>
        public static bool GetWriteCaching(string identifier)
        {
            var data = GetDeviceData(identifier);
            var ret = new BoolValueSetting();
            // The dynamic cast lets the boxed int be compared with -1; the ContainsKey check
            // matters because the UNKNOWN path returns a dictionary without "disknum".
            if (data.ContainsKey("disknum") && (dynamic)data["disknum"] != -1)
            {
                Yadl.GetWriteCaching(identifier, ref ret);
                if (ret.commandSuccess)
                    return ret.value;
            }
            return false;
        }

        /// <summary>
        /// Follows the same rules as GetWriteCaching, so false also covers a missing disk number
        /// and a failed command.
        /// </summary>
        public static bool GetWriteCacheBufferFlushingDisabled(string identifier)
        {
            var data = GetDeviceData(identifier);
            var ret = new BoolValueSetting();
            if (data.ContainsKey("disknum") && (dynamic)data["disknum"] != -1)
            {
                Yadl.GetWriteCacheBufferFlushingDisabled(identifier, ref ret);
                if (ret.commandSuccess)
                    return ret.value;
            }
            return false;
        }

        /// <summary>
        /// Copies five fields of the ControllerInformation filled by Yadl into a new dictionary
        /// under fixed camelCase keys; no success flag is read here.
        /// </summary>
        public static Dictionary<string, object> GetControllerInfo(string identifier)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            ControllerInformation ctrlInfo = new ControllerInformation();
            Yadl.GetControllerInfo(identifier, ref ctrlInfo);
            dict.Add("controllerDeviceId", ctrlInfo.controllerDeviceId);
            dict.Add("pathId", ctrlInfo.pathId);
            dict.Add("removalPolicy", ctrlInfo.removalPolicy);
            dict.Add("instanceId", ctrlInfo.instanceId);
            dict.Add("service", ctrlInfo.service);

            return dict;
        }
    }
}
