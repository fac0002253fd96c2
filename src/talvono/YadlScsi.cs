/*
 * P/Invoke structures and calls for SCSI-attached drives: the inquiry table, SMART name/value
 * attributes, and interface details that include a WWN string. AsmediaResource reads its model,
 * serial, firmware, sizes, media type, OUI, interface and WWN from GetScsiInterfaceDetails. As
 * with the other native calls, the caller supplies each structure by ref together with the drive
 * identifier.
 */
using System;
using System.Runtime.InteropServices;

namespace TalvoNo
{
    class YadlScsi
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct InquiryDevice
        {
            /// <summary>
            /// Matches SizeConst 13 below, the fixed number of slots the native side can fill.
            /// </summary>
            public const int InquiryDeviceEntrySize = 13;
            public int count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
            public IdentifyData[] data;
        };

        /// <summary>
        /// Same shape as the NVMe SMART table (a count followed by name/value pairs), but sized for
        /// 19 entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct SmartData
        {
            public const int SmartDataEntrySize = 19;
            public int count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)]
            public SmartDataAttributes[] data;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct SmartDataAttributes
        {
            [MarshalAs(UnmanagedType.BStr)]
            public string name;
            [MarshalAs(UnmanagedType.BStr)]
            public string value;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct InterfaceDetails
        {
            [MarshalAs(UnmanagedType.BStr)]
            public string serial;
            [MarshalAs(UnmanagedType.BStr)]
            public string model;
            [MarshalAs(UnmanagedType.BStr)]
            public string firmware;
            [MarshalAs(UnmanagedType.BStr)]
            public string device_interface;
            /// <summary>
            /// The leading fields match the SATA details, but this structure ends with WWN and has
            /// no rpm field, so the two layouts are not interchangeable.
            /// </summary>
            public System.Double max_lba;

            public System.Double total;
            [MarshalAs(UnmanagedType.BStr)]
            public string media_type;
            public uint ieee_oui;
            [MarshalAs(UnmanagedType.BStr)]
            public string wwn;
        }


        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetInquiryDevice(
            ref InquiryDevice idDevice,
            string identifier
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetScsiInterfaceDetails(
            string identifier,
            ref InterfaceDetails interfaceDetails
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetScsiSmartData(
            string identifier,
            ref SmartData smartData
        );
    }
}
