/*
 * Holds a channel number with a float data start and end, laid out sequentially with 4-byte
 * packing.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _InstrChannelEnableRange
    {
        public uint channel;

        public float dataStart;

        public float dataEnd;
    }
}
