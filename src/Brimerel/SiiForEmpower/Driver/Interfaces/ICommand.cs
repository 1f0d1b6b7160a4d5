using Brimerel.Chromeleon.Sii.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.Interfaces
{
    /// <summary>
    /// A unit of work that SiiCommunication runs on its worker thread against the connected instrument.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Where the command is on its way through the command queue.
        /// </summary>
        CommandState CmdState { get; set; }

        /// <summary>
        /// Does whatever the command is supposed to do with the instrument.
        /// </summary>
        void ExecuteCommand(ISiiInstrument siiInstrument);
    }
}
