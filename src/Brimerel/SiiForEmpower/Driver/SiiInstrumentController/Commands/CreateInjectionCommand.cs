/*
 * Wraps an injection-creation request so that it runs against a given SII instrument. On execution
 * it hands that instrument's injection control to the workflow, then asks the workflow to create
 * an Inject-type injection from the stored sample location and volume.
 */
using INSTRUMENTIFCLib;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class CreateInjectionCommand : BaseCommand, ICommand
    {
        private readonly SiiInjectionWfBase m_InjectionWorkflow;
        private readonly _InstrSampleInjection m_Injection;

        public CreateInjectionCommand(SiiInjectionWfBase injectionWorkflow, _InstrSampleInjection injection)
        {
            m_InjectionWorkflow = injectionWorkflow;
            m_Injection = injection;
        }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            // Set first so that the workflow holds this instrument's injection control when
            // CreateInjection runs.
            m_InjectionWorkflow.SiiInjectionControl = siiInstrument.InjectionControl;
            m_InjectionWorkflow.CreateInjection(m_Injection.sampleLocation, m_Injection.volume, SiiInjectionType.InjectionType_Inject);
        }
    }
}
