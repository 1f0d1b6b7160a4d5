namespace Brimerel.SiiForEmpower.Driver.Interfaces
{
    /// <summary>
    /// States of a command: created, queued, and executed with or without success.
    /// </summary>
    public enum CommandState
    {
        NotSent,
        Pending,
        Finished,
        Failed
    }
}
