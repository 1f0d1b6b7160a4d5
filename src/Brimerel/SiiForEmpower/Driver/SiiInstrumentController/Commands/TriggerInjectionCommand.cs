/*
 * Starts an injection through the workflow on the given instrument. The hold flag is fixed when
 * the command is built. The instrument's injection control is attached before TriggerInjection,
 * which each concrete workflow implements.
 */
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class TriggerInjectionCommand : BaseCommand, ICommand
    {
        private readonly bool m_HoldInjection;
        private readonly SiiInjectionWfBase m_InjectionWorkflow;

        public TriggerInjectionCommand(SiiInjectionWfBase injectWorkflowBase,  bool holdInjection)
        {
            m_InjectionWorkflow = injectWorkflowBase;
            m_HoldInjection = holdInjection;
        }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            // Attaching the control also subscribes the workflow to its status events, so the
            // outcome of this injection reaches InjectControl_InjectionStatusChanged.
            m_InjectionWorkflow.SiiInjectionControl = siiInstrument.InjectionControl;
            m_InjectionWorkflow.TriggerInjection(m_HoldInjection);
        }
    }
}
