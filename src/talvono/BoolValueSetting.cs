/*
 * Native call result: a one-byte success flag, a one-byte boolean value and a BSTR error string.
 */
using System;
using System.Runtime.InteropServices;

namespace TalvoNo
{
    public struct BoolValueSetting
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool commandSuccess;
        [MarshalAs(UnmanagedType.U1)]
        public bool value;
        [MarshalAs(UnmanagedType.BStr)]
        public String error;
    }
}
