/*
 * Same layout as the single injection record, but with an int injection count first, which shifts
 * the offsets of volume and location.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _InstrSampleInjection2
    {
        public int injections;

        public float volume;

        [MarshalAs(UnmanagedType.BStr)]
        public string sampleLocation;
    }
}
