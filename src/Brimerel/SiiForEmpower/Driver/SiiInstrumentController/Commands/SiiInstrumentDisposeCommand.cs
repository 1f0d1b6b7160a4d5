/*
 * A command whose execution disposes the instrument it runs against, so it has to come after any
 * command that still uses that instrument.
 */
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    public class SiiInstrumentDisposeCommand : BaseCommand, ICommand
    {
        #region Implementation of ICommand

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            siiInstrument.Dispose();
        }
        #endregion
    }
}
