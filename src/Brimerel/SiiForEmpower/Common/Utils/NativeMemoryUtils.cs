using System;
using System.Runtime.InteropServices;

namespace Brimerel.SiiForEmpower.Common.Utils
{
    public static class NativeMemoryUtils
    {
        /// <summary>
        /// Copies the structs, one after the other, into one block of COM task memory. The block
        /// belongs to the caller, who frees it.
        /// </summary>
        public static IntPtr IntPtrFromStructArray<T>(T[] structs)
        {
            int size = Marshal.SizeOf<T>();
            IntPtr block = Marshal.AllocCoTaskMem(size * structs.Length);
            for (int i = 0; i < structs.Length; i++)
            {
                Marshal.StructureToPtr(structs[i], block + i * size, false);
            }

            return block;
        }
    }
}
