/*
 * Runs an Empower instrument method in which SII also does the injecting with its own autosampler.
 * The injection workflow is created on the first SetupMethod or SampleQueueChanged, as overlapped
 * or single injection according to the EmpowerLink.Overlapping property, and exclusive mode is
 * requested only once it exists. DrawSample and SampleQueueChanged hand their work to the workflow
 * as queued commands. EnableRun stops the run when the method outlasts Empower's run time and then
 * queues the method setup for the workflow.
 */
using System;
using INSTRUMENTIFCLib;
using log4net;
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
    class SiiSystem : EmpowerWfBaseClass
    {
        /// <summary>
        /// Kept so that the workflow can be built later, when it is first needed.
        /// </summary>
        private readonly ISiiAutosampler m_Autosampler;

        public SiiSystem(ISiiAutosampler oAutosampler,
            ISiiDetectorModule detectorModule,
            ILog logger, EmpowerStatusPublisher empowerStatusPublisher,
            EmpowerMessagePublisher empowerMessagePublisher, AddCommandPublisher addCommandPublisher)
        {
            m_Autosampler = oAutosampler;
            Logger = logger;
            AddCommandPublisher = addCommandPublisher;
            EmpowerStatusPublisher = empowerStatusPublisher;
            DetectorModule = detectorModule;
            EmpowerMessagePublisher = empowerMessagePublisher;
        }
        public override void SetupMethod(InstrumentMethod instrumentMethod,bool doNotRunEvents, out InstrumentMethodPreRequisitesCheck preRequisitesCheck)
        {
            // The workflow is created before the base setup so that it exists for the base call
            // and for RequestExclusive; the Overlapping property chooses it here as well.
            PrepareInjectionWorkflow(IsOverlappingEnabled());

            // With run events off, injection stages are stripped from MethodContent before the
            // base setup sees it.
            if (doNotRunEvents)
            {
                instrumentMethod.MethodContent = InstrumentMethodUtilities.ModifyInstrumentMethod(instrumentMethod, true);
                Logger.Info("Instrument Method modified: Injection related stages have been removed");
            }
            
            base.SetupMethod(instrumentMethod,doNotRunEvents,out preRequisitesCheck);
        }

        public override string EnableRun(sbyte waitForWire, float runTimeMin, InstrumentMethod instrumentMethod)
        {
            if (!DoNotRunEvents)
            {
                CompareEmpowerWithInstrumentMethodRuntime(runTimeMin, instrumentMethod.StopTime.TotalMinutes);
            }
            // The base run is enabled first; the workflow's setup command is queued only
            // afterwards.
            string strRun = base.EnableRun(waitForWire,runTimeMin,instrumentMethod);
            
            // FW 1.1.3.x Fix: Store injections after run started
            AddCommandPublisher.RaiseAddCommandEvent(new SetupMethodCommand(InjectWorkflowBase, instrumentMethod.MethodContent, DoNotRunEvents), false);

            return strRun;
        }

        /// <summary>
        /// Example: Empower 10 min and method 12 min give +2, which raises a fatal message and
        /// TERMINATED status. Empower 12 min and method 10 min give -2, which only warns. A
        /// difference within EpsilonRunTimesAreEqual does nothing.
        /// </summary>
        private void CompareEmpowerWithInstrumentMethodRuntime(float empowerRunTimeMin, double instrumentMethodRunTimeMin)
        {
            var runTimeDiff = (instrumentMethodRunTimeMin - empowerRunTimeMin);
            
            if (runTimeDiff > EpsilonRunTimesAreEqual)
            {
                EmpowerMessageEventArgs emArgs = new EmpowerMessageEventArgs(0U, _eInstrAlarmLevel.InstrAlarm_Fatal, string.Format(Messages.ErrorMessage_RunTimeDifferencesIssueAbort, empowerRunTimeMin, instrumentMethodRunTimeMin));
                EmpowerMessagePublisher.RaiseEmpowerMessageEvent(emArgs);
                EmpowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_TERMINATED, false, false));
            }
            
            if (runTimeDiff < -EpsilonRunTimesAreEqual)
            {
                EmpowerMessageEventArgs emArgs = new EmpowerMessageEventArgs(0U, _eInstrAlarmLevel.InstrAlarm_Warning, string.Format(Messages.WarningMessage_RunTimeDifferences, empowerRunTimeMin, instrumentMethodRunTimeMin));
                EmpowerMessagePublisher.RaiseEmpowerMessageEvent(emArgs);
            }
        }


        /// <summary>
        /// performLookAhead and nextInjection are not used. Creation is queued before start, so the
        /// injection exists before it is started.
        /// </summary>
        public override void DrawSample(string instrumentMethodXML, _InstrSampleInjection currentInjection, sbyte performLookAhead, _InstrSampleInjection nextInjection)
        {
            AddCommandPublisher.RaiseAddCommandEvent(new CreateInjectionCommand(InjectWorkflowBase, currentInjection), false);
            AddCommandPublisher.RaiseAddCommandEvent(new StartInjectionCommand(InjectWorkflowBase, false), false);
        }
        
        public override void SampleQueueChanged(int count, _InstrSampleInjection2[] samples, int samplesRemainingInSampleSet, int samplesRemainingInQueue,
            int injectionsRemainingInSampleSet, int injectionsRemainingInQueue)
        {
            // Ensures a workflow exists before the base call and before the command below uses it.
            PrepareInjectionWorkflow(IsOverlappingEnabled());

            base.SampleQueueChanged(count, samples, samplesRemainingInSampleSet, samplesRemainingInQueue, injectionsRemainingInSampleSet, injectionsRemainingInQueue);

            AddCommandPublisher.RaiseAddCommandEvent(new SampleQueueChangedCommand(
                InjectWorkflowBase, count, samples, samplesRemainingInSampleSet, samplesRemainingInQueue, injectionsRemainingInSampleSet, injectionsRemainingInQueue), false); 
        }

        /// <summary>
        /// A blocking property read; a null value or anything other than "enabled", ignoring case,
        /// means no overlapping.
        /// </summary>
        private bool IsOverlappingEnabled()
        {
            var cmdReadOverlappingProperty = new GetPropertyValueFromSdkInstrument("EmpowerLink.Overlapping");
            AddCommandPublisher.RaiseAddCommandEvent(cmdReadOverlappingProperty, true); 
            return cmdReadOverlappingProperty.PropertyValue != null && cmdReadOverlappingProperty.PropertyValue.Equals("enabled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the first call decides the workflow type. Later calls change nothing while
        /// InjectWorkflowBase is set, even if Overlapping changes.
        /// </summary>
        private void PrepareInjectionWorkflow(bool overlapping = false)
        {
            if (InjectWorkflowBase == null)
            {
                InjectWorkflowBase = overlapping ? new SiiInjectionWfOverlappedInjection(m_Autosampler, EmpowerStatusPublisher,EmpowerMessagePublisher,AddCommandPublisher) : new SiiInjectionWfSingleInjectionNoLookAhead(m_Autosampler, EmpowerStatusPublisher, EmpowerMessagePublisher, AddCommandPublisher);
                RequestExclusive();
            }
        }

        // To be overridden by SiiSystem here otherwise no exclusive mode occurs when InstrumentMethodPreRequisitesCheck fails
        public override void RequestExclusive()
        {
            if (InjectWorkflowBase != null)
            {
                base.RequestExclusive();
            }
        }
    }
}
