using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    /// <summary>
    /// Interop layout: the volume is a 32-bit float and the location is a BSTR, in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4), TypeIdentifier("50ACE45E-C534-11D3-B8A2-005004D392BA", "INSTRUMENTIFCLib._InstrSampleInjection")]
    public struct _InstrSampleInjection
    {
        public float volume;

        [MarshalAs(UnmanagedType.BStr)]
        public string sampleLocation;
    }
}
