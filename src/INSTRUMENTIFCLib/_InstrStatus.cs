/*
 * Instrument states numbered from 0, so IDLE is 2 and UNKNOWN is 9. SiiInjectionStati maps
 * injection states onto IDLE, BUSY, READYTOTRIGGER, RUNNING, TERMINATED and UNKNOWN.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    public enum _InstrStatus
    {
        InstrStatus_NOTFOUND,
        InstrStatus_INITIALIZING,
        InstrStatus_IDLE,
        InstrStatus_READYTOTRIGGER,
        InstrStatus_BUSY,
        InstrStatus_RUNNING,
        InstrStatus_FAILED,
        InstrStatus_INDIAG,
        InstrStatus_TERMINATED,
        InstrStatus_UNKNOWN,
    }
}
