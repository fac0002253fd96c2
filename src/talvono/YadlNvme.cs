/*
 * P/Invoke structures and calls for NVMe drives: identify controller and namespace tables, SMART
 * attributes, interface details, supported erase options and ATA security status. Each call takes
 * the drive identifier and fills a structure that the caller passes by ref. The table structures
 * pair a count with a fixed-size inline array, so the native side writes into a buffer of exactly
 * that many slots.
 */
using System;
using System.Runtime.InteropServices;

namespace TalvoNo
{
    class YadlNvme
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct IdentifyController
        {
            /// <summary>
            /// Must equal the SizeConst on data. The marshaler sizes the buffer from SizeConst, so
            /// changing one without the other breaks the layout the native side expects.
            /// </summary>
            public const int IdentifyControllerEntrySize = 54;
            public int count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
            public IdentifyData[] data;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct IdentifyNamespace
        {
            /// <summary>
            /// Kept equal to SizeConst 34 below, for the same reason as the controller table.
            /// </summary>
            public const int IdentifyNamespaceEntrySize = 34;
            public int count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 34)]
            public IdentifyData[] data;
        };

        /// <summary>
        /// Pack = 1 leaves no padding between the int count and the array of BSTR pointers, unlike
        /// the identify tables, which use Pack = 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct SmartData
        {
            /// <summary>
            /// Kept equal to SizeConst 29 below, which fixes how many attribute slots are
            /// marshaled.
            /// </summary>
            public const int SmartDataEntrySize = 29;
            public int count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 29)]
            public SmartDataAttributes[] data;
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct SmartDataAttributes
        {
            /// <summary>
            /// The native side allocates the BSTR fields, and the marshaler converts them to
            /// managed strings when the structure is copied back.
            /// </summary>
            [MarshalAs(UnmanagedType.BStr)]
            public string name;
            [MarshalAs(UnmanagedType.BStr)]
            public string value;
        };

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
            public uint ieee_oui;
            [MarshalAs(UnmanagedType.BStr)]
            public string eui;
            public uint pci_vendor_id;
        }


        //SELLETOR EXTENDED COMMANDS
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct NvmeSupportedEraseOptions
        {
            /// <summary>
            /// Each flag is marshaled as a single byte (U1) rather than the default 4-byte BOOL, so
            /// the five flags occupy five consecutive bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool format_user_erase_supported;
            [MarshalAs(UnmanagedType.U1)]
            public bool cryptographic_erase_supported;
            [MarshalAs(UnmanagedType.U1)]
            public bool sanitize_overwrite_supported;
            [MarshalAs(UnmanagedType.U1)]
            public bool sanitize_block_erase_supported;
            [MarshalAs(UnmanagedType.U1)]
            public bool sanitize_crypto_erase_supported;
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        public struct SelletorNvmeAtaSecurityStatus
        {
            [MarshalAs(UnmanagedType.U1)]
            public bool ata_security_supported;
            /// <summary>
            /// Under Pack = 4 this uint aligns to offset 4, so three padding bytes follow the
            /// leading one-byte flag.
            /// </summary>
            public uint security_erase_time;
            public uint enhanced_security_erase_time;
            public uint master_password_identifier;
            [MarshalAs(UnmanagedType.U1)]
            public bool maxset;
            [MarshalAs(UnmanagedType.U1)]
            public bool en_er_sup;
            [MarshalAs(UnmanagedType.U1)]
            public bool pwcntex;
            [MarshalAs(UnmanagedType.U1)]
            public bool frozen;
            [MarshalAs(UnmanagedType.U1)]
            public bool locked;
            [MarshalAs(UnmanagedType.U1)]
            public bool s_enabled;
            [MarshalAs(UnmanagedType.U1)]
            public bool s_support;
        }


        /// <summary>
        /// These two identify calls take the structure first and the identifier second, while the
        /// SMART, detail, erase and security calls take the identifier first; each argument order
        /// must match its native signature.
        /// </summary>
        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetIdentifyController(
            ref IdentifyController idDevice,
            string identifier
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetIdentifyNamespace(
            ref IdentifyNamespace idDevice,
            string identifier
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetNvmeSmartData(
            string identifier,
            ref SmartData smartData
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetNvmeInterfaceDetails(
            string identifier,
            ref InterfaceDetails interfaceDetails
        );

        //PAYLOAD
        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetNvmeEraseOptions(
            string identifier,
            ref NvmeSupportedEraseOptions eraseOptions
        );

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetAtaSecuritySupported(
            string identifier,
            ref SelletorNvmeAtaSecurityStatus ataSecuritySupportedStatus
        );
    }
}
