using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    /// <summary>
    /// Interop layout: the field order and packing must match the type library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4), TypeIdentifier("50ACE45E-C534-11D3-B8A2-005004D392BA", "INSTRUMENTIFCLib._InstrErrorInfo")]
    public struct _InstrErrorInfo
    {
        public _eInstrAlarmLevel level;

        public uint errorId;

        [MarshalAs(UnmanagedType.BStr)]
        public string text;
    }
}
