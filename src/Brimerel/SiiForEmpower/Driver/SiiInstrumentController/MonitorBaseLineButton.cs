/*
 * Handles the monitor-baseline button workflow for the instrument controller. It switches the
 * SiiForEmpower state between Idle and ButtonMonitorBaseLine and prepares an instrument method for
 * a run. SetupMethod queues a workflow initialization, rewrites the method and hands it to the
 * base setup. EnableRun queues the method setup command after the base class has enabled the run.
 * TriggerMethod reports the instrument as busy once the base trigger returns. Work on the
 * injection workflow in this class is queued as commands through AddCommandPublisher.
 */
using System;
using INSTRUMENTIFCLib;
using log4net;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;
using static Brimerel.SiiForEmpower.Driver.SiiRequests.SiiStates;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController
{
    internal class MonitorBaseLineButton : EmpowerWfBaseClass
    {
        public MonitorBaseLineButton(ISiiAutosampler autoSampler, ISiiDetectorModule detectorModule, ILog logger,
            EmpowerStatusPublisher empowerStatusPublisher, EmpowerMessagePublisher empowerMessagePublisher, AddCommandPublisher addCommandPublisher)
        {
            // Each instance builds its own single-injection workflow around the given autosampler,
            // and every command queued in this class acts on that workflow object.
            InjectWorkflowBase = new SiiInjectionWfSingleInjectionNoLookAhead(autoSampler, empowerStatusPublisher, empowerMessagePublisher, addCommandPublisher);
            DetectorModule = detectorModule;
            Logger = logger;
            AddCommandPublisher = addCommandPublisher;
            EmpowerStatusPublisher = empowerStatusPublisher;
            EmpowerMessagePublisher = empowerMessagePublisher;
        }

        public override void SetSiiForEmpowerNextState(ref EStates currentState)
        {
            Logger.Info("Current SiiForEmpower State" + currentState);
            // Idle or the setup-method button state moves to baseline monitoring, while a repeated
            // press or an Abort returns to Idle; any other state throws before currentState is
            // assigned, so the caller's value stays unchanged.
            switch (currentState)
            {
                case EStates.Idle:
                case EStates.SetupMethodButton:
                    currentState = EStates.ButtonMonitorBaseLine;
                    break;
                case EStates.Abort:
                case EStates.ButtonMonitorBaseLine:
                    currentState = EStates.Idle;
                    break;
                default:
                    throw new Exception("Unexpected state: " + currentState);
            }
            Logger.Info("New SiiForEmpower State" + currentState);
        }
        public override void SetupMethod(InstrumentMethod instrumentMethod, bool doNotRunEvents, out InstrumentMethodPreRequisitesCheck preRequisitesCheck)
        {
            // The initialization command is queued before the method is modified or the base
            // prerequisites are checked, so it is queued even when base.SetupMethod later reports
            // not ready.
            var command = new InitializeForNewWorkflowCommand(InjectWorkflowBase, DetectorModule);
            this.AddCommandPublisher.RaiseAddCommandEvent(command, true);
            // Passing true here differs from SetupMethodButton, which passes false; the rewritten
            // content replaces MethodContent before the base setup reads the method.
            instrumentMethod.MethodContent = InstrumentMethodUtilities.ModifyInstrumentMethod(instrumentMethod, true);
            //remove the data acquisition fields
            instrumentMethod.SpectraFields.Clear();
            this.Logger.Info("Instrument Method modified: Injection related stages have been removed");
            /*
             * Run the common functionality to connect to the instrument, setup the method and enable the run.
             */
            base.SetupMethod(instrumentMethod, doNotRunEvents, out preRequisitesCheck);
        }

        public override string EnableRun(sbyte waitForWire, float runTimeMin, InstrumentMethod instrumentMethod)
        {
            // The base run enable happens first, and only then is the method setup queued, using
            // the MethodContent of the method passed here and the DoNotRunEvents value held by the
            // base class.
            string message = base.EnableRun(waitForWire, runTimeMin, instrumentMethod);
            AddCommandPublisher.RaiseAddCommandEvent(new SetupMethodCommand(InjectWorkflowBase, instrumentMethod.MethodContent, DoNotRunEvents), false);
            return message;
        }

        public override void TriggerMethod(string instrumentMethodXML)
        {
            // Busy status is raised only after the base trigger returns; if the base call throws,
            // no status is published.
            base.TriggerMethod(instrumentMethodXML);
            //Set Empower State to Running
            EmpowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_BUSY));
        }
    }
}
