/*
 * Returns the workflow to idle on the given instrument by handing it the instrument's injection
 * control and calling ResetToIdle. That call finalizes the collection unless it was never
 * initialized.
 */
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class ReleaseExclusiveCommand : BaseCommand, ICommand
    {
        private SiiInjectionWfBase _injectionWorkflow;

        public ReleaseExclusiveCommand(SiiInjectionWfBase injectionWorkflow)
        {
            _injectionWorkflow = injectionWorkflow;
        }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            _injectionWorkflow.SiiInjectionControl = siiInstrument.InjectionControl;
            _injectionWorkflow.ResetToIdle();
            // The reference is dropped after use, so each instance of this command serves one
            // execution.
            _injectionWorkflow = null;
        }
    }
}
