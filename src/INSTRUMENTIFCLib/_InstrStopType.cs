/*
 * Two stop kinds: IMMEDIATE has value 0 and FLOW has value 1.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    public enum _InstrStopType
    {
        InstrStop_IMMEDIATE,
        InstrStop_FLOW
    }
}
