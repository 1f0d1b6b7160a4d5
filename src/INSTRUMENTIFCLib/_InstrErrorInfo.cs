/*
 * Error record for interop: alarm level, numeric id and text marshaled as a BSTR, packed to 4
 * bytes.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _InstrErrorInfo
    {
        public _eInstrAlarmLevel level;

        public uint errorId;

        [MarshalAs(UnmanagedType.BStr)]
        public string text;
    }
}
