/*
 * Creates and starts one Sii injection and moves it through its stages for Empower.
 * PrepareSampleInstrumentForInjection first creates the injection and then starts it.
 * CreateInjection builds the injection from the volume, the position, the current method name and
 * the injection type, then adds it to the shared SiiInjectionControl.Injections list.
 * TriggerInjection reads the shared injection status and either continues the inject stage or runs
 * the whole prepare path again. Setup and creation check IsAborting and return quietly if it is
 * set. A cancellation is logged and rethrown, while any other failure marks the status Aborted,
 * resets to idle and throws a wrapped exception.
 */
using System;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;
using Brimerel.SiiForEmpower.Common.Utils;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow
{
    /// <summary>
    /// SII Probe Injection physically corresponding with newer SII injection workflow. 
    /// </summary>
    internal class SiiInjectionWfSingleInjectionNoLookAhead : SiiInjectionWfBase
    {
        public SiiInjectionWfSingleInjectionNoLookAhead(ISiiAutosampler oAutoSampler, EmpowerStatusPublisher empowerStatusPublisher, EmpowerMessagePublisher empowerMessagePublisher, AddCommandPublisher addCommand)
            : base(oAutoSampler, empowerStatusPublisher, empowerMessagePublisher, addCommand)
        {
        }

        /// <summary>
        /// Sets the user volume and sample position and starts the PM.
        /// </summary>
        /// <param name="samplePositionEmpower"></param>
        /// <param name="injectionVolumeMicroliter"></param>
        public override void PrepareSampleInstrumentForInjection(string samplePositionEmpower, double injectionVolumeMicroliter, SiiInjectionType injectionType, bool holdInjection)
        {
            Logger.Info($"PrepareSampleInstrumentForInjection: Empower Volume_microliter = {injectionVolumeMicroliter} ; Empower Position = {samplePositionEmpower} ; InjectionType = {injectionType} ; HoldInjection = {holdInjection}");

            // CreateInjection returns without throwing when an abort is in progress, so
            // StartInjection still runs afterwards with holdInjection passed through unchanged.
            CreateInjection(samplePositionEmpower, injectionVolumeMicroliter, injectionType);
            StartInjection(holdInjection);
        }

        public override void SetupMethod(string instrumentMethodXML, bool doNotRunEvents)
        {
            try
            {
                // An abort in progress skips the base setup without raising an error.
                if (IsAborting)
                {
                    return;
                }

                base.SetupMethod(instrumentMethodXML, doNotRunEvents);
            }
            catch (OperationCanceledException oce)
            {
                // A cancellation is only logged as a warning and rethrown unchanged, so the status
                // and the idle state are left as they were.
                DebuggingMessagingUtils.LogAndTrace("SetupMethod canceled", Logger, log4net.Core.Level.Warn);
                DebuggingMessagingUtils.LogAndTrace(oce, Logger, log4net.Core.Level.Warn);
                throw;
            }
            catch (Exception e)
            {
                DebuggingMessagingUtils.LogAndTrace(e, Logger, log4net.Core.Level.Error);
                // Any other failure sets the shared status to Aborted, which publishes TERMINATED
                // to Empower. It then resets to idle and throws a new exception whose message has
                // the not-started text in front, with the original kept as the inner exception.
                SiiInjectionStati.SiiInjectionStatus = SiiInjectionStatus.Aborted;
                ResetToIdle();
                throw new Exception(Messages.ErrorMessage_InjectionSequenceNotStarted + e.Message, e);
            }
        }

        public override void CreateInjection(string samplePositionEmpower, double injectionVolumeMicroliter, SiiInjectionType injectionType)
        {
            Logger.Info($"CreateInjection: Empower Volume_microliter = {injectionVolumeMicroliter} ; Empower Position = {samplePositionEmpower} ; InjectionType = {injectionType} ; ");

            // The base call sits outside the try, so its exceptions reach the caller unwrapped and
            // do not set Aborted.
            base.CreateInjection(samplePositionEmpower, injectionVolumeMicroliter, injectionType);

            if (IsAborting)
            {
                return;
            }

            try
            {
                // The injection uses the method name held by the workflow together with the given
                // volume, position and type.
                CurrentInjection = CreateSiiInjection(injectionVolumeMicroliter, samplePositionEmpower, m_CurrentMethodName, injectionType);

                Logger.Info("AddInjection");

                // The abort flag is checked again in case an abort starts while the injection is
                // built; if so, CurrentInjection stays assigned but is never added to the shared
                // Injections list.
                if (IsAborting)
                {
                    return;
                }

                SiiInjectionControl.Injections.Add(CurrentInjection);
            }
            catch (OperationCanceledException oce)
            {
                DebuggingMessagingUtils.LogAndTrace("CreateInjection canceled", Logger, log4net.Core.Level.Warn);
                DebuggingMessagingUtils.LogAndTrace(oce, Logger, log4net.Core.Level.Warn);
                throw;
            }
            catch (Exception e)
            {
                DebuggingMessagingUtils.LogAndTrace(e, Logger, log4net.Core.Level.Error);
                SiiInjectionStati.SiiInjectionStatus = SiiInjectionStatus.Aborted;
                ResetToIdle();
                throw new Exception(Messages.ErrorMessage_InjectionSequenceNotStarted + e.Message, e);
            }
        }
        
        public override void TriggerInjection(bool holdInjection)
        {
            Logger.Debug("InjectionWfSingleInjectionNoLookAhead.StartInjecting - Start");
            // The status is read through the queue-backed getter, which may consume one pending
            // status.
            var siiInjectionStatus = SiiInjectionStati.SiiInjectionStatus;
            // Only Injected continues the existing injection. Any other status, including Idle,
            // starts a fresh injection with a null position, zero volume and Standard type.
            if (siiInjectionStatus == SiiInjectionStatus.Injected)
            {
                Logger.Info("Continue with Inject Stage");
                SiiInjectionControl.ContinueWithInjectStage();
            }
            else
            {
                // Prepare for sample injection (i.e., set volume, set injectionTyp to standard & run prepare stage)
                PrepareSampleInstrumentForInjection(null, 0, SiiInjectionType.Standard, holdInjection);
            }
        }
    }
}
