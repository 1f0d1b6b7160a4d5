using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Symbols;
using Brimerel.Chromeleon.Sii;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerMessage;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler;
using Brimerel.SiiForEmpower.Driver.SiiRequests;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController
{
    /// <summary>
    /// This class represents the "Interface" object of the Chromeleon SII, hosts a state class and acts as a middleman object
    /// between the Client, the State class, the Instrument and the Commands that are used to communicate with the instrument via ACI interface.
    /// </summary>
    public class EmpowerInstrumentProxy : IEmpowerInstrumentProxy, ISiiClientRequests
    {
        #region Instance data

        /// <summary>
        /// Logger
        /// </summary>
        private readonly log4net.ILog _logger;

        /// <summary>
        /// Chromeleon sii button driver SDK Session
        /// </summary>
        private static readonly ISdkScopeManager ScopeManager;

        private SiiCommunication _siiCommunication;

        /// <summary>
        /// Publisher of status request events (used for setting the status of instrument)
        /// </summary>
        private readonly EmpowerStatusPublisher _empowerStatusPublisher = new EmpowerStatusPublisher();

        /// <summary>
        /// Publisher of message request events (used for sending messages e.g. to the workstation)
        /// </summary>
        private readonly EmpowerMessagePublisher _empowerMessagePublisher = new EmpowerMessagePublisher();

        /// <summary>
        /// Publisher of to add commands to command queue
        /// </summary>
        private readonly AddCommandPublisher _addCommandPublisher = new AddCommandPublisher();

        /// <summary>
        /// has an internal autosampler in configuration file is added as configuration information for the button driver
        /// </summary>
        private bool InternalAutosamplerExists { get; set; }

        /// <summary>
        /// the current bedlayout
        /// </summary>
        public string CurrentBedLayout { get; set; }
        
        /// <summary>
        /// Store the instrument method to get in constructor of SetupMethodState / TriggerMethodState later the instrument method
        /// </summary>
        private InstrumentMethod InstrumentMethod { get; set; }

        /// <summary>
        /// Current state of the state machine
        /// </summary>
        private SiiStates.EStates _currentState;

        /// <summary>
        /// According workflow for current state
        /// </summary>
        private EmpowerWfBaseClass m_CurrentWorkflow;

        /// <summary>
        /// current Workflow
        /// </summary>
        private EmpowerWfBaseClass CurrentWorkflow
        {
            get
            {
                return m_CurrentWorkflow;
            }

            // Assigning a different workflow disposes the previous one first, so a workflow must
            // not be used after it has been replaced. Assigning the same instance again does
            // nothing. Assigning null disposes the old workflow and leaves none.
            set
            {
                if (m_CurrentWorkflow != value)
                {
                    if(m_CurrentWorkflow != null)
                    {
                        m_CurrentWorkflow.Dispose();
                    }

                    m_CurrentWorkflow = value;
                }
            }
        }

        /// <summary>
        /// the name of the instrument
        /// </summary>
        private readonly string _instrumentName;
        
        /// <summary>
        /// Queue of messages which might be send to chromeleon server
        /// </summary>
        private readonly EmpowerMessages _empowerMessageQueue = new EmpowerMessages();

        /// <summary>
        /// Queue of current status such as ready, running, injecting, ...
        /// </summary>
        private readonly EmpowerStatus.EmpowerStatus _empowerStatusQueue = new EmpowerStatus.EmpowerStatus();

        /// <summary>
        /// the ChromelonSII button driver instrument object representing the system objects (not this delegate object)
        /// </summary>
        private readonly ISiiDetectorModule _detectorModule;

        /// <summary>
        /// the ChromelonSII button driver autosampler object representing the system-autosampler objects  (not the Sampleset plugin)
        /// </summary>
        private ISiiAutosampler _autosampler;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public EmpowerInstrumentProxy(log4net.ILog logger, bool internalAutosamplerExists, string instrumentName)
        {
            _logger = logger;
            // log4net thread context properties apply only to the calling thread, so only log
            // entries written on the constructing thread carry the instrument name.
            log4net.ThreadContext.Properties["InstrumentName"] = instrumentName;
            _instrumentName = instrumentName;
            InternalAutosamplerExists = internalAutosamplerExists;
            _detectorModule = new SiiDetectorModule(this._empowerStatusPublisher);
            this._currentState = SiiStates.EStates.Idle;

            var message = "EmpowerInstrumentProxy Ctor: InstrumentName = " + instrumentName + "InternalAutosamplerExists = " + InternalAutosamplerExists;
            DebuggingMessagingUtils.LogAndTrace(message, _logger, log4net.Core.Level.Info);
        }

        /// <summary>
        /// The static constructor runs once per AppDomain before the first proxy is created, so
        /// every proxy instance shares one scope manager and one application token.
        /// </summary>
        static EmpowerInstrumentProxy()
        {
            if (ScopeManager == null)
            {
                ScopeManager = SiiCtrl.GetSdkScopeManager();
                ScopeManager.SetSiiApplicationToken("<SII_APPLICATION_TOKEN>");
            }
        }

        #region IEmpowerInstrumentProxy Members

        /// <summary>
        /// Connect to instrument
        /// </summary>
        /// <param name="instrumentUri">uri is chromeleon soap uri plus instrument name (read from config file)</param>
        public void Connect(Uri instrumentUri)
        {
            try
            {
                // Subscription and the scope reference happen only on the first Connect. Later
                // Connect calls reuse the same SiiCommunication, so handlers are never attached
                // twice and the reference count is raised once per proxy.
                if (this._siiCommunication == null) // first connect
                {
                    DebuggingMessagingUtils.LogAndTrace("Start-Instantiate siiCommunication object and subscribe to event handlers", _logger, log4net.Core.Level.Debug);
                    
                    // instantiate the SiiCommunication object and subscribe to event handlers
                    _siiCommunication = new SiiCommunication(_instrumentName, _empowerMessagePublisher, _empowerStatusPublisher);
                    this._empowerStatusPublisher.EmpowerStatusEvent += this._empowerStatusPublisher_EmpowerStatusEvent;
                    this._empowerMessagePublisher.EmpowerMessageEvent += this.EmpowerMessagePublisherEmpowerMessageEvent;
                    this._addCommandPublisher.AddCommandEvent += this._addCommandPublisher_AddCommandEvent;

                    DebuggingMessagingUtils.LogAndTrace("Finish-Instantiate siiCommunication object and subscribe to event handlers", _logger, log4net.Core.Level.Debug);

                    // increment reference count of Sii Sdk driver manager
                    // Driver will be kept open by chromeleon as long as reference count is nonzero
                    ScopeManager.TryAddReference(this);
                }
                
                // A connect command is sent only while disconnected. Calling Connect again on a
                // connected proxy is a no-op. The autosampler object is recreated on every
                // reconnect.
                if (EConnectionStatus.Disconnected == _siiCommunication.ConnectionStatus)
                {
                    DebuggingMessagingUtils.LogAndTrace(string.Format(@"Uri = {0}", instrumentUri), _logger, log4net.Core.Level.Debug);
                    
                    // Start the connection process, the connection process will be continued if button driver is in state Idle again. 
                    ICommand connectionCommand = new InitializeAndConnectCommand(null, instrumentUri, _siiCommunication.ConnectionStatus, _empowerStatusPublisher);
                    _siiCommunication.SendCommand(connectionCommand);
                    _autosampler = new SiiAutosampler(_logger, InternalAutosamplerExists);

                    var message = string.Format(Messages.InfoMessage_ConnectToInstrumentSuccess, _instrumentName);
                    this._empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, INSTRUMENTIFCLib._eInstrAlarmLevel.InstrAlarm_Information, message));
                }
            }
            catch (ClientConnectException exception)
            {
                DebuggingMessagingUtils.LogAndTrace(exception, _logger, log4net.Core.Level.Debug);
            }
            catch (Exception exception)
            {
                DebuggingMessagingUtils.LogAndTrace(exception, _logger, log4net.Core.Level.Error);
                this._empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_FAILED));
                
                var message = string.Format(Messages.ErrorMessage_ConnectToInstrument, _instrumentName);
                this._empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, INSTRUMENTIFCLib._eInstrAlarmLevel.InstrAlarm_Fatal, message));
            }
        }
        
  
        /// <summary>
        /// handles message request events from worker classes (e.g. messages for the workstation)
        /// </summary>
        /// <param name="sender">the sender object</param>
        /// <param name="e">the event arguments</param>
        private void EmpowerMessagePublisherEmpowerMessageEvent(object sender, EmpowerMessageEventArgs e)
        {
            this._empowerMessageQueue.AddMessage(e.InstrumentErrorInfo);
        }
        
        /// <summary>
        /// Handles status events from worker classes. It may clear the queue before adding, and it
        /// forwards the injection-finished flag to the detector module when present.
        /// </summary>
        private void _empowerStatusPublisher_EmpowerStatusEvent(object sender, EmpowerStatusEventArgs e)
        {
            if (e.ClearStatusQueueFirst)
            {
                this._empowerStatusQueue.Clear();
            }

            if (e.InjectionIsFinished.HasValue)
            {
                if(this._detectorModule != null)
                {
                    this._detectorModule.InjectionIsFinished = e.InjectionIsFinished.Value;
                }
            }
      
            this._empowerStatusQueue.AddEmpowerStatusToQueue(e);
        }

        private void _addCommandPublisher_AddCommandEvent(object sender, AddCommandEventArgs e)
        {
            // Synchronous commands are executed before this handler returns, so the caller can
            // read their results right after raising the event. Posted commands are only queued.
            if (e.SentSynchronous)
            {
                this._siiCommunication.SendCommand(e.Command);
            }
            else
            {
                this._siiCommunication.PostCommand(e.Command);
            }
        }

        /// <summary>
        /// Termination of Instrument
        /// </summary>
        public void Terminate()
        {
            DebuggingMessagingUtils.LogAndTrace("Start Terminate", _logger, log4net.Core.Level.Info);

            if (_siiCommunication != null)
            {
                // clean up member variables of state machine, while the command handler and the
                // worker thread still run the command
                if (EConnectionStatus.Connected == _siiCommunication.ConnectionStatus)
                {
                    SiiInstrumentDisposeCommand disposeCommand = new SiiInstrumentDisposeCommand();
                    _addCommandPublisher.RaiseAddCommandEvent(disposeCommand, true);
                }

                DebuggingMessagingUtils.LogAndTrace("Start Unsubscribe events", _logger, log4net.Core.Level.Info);

                //unsubscribe from event handlers 
                this._empowerStatusPublisher.EmpowerStatusEvent -= this._empowerStatusPublisher_EmpowerStatusEvent;
                this._empowerMessagePublisher.EmpowerMessageEvent -= this.EmpowerMessagePublisherEmpowerMessageEvent;
                this._addCommandPublisher.AddCommandEvent -= this._addCommandPublisher_AddCommandEvent;

                DebuggingMessagingUtils.LogAndTrace("Finish Unsubscribe events", _logger, log4net.Core.Level.Info);

                //Stop thread of SiiCommunication
                _siiCommunication.StopThread();
                _siiCommunication = null;
            }

            // decrement reference count
            ScopeManager.TryRemoveReference(this);

            // The status is added to the queue directly because the publisher handler was
            // unsubscribed above, so raising it through the publisher would not reach the queue.
            _empowerStatusQueue.AddEmpowerStatusToQueue(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_TERMINATED, true, true));
        }

        /// <summary>
        /// Get the current instrument status
        /// </summary>
        /// <param name="currentState">current state enum</param>
        /// <param name="bHasErrors">has errors flag</param>
        public void GetStatus(out INSTRUMENTIFCLib._InstrStatus currentState, out sbyte bHasErrors)
        {
            currentState = _empowerStatusQueue.CurrentEmStatus;
            // Reports errors as long as any message is still queued. The queue is emptied only by
            // GetErrorInfo.
            bHasErrors = Convert.ToSByte(this._empowerMessageQueue.IsEmpty ? 0 : 1);
        }
        
        /// <summary>
        /// returns the error message as a luist of error strings
        /// </summary>
        /// <param name="errCount">the count of display messages</param>
        /// <param name="errors">the display message strings separated with a newline</param>
        public void GetErrorInfo(out int errCount, IntPtr errors)
        {
            // Reading removes the messages, so a second call without new messages returns a count
            // of zero.
            INSTRUMENTIFCLib._InstrErrorInfo[] empowerErrorMessages = this._empowerMessageQueue.GetAndClearAllEmpowerMessages();
            errCount = empowerErrorMessages.Length;
            // The array is copied to native memory, and the pointer to it is written into the
            // caller-supplied location.
            var memoryHandle = NativeMemoryUtils.IntPtrFromStructArray(empowerErrorMessages);
            Marshal.StructureToPtr(memoryHandle, errors, false);
        }
        
        /// <summary>
        /// Cancel current state
        /// </summary>
        /// <param name="stopCondition"></param>
        public void AbortNow(INSTRUMENTIFCLib._InstrStopType stopCondition)
        {
            // The state is set to Abort before the workflow computes its follow-up state, so
            // SetSiiForEmpowerNextState sees the abort.
            this._currentState = SiiStates.EStates.Abort;

            // Pending commands are dropped first, so nothing queued for the aborted run is sent
            // after the abort.
            this._siiCommunication.EmptyCommandQueue();
            if (null != this.CurrentWorkflow)
            {
                this.CurrentWorkflow.Abort();
                this.CurrentWorkflow.SetSiiForEmpowerNextState(ref this._currentState);
            }

            if (_detectorModule != null)
            {
                this._detectorModule.ClearData();       // Reset buffers and synchronization mechanisms
            }
        }

        /// <summary>
        /// Request exclusiveness for workstation
        /// </summary>
        /// <param name="requestor"></param>
        /// <param name="granted"></param>
        public void RequestExclusive(string requestor, out sbyte granted)
        {
            try
            {
                // Each exclusive request starts from Idle, whatever state the previous session
                // ended in.
                this._currentState = SiiStates.EStates.Idle;
                this.CheckConnectionIsEstablished();
                EmpowerWfBaseClass currentState;
                
                // The workflow type depends on the configuration. With an internal autosampler,
                // the inject volume parameter is read before the workflow that uses the
                // autosampler is built.
                if (InternalAutosamplerExists)
                {
                    RefreshInjectVolumeParameter();

                    currentState = new SiiSystem(this._autosampler, this._detectorModule, this._logger, this._empowerStatusPublisher, this._empowerMessagePublisher, this._addCommandPublisher);
                }
                else
                {
                    currentState = new SiiDetector(this._autosampler, this._detectorModule, this._logger, this._empowerStatusPublisher, this._empowerMessagePublisher, this._addCommandPublisher);
                }

                // The workflow is stored before RequestExclusive runs, so the previous workflow is
                // already disposed if this call throws.
                CurrentWorkflow = currentState;
                currentState.RequestExclusive();
                this.CurrentWorkflow.SetSiiForEmpowerNextState(ref this._currentState);
                
                granted = 1;
            }
            catch (Exception exception)
            {
                DebuggingMessagingUtils.LogAndTrace(exception, _logger, log4net.Core.Level.Error);
                granted = 0;
            }
        }

        /// <summary>
        /// Reads the autosampler's inject volume parameter through a synchronous command and stores
        /// it on the autosampler object.
        /// </summary>
        private void RefreshInjectVolumeParameter()
        {
            AutoSamplerGetInjectionVolumeParameterCommand cmd = (AutoSamplerGetInjectionVolumeParameterCommand)_autosampler.GetInjectionVolumeParameter();
            // SendCommand must complete before the result is read on the next line, which is why
            // it is not posted.
            _siiCommunication.SendCommand(cmd);

            _autosampler.InjectVolumeParameter = cmd.InjectionVolumeParameter;
        }

        /// <summary>
        /// Check if connection is already established
        /// If not wait until it is established, wait in this method like described in ACI interface documentation
        /// </summary>
        private void CheckConnectionIsEstablished()
        {
            // The method polls once per second for at most 10 seconds: after 10 failed checks,
            // totalTimeWaitedInMs reaches 10000 and the loop ends. The calling thread is blocked
            // for that time.
            int totalTimeWaitedInMs = 0;
            while (EConnectionStatus.Connected != this._siiCommunication.ConnectionStatus && totalTimeWaitedInMs < 10000)
            {      // Connection not yet established
                DebuggingMessagingUtils.LogAndTrace("Waiting for SiiInstrument to be connected", _logger, log4net.Core.Level.Info);
                Thread.Sleep(1000);  // Wait 1 second
                totalTimeWaitedInMs += 1000;
            }
            
            // The status is checked once more, so a connection that completes during the last
            // sleep still counts as success.
            if (EConnectionStatus.Connected != this._siiCommunication.ConnectionStatus)
            {
                throw new Exception("Connection to instrument could not established - Not connected to instrument.");
            }
        }

        /// <summary>
        /// Revoke exclusiveness for workstation
        /// </summary>
        public void ReleaseExclusive()
        {
            IList<string> messages;
            // After an abort, leftover detector data is expected and is not reported. Otherwise
            // each unread buffer produces a fatal message.
            if (this._currentState != SiiStates.EStates.Abort && !this._detectorModule.CheckAllDataBuffersEmpty(out messages))
            {
                foreach (string message in messages)
                {
                    this._empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, INSTRUMENTIFCLib._eInstrAlarmLevel.InstrAlarm_Fatal, message));
                }
            }

            _detectorModule.FinishUp();
            // This assumes a workflow exists, which RequestExclusive sets up.
            this.CurrentWorkflow.ReleaseExclusive();

            this._currentState = SiiStates.EStates.Idle;
            // The method is cleared, so EnableRun, TriggerMethod, GetChannels and DrawSample need
            // a new SetupMethod after the next exclusive request.
            this.InstrumentMethod = null;
        }
        
        /// <summary>
        /// called by workstation to prepare instrument according method settings, check hardware/method ready states
        /// </summary>
        /// <param name="methodXml">the instrument method as XML string</param>
        /// <param name="applyInitialConditions">player flag, if instrule command IC should be sent</param>
        /// <param name="doNotRunEvents">player flag, if the instrument method functionality should be used</param>
        /// <param name="xmlMethodParameters">the method parameters as XML string</param>
        public void SetupMethod(string methodXml, sbyte applyInitialConditions, sbyte doNotRunEvents, string xmlMethodParameters)
        {
            try
            {
                this.CheckConnectionIsEstablished();

                InstrumentConfigurationCheck configurationCheck = new InstrumentConfigurationCheck(this._addCommandPublisher, _logger);
                // The configuration check runs before the method is parsed. If it throws, the
                // catch below reports the failure and terminates.
                configurationCheck.CheckInstrumentConfiguration(this.InternalAutosamplerExists);

                // The method is stored before the state switch, so every branch and the later
                // workflow calls use this method.
                this.InstrumentMethod = SerializationHelper.DeserializeObject<InstrumentMethod>(methodXml);
                switch (this._currentState)
                {
                    // In these states, a new workflow is created for each setup. Raising IDLE with
                    // true clears the status queue first.
                    case SiiStates.EStates.Idle:
                    case SiiStates.EStates.SetupMethodButton:
                    case SiiStates.EStates.ButtonMonitorBaseLine:
                        this._empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_IDLE, true));

                        if (InternalAutosamplerExists)
                        {
                            RefreshInjectVolumeParameter();
                        }

                        // A doNotRunEvents value of zero selects the full setup workflow. Any
                        // other value only monitors the baseline.
                        if (0 == doNotRunEvents)
                        {
                            CurrentWorkflow = new SetupMethodButton(this._autosampler, this._detectorModule, this._logger, this._empowerStatusPublisher, this._empowerMessagePublisher, this._addCommandPublisher);
                            this._empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_IDLE, true, false));
                        }
                        else
                        {
                            CurrentWorkflow = new MonitorBaseLineButton(this._autosampler, this._detectorModule, this._logger, this._empowerStatusPublisher, this._empowerMessagePublisher, this._addCommandPublisher);
                            this._empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_IDLE, false, false));
                        }

                        // The workflow decides the next state, which determines which branch a
                        // later SetupMethod call takes.
                        this.CurrentWorkflow.SetSiiForEmpowerNextState(ref this._currentState);
                        break;
                    // While an injection may happen, the current workflow is kept. The status goes
                    // straight into the queue, bypassing the handler, so the queue is not cleared
                    // and the detector's injection flag is untouched.
                    case SiiStates.EStates.InjectionMightHappen:
                        this._empowerStatusQueue.AddEmpowerStatusToQueue(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_IDLE, false, false));
                        if (InternalAutosamplerExists)
                        {
                            CheckBedLayoutAutosamplerCompatibility(this.CurrentBedLayout, InstrumentMethod.MethodContent);
                        }

                        break;
                    // Any other state, such as Abort, throws. The catch below then reports a fatal
                    // message and TERMINATED status.
                    default: throw new Exception("Unexpected state: " + this._currentState);
                }

                this.CurrentWorkflow.SetupMethod(this.InstrumentMethod, Convert.ToBoolean(doNotRunEvents), out InstrumentMethodPreRequisitesCheck result);
                // A null result means no readiness check was made and is treated as ready.
                if (null != result && !result.IsReady)
                {
                    this._empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_TERMINATED, false, false));
                    foreach (string resultErrorMessage in result.ReadyCheckErrorMessages)
                    {
                        this._empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, INSTRUMENTIFCLib._eInstrAlarmLevel.InstrAlarm_Fatal, resultErrorMessage));
                    }
                }
                        
                // Example: a method with zero channels and zero spectra fields produces no data.
                // The acquisition-finished flag is set here, because otherwise the workstation
                // would wait for it indefinitely.
                if (InstrumentMethod.Channels.Count == 0 && InstrumentMethod.SpectraFields.Count == 0)
                {
                    // this is a method with an acquisition time of zero for all channels and without spectrum acquisition
                    // so there is no trigger and no injection of this method. Set the DataAcquireFinished flag to true, because in TriggerMethod nothing is done, but Workstation will wait for this flag
                    this._empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_IDLE, true, false));
                    DebuggingMessagingUtils.LogAndTrace("No Data acquistion at all. Set Flag DataAcquistion is finished to true.", _logger, log4net.Core.Level.Info);
                }
            }
            catch (Exception exception)
            {
                DebuggingMessagingUtils.LogAndTrace(exception, _logger, log4net.Core.Level.Error);
                var message = new EmpowerMessageEventArgs(0, INSTRUMENTIFCLib._eInstrAlarmLevel.InstrAlarm_Fatal, exception.Message);
                this._empowerMessagePublisher.RaiseEmpowerMessageEvent(message);
                this._empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_TERMINATED, false, false));
            }
        }
        
        /// <summary>
        /// Check if the vial positions in the instrument method XML and the bed layout XML are matching
        /// if not send a eInstrAlarmLevel.InstrAlarm_Fatal message
        /// </summary>
        /// <param name="bedLayoutXML">the current bed layout XML</param>
        /// <param name="instrumentMethodXML">the instrument method XML</param>
        private void CheckBedLayoutAutosamplerCompatibility(string bedLayoutXML, string instrumentMethodXML)
        {
            // Mismatches are reported as fatal messages rather than thrown, so setup continues
            // after this check.
            string samplingUnitDeviceName = InstrumentMethodUtilities.RetrieveSamplingUnitDeviceNameFromInstrumentMethod(instrumentMethodXML);
            if (null == samplingUnitDeviceName)
            {
                // no sampling unit assigned, do not check rack type
                return;
            }

            // The available positions are fetched synchronously before validation, because
            // ValidateVialPositions relies on them.
            var availablePositionsCommand = (AutoSamplerGetAvailablePositionsCommand)_autosampler.GetAvailableVialPositionsCommand(samplingUnitDeviceName);
            _siiCommunication.SendCommand(availablePositionsCommand);
            _autosampler.AvailableVialPositions = availablePositionsCommand.VialPositions;

            ISymbol driverIdSymbol = InstrumentMethodUtilities.RetrieveSamplingUnitDriverIdSymbolFromInstrumentMethod(instrumentMethodXML);
            // The driver id is read only when the method names a driver id symbol. Otherwise the
            // autosampler keeps its previous DriverId.
            if (driverIdSymbol != null)
            {
                var propertyValue = new GetPropertyValueFromSdkInstrument(driverIdSymbol.Path);
                this._addCommandPublisher.RaiseAddCommandEvent(propertyValue, true);
                _autosampler.DriverId = propertyValue.PropertyValue;
            }

            BedLayout bedLayout = SerializationHelper.DeserializeObject<BedLayout>(bedLayoutXML);
            var notAllowedVialPositionsByAutosampler = _autosampler.ValidateVialPositions(bedLayout);

            // Distinct on the anonymous type compares both fields by value, so each plate type and
            // position pair is reported once, even if several vials share it.
            foreach( var notAllowedVialPosition in notAllowedVialPositionsByAutosampler.Select(c => new { platetyp = c.Item1, segmentPosition = c.Item2 }).Distinct().ToList())
            {
                string message = string.Format(Messages.ErrorMessage_AutosamplerPostionNotFoundForEmpower, notAllowedVialPosition.platetyp, notAllowedVialPosition.segmentPosition);
                if (this._empowerMessagePublisher != null)
                {
                    this._empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, INSTRUMENTIFCLib._eInstrAlarmLevel.InstrAlarm_Fatal, message));
                }
            }
        }
        
        /// <summary>
        /// called by workstation to check if instrument is prepared for a run, or need to wait
        /// </summary>
        /// <param name="atMethodConditions">0 if instrument can be started yet, another value if instrument is already prepared for a run, and the instrument is ready to run</param>
        public void AtMethodConditions(out sbyte atMethodConditions)
        {
            // This assumes a workflow exists, which SetupMethod sets up.
            var atMethod = CurrentWorkflow.AtMethodConditions();
            
            // The workflow result is converted to the signed byte the interface expects.
            atMethodConditions = Convert.ToSByte(atMethod);
        }
        

        /// <summary>
        /// when this call returns, the instrument should be started, but not cause the method acquisition to actually start
        /// </summary>
        /// <param name="waitForWire">wait for wire value</param>
        /// <param name="runTimeMin">the acquisition run time in min</param>
        public void EnableRun(sbyte waitForWire, float runTimeMin)
        {
            // The workflow may rewrite the method content. TriggerMethod and DrawSample later use
            // the rewritten content.
            this.InstrumentMethod.MethodContent = this.CurrentWorkflow.EnableRun(waitForWire, runTimeMin, this.InstrumentMethod);
        }
        
        /// <summary>
        /// causes the method to actually start so that chromatographic data can be received from the instrument
        /// </summary>
        public void TriggerMethod()
        {
            this.CurrentWorkflow.TriggerMethod(this.InstrumentMethod.MethodContent);
        }

        /// <summary>
        /// called by workstation to start sampling
        /// </summary>
        /// <param name="count">returned channel count</param>
        /// <param name="channels">the active channels</param>
        public void GetChannels(out int count, IntPtr channels)
        {
            this._detectorModule.GetChannelsAndCreateChannelStorageObject(this.InstrumentMethod, out count, channels);
        }

        /// <summary>
        /// specify the channels to get data for (combination of channel number and how many sample should be received in one chunk)
        /// </summary>
        /// <param name="count">specified channel count</param>
        /// <param name="channelSpecs">an array of spceified channels</param>
        public void SpecifyChannels(uint count, INSTRUMENTIFCLib._InstrChannelEnableRange[] channelSpecs)
        {
            this._detectorModule.SpecifyChannels(count, channelSpecs);
        }

        /// <summary>
        /// called by the workstation to receive channel data
        /// </summary>
        /// <param name="channelNumber">the chromatography channel where data should be received</param>
        /// <param name="length">length of dataBytes array</param>
        /// <param name="dataBytes">output array of measurement information</param>
        public void GetData(uint channelNumber, ref int length, byte[] dataBytes)
        {
            this._detectorModule.GetData(channelNumber, ref length, dataBytes);
        }

        /// <summary>
        /// called by workstation to update samples/inject information
        /// </summary>
        /// <param name="count">the count</param>
        /// <param name="injections">the injections</param>
        /// <param name="samplesRemainingInSampleSet">remaining samples in sample set</param>
        /// <param name="samplesRemainingInQueue">remaining samples in queue</param>
        /// <param name="injectionsRemainingInSampleSet">remaining injections in sample set</param>
        /// <param name="injectionsRemainingInQueue">remaining injections in queue</param>
        public void SampleQueueChanged(int count, INSTRUMENTIFCLib._InstrSampleInjection2[] injections, int samplesRemainingInSampleSet, int samplesRemainingInQueue, int injectionsRemainingInSampleSet, int injectionsRemainingInQueue)
        {
            // Sample queue updates may arrive before any workflow exists and are ignored in that
            // case.
            if (null != CurrentWorkflow)
            {
                CurrentWorkflow.SampleQueueChanged(count, injections, samplesRemainingInSampleSet, samplesRemainingInQueue, injectionsRemainingInSampleSet, injectionsRemainingInQueue);
            }
        }

        /// <summary>
        /// returns the bed layout XML
        /// </summary>
        /// <param name="bedLayoutXML">bed layout XML string</param>
        public void GetBedLayout(out string bedLayoutXML)
        {
            bedLayoutXML = CurrentBedLayout;
        }

        /// <summary>
        /// call with BedLayout XML
        /// </summary>
        /// <param name="bedLayoutXML"></param>
        public void SetBedLayout(string bedLayoutXML)
        {
            this.CurrentBedLayout = bedLayoutXML;
        }
        
        /// <summary>
        /// Trigger the drawing of a sample
        /// </summary>
        /// <param name="injection">injection informtion</param>
        /// <param name="performLookAhead">flag if a look ahead should be performed</param>
        /// <param name="nextInjection">next injection information</param>
        public void DrawSample(INSTRUMENTIFCLib._InstrSampleInjection injection, sbyte performLookAhead, INSTRUMENTIFCLib._InstrSampleInjection nextInjection)
        {
            this.CurrentWorkflow.DrawSample(InstrumentMethod.MethodContent, injection, performLookAhead, nextInjection);
        }

        /// <summary>
        /// returns the instrument uri
        /// </summary>
        /// <returns>the instrument uri</returns>
        public string GetInstrumentUri()
        {
            return string.Empty;
        }

        /// <summary>
        /// returns the description strings of the instruments modules
        /// </summary>
        /// <returns>ctring array of instrument module descriptions</returns>
        public string[] GetModuleDescriptions()
        {
            return this._siiCommunication.GetModuleDescriptions();
        }

        /// <summary>
        /// gets the control panel status depending on the connection status
        /// </summary>
        /// <param name="instrumentStatus">status of instrument</param>
        /// <param name="connectionStatus">connection status</param>
        /// <param name="instrumentConnectionId">instrument connection id</param>
        public void GetControlPanelStatus(out INSTRUMENTIFCLib._InstrStatus instrumentStatus, out EConnectionStatus connectionStatus, out string instrumentConnectionId)
        {
            // These defaults are returned while Connect has not yet created the communication
            // object.
            instrumentStatus = INSTRUMENTIFCLib._InstrStatus.InstrStatus_UNKNOWN;
            connectionStatus = EConnectionStatus.Disconnected;
            instrumentConnectionId = Guid.Empty.ToString();

            if (_siiCommunication != null)
            {
                this._siiCommunication.GetConnectionStatus(out connectionStatus, out instrumentConnectionId);
            }
        }
        
        /// <summary>
        /// returns the control panel data
        /// </summary>
        /// <param name="properties">the property strings</param>
        public void GetControlPanelData(ref string[] properties)
        {
            this._siiCommunication.GetControlPanelData(ref properties);
        }
        
        /// <summary>
        /// execute the given command
        /// </summary>
        /// <param name="command">the command string</param>
        /// <param name="ignoreWarnings">flag whether warnings should be ignored</param>
        /// <returns>return empty string</returns>
        public string RunCommand(string command, bool ignoreWarnings)
        {
            this._siiCommunication.RunCommand(command, ignoreWarnings);

            return string.Empty;
        }

        /// <summary>
        /// returns the client response
        /// </summary>
        /// <param name="clientId">id of the client</param>
        /// <param name="request">the request string</param>
        /// <returns>comibed string of client id and request string</returns>
        public string RequestResponse(string clientId, string request)
        {
            return clientId + request;
        }
    
        /// <summary>
        /// Returns the next line from the Audit Trail for the specified client.
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        public string[] GetNextAuditTrailLines(string clientId)
        {
            return null;
        }

        #endregion
    }
}
