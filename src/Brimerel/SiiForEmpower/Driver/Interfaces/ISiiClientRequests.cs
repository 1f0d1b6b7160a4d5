/*
 * Declares the calls a control panel client makes to the driver: reading the instrument URI,
 * module descriptions, status and property values, running commands, and exchanging requests and
 * audit trail lines per client id.
 */
using Brimerel.SiiForEmpower.Common.DataTypes;
using INSTRUMENTIFCLib;

namespace Brimerel.SiiForEmpower.Driver.Interfaces
{
    /// <summary>
    /// The calls of the control panel client to the instrument driver.
    /// </summary>
    public interface ISiiClientRequests
    {
        string GetInstrumentUri();

        string[] GetModuleDescriptions();

        void GetControlPanelStatus(out _InstrStatus instrumentStatus, out EConnectionStatus connectionStatus, out string instrumentConnectionId);

        void GetControlPanelData(ref string[] properties);

        string RunCommand(string command, bool ignoreWarnings);

        string RequestResponse(string clientId, string request);

        string[] GetNextAuditTrailLines(string clientId);
    }
}
