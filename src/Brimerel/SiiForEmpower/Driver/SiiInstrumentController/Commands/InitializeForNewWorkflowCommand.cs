/*
 * Prepares a workflow and a detector module for a new run on the given instrument. The workflow
 * takes the instrument's injection control first, because InitializeInjectionCollection works on
 * that control, and then resets its injection collection. The detector module is initialized last
 * with the same instrument.
 */
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class InitializeForNewWorkflowCommand : BaseCommand, ICommand
    {
        private readonly SiiInjectionWfBase _injectionWorkflowBase;
        private readonly ISiiDetectorModule _detectorModule;

        public InitializeForNewWorkflowCommand(SiiInjectionWfBase injectWorkflowBase, ISiiDetectorModule oDetectorModule)
        {
            _injectionWorkflowBase = injectWorkflowBase;
            _detectorModule = oDetectorModule;
        }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            // This has to come first, because the next call reads SiiInjectionControl and would
            // otherwise act on an older control or on null.
            _injectionWorkflowBase.SiiInjectionControl = siiInstrument.InjectionControl;
            _injectionWorkflowBase.InitializeInjectionCollection();
            _detectorModule.Initialize(siiInstrument);
        }
    }
}
