/*
 * Connects the driver to one SII instrument and keeps the resulting instrument object for later
 * commands. ExecuteCommand disposes any instrument already held, then calls ConnectToInstrument,
 * which gets a fresh instrument for the stored URI. ConnectionStatus moves through PerformConnect
 * to IsConnected on success, and is set to NotConnected on any failure. Empower hears INITIALIZING
 * before the attempt, and IDLE only after the instrument has been obtained.
 */
using System;
using log4net.Core;
using Brimerel.Chromeleon.Sii;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using INSTRUMENTIFCLib;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    public class InitializeAndConnectCommand : BaseCommand, ICommand
    {
        /// <summary>
        /// Public and settable, so the caller can choose first connect or reconnect before
        /// execution and read the outcome afterwards.
        /// </summary>
        public EConnectionStatus ConnectionStatus { get; set; }
        public ISiiInstrument CurrentInstrument { get; private set; }
        private readonly Uri _instrumentUri;
        private readonly EmpowerStatusPublisher _empowerStatusPublisher;

        public InitializeAndConnectCommand(ISiiInstrument currentInstrument, Uri instrumentUri, EConnectionStatus status, EmpowerStatusPublisher emPub)
        {
            // The constructor only stores its arguments; the connection is not made until
            // ExecuteCommand runs.
            _instrumentUri = instrumentUri;
            _empowerStatusPublisher = emPub;
            ConnectionStatus = status;
            CurrentInstrument = currentInstrument;
        }

        /// <summary>
        /// The siiInstrument argument is not used; the command works on the instrument it holds
        /// itself.
        /// </summary>
        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            try
            {
                if (CurrentInstrument != null)
                {
                    // The old instrument is disposed before a new one is requested, so two
                    // connections for the same URI are never held at once by this command.
                    CurrentInstrument.Dispose();
                    CurrentInstrument = null;

                }
                CurrentInstrument = ConnectToInstrument();
            }
            catch (Exception exception)
            {
                DebuggingMessagingUtils.LogAndTrace(exception, Logger, Level.Debug);
                // If ConnectToInstrument throws, CurrentInstrument stays null because it was
                // cleared before the new connection was tried.
                ConnectionStatus = EConnectionStatus.NotConnected;
                // The wrapped message states the new status, for example "Connection status set to
                // NotConnected", and keeps the original exception as its inner exception.
                throw new ClientConnectException(string.Format("Connection status set to {0}", ConnectionStatus), exception);
            }
        }

        private ISiiInstrument ConnectToInstrument()
        {
            var functionName = string.Empty;
            // The switch reads the status the command was built with: NotConnected for a first
            // connect, PerformConnect for a reconnect. Both then continue as PerformConnect.
            _empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(
                _InstrStatus.InstrStatus_INITIALIZING));

            // With any other starting status neither case runs, functionName stays empty, and the
            // final log line starts with " + Connected".
            switch (ConnectionStatus)
            {
                case EConnectionStatus.NotConnected:
                    functionName = "InitializeAndConnectCommand - ";
                    DebuggingMessagingUtils.LogAndTrace(functionName + "Start ChromeleonInstrumentServer", Logger, Level.Info);
                    break;

                case EConnectionStatus.PerformConnect:
                    functionName = "TryReConnectCommand - ";
                    DebuggingMessagingUtils.LogAndTrace(functionName + "Try to Connect", Logger, Level.Info);
                    break;
            }
            ConnectionStatus = EConnectionStatus.PerformConnect;

            DebuggingMessagingUtils.LogAndTrace("Try to Connect to SiiInstrument", Logger, Level.Info);
            var siiInstrument = SiiCtrl.GetInstrument(_instrumentUri);
            // IsConnected and the IDLE event are reached only if GetInstrument returns without
            // throwing.
            ConnectionStatus = EConnectionStatus.IsConnected;
            _empowerStatusPublisher.RaiseEmpowerStatusEvent(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_IDLE));
            DebuggingMessagingUtils.LogAndTrace(string.Format("{0} + Connected to SiiInstrument = {1}", functionName, siiInstrument.SdkInstrument.ApplicationUri), Logger, Level.Info);
            
            return siiInstrument;
        }
    }
}
