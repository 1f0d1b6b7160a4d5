namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using log4net;
    using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
    using Brimerel.Chromeleon.Sii.Extensions.CompactPanels;
    using Brimerel.Chromeleon.Sii.Interfaces;
    using Brimerel.SiiForEmpower.Common.DataTypes;
    using Brimerel.SiiForEmpower.Common.Utils;
    using Brimerel.SiiForEmpower.Driver.Interfaces;
    using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
    using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
    using Brimerel.SiiForEmpower.Driver.SiiRequests;
    using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;

    using INSTRUMENTIFCLib;

    using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerMessage;

    /// <summary>
    /// The sii communication.
    /// </summary>
    internal class SiiCommunication
    {
        #region Private Fields

        /// <summary>
        /// Guards the instrument, panel engine, connection status and command queue; the worker
        /// thread holds it while refreshing the connection and running a queued command.
        /// </summary>
        private readonly object _instrumentSyncObject = new object();
        /// <summary>
        /// Filled by PostCommand and drained one entry per cycle by the worker thread, always under
        /// _instrumentSyncObject.
        /// </summary>
        private readonly Queue<ICommand> _commandQueue = new Queue<ICommand>();
        private ISiiInstrument _siiInstrument;
        private readonly string _instrumentName;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SiiCommunication"/> class.
        /// </summary>
        /// <param name="instrumentName">The instrument Name.</param>
        /// <param name="empowerMessagePublisher">The message Publisher.</param>
        /// <param name="empowerStatusPublisher">The status Publisher.</param>
        internal SiiCommunication(string instrumentName, EmpowerMessagePublisher empowerMessagePublisher, EmpowerStatusPublisher empowerStatusPublisher)
        {
            // Any failure here, including in starting the thread, is only logged, so the object
            // can exist without a running worker thread.
            try
            {
                this._instrumentName = instrumentName;
                ConnectionStatus = EConnectionStatus.Disconnected;
                IsFirstConnectionAttempt = true;
                _instrumentConnectionId = Guid.Empty;
                _empowerStatusPublisher = empowerStatusPublisher;
                _empowerMessagePublisher = empowerMessagePublisher;
                _auditTrailMessages = new SiiAuditTrail(empowerMessagePublisher, empowerStatusPublisher);
                KeepRunning = true;
                // The thread is named after the instrument so log and debugger output can tell
                // instances apart.
                this._workerThread = new Thread(CyclicWork) { Name = "SiiComm-" + this._instrumentName };
                // The thread starts before the constructor returns, so every field it reads must
                // already be set above.
                this._workerThread.Start();
            }

            catch (Exception e)
            {
                DebuggingMessagingUtils.LogAndTrace(e, Logger, log4net.Core.Level.Fatal);
            }
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the connection Status.
        /// </summary>
        public EConnectionStatus ConnectionStatus { get; private set; }

        /// <summary>
        /// Gets a value indicating whether keep running.
        /// </summary>
        private bool KeepRunning { get; set; }
        /// <summary>
        /// Gets a value indicating whether this is the first connection attempt.
        /// </summary>
        private bool IsFirstConnectionAttempt { get; set; }
        #endregion

        #region Private Methods

        /// <summary>
        /// The attach instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <exception cref="ObjectDisposedException"> Ignored.</exception>
        private void AttachInstrument(ISiiInstrument instrument)
        {
            // Taken so the worker thread never sees the panel engine, status and instrument half
            // updated.
            lock (_instrumentSyncObject)
            {
                Logger.Debug("Attach instrument " + this._instrumentName);
                // A null instrument leaves the status unchanged, so a failed connect keeps
                // whatever status was set before.
                if (instrument != null)
                {
                    _empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_IDLE, true));
                    Logger.Debug("Register for PropertyChange " + this._instrumentName);
                    this._panelEngine = new PanelEngine(instrument.SdkInstrument);
                    // Note: we assume that the connection attempt was successful at this point. Even if it is not, this event will update the status again.
                    ConnectionStatus = EConnectionStatus.Connected;
                    DebuggingMessagingUtils.LogAndTrace("AttachInstrument: Set connection status to Connected ", Logger, log4net.Core.Level.Info);
                    // The handler is attached on each call, so attaching the same instrument twice
                    // would make it run twice per change.
                    instrument.SdkInstrument.PropertyChanged += SdkInstrument_PropertyChanged;
                    _auditTrailMessages.SubscribeToAuditTrailMessageReceivedEvent(instrument);
                    // Stored last so the worker thread only starts refreshing the connection once
                    // the panel engine and event handlers are in place.
                    _siiInstrument = instrument;
                    // Read by the worker thread outside the lock, which then collects panel data
                    // on its next cycle.
                    _panelInformationNeedsToBeRefreshed = true;
                }
            }
        }


        /// <summary>
        /// The refresh panel information.
        /// </summary>
        private void RefreshPanelInformation()
        {
            lock (_instrumentSyncObject)
            {
                Logger.Debug("RefreshPanelInformation " + this._instrumentName);
                try
                {
                    // A new id per refresh lets callers of GetConnectionStatus see that the panel
                    // layout may have changed.
                    this._instrumentConnectionId = Guid.NewGuid();
                    this._panelEngine.CollectPanelInformation();
                }

                catch (PanelEngineFormatException p)
                {
                    // Format problems are reported as information only; the refresh still counts
                    // as done and is not retried.
                    Logger.Info("The following messages have been reported by CollectPanelInformation()" + Environment.NewLine + p.Message);
                }

                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// The get module descriptions.
        /// </summary>
        /// <returns>
        /// The <see cref="string[]"/>.
        /// </returns>
        internal string[] GetModuleDescriptions()
        {
            lock (_instrumentSyncObject)
            {
                // _panelEngine is only set by AttachInstrument, which also sets Connected, so this
                // check keeps it from being used while null.
                if (ConnectionStatus == EConnectionStatus.Connected)
                {
                    return this._panelEngine.GetModuleDescriptions();
                }

                // Null means not connected, not that the instrument has no modules.
                return null;
            }
        }

        /// <summary>
        /// The get connect Status.
        /// </summary>
        /// <param name="connectionStatus">The connection Status.</param>
        /// <param name="instrumentConnectionId">The instrument.</param>
        public void GetConnectionStatus(out EConnectionStatus connectionStatus, out string instrumentConnectionId)
        {
            lock (_instrumentSyncObject)
            {
                connectionStatus = ConnectionStatus;
                instrumentConnectionId = this._instrumentConnectionId.ToString();
                // The live SDK connection state overrides the cached status, so a dropped link
                // reads as Disconnected with an empty id even before ConnectionStatus is updated.
                if (this._siiInstrument == null || this._siiInstrument.SdkInstrument == null || this._siiInstrument.SdkInstrument.Connection == Progress.Disconnected)
                {
                    connectionStatus = EConnectionStatus.Disconnected;
                    instrumentConnectionId = Guid.Empty.ToString();
                }
            }
        }

        /// <summary>
        /// The get control panel data.
        /// </summary>
        /// <param name="properties">The properties.</param>
        internal void GetControlPanelData(ref string[] properties)
        {
            lock (_instrumentSyncObject)
            {
                if (ConnectionStatus == EConnectionStatus.Connected)
                {
                    // Leaves the array unchanged when not connected.
                    this._panelEngine.GetCurrentPropertyValues(ref properties);
                }
            }
        }

        /// <summary>
        /// The run command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="ignoreWarnings">The ignore Warnings.</param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string RunCommand(string command, bool ignoreWarnings)
        {
            lock (_instrumentSyncObject)
            {
                if (ConnectionStatus == EConnectionStatus.Connected)
                {
                    // Runs on the caller's thread under the lock, so it waits for any command the
                    // worker thread is running.
                    return this._panelEngine.RunCommand(command, ignoreWarnings);
                }

                return "not connecteed";
            }
        }

        /// <summary>
        /// The sdk instrument_ property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void SdkInstrument_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Raised on an SDK thread, so the per-thread log context has to be set here as well.
            log4net.ThreadContext.Properties["InstrumentName"] = _instrumentName;

            IInstrument instrument = sender as IInstrument;
            switch (e.PropertyName)
            {
                case "Error":
                    {
                        if (instrument != null)
                        {
                            Logger.Error("SdkInstrument_PropertyChanged() 'Error': " + instrument.Error);
                        }

                        break;
                    }

                case "RootSymbol":
                    {
                        Logger.Info("SdkInstrument_PropertyChanged('RootSymbol') has been called.");
                        // Only flags are set here; the refresh itself is done on the worker
                        // thread, which keeps slow work off the event thread.
                        this._panelInformationNeedsToBeRefreshed = true;
                        _wcfInstrumentNeedsToBeRefreshed = true;
                        break;
                    }

                case "Connection":
                    {
                        if (instrument != null)
                        {
                            Logger.Info("SdkInstrument_PropertyChanged() 'Connection' new value = " + instrument.Connection);
                            // Only Disconnecting requests a panel refresh; other connection values
                            // are just logged.
                            if (instrument.Connection == Progress.Disconnecting)
                            {
                                // as a failsafe refresh the panel and instrument. If the instrument has been disconnected for good, these calls will be ignored
                                this._panelInformationNeedsToBeRefreshed = true;
                            }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// The cyclic work.
        /// </summary>
        /// <exception cref="ThreadAbortException"> Ignored.</exception>
        /// <exception cref="ObjectDisposedException"> Ignored.</exception>
        /// <exception cref="ClientConnectException"> Ignored.</exception>
        /// <exception cref="Exception"> Ignored.</exception>
        private void CyclicWork()
        {
            log4net.ThreadContext.Properties["InstrumentName"] = _instrumentName;

            Logger.Debug("CyclicWork - Begin");
            while (KeepRunning)
            {
                try
                {
                    // The connection refresh and the command run together under one lock, so at
                    // most one command runs at a time and never during a refresh.
                    lock (_instrumentSyncObject)
                    {
                        if (this._siiInstrument != null)
                        {
                            // this should only be called after the sdk instrument has been connected properly
                            if (this._wcfInstrumentNeedsToBeRefreshed)
                            {
                                // Kept here rather than in the event handler because it calls into
                                // the SDK by reflection and must run on this thread.
                                RefreshWcfInstrument(); // Note: if no instrument is attached we need to do it when connect command is done, not here
                                this._wcfInstrumentNeedsToBeRefreshed = false;
                            }
                        }

                        DequeueAndExecuteCommand();
                    }

                    // This flag is read and cleared without the lock. It is cleared before the
                    // refresh, so a request set during the refresh is kept for the next cycle.
                    if (this._panelInformationNeedsToBeRefreshed)
                    {
                        // Sleeping outside the lock lets PostCommand, RunCommand and status
                        // queries continue during the pause and the refresh.
                        Thread.Sleep(100);   // Note: this must be outside the lock
                        this._panelInformationNeedsToBeRefreshed = false;
                        RefreshPanelInformation();
                    }
                    else
                    {
                        Thread.Sleep(100); // nothing to do, take a nap
                    }
                }

                catch (ThreadAbortException a)
                {
                    DebuggingMessagingUtils.LogAndTrace(a, Logger, log4net.Core.Level.Fatal);
                    return;
                }

                catch (ObjectDisposedException o)
                {
                    DebuggingMessagingUtils.LogAndTrace(o, Logger, log4net.Core.Level.Error);
                    // A disposed object is treated as a lost connection; the flag makes the next
                    // cycle register the connection again.
                    this._wcfInstrumentNeedsToBeRefreshed = true;
                    _empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_TERMINATED));
                    _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, _eInstrAlarmLevel.InstrAlarm_Fatal, Messages.ErrorMessage_ConnectionHasBeenLost)); 
                }

                catch (ClientConnectException e)
                {
                    DebuggingMessagingUtils.LogAndTrace(e, Logger, log4net.Core.Level.Debug);
                    // Only the first failure is reported to the data system, so retries do not
                    // flood its message log.
                    if (IsFirstConnectionAttempt)
                    {
                        _empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_FAILED));
                        var errorMessageToWriteToLocalLog = String.Format(Messages.ErrorMessage_ConnectToInstrument, this._instrumentName);
                        _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, _eInstrAlarmLevel.InstrAlarm_Fatal, errorMessageToWriteToLocalLog));
                        IsFirstConnectionAttempt = false;
                    }
                }

                catch (Exception e)
                {
                    // Any other failure is reported and the loop keeps running; one bad command
                    // does not stop the thread.
                    DebuggingMessagingUtils.LogAndTrace(e, Logger, log4net.Core.Level.Fatal);
                    _empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_FAILED));
                    _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, _eInstrAlarmLevel.InstrAlarm_Fatal, e.Message));
                }
            }

            Logger.Debug("CyclicWork - End");
        }

        internal void StopThread()
        {
            KeepRunning = false;
            // Waits at most 5 seconds; a command that is still running when the time is up is
            // aborted.
            this._workerThread.Join(5000); // should be almost right away because we sleep at the end only.
            if (this._workerThread.ThreadState != System.Threading.ThreadState.Stopped)
            {
                // Abort raises ThreadAbortException in CyclicWork, which logs it and leaves the
                // loop.
                this._workerThread.Abort();
            }
        }

        /// <summary>
        /// Executes the next available command from the queue
        /// The operation itself is executed within the SiiCommunication - Thread
        /// </summary>
        private void DequeueAndExecuteCommand()
        {
            // Above 20 queued commands a warning is logged on every cycle; nothing is dropped.
            if (this._commandQueue.Count > 20)
            {
                DebuggingMessagingUtils.LogAndTrace("Command queue is building up", Logger, log4net.Core.Level.Warn);
            }

            if (this._commandQueue.Any())
            {
                // Only one command per cycle, so with about 100 ms of sleep per cycle a backlog of
                // N commands takes at least N times 100 ms.
                ICommand commandToExecute = this._commandQueue.Dequeue();
                try
                {
                    DebuggingMessagingUtils.LogAndTrace($"Execute Command {commandToExecute}", Logger, log4net.Core.Level.Info);

                    // Runs with _instrumentSyncObject held, so a command must not wait on another
                    // call that takes this lock.
                    commandToExecute.ExecuteCommand(this._siiInstrument);   // this will do whatever the command is supposed to do
                    commandToExecute.CmdState = CommandState.Finished;
                }
                catch
                {
                    // Failed is set before the rethrow so SendCommand, which waits for Finished or
                    // Failed, still returns.
                    commandToExecute.CmdState = CommandState.Failed;
                    throw;
                }
            }
        }
       #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The post command.
        /// </summary>
        /// <param name="command">The command.</param>
        public void PostCommand(ICommand command)
        {
            lock (_instrumentSyncObject)
            {
                if (command != null)
                {
                    // Only a connect command is accepted while not connected; anything else fails
                    // at once.
                    if (ConnectionStatus == EConnectionStatus.Connected || command is InitializeAndConnectCommand)
                    {
                        if (command is InitializeAndConnectCommand)
                        {
                            ConnectionStatus = EConnectionStatus.Connecting;
                            DebuggingMessagingUtils.LogAndTrace("PostCommand: Set connection status to Connecting ", Logger, log4net.Core.Level.Info);
                        }

                        this._commandQueue.Enqueue(command);
                        // CmdState is set to Pending after the enqueue, but both happen under the
                        // lock the worker thread needs to dequeue, so Pending cannot overwrite a
                        // later state.
                        command.CmdState = CommandState.Pending;
                    }
                    else
                    {
                        DebuggingMessagingUtils.LogAndTrace("Command was not executed because Connection Status is not 'Connected' ", Logger, log4net.Core.Level.Warn);
                        command.CmdState = CommandState.Failed;
                    }
                }
            }
        }

        /// <summary>
        /// Empty the command queue.
        /// This shall be done when dispose is called.
        /// </summary>
        public void EmptyCommandQueue()
        {
            lock (_instrumentSyncObject)
            {
                ClearCommandQueue();
            }
        }

        /// <summary>
        /// The send command.
        /// </summary>
        /// <param name="command">The command.</param>
        public void SendCommand(ICommand command)
        {
            PostCommand(command);
            // Polls every 100 ms with no time limit; it returns only when the worker thread sets
            // Finished or Failed, or the command is dropped from the queue as Failed.
            while (command.CmdState != CommandState.Finished && command.CmdState != CommandState.Failed)
            {
                // as long as the command has not completed just sleep here
                Thread.Sleep(100);
            }

            // if we have been waiting for an initialize and connect command the connection status will have changed. Let's check.
            InitializeAndConnectCommand initializeAndConnectCommand = command as InitializeAndConnectCommand;
            if (initializeAndConnectCommand != null)
            {
                if (initializeAndConnectCommand.ConnectionStatus == EConnectionStatus.Connected)
                {
                    // The attach runs here on the caller's thread, after the connect command has
                    // finished.
                    AttachInstrument(initializeAndConnectCommand.CurrentInstrument);
                }
                else
                {
                    // Set outside the lock.
                    ConnectionStatus = initializeAndConnectCommand.ConnectionStatus;
                }
            }

            if (command.CmdState == CommandState.Failed)
            {
                if (command is InitializeAndConnectCommand)
                {
                    // ClientConnectException is thrown so a failed connect can be handled apart
                    // from other command failures.
                    throw new ClientConnectException("Send Command - Unable to connect to instrument");
                }

                throw new Exception("SendCommand execution failed.");
            }
        }

        /// <summary>
        /// The clear command queue internal.
        /// </summary>
        /// <remarks>
        /// Must be called with lock on _instrumentSyncObject!
        /// </remarks>
        public void ClearCommandQueue()
        {
            // Does not lock; callers must hold _instrumentSyncObject as the remarks say.
            if (this._commandQueue.Any())
            {
                DebuggingMessagingUtils.LogAndTrace("ClearCommandQueue", Logger, log4net.Core.Level.Info);
                // Dropped commands are marked Failed, so a SendCommand waiting on one of them
                // returns.
                foreach (ICommand command in _commandQueue)
                {
                    command.CmdState = CommandState.Failed;
                }
                _commandQueue.Clear();
            }
        }
        #endregion

        #region RefreshWcfInstrument
        /// <summary>
        /// Refresh Instrument Controller connection command. It must be sent explicitly to update the AES, CDS, and others.
        /// </summary>
        /// <exception cref="ArgumentException"> any errors during the comp file update.</exception>
        private void RefreshWcfInstrument()
        {
            string strMsgRefreshWcfConnectionCommand = string.Empty;
            try
            {
                if (_siiInstrument != null)
                {
                    // The connection class is looked up by name in the instrument's own assembly
                    // and its non-public static members are called by reflection; a renamed class
                    // or method leads to the error messages below.
                    Assembly assemblyPresent = Assembly.GetAssembly(_siiInstrument.GetType());
                    if (assemblyPresent != null)
                    {
                        Type typeIcdPresent = assemblyPresent.GetType("Brimerel.Chromeleon.Sii.Utilities.InstrumentControllerConnection");

                        if (typeIcdPresent != null)
                        {
                            MethodInfo addConnectionMethodInfo = typeIcdPresent.GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static);
                            MethodInfo removeConnectionMethodInfo = typeIcdPresent.GetMethod("Remove", BindingFlags.NonPublic | BindingFlags.Static);
                            MethodInfo getWCFInstrumentMethodInfo = typeIcdPresent.GetMethod("GetWcfInstrument", BindingFlags.NonPublic | BindingFlags.Static);
                            object[] functionParameters = { _siiInstrument.SdkInstrument };

                            if (addConnectionMethodInfo != null && removeConnectionMethodInfo != null && getWCFInstrumentMethodInfo != null)
                            {
                                // Removes until lookup returns null, so every entry for this SDK
                                // instrument is gone before exactly one is added; if Remove never
                                // clears the entry, this loop does not end.
                                while (getWCFInstrumentMethodInfo.Invoke(null, functionParameters) != null)
                                {
                                    // we call remove and add. There might be more than one entry
                                    // the simpler approach would just be to call add, since that overrides the old. But this is a better solution.
                                    removeConnectionMethodInfo.Invoke(null, functionParameters);
                                }
                                addConnectionMethodInfo.Invoke(null, functionParameters);
                                Logger.Info("RefreshWcfConnectionCommand has been called successfully");
                            }
                            else
                            {
                                strMsgRefreshWcfConnectionCommand = "RefreshWcfConnectionCommand - functions (InstrumentControllerConnection: Add/Remove/GetWcfInstrument) not found";
                            }
                        }
                        else
                        {
                            strMsgRefreshWcfConnectionCommand = "RefreshWcfConnectionCommand - class InstrumentControllerConnection not found";
                        }
                    }
                    else
                    {
                        strMsgRefreshWcfConnectionCommand = "RefreshWcfConnectionCommand - assembly Brimerel.Chromeleon.Sii not found";
                    }
                }
                else
                {
                    strMsgRefreshWcfConnectionCommand = "RefreshWcfConnectionCommand - SiiInstrument is null";
                }

                if (!String.IsNullOrEmpty(strMsgRefreshWcfConnectionCommand))
                {
                    DebuggingMessagingUtils.LogAndTrace(strMsgRefreshWcfConnectionCommand, Logger, log4net.Core.Level.Error);
                    // A failed refresh reports IDLE together with a fatal message, not a failed
                    // status.
                    _empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_IDLE));
                    _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, _eInstrAlarmLevel.InstrAlarm_Fatal, Messages.ErrorMessage_RefreshWcfConnection));
                }
            }
            catch (Exception ex)
            {
                DebuggingMessagingUtils.LogAndTrace(ex, Logger, log4net.Core.Level.Error);
                _empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_IDLE));
                _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0, _eInstrAlarmLevel.InstrAlarm_Fatal, Messages.ErrorMessage_RefreshWcfConnection));
            }
        }
        #endregion

        #region Private Fields

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private PanelEngine _panelEngine;

        private Guid _instrumentConnectionId;

        private bool _wcfInstrumentNeedsToBeRefreshed;

        private bool _panelInformationNeedsToBeRefreshed;


        private readonly SiiAuditTrail _auditTrailMessages;
        private readonly Thread _workerThread;
        private readonly EmpowerMessagePublisher _empowerMessagePublisher;
        private readonly EmpowerStatusPublisher _empowerStatusPublisher;
        #endregion
    }
}
