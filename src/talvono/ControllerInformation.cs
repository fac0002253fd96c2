/*
 * Controller details marshaled from native code: device id, removal policy, instance id and
 * service as BSTR strings, plus a 16-bit path id.
 */
using System;
using System.Runtime.InteropServices;

namespace TalvoNo
{
    public struct ControllerInformation
    {
        [MarshalAs(UnmanagedType.BStr)]
        public String controllerDeviceId;
        public UInt16 pathId;
        [MarshalAs(UnmanagedType.BStr)]
        public String removalPolicy;
        [MarshalAs(UnmanagedType.BStr)]
        public String instanceId;
        [MarshalAs(UnmanagedType.BStr)]
        public String service;
    }
}
