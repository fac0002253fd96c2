/*
 * P/Invoke structures and calls for SATA drives: the identify-device table, ATA SMART data with
 * thresholds and health, interface details, and the security page of the identify device data log.
 * Callers create each structure and pass it by ref together with the drive identifier. The native
 * side fills the fixed-size arrays and counts. Marshaling is positional, so field order, types and
 * packing must match the native layout exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace TalvoNo
{
    class YadlSata
    {
        #region Structures

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct IdentifyDevice
        {
            /// <summary>
            /// Equal to SizeConst below; the marshaler always allocates 195 entries, whatever the
            /// count.
            /// </summary>
            public const int IdentifyDeviceEntrySize = 195;
            public Int32 count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 195)]
            public IdentifyData[] data;
        }

        /// <summary>
        /// With Pack = 1, the one-byte threshold flag is followed directly by the array, with no
        /// padding before it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct SmartData
        {
            public const int SmartDataEntrySize = 16;
            public Int32 count;
            /// <summary>
            /// These two fields sit between count and the array, so this layout differs from the
            /// NVMe and SCSI SMART tables and cannot share their structures.
            /// </summary>
            public Int32 lifeRemainingId;
            [MarshalAs(UnmanagedType.U1)]
            public bool smartReturnThresholdExceeded;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public SmartDataAttributes[] data;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct SmartDataAttributes
        {
            /// <summary>
            /// Besides the raw value, threshold and health strings, each attribute carries
            /// normalized and worst values as uint. MessageSchema's SATA attribute holds those two
            /// as Int32, so copying them needs a conversion.
            /// </summary>
            public int id;
            [MarshalAs(UnmanagedType.BStr)]
            public string name;
            [MarshalAs(UnmanagedType.BStr)]
            public string value;
            [MarshalAs(UnmanagedType.BStr)]
            public string threshold;
            [MarshalAs(UnmanagedType.BStr)]
            public string health;
            public uint valueNormalized;
            public uint worstNormalized;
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
            public System.Double max_lba;
            public System.Double total;
            [MarshalAs(UnmanagedType.BStr)]
            public string media_type;
            /// <summary>
            /// Unlike the NVMe details, this structure ends with a WWN string and an rpm value
            /// instead of an EUI string and a PCI vendor id.
            /// </summary>
            public uint ieee_oui;
            [MarshalAs(UnmanagedType.BStr)]
            public string wwn;
            public uint rpm;
        }

        /// <summary>
        /// Every flag is a one-byte bool, so the fifteen flags lie in fifteen consecutive bytes
        /// with no padding between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct IdentifyDeviceDataLogSecurityPage
        {
            [MarshalAs(UnmanagedType.U1)]
            public bool ata_security_supported;
            [MarshalAs(UnmanagedType.U1)]
            public bool master_password_capability;
            [MarshalAs(UnmanagedType.U1)]
            public bool enhanced_secure_erase_supported;

            [MarshalAs(UnmanagedType.U1)]
            public bool count_expired;

            [MarshalAs(UnmanagedType.U1)]
            public bool frozen;
            [MarshalAs(UnmanagedType.U1)]
            public bool locked;
            [MarshalAs(UnmanagedType.U1)]
            public bool enabled;

            [MarshalAs(UnmanagedType.U1)]
            public bool sanitize_overrides_security;
            [MarshalAs(UnmanagedType.U1)]
            public bool acs3_allowed_by_sanitize;
            [MarshalAs(UnmanagedType.U1)]
            public bool sanitize_antifreeze_lock_supported;

            [MarshalAs(UnmanagedType.U1)]
            public bool block_erase_supported;
            [MarshalAs(UnmanagedType.U1)]
            public bool overwrite_supported;
            [MarshalAs(UnmanagedType.U1)]
            public bool crypto_scramble_supported;
            [MarshalAs(UnmanagedType.U1)]
            public bool sanitize_supported;

            [MarshalAs(UnmanagedType.U1)]
            public bool encrypt_all_supported;
        }
        #endregion

        #region DllImport

        /// <summary>
        /// As in the NVMe identify calls, the structure comes first and the identifier second.
        /// </summary>
        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetIdentifyDevice(
            ref IdentifyDevice idDevice,
            string identifier
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetAtaSmartData(
            string identifier,
            ref SmartData smartData
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetAtaInterfaceDetails(
            string identifier,
            ref InterfaceDetails interfaceDetails
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetIdentifyDeviceDataLogSecurityPage(
            string identifier,
            ref IdentifyDeviceDataLogSecurityPage deviceDataLog
        );
        #endregion
    }
}
