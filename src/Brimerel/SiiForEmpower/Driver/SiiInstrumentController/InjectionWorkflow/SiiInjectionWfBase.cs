/*
 * Drives one autosampler's injections through an SII injection control and turns their outcome
 * into Empower status and alarm messages. Commands attach the instrument's control through
 * SiiInjectionControl, which also moves the status event subscription to that control. A run goes
 * through InitializeInjectionCollection, then SetupMethod to cache the method, and then
 * StartSiiInjection on a concrete workflow. Status events for CurrentInjection reach
 * InjectControl_InjectionStatusChanged and end up in SiiInjectionStati. Abort and
 * RestartAfterAbort clear the method cache, and RestartAfterAbort queues
 * InitializeInjectionCollectionCommand to rebuild the collection. m_StartInjectionSync lets
 * interrupt handling on an event thread wait until a running StartInjection has a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using Brimerel.Chromeleon.Sdk.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;
using log4net;
using Brimerel.SiiForEmpower.Common.Utils;
using INSTRUMENTIFCLib;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow
{
    internal abstract class SiiInjectionWfBase : IDisposable
    {
        public abstract void TriggerInjection(bool holdInjection);
        /// <summary>
        /// The static initializer runs in this class, so every subclass logs under the
        /// SiiInjectionWfBase logger name.
        /// </summary>
        protected static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Members
        protected readonly ISiiAutosampler AutoSampler;
        protected EmpowerStatusPublisher EmpowerStatusPublisher;
        protected EmpowerMessagePublisher EmpowerMessagePublisher;
        private readonly AddCommandPublisher _addCommand;
        /// <summary>
        /// The name of the cached method the next injection uses; null after any reset, until
        /// SetupMethod runs.
        /// </summary>
        protected string m_CurrentMethodName;
        /// <summary>
        /// Only ever incremented, so method names stay unique across collection resets: after a
        /// reset the next new method is "Method 3", not "Method 1", if two were added before.
        /// </summary>
        int m_MethodNumber;
        /// <summary>
        /// Maps the full method XML text to the name it was cached under in the current collection.
        /// </summary>
        readonly Dictionary<string, string> m_Methods = new Dictionary<string, string>();
        private ISiiInjectionControl m_InjectionControl;
        /// <summary>
        /// Held while StartInjection runs, so InterruptEventHandling can wait for its result.
        /// </summary>
        private readonly object m_StartInjectionSync = new object();

        protected int SampleCounter;
        #endregion

        /// <summary>
        /// Reassigning the same control, as each command does before every call, changes nothing,
        /// so the handler is attached only once per control.
        /// </summary>
        public ISiiInjectionControl SiiInjectionControl
        {
            get { return m_InjectionControl; }
            set
            {
                if (m_InjectionControl != value)
                {
                    if (m_InjectionControl != null)
                    {
                        Logger.Debug("Unsubscribe from InjectionStatusChanged events");
                        this.m_InjectionControl.InjectionStatusChanged -= new InjectionStatusChangedHandler(InjectControl_InjectionStatusChanged);
                    }
                    m_InjectionControl = value;
                    if (m_InjectionControl != null)
                    {
                        Logger.Debug("Subscribe to InjectionStatusChanged events");
                        this.m_InjectionControl.InjectionStatusChanged += new InjectionStatusChangedHandler(InjectControl_InjectionStatusChanged);
                    }
                }
            }
        }

        public SiiInjectionStati SiiInjectionStati { get; private set; }

        /// <summary>
        /// Stays null until StartInjection returns, and after a StartInjection that threw.
        /// </summary>
        protected ISiiValidationResult ResultStartInjection { get; set; }

        /// <summary>
        /// Set by Abort; while true, SetupMethod does nothing. InitializeInjectionCollection,
        /// RestartAfterAbort and ResetToIdle clear it.
        /// </summary>
        protected bool IsAborting { get; set; }

        /// <summary>
        /// Status events for any other injection are ignored, so this must be set for events to
        /// have any effect.
        /// </summary>
        public ISiiInjection CurrentInjection { get; protected set; }

        protected SiiInjectionWfBase(ISiiAutosampler oAutoSampler, EmpowerStatusPublisher empowerStatusPublisher, EmpowerMessagePublisher empowerMessagePublisher, AddCommandPublisher addCommand)
        {
            AutoSampler = oAutoSampler;
            EmpowerStatusPublisher = empowerStatusPublisher;
            EmpowerMessagePublisher = empowerMessagePublisher;
            _addCommand = addCommand;
            // SiiInjectionStati gets the same status publisher that this workflow holds.
            SiiInjectionStati = new SiiInjectionStati(this.EmpowerStatusPublisher);
        }

        #region InjectionWorkflow
        /// <summary>
        /// Empty here; subclasses override it as needed.
        /// </summary>
        public virtual void PrepareSampleInstrumentForInjection(string samplePositionEmpower, double injectionVolumeMicroliter,
                                                                SiiInjectionType injectionType, bool holdInjection)
        {
        }
        public void InjectControl_InjectionStatusChanged(ISiiInjection injection, SiiInjectionStatus status)
        {
            // Events that arrive while no injection is current are dropped as well.
            if (CurrentInjection == null || injection.Id != CurrentInjection.Id)
            {
                return;
            }

            switch (status)
            {
                case SiiInjectionStatus.Interrupted:
                    // Passed by ref because InterruptEventHandling may turn the status into
                    // Failed, and that changed value is what gets logged and stored below.
                    InterruptEventHandling(ref status);
                    break;
                case SiiInjectionStatus.Finished:
                    OnInjectionFinished();
                    break;
            }

            DebuggingMessagingUtils.LogAndTrace(status.ToString(), Logger, log4net.Core.Level.Debug);
            // Stored after the switch, so Finished is recorded only after OnInjectionFinished has
            // run.
            SiiInjectionStati.SiiInjectionStatus = status;
        }

        /// <summary>
        /// Waits until a StartInjection in progress on another thread has returned, then decides
        /// between Failed and Interrupted. It alarms Empower for each warning or worse, and always
        /// queues a restart. On the starting thread itself, or after a StartInjection that threw,
        /// there is no result and the status is Failed.
        /// </summary>
        protected virtual void InterruptEventHandling(ref SiiInjectionStatus status)
        {
            // An empty lock is enough: entering blocks until StartSiiInjection leaves its lock. C#
            // locks are reentrant, so on the thread that is running StartInjection this passes
            // straight through, while the result is still null.
            lock (m_StartInjectionSync)
            {
            }
            status = SiiInjectionStatus.Failed;
            // For example, a result with one Warning item and one Error item gives Interrupted and
            // two alarms; a result with only Warning items stays Failed and raises no alarm.
            if (ResultStartInjection != null && ResultStartInjection.Items.Any(i => i.Level >= AuditLevel.Error))
            {
                status = SiiInjectionStatus.Interrupted;

                foreach (var readyCheckResultItem in ResultStartInjection.Items)
                {
                    if (readyCheckResultItem.Level == AuditLevel.Warning ||
                        readyCheckResultItem.Level == AuditLevel.Error ||
                        readyCheckResultItem.Level == AuditLevel.Fatal)
                    {
                        var infoMsg = string.Format("Level = {0}: Device = {1} ; Msg = {2}",
                            readyCheckResultItem.Level,
                            readyCheckResultItem.DeviceName,
                            readyCheckResultItem.Message);
                        // Error and Fatal items both map to the fatal alarm; only Warning maps to
                        // the warning alarm.
                        var empowerAlarmLevel = readyCheckResultItem.Level > AuditLevel.Warning ? _eInstrAlarmLevel.InstrAlarm_Fatal : _eInstrAlarmLevel.InstrAlarm_Warning;
                        EmpowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, empowerAlarmLevel, infoMsg));
                    }
                }
            }
            // Runs for Failed as well as Interrupted, so every interrupt event leads to a queued
            // collection reset.
            RestartAfterAbort();
        }

        /// <summary>
        /// Empty here; it is called from the status handler before Finished is stored.
        /// </summary>
        protected virtual void OnInjectionFinished()
        {
        }

        /// <summary>
        /// Make sure the SiiInjectionControl is ready for injection
        /// </summary>
        public virtual void InitializeInjectionCollection()
        {
            try
            {
                // Clearing the flag here lets SetupMethod work again for the new collection.
                IsAborting = false;
                // SiiInjectionControl must already be set; a null control throws here, and the
                // error is logged and rethrown.
                if (SiiInjectionControl.InjectionsState == InjectionCollectionState.NotInitialized)
                {
                    SiiInjectionControl.InitializeInjectionCollection(null);
                }
                else if (SiiInjectionControl.InjectionsState == InjectionCollectionState.Running)
                {
                    // A running collection is aborted before it is finalized and set up again.
                    SiiInjectionControl.Abort();
                    SiiInjectionControl.FinalizeInjectionCollection();
                    SiiInjectionControl.InitializeInjectionCollection(null);
                }
                else
                {
                    var msg = string.Format("injection state = {0} - InitializeInjectionCollection had to call FinalizeCollection first.", SiiInjectionControl.InjectionsState);
                    DebuggingMessagingUtils.LogAndTrace(msg, Logger, log4net.Core.Level.Warn);
                    
                    SiiInjectionControl.FinalizeInjectionCollection();
                    SiiInjectionControl.InitializeInjectionCollection(null);
                }
            }
            catch (SiiControlNotAllowedException ex)
            {
                // There're no specific commands how to clean up. Most likely, instrument is INTERRUPTED and FinalizeInjectionCollection
                // will clean up the SII control.
                DebuggingMessagingUtils.LogAndTrace(ex, Logger, log4net.Core.Level.Warn);
                
                // This retry has no catch of its own; if it fails as well, the exception leaves
                // the method, and the finally block still runs.
                SiiInjectionControl.FinalizeInjectionCollection();
                SiiInjectionControl.InitializeInjectionCollection(null);
            }
            catch (Exception exception)
            {
                DebuggingMessagingUtils.LogAndTrace(exception, Logger, log4net.Core.Level.Error);
                throw;
            }
            finally
            {
                // The cache is cleared on every path, so the next SetupMethod adds each method
                // again to the new collection.
                m_CurrentMethodName = null;
                m_Methods.Clear();
            }
        }

        /// <summary>
        /// Abort current injection. Note the abort will set the current autoinjector to be in NOTINITIALIZED state.
        /// You have to OnStartingSample again
        /// </summary>
        public void Abort()
        {
            try
            {
                DebuggingMessagingUtils.LogAndTrace("Aborting Injection Workflow - Start", Logger, log4net.Core.Level.Warn);
                // The flag is set before the null check, so SetupMethod stops even when there is
                // no control.
                IsAborting = true;
                if (SiiInjectionControl == null)
                {
                    return;
                }

                // An initialized collection that has not started is finalized instead of aborted,
                // and the status becomes Interrupted directly.
                if (SiiInjectionControl.InjectionsState == InjectionCollectionState.Initialized)
                {
                    // in this state an abort will torture the running instrument, better finalize the collection
                    SiiInjectionControl.FinalizeInjectionCollection();
                    // inform Empower that we're idle now => this is normally done on an Abort when Sii is NOT running
                    SiiInjectionStati.SiiInjectionStatus = SiiInjectionStatus.Interrupted;
                    return;
                }
                if (SiiInjectionControl.InjectionsState == InjectionCollectionState.Finished)
                {
                    // there's no need to abort a finished collection -> we're idle already
                    return;
                }
                // Both constants are in milliseconds: the loop polls at most 10 times, 100 ms
                // apart, about one second in all.
                const int AbortTimeout = 1000;
                var counter = 0;
                const int SleepTime = 100;
                // Any state other than Running, including NotInitialized, makes it wait; the state
                // is read again on each pass.
                while (SiiInjectionControl.InjectionsState != InjectionCollectionState.Running && counter < AbortTimeout)
                {
                    DebuggingMessagingUtils.LogAndTrace(string.Format("Injection State ={0}", SiiInjectionControl.InjectionsState), Logger, log4net.Core.Level.Warn);
                    DebuggingMessagingUtils.LogAndTrace("Wait for Injection State 'running' before sending abort command.", Logger, log4net.Core.Level.Warn);
                    Thread.Sleep(SleepTime);
                    counter += SleepTime;
                }

                // If the collection never reached Running within the timeout, no abort is sent and
                // the method just logs that it finished.
                if (SiiInjectionControl.InjectionsState == InjectionCollectionState.Running)
                {
                    DebuggingMessagingUtils.LogAndTrace("=>Abort command sent to Sii", Logger, log4net.Core.Level.Warn);
                    SiiInjectionControl.Abort();
                }
                DebuggingMessagingUtils.LogAndTrace("Aborting Injection Workflow Finished", Logger, log4net.Core.Level.Warn);
            }
            catch (Exception exception)
            {
                //Not logging as warn to keep calm in ChromSvr
                DebuggingMessagingUtils.LogAndTrace(exception, Logger, log4net.Core.Level.Error);
            }
        }

        /// <summary>
        /// Clears the flag and the method cache, then queues the reset instead of doing it here, so
        /// it runs later as its own command on the instrument.
        /// </summary>
        public virtual void RestartAfterAbort()
        {
            IsAborting = false;
            DebuggingMessagingUtils.LogAndTrace("Restart After GetAbortCmd/Error", Logger, log4net.Core.Level.Warn);
            m_CurrentMethodName = null;
            m_Methods.Clear();
            _addCommand.RaiseAddCommandEvent(new InitializeInjectionCollectionCommand(), false);
        }

        /// <summary>
        /// The flag is cleared even when there is no control; a collection that was never
        /// initialized is left alone.
        /// </summary>
        public virtual void ResetToIdle()
        {
            IsAborting = false;
            if (SiiInjectionControl != null)
            {
                Logger.Debug("Unsubscribe to InjectionStatusChanged events");
                
                if (SiiInjectionControl.InjectionsState != InjectionCollectionState.NotInitialized)
                {
                    SiiInjectionControl.FinalizeInjectionCollection();
                }
            }
        }

        /// <summary>
        /// Only logs; a null volume, as GetChromeleonVolume can return, gets a separate format
        /// without value and unit.
        /// </summary>
        protected void LogInjectionParameters(SiiInjectionType injectionType, string methodName, ValueUnitPair volume, string samplePositionCm)
        {
            if (volume != null)
            {
                Logger.Info(string.Format("Chromeleon Injection: Volume/Unit = {0}/{1} ; Position = {2} ; Type = {3} ; MethodName = {4}", volume.Value, volume.Unit, samplePositionCm, injectionType, methodName));
            }
            else
            {
                Logger.Info(string.Format("Chromeleon Injection: Volume/Unit is null ; Position = {0} ; Type = {1} ; MethodName = {2}", samplePositionCm, injectionType, methodName));
            }
        }


        /// <summary>
        /// Empty here; subclasses override it as needed.
        /// </summary>
        public virtual void SampleQueueChanged(int count, _InstrSampleInjection2[] samples,
            int samplesRemainingInSampleSet,
            int samplesRemainingInQueue, int injectionsRemainingInSampleSet,
            int injectionsRemainingInQueue)
        {
        }

        /// <summary>
        /// Empty here; subclasses override it as needed.
        /// </summary>
        public virtual void CreateInjection(string samplePositionEmpower, double injectionVolumeMicroliter, SiiInjectionType injectionType)
        {

        }

        /// <summary>
        /// Sets m_CurrentMethodName for the next injection, and adds the method to the control only
        /// the first time this exact XML text is seen since the last reset.
        /// </summary>
        public virtual void SetupMethod(string instrumentMethodXML, bool doNotRunEvents)
        {
            // While aborting, m_CurrentMethodName is left as it was, which is null after an Abort
            // followed by a reset.
            if (IsAborting)
                return;
            // The key is the raw XML text, so two documents that differ only in whitespace are
            // cached as two methods.
            if (!m_Methods.ContainsKey(instrumentMethodXML))
            {
                // The number is incremented before the add, so if AddAndCacheMethod throws, a
                // later retry of the same XML gets the next number.
                m_CurrentMethodName = string.Format("Method {0}", ++m_MethodNumber);
                using (XmlReader reader = XmlReader.Create(new StringReader(instrumentMethodXML)))
                {
                    SiiInjectionControl.AddAndCacheMethod(reader, m_CurrentMethodName);
                }
                // Cached only once the control has the method, so a failed add is tried again.
                m_Methods.Add(instrumentMethodXML, m_CurrentMethodName);
            }
            else
            {
                // For example, XML A becomes "Method 1", XML B becomes "Method 2", and A again
                // reuses "Method 1" without another call to the control.
                m_CurrentMethodName = m_Methods[instrumentMethodXML];
            }
        }

        /// <summary>
        /// Subclasses can override this; the base version only forwards to StartSiiInjection.
        /// </summary>
        public virtual void StartInjection(bool holdInjection)
        {
            StartSiiInjection(holdInjection);
        }

        protected void StartSiiInjection(bool holdInjection)
        {

            Logger.Info("StartInjection with holdinjection = " + holdInjection);
            try
            {
                // do not call dispose on this one, the result belongs to the CurrentInjection => SII disposes it internally
                lock (m_StartInjectionSync)
                {
                    // Cleared first, so a StartInjection that throws does not leave the previous
                    // injection's result behind.
                    ResultStartInjection = null;
                    ResultStartInjection = SiiInjectionControl.StartInjection(holdInjection);
                }
                Logger.Info("EndInjection");
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation is logged and rethrown unchanged, with no status change and no
                // reset to idle.
                DebuggingMessagingUtils.LogAndTrace("StartInjection canceled", Logger, log4net.Core.Level.Warn);
                DebuggingMessagingUtils.LogAndTrace(ex, Logger, log4net.Core.Level.Warn);
                throw;
            }
            catch (Exception startInjectionError)
            {
                DebuggingMessagingUtils.LogAndTrace(startInjectionError, Logger, log4net.Core.Level.Error);
                // The status becomes Interrupted before ResetToIdle finalizes the collection.
                SiiInjectionStati.SiiInjectionStatus = SiiInjectionStatus.Interrupted;
                ResetToIdle(); // we have to go into Idle state in this case
                // The new exception's message is the localized prefix followed by the original
                // message, and the original is kept as its inner exception.
                throw new Exception(Messages.ErrorMessage_InjectionSequenceNotStarted + startInjectionError.Message, startInjectionError);
            }
        }

        /// <summary>
        /// Returns the volume in ml, or null when the sampler has no default blank volume or the
        /// translated volume is NaN.
        /// </summary>
        protected ValueUnitPair GetChromeleonVolume(double empowerVolumeMicroLitre, SiiInjectionType injectionType)
        {
            ValueUnitPair volume = null;
            // Without a volume parameter, the Empower value in µL is divided by 1000; for example,
            // 10 µL becomes 0.01 ml.
            if (AutoSampler.InjectVolumeParameter == null)
            {
                // We are constantly checking the SII Client/Server version compatibility - this version does not support VolumeParameter to be null
                return new ValueUnitPair(empowerVolumeMicroLitre / 1000, Unit.ml);
            }

            // The sampler's own volume unit, resolved from the parameter's unit, is used for both
            // the blank and the sample case.
            var siiVolumeUnit = CmSdk.GetUnitConverter().GetUnit(AutoSampler.InjectVolumeParameter.Unit);
            if (injectionType == SiiInjectionType.Blank)
            {
                // A blank ignores the Empower volume and uses the parameter's default.
                var d = AutoSampler.InjectVolumeParameter.Default;
                volume = d != null ? new ValueUnitPair(d.Value, siiVolumeUnit) : null;
            }
            else
            {
                // A NaN result from the sampler gives a null volume, which skips the conversion
                // below.
                var samplerVolume = AutoSampler.TranslateToCmVolumeAndCheckRange(empowerVolumeMicroLitre);
                // Rounded to 5 decimals in the sampler's unit, which is 0.01 µL when that unit is
                // ml. For example, 0.0123456 becomes 0.01235.
                volume = double.IsNaN(samplerVolume) ? null : new ValueUnitPair(Math.Round(samplerVolume, 5), siiVolumeUnit);
            }

            // The value is converted to ml. For example, 5 µL becomes 0.005 ml.
            if (volume != null && volume.Unit != Unit.ml)
            {
                double milliLitreValue;
                CmSdk.GetUnitConverter().TryConvert(volume.Unit, Unit.ml, volume.Value, out milliLitreValue);
                volume = new ValueUnitPair(milliLitreValue, Unit.ml);
            }
            return volume;
        }

        /// <summary>
        /// Blanks get a null position; other types are translated by the autosampler.
        /// </summary>
        protected string GetChromeleonPosition(string position, SiiInjectionType injectionType)
        {
            string siiPosition = null;
            if (injectionType != SiiInjectionType.Blank)
            {
                siiPosition = AutoSampler.TranslateToCmPosition(position);
            }
            return siiPosition;
        }

        /// <summary>
        /// Builds the injection with the current rules for volume and position, so a blank gets the
        /// default volume and no position.
        /// </summary>
        protected ISiiInjection CreateSiiInjection(double empowerVolumeMicroLitre, string position, string methodName, SiiInjectionType injectionType)
        {
            var volume = GetChromeleonVolume(empowerVolumeMicroLitre, injectionType);
            var siiPosition = GetChromeleonPosition(position, injectionType);
            // The final argument is always passed as null here.
            return SiiInjectionControl.CreateInjection(volume, siiPosition, injectionType, methodName, null);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Setting the property to null goes through its setter, which unsubscribes the status
        /// handler from the old control.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                SiiInjectionControl = null;
            }
        }

        /// <summary>
        /// The class defines no finalizer; the call is the usual dispose pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
