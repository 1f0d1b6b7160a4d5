using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    [TypeIdentifier("50ACE45E-C534-11D3-B8A2-005004D392BA", "INSTRUMENTIFCLib._InstrStopType")]
    public enum _InstrStopType
    {
        /// <summary>
        /// The values are implicit: IMMEDIATE = 0 and FLOW = 1.
        /// </summary>
        InstrStop_IMMEDIATE,
        InstrStop_FLOW
    }
}
