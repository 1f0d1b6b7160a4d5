using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    /// <summary>
    /// Interop layout: the leading int for the injection count comes before volume and location, in
    /// this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4), TypeIdentifier("50ACE45E-C534-11D3-B8A2-005004D392BA", "INSTRUMENTIFCLib._InstrSampleInjection2")]
    public struct _InstrSampleInjection2
    {
        public int injections;

        public float volume;

        [MarshalAs(UnmanagedType.BStr)]
        public string sampleLocation;
    }
}
