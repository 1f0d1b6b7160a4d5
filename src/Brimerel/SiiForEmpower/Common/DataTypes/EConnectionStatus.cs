namespace Brimerel.SiiForEmpower.Common.DataTypes
{
    /// <summary>
    /// Connection states of the driver to the instrument. IsConnected and NotConnected, which the
    /// connect command reports, are the same states as Connected and Disconnected.
    /// </summary>
    public enum EConnectionStatus
    {
        Disconnected,
        Connecting,
        PerformConnect,
        Connected,
        IsConnected = Connected,
        NotConnected = Disconnected
    }
}
