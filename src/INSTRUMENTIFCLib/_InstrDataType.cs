/*
 * The channel data kinds are numbered from 1, so the default value 0 matches no member.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    public enum _InstrDataType
    {
        InstrData_2D_Uniform = 1,
        InstrData_2D_Sparse,
        InstrData_3D_Uniform,
        InstrData_3D_Sparse
    }
}
