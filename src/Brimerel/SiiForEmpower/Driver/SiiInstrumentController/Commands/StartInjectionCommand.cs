/*
 * Starts an injection on the stored workflow, passing on the wait-for-wire flag given at
 * construction.
 */
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class StartInjectionCommand : BaseCommand, ICommand
    {
        private readonly SiiInjectionWfBase m_InjectionWorkflow;
        private readonly bool m_WaitForWire;

        public StartInjectionCommand(SiiInjectionWfBase injectionWorkflow, bool waitForWire)
        {
            m_InjectionWorkflow = injectionWorkflow;
            m_WaitForWire = waitForWire;
        }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            // The siiInstrument parameter is not used. The workflow's injection control is not set
            // here, so it keeps whatever an earlier command assigned.
            m_InjectionWorkflow.StartInjection(m_WaitForWire);
        }
    }
}
