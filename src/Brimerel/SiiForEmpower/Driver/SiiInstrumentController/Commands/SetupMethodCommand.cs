/*
 * Defers method setup until the command runs against an instrument. It stores the instrument
 * method XML and the do-not-run-events flag. On execution it binds the instrument's injection
 * control to the workflow before passing both values to the workflow's SetupMethod.
 */
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class SetupMethodCommand : BaseCommand, ICommand
    {
        private readonly SiiInjectionWfBase m_InjectionWorkflow;
        /// <summary>
        /// Passed on as given; no parsing or validation is done here.
        /// </summary>
        private readonly string m_InstrumentMethodXML;
        private readonly bool m_DoNotRunEvents;

        public SetupMethodCommand(SiiInjectionWfBase injectionWorkflow, string instrumentMethodXML, bool doNotRunEvents)
        {
            m_InjectionWorkflow = injectionWorkflow;
            m_InstrumentMethodXML = instrumentMethodXML;
            m_DoNotRunEvents = doNotRunEvents;
        }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            m_InjectionWorkflow.SiiInjectionControl = siiInstrument.InjectionControl;
            m_InjectionWorkflow.SetupMethod(m_InstrumentMethodXML, m_DoNotRunEvents);
        }
    }
}
