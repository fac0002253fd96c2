/*
 * P/Invoke declarations into the native drive library for device-wide queries: the device list,
 * device data by identifier, boot-drive and write-cache settings, TCG details and controller
 * information. Most calls fill a structure the caller creates and passes by ref. GetDeviceList
 * instead returns a BSTR, which the marshaler turns into a managed string and then frees.
 */
using System.Runtime.InteropServices;

namespace TalvoNo
{
    class Yadl
    {
        /// <summary>
        /// Windows disk numbers start at 0, so -1 lies outside the range of real disk numbers.
        /// </summary>
        public const int YADL_INVALID_DISK_NUMBER = -1;

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DeviceInfo(ref DeviceInfo deviceInfo, string identifier);

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string GetDeviceList();

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetDeviceData(ref DeviceData deviceData, string identifier);

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetTcgDetails(
            string identifier,
            ref TcgDetails tcgDetails);

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsBootDrive(string identifier);

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetWriteCaching(string identifier, ref BoolValueSetting writeCacheSetting);

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetWriteCacheBufferFlushingDisabled(string identifier, ref BoolValueSetting writeCacheSetting);

        [DllImport("FenlenoDriveApi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetControllerInfo(
            string identifier,
            ref ControllerInformation controllerInfo
        );
    }
}
