/*
 * Declares plain data carriers for storage-device details: identify entries, key/value pairs,
 * device identity, TCG flags, volume figures and a per-device record of bus and driver flags. Most
 * structs mark strings as BSTR and bools as one byte so that they can cross a native boundary with
 * a fixed layout. VolumeInfo carries no such attributes. None of the types holds logic.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace TalvoNo
{
    /// <summary>
    /// C# structs use sequential layout by default, so the field order declared here is the order
    /// the marshaler uses; reordering or inserting fields changes what native code reads.
    /// </summary>
    public struct IdentifyData
    {
        [MarshalAs(UnmanagedType.BStr)] public string path;
        [MarshalAs(UnmanagedType.BStr)] public string description;
        [MarshalAs(UnmanagedType.BStr)] public string value;
    }

    public struct KeyValuePair
    {
        [MarshalAs(UnmanagedType.BStr)] public string key;
        [MarshalAs(UnmanagedType.BStr)] public string value;
    };

    public struct DeviceInfo
    {
        [MarshalAs(UnmanagedType.BStr)] public string serial;
        [MarshalAs(UnmanagedType.BStr)] public string model;
        [MarshalAs(UnmanagedType.BStr)] public string firmware;
    }

    /// <summary>
    /// Members take the default int values 0, 1 and 2 in declaration order, so nvme is 0 and scsi
    /// is 2.
    /// </summary>
    enum DeviceInterface
    {
        nvme,
        ata,
        scsi
    };

    enum DeviceType
    {
        hdd,
        ssd
    };

    public struct TcgDetails
    {
        /// <summary>
        /// U1 makes each bool a single byte instead of the four-byte BOOL that the marshaler uses
        /// for bools in structs by default.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool psidRevertableOre;
        [MarshalAs(UnmanagedType.U1)] public bool tcgEnabledOrLocked;
    }

    /// <summary>
    /// Has no MarshalAs attributes, so its string and Double fields get default marshaling if the
    /// struct is passed to native code.
    /// </summary>
    struct VolumeInfo
    {
        public string letter;
        public string label;
        public string format;
        public Double totalSpace;
        public Double availableSpace;
        public Double totalFreeSpace;
        public Double usedSpace;
    };

    public struct DeviceData
    {
        [MarshalAs(UnmanagedType.BStr)] public string name;
        [MarshalAs(UnmanagedType.U1)] public bool is_csmi;
        [MarshalAs(UnmanagedType.U1)] public bool is_disk;
        [MarshalAs(UnmanagedType.U1)] public bool is_sat;
        [MarshalAs(UnmanagedType.U1)] public bool is_nvme;
        [MarshalAs(UnmanagedType.U1)] public bool is_scsi;
        [MarshalAs(UnmanagedType.U1)] public bool is_ata;
        [MarshalAs(UnmanagedType.U1)] public bool is_intel_rste;
        [MarshalAs(UnmanagedType.U1)] public bool is_intel_rst;
        [MarshalAs(UnmanagedType.U1)] public bool is_inbox;
        [MarshalAs(UnmanagedType.U1)] public bool is_inbox_nvme;
        [MarshalAs(UnmanagedType.U1)] public bool is_inbox_ahci;
        [MarshalAs(UnmanagedType.U1)] public bool is_usb;
        [MarshalAs(UnmanagedType.U1)] public bool is_uas;
        [MarshalAs(UnmanagedType.U1)] public bool is_raid_member;
        [MarshalAs(UnmanagedType.U1)] public bool is_amd_raid;
        [MarshalAs(UnmanagedType.U1)] public bool is_usb_hub;
        [MarshalAs(UnmanagedType.U1)] public bool is_uvc;
        [MarshalAs(UnmanagedType.U1)] public bool is_nevox;
        [MarshalAs(UnmanagedType.U1)] public bool is_asmedia_scsi_nvme;
        [MarshalAs(UnmanagedType.U1)] public bool is_cfexpress_scsi_nvme;
        [MarshalAs(UnmanagedType.BStr)] public string parent;
        /// <summary>
        /// Needs no attribute because a 32-bit unsigned integer has the same size on the managed
        /// and native sides.
        /// </summary>
        public UInt32 disk_number;
        [MarshalAs(UnmanagedType.BStr)] public string device_path;
    }

}
