using System;
using log4net;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments;
using Brimerel.SiiForEmpower.Driver.SiiRequests;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;
using static Brimerel.SiiForEmpower.Driver.SiiRequests.SiiStates;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController
{
    /// <summary>
    /// Base class for all classes which will have derived their own workflow from this class.
    /// The base class will provide all necessary functions, abstract or virtual.
    /// The functions can be implemented in the derived classes, if necessary.
    /// </summary>
    internal abstract class EmpowerWfBaseClass : IDisposable
    {
        protected bool WaitForWire { get; private set; }

        // maximum error to accept during injection
        protected const double EpsilonRunTimesAreEqual = 0.001;

        public float RunTimeMin { get; private set; }

        protected bool DoNotRunEvents { get; private set; }
        protected ISiiDetectorModule DetectorModule;
        public SiiInjectionWfBase InjectWorkflowBase;
        protected AddCommandPublisher AddCommandPublisher;
        protected EmpowerStatusPublisher EmpowerStatusPublisher;
        protected EmpowerMessagePublisher EmpowerMessagePublisher;
        protected ILog Logger;

        /// <summary>
        /// Toggles Idle and InjectionMightHappen, and Abort moves on to InjectionMightHappen. Any
        /// other state throws, so derived workflows adding states must override this.
        /// </summary>
        public virtual void SetSiiForEmpowerNextState(ref EStates currentState)
        {
            Logger.Info("Current SiiForEmpower State" + currentState);

            switch (currentState)
            {
                case EStates.Idle: currentState = EStates.InjectionMightHappen; break;
                case EStates.Abort: currentState = EStates.InjectionMightHappen; break;
                case EStates.InjectionMightHappen: currentState = EStates.Idle; break;
                default: throw new Exception("Unexpected state: " + currentState);
            }

            Logger.Info("New SiiForEmpower State" + currentState);
        }

        /// <summary>
        /// Setting DoNotRunEvents here matters because EnableRun reads it later to decide whether
        /// to rewrite the method times.
        /// </summary>
        public virtual void SetupMethod(InstrumentMethod instrumentMethod, bool doNotRunEvents, out InstrumentMethodPreRequisitesCheck preRequisitesCheck)
        {
            DoNotRunEvents = doNotRunEvents;

            // create instance to check prerequisites, e.g. equilibration isocratic or 
            // several
            preRequisitesCheck = new InstrumentMethodPreRequisitesCheck(instrumentMethod);
            preRequisitesCheck.MethodPreRequisitesCheck();
        }

        /// <summary>
        /// Derived workflows that must wait for conditions such as equilibration override this.
        /// </summary>
        public virtual Boolean AtMethodConditions()
        {
            Logger.Info("Base Class: AtMethodConditions always returns true.");

            return true;
        }

        /// <summary>
        /// Setup the run parameters.
        /// </summary>
        /// <param name="waitForWire">Wait for injection wire signal?</param>
        /// <param name="runTimeMin">Run time in minutes.</param>
        /// <param name="instrumentMethod">Instrument method to be executed.</param>
        /// <returns>The (updated) Instrument Method XML</returns>
        public virtual string EnableRun(sbyte waitForWire, float runTimeMin, InstrumentMethod instrumentMethod)
        {
            // WaitForWire is used in Method Trigger at point when UVlamp is on and the EmpowerStatus is 
            // set to READYTOTRIGGER  
            WaitForWire = waitForWire == 1;

            // Used below as the StopRun time, e.g. 12.5f gives a stop at 12.5 min.
            RunTimeMin = runTimeMin;

            // StartRun is moved to 0 and StopRun to the run time supplied by the data system, so
            // the method ends at the requested length.
            if (DoNotRunEvents)
            {
                // The method content is replaced in place, so the caller's instrumentMethod object
                // carries the modified XML as well as the return value.
                instrumentMethod.MethodContent =
                    InstrumentMethodUtilities.ModifyMethodTimeOfStage(instrumentMethod.MethodContent, "StartRun", 0);
                instrumentMethod.MethodContent =
                    InstrumentMethodUtilities.ModifyMethodTimeOfStage(instrumentMethod.MethodContent, "StopRun", RunTimeMin);

                Logger.Info("InstrumentMethod modified: Method time of stop run set to Empower supplied time: " + RunTimeMin + "min");
            }

            // Without any autosampler or with manual default (after method has been setup, method conditions are already 
            // reached but Empower needs to know this
            EmpowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_READYTOTRIGGER));

            return (instrumentMethod.MethodContent);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="instrumentMethodXML"></param>
        /// <param name="currentInjection"></param>
        /// <param name="performLookAhead"></param>
        /// <param name="nextInjection"></param>
        /// DrawSample is the process function which is used for the serial and the integrated workflow
        public virtual void DrawSample(string instrumentMethodXML, INSTRUMENTIFCLib._InstrSampleInjection currentInjection, sbyte performLookAhead,
                                       INSTRUMENTIFCLib._InstrSampleInjection nextInjection)
        {
        }

        /// <summary>
        /// Sent synchronously, so the caller blocks until the abort has run on the command queue.
        /// </summary>
        public virtual void Abort()
        {
            InjectionAbortCommand iac = new InjectionAbortCommand(InjectWorkflowBase);
            AddCommandPublisher.RaiseAddCommandEvent(iac, true);
        }

        /// <summary>
        /// Queued asynchronously, so the caller does not wait for the release.
        /// </summary>
        public virtual void ReleaseExclusive()
        {
            ICommand releaseExclusive = new ReleaseExclusiveCommand(InjectWorkflowBase);
            AddCommandPublisher.RaiseAddCommandEvent(releaseExclusive, false);
        }

        /// <summary>
        /// RequestExclusive is triggered when the METYPE_RUN is set to L1 and some of the subscribers
        /// </summary>
        public virtual void RequestExclusive()
        {
            // Synchronous, so the workflow and detector are set up before the caller continues.
            ICommand requestExclusive = new InitializeForNewWorkflowCommand(InjectWorkflowBase, DetectorModule);
            AddCommandPublisher.RaiseAddCommandEvent(requestExclusive, true);
        }

        public virtual void TriggerMethod(string instrumentMethodXML)
        {
            // Uses the WaitForWire value stored by the last EnableRun call.
            TriggerInjectionCommand ti = new TriggerInjectionCommand(InjectWorkflowBase, WaitForWire);
            AddCommandPublisher.RaiseAddCommandEvent(ti, false);
        }

        public virtual void SampleQueueChanged(int count,
                                               INSTRUMENTIFCLib._InstrSampleInjection2[] samples,
                                               int samplesRemainingInSampleSet,
                                               int samplesRemainingInQueue,
                                               int injectionsRemainingInSampleSet,
                                               int injectionsRemainingInQueue)
        {
        }

        /// <summary>
        /// Only the managed workflow is released; there are no unmanaged resources and no finalizer
        /// in this class.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // clear workflow
                if (InjectWorkflowBase != null)
                    InjectWorkflowBase.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
