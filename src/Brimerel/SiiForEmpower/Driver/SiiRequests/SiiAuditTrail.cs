/*
 * Relays audit trail messages from an SII instrument into log4net and into Empower messages and
 * status. A subscribe call stores the instrument name and attaches the handler. Each batch of
 * messages is then tagged with that name in the log4net thread context, and each message is mapped
 * from its audit level to a log level. Warning, error and fatal messages are also published as
 * Empower messages, as are acquisition or action messages in the Method category. Fatal messages,
 * and errors whose text contains "Vial not found", additionally publish a terminated status.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using INSTRUMENTIFCLib;
using log4net;
using log4net.Core;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;

namespace Brimerel.SiiForEmpower.Driver.SiiRequests
{
    internal class SiiAuditTrail
    {
        private readonly EmpowerMessagePublisher _empowerMessagePublisher;
        private readonly EmpowerStatusPublisher _empowerStatusPublisher;
        /// <summary>
        /// The logger is named after this class, because GetCurrentMethod runs in the static
        /// initializer, whose declaring type is SiiAuditTrail.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This field is set only on subscribe and is not cleared on unsubscribe; it stays null if
        /// the handler runs without a prior subscribe.
        /// </summary>
        private string instrumentName;

        public SiiAuditTrail(EmpowerMessagePublisher empowerMessagePublisher, EmpowerStatusPublisher empowerStatusPublisher)
        {
            _empowerMessagePublisher = empowerMessagePublisher;
            _empowerStatusPublisher = empowerStatusPublisher;
        }

        public void SubscribeToAuditTrailMessageReceivedEvent(ISiiInstrument siiInstrument)
        {
            // A null instrument is ignored, leaving instrumentName and any subscription unchanged.
            if (siiInstrument != null)
            {
                instrumentName = siiInstrument.SdkInstrument.Name;
                // Subscribing twice attaches the handler twice, so each batch would be logged and
                // forwarded twice; pair each subscribe with one unsubscribe.
                siiInstrument.AuditTrailMessagesReceived += OnAuditTrailMessagesReceived;
                DebuggingMessagingUtils.LogAndTrace("Subscribed to AuditTrailEventHandler", Logger, Level.Debug);
            }
        }
        public void UnSubscribeToAuditTrailMessageReceivedEvent(ISiiInstrument siiInstrument)
        {
            if (siiInstrument != null)
            {
                siiInstrument.AuditTrailMessagesReceived -= OnAuditTrailMessagesReceived;
                DebuggingMessagingUtils.LogAndTrace("Unsubscribed to AuditTrailEventHandler", Logger, Level.Debug);
            }
        }

        internal void OnAuditTrailMessagesReceived(IEnumerable<IAuditTrailMessage> messages)
        {
            // log4net thread-context properties apply to log events on the current thread, so the
            // name tags every log line written for this batch.
            ThreadContext.Properties["InstrumentName"] = instrumentName;
            foreach (var message in messages)
            {
                // Levels not handled by the switch keep this Info default and are only logged,
                // never forwarded.
                var level = Level.Info;
                // For example, Device 'Pump' and Message 'Flow on' give "Device = 'Pump': Flow
                // on". A null or empty Device leaves just the message text. The same text is both
                // logged and published.
                var messageText = string.IsNullOrEmpty(message.Device)
                    ? message.Message
                    : $"Device = '{message.Device}': {message.Message}";
                switch (message.Level)
                {
                    case AuditLevel.DebugHigh:
                    case AuditLevel.DebugMedium:
                    case AuditLevel.Diagnosis:
                    case AuditLevel.DiagnosisL2:
                    case AuditLevel.DiagnosisL3:
                        level = Level.Debug;
                        break;
                    case AuditLevel.Acquisition:
                    case AuditLevel.AcquisitionL2:
                        level = Level.Debug;
                        // Acquisition messages are forwarded to Empower as information only in the
                        // Method category; all others are just logged at Debug.
                        if (message.Category == AuditTrailMessageCategory.Method)
                        {
                            _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0,
                                _eInstrAlarmLevel.InstrAlarm_Information, messageText));
                        }
                        break;
                    case AuditLevel.Action:
                        level = Level.Info;
                        if (message.Category == AuditTrailMessageCategory.Method)
                        {
                            _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0,
                                _eInstrAlarmLevel.InstrAlarm_Information, messageText));
                        }
                        break;
                    case AuditLevel.ActionL3:
                        // ActionL3 is logged at Info but, unlike Action, is never forwarded.
                        level = Level.Info;
                        break;
                    case AuditLevel.Warning:
                        level = Level.Warn;
                        _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0,
                            _eInstrAlarmLevel.InstrAlarm_Warning, messageText));
                        break;
                    case AuditLevel.Error:
                        level = Level.Error;
                        // Errors are published with the Fatal alarm level, the same level used for
                        // Fatal audit messages.
                        _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0,
                            _eInstrAlarmLevel.InstrAlarm_Fatal, messageText));
                        // This case-insensitive substring match is the only way an Error raises a
                        // terminated instrument status; other error texts leave the status
                        // unchanged.
                        if (message.Message.IndexOf("Vial not found", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            _empowerStatusPublisher.RaiseEmpowerStatusEvent(
                                new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_TERMINATED));
                        }
                        break;
                    case AuditLevel.Fatal:
                        level = Level.Fatal;
                        _empowerMessagePublisher.RaiseEmpowerMessageEvent(new EmpowerMessageEventArgs(0,
                            _eInstrAlarmLevel.InstrAlarm_Fatal, messageText));
                        _empowerStatusPublisher.RaiseEmpowerStatusEvent(
                            new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_TERMINATED));
                        break;
                    default:
                        break;
                }
                // Each message is logged once after the switch, at the level chosen above,
                // whatever forwarding it triggered.
                DebuggingMessagingUtils.LogAndTrace(messageText, Logger, level);
            }
        }
    }
}
