/*
 * Runs an Empower instrument method in which SII is only the detector, behind an external
 * autosampler. It always uses the single-injection, no-look-ahead workflow. Once the base setup
 * passes its prerequisite check, it queues a method setup and a trigger injection with no location
 * and zero volume. AtMethodConditions then reports ready when the workflow's SII status is Ready,
 * Completed or Finished. EnableRun only warns when the run times differ, in either direction, and
 * TriggerMethod does nothing.
 */
using System;
using INSTRUMENTIFCLib;
using log4net;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController
{
    class SiiDetector : EmpowerWfBaseClass
    {
        /// <summary>
        /// Unlike SiiSystem, the workflow is fixed here at construction and is never chosen from
        /// the Overlapping property.
        /// </summary>
        public SiiDetector(ISiiAutosampler oAutosampler, ISiiDetectorModule detectorModule,
            ILog logger, EmpowerStatusPublisher empowerStatusPublisher,
            EmpowerMessagePublisher empowerMessagePublisher, AddCommandPublisher addCommandPublisher)
        {
            InjectWorkflowBase = new SiiInjectionWfSingleInjectionNoLookAhead(oAutosampler, empowerStatusPublisher, empowerMessagePublisher, addCommandPublisher);
            Logger = logger;
            AddCommandPublisher = addCommandPublisher;
            EmpowerStatusPublisher = empowerStatusPublisher;
            DetectorModule = detectorModule;
            EmpowerMessagePublisher = empowerMessagePublisher;
        }

        public override void SetupMethod(InstrumentMethod instrumentMethod,bool doNotRunEvents, out InstrumentMethodPreRequisitesCheck preRequisitesCheck)
        {
            base.SetupMethod(instrumentMethod, doNotRunEvents, out preRequisitesCheck);
            
            // If the check fails, nothing is queued and the reasons stay in
            // preRequisitesCheck.ReadyCheckErrorMessages.
            if (preRequisitesCheck.IsReady)
            {
                DebuggingMessagingUtils.LogAndTrace("SiiDetectorModule: Start instrument method for an external autosampler", Logger, log4net.Core.Level.Info);
                // A null location and zero volume make this a trigger injection rather than a real
                // draw.
                var collectionTriggerInjection = new _InstrSampleInjection { sampleLocation = null, volume = 0 };
                
                // Method is needed to get the flux and run time; the method config on the AS is not altered!
                AddCommandPublisher.RaiseAddCommandEvent(new SetupMethodCommand(InjectWorkflowBase, instrumentMethod.MethodContent, doNotRunEvents), false);

                //Instrument method start using "trigger injection" to enable SII detector control
                var cmdDrawSample = new DrawSampleSingleInjectionOnlyCommand(InjectWorkflowBase, collectionTriggerInjection, false);
                // Both commands are queued in order with the false flag, unlike the true used for
                // blocking property reads.
                AddCommandPublisher.RaiseAddCommandEvent(cmdDrawSample, false);
            }
        }

        public override bool AtMethodConditions()
        {
            var currentSiiStatus = InjectWorkflowBase.SiiInjectionStati.CurrentSiiInjectionStatus;
            DebuggingMessagingUtils.LogAndTrace("SiiDetectorModule: AtMethodCondition: Current SiiInjectionStatus = " + currentSiiStatus, Logger, log4net.Core.Level.Debug);

            //During Instrument Method start - wait for SII Injection ready, completed or finished
            if (currentSiiStatus == SiiInjectionStatus.Ready
                || currentSiiStatus == SiiInjectionStatus.Completed
                || currentSiiStatus == SiiInjectionStatus.Finished)
            {
                DebuggingMessagingUtils.LogAndTrace("SiiDetectorModule: AtMethodCondition: SiiInjectionStatus = " + currentSiiStatus,
                    Logger, log4net.Core.Level.Info);

                return true;
            }

            return false;
        }

        public override string EnableRun(sbyte waitForWire, float runTimeMin, InstrumentMethod instrumentMethod)
        {
            // When run events are off, run times are not compared.
            if (!DoNotRunEvents)
            {
                CompareEmpowerWithInstrumentMethodRuntime(runTimeMin, instrumentMethod.StopTime.TotalMinutes);
            }

            return base.EnableRun(waitForWire, runTimeMin, instrumentMethod);
        }

        private void CompareEmpowerWithInstrumentMethodRuntime(float empowerRunTimeMin, double instrumentMethodRunTimeMin)
        {
            var runTimeDiff = instrumentMethodRunTimeMin - empowerRunTimeMin;

            // Example: Empower 10 min and method stop time 10.5 min give 0.5, which warns if it
            // exceeds EpsilonRunTimesAreEqual. A longer Empower time warns the same way, because
            // the absolute value is used.
            if (Math.Abs(runTimeDiff) > EpsilonRunTimesAreEqual)
            {
                EmpowerMessageEventArgs emArgs = new EmpowerMessageEventArgs(0U, _eInstrAlarmLevel.InstrAlarm_Warning, string.Format(Messages.WarningMessage_RunTimeDifferences, empowerRunTimeMin, instrumentMethodRunTimeMin));
                EmpowerMessagePublisher.RaiseEmpowerMessageEvent(emArgs);
            }
        }

        /// <summary>
        /// Does nothing for a detector-only setup.
        /// </summary>
        public override void TriggerMethod(string instrumentMethodXML)
        {
        }
    }
}
