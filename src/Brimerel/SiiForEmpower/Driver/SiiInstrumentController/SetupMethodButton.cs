/*
 * Handles the setup-method button workflow. It switches the SiiForEmpower state between Idle and
 * SetupMethodButton. SetupMethod strips the instrument method to setup and equilibration with no
 * channels or spectra, runs the base setup, then queues initialization, method setup and an
 * injection trigger on its own injection workflow. The calling thread then blocks, polling the
 * workflow status until standby preparation finishes or an error is reported. On success it queues
 * an exclusive release and reports the instrument as idle. The whole sequence runs inside
 * SetupMethod, unlike MonitorBaseLineButton, which spreads it over EnableRun and TriggerMethod.
 */
using System;
using System.Threading;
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
    internal class SetupMethodButton : EmpowerWfBaseClass
    {
        public SetupMethodButton(ISiiAutosampler oAutosampler, ISiiDetectorModule detectorModule, ILog logger,
            EmpowerStatusPublisher empowerStatusPublisher, EmpowerMessagePublisher empowerMessagePublisher, AddCommandPublisher addCommandPublisher)
        {
            // The injection workflow is created per instance; the initialize, setup, trigger and
            // release commands below all act on it, and the polling loop reads its status.
            InjectWorkflowBase = new SiiInjectionWfSingleInjectionNoLookAhead(oAutosampler, empowerStatusPublisher, empowerMessagePublisher, addCommandPublisher);
            Logger = logger;
            EmpowerStatusPublisher = empowerStatusPublisher;
            AddCommandPublisher = addCommandPublisher;
            DetectorModule = detectorModule;
            EmpowerMessagePublisher = empowerMessagePublisher;
        }

        public override void SetSiiForEmpowerNextState(ref EStates currentState)
        {
            Logger.Info("Current SiiForEmpower State" + currentState);
            // Mirrors MonitorBaseLineButton: Idle or the baseline-monitor state moves here, and
            // Abort or a repeated press returns to Idle. Any other state throws without changing
            // currentState.
            switch (currentState)
            {
                case EStates.Idle:
                case EStates.ButtonMonitorBaseLine:
                    currentState = EStates.SetupMethodButton;
                    break;
                case EStates.Abort:
                case EStates.SetupMethodButton:
                    currentState = EStates.Idle;
                    break;
                default:
                    throw new Exception("Unexpected state: " + currentState);
            }
            Logger.Info("New SiiForEmpower State" + currentState);
        }

        public override void SetupMethod(InstrumentMethod instrumentMethod, bool doNotRunEvents, out InstrumentMethodPreRequisitesCheck preRequisitesCheck)
        {
            //keep only InstrumentSetup and Equilibration stages in method
            instrumentMethod.MethodContent = InstrumentMethodUtilities.ModifyInstrumentMethod(instrumentMethod, false);
            //remove all channels and the data acquisition fields
            instrumentMethod.Channels.Clear();
            instrumentMethod.SpectraFields.Clear();
            Logger.Info("Instrument Method modified: Only InstrumentSetup and Equilibration stage, no data acquisition.");
            /*
             * Run the common functionality to connect to the instrument, setup the method and enable the run.
             */
            base.SetupMethod(instrumentMethod, doNotRunEvents, out preRequisitesCheck);
            //If the preRequisitesCheck fails the return.
            if (!preRequisitesCheck.IsReady)
            {
                // When the base check fails nothing is queued, so the workflow is not initialized
                // and no injection is triggered.
                return;
            }
            ICommand command = new InitializeForNewWorkflowCommand(InjectWorkflowBase, DetectorModule);
            AddCommandPublisher.RaiseAddCommandEvent(command, true);
            // The commands are raised in the order initialize, setup, trigger. The setup command
            // carries the stripped MethodContent and the base DoNotRunEvents value, and the
            // trigger below uses the base WaitForWire value.
            AddCommandPublisher.RaiseAddCommandEvent(new SetupMethodCommand(InjectWorkflowBase, instrumentMethod.MethodContent, DoNotRunEvents), false);
            command = new TriggerInjectionCommand(InjectWorkflowBase, WaitForWire);
            AddCommandPublisher.RaiseAddCommandEvent(command, true);
            //Poll State and release exclusive
            while (InjectWorkflowBase.SiiInjectionStati.CurrentSiiInjectionStatus !=
                   SiiInjectionStatus.SiiInjectionStatus_StandbyPrepareFinished &&
                   InjectWorkflowBase.SiiInjectionStati.CurrentSiiInjectionStatus !=
                   SiiInjectionStatus.SiiInjectionStatus_Error)
            {
                // The status is polled every 500 ms, and the loop has no other exit, so
                // SetupMethod does not return until one of the two statuses appears.
                Thread.Sleep(500);
            }
            // On Error nothing further is done here: exclusive access is not released and no idle
            // status is raised.
            if (InjectWorkflowBase.SiiInjectionStati.CurrentSiiInjectionStatus ==
                SiiInjectionStatus.SiiInjectionStatus_StandbyPrepareFinished)
            {
                command = new ReleaseExclusiveCommand(InjectWorkflowBase);
                AddCommandPublisher.RaiseAddCommandEvent(command, true);
                EmpowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_IDLE, true, true));
            }
        }
    }
}
