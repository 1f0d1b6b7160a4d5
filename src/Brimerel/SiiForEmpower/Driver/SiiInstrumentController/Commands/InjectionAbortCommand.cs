/*
 * Aborts the workflow's injection on the given instrument. The instrument's injection control is
 * handed to the workflow first, so that Abort acts on that control.
 */
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class InjectionAbortCommand : BaseCommand, ICommand
    {
        private readonly SiiInjectionWfBase _injectionWorkflow;

        public InjectionAbortCommand(SiiInjectionWfBase injectionWorkflow)
        {
            _injectionWorkflow = injectionWorkflow;
        }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            _injectionWorkflow.SiiInjectionControl = siiInstrument.InjectionControl;
            // Abort logs and swallows its own exceptions, so this command does not report a failed
            // abort to its caller.
            _injectionWorkflow.Abort();
        }
    }
}
