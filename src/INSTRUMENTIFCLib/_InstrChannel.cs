/*
 * Describes one data channel for interop. Fields are laid out in declaration order with 4-byte
 * packing and strings are marshaled as BSTRs, so field order and types must stay as they are.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _InstrChannel
    {
        public uint number;

        [MarshalAs(UnmanagedType.BStr)]
        public string displayName;

        [MarshalAs(UnmanagedType.BStr)]
        public string description;

        public _InstrDataType dataType;

        /// <summary>
        /// Each sbyte flag takes one byte, so with Pack = 4 the following float is placed at the
        /// next 4-byte boundary.
        /// </summary>
        public sbyte bXIsRate;

        public float samplingIntervalX;

        public float samplingIntervalZ;

        public float integrationScale;

        public sbyte bDiscrete;

        public float startZ;

        public float endZ;

        [MarshalAs(UnmanagedType.BStr)]
        public string unitsX;

        [MarshalAs(UnmanagedType.BStr)]
        public string unitsY;

        [MarshalAs(UnmanagedType.BStr)]
        public string unitsZ;
    }
}
