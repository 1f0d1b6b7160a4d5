/*
 * Alarm severities with explicit values rising from NoError at 0 to Fatal at 3.
 */
using System.Runtime.InteropServices;

namespace INSTRUMENTIFCLib
{
    public enum _eInstrAlarmLevel
    {
        InstrAlarm_NoError = 0,
        InstrAlarm_Information = 1,
        InstrAlarm_Warning = 2,
        InstrAlarm_Fatal = 3
    }
}
