/*
 * Interop record of an injection volume as a float and a sample location marshaled as a BSTR.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _InstrSampleInjection
    {
        public float volume;

        [MarshalAs(UnmanagedType.BStr)]
        public string sampleLocation;
    }
}
