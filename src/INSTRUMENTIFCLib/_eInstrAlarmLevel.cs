using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    /// <summary>
    /// The numeric values cross the COM boundary and must not be renumbered.
    /// </summary>
    [TypeIdentifier("50ACE45E-C534-11D3-B8A2-005004D392BA", "INSTRUMENTIFCLib._eInstrAlarmLevel")]
    public enum _eInstrAlarmLevel
    {
        InstrAlarm_NoError = 0,
        InstrAlarm_Information = 1,
        InstrAlarm_Warning = 2,
        InstrAlarm_Fatal = 3
    }
}
