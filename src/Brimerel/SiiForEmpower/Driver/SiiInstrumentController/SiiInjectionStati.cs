/*
 * Holds the injection status that the workflow shares and reports each change to Empower. Writes
 * go into a thread-safe queue and publish a mapped Empower instrument status through the
 * EmpowerStatusPublisher. Reads take the oldest queued entry, make it current and return it, or
 * return the last current status when nothing is queued. A fixed switch turns each injection
 * status into an Empower instrument status and the extra event arguments that go with it.
 */
using System.Collections.Concurrent;
using System.Reflection;
using log4net;
using log4net.Core;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController
{
    public class SiiInjectionStati
    {
        protected static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A write logs a warning when more entries than this are queued, so 11 entries warn and 10
        /// do not.
        /// </summary>
        protected const int QueueEntriesWarningLevel = 10;

        private readonly EmpowerStatusPublisher _empowerStatusPublisher;
        /// <summary>
        /// Holds pending statuses in write order; ConcurrentQueue lets threads enqueue and dequeue
        /// without a lock.
        /// </summary>
        private readonly ConcurrentQueue<SiiInjectionStatus> _statusQueue = new ConcurrentQueue<SiiInjectionStatus>();
        /// <summary>
        /// Holds the status last handed out by the getter; the getter's TryDequeue writes straight
        /// into this field.
        /// </summary>
        private SiiInjectionStatus _currentSiiInjectionStatus;

        public SiiInjectionStati(EmpowerStatusPublisher empowerStatusPublisher)
        {
            _empowerStatusPublisher = empowerStatusPublisher;

            // The field is set directly, so the starting Idle is neither queued nor published.
            CurrentSiiInjectionStatus = SiiInjectionStatus.Idle;
        }

        /// <summary>
        /// Current status of Sampling Unit/PM Instrument.
        /// The initial state is "Idle" and it indicates the create injection method to start a new sample injection.
        /// </summary>
        public SiiInjectionStatus CurrentSiiInjectionStatus
        {
            get
            {
                return _currentSiiInjectionStatus;
            }
            private set
            {
                _currentSiiInjectionStatus = value;
            }
        }

        /// <summary>
        /// Current status of Sampling Unit/PM Instrument.
        /// The initial state is "Idle" and it indicates the create injection method to start a new sample injection.
        /// </summary>
        public SiiInjectionStatus SiiInjectionStatus
        {
            get
            {
                // Each read consumes at most one queued entry, so reading has a side effect and
                // consecutive reads walk the queue in write order.
                if (_statusQueue.Count > 0)
                {
                    // Another reader can empty the queue between the count check and the dequeue.
                    // The failed TryDequeue then overwrites the field with the enum's default
                    // value, so the field is reset to Idle instead.
                    if (!_statusQueue.TryDequeue(out _currentSiiInjectionStatus))
                    {
                        CurrentSiiInjectionStatus = SiiInjectionStatus.Idle;
                    }
                }
                string message = $"Get SiiInjectionStatus = {CurrentSiiInjectionStatus}. Number of queued stati remaining = {_statusQueue.Count}";
                DebuggingMessagingUtils.LogAndTrace(message, Logger, Level.Info);
                return CurrentSiiInjectionStatus;
            }
            set
            {
                _statusQueue.Enqueue(value);
                string message = $"Set SiiInjectionStatus = {value}, Number of queued SiiInjectionStati = {_statusQueue.Count}";
                DebuggingMessagingUtils.LogAndTrace(message, Logger, Level.Info);

                // The argument reads this property, which runs the getter. The getter dequeues the
                // oldest entry, makes it current, and that entry is published; when the queue was
                // empty before the write, this is the value just written.
                _empowerStatusPublisher.RaiseEmpowerStatusEvent(MapSiiInjectionStatusOntoEmpowerStatus(SiiInjectionStatus));

                // This count is taken after the getter above has removed one entry.
                if (_statusQueue.Count > QueueEntriesWarningLevel)
                {
                    message = $"SiiInjectionStatus queue contains = {_statusQueue.Count} stati. Exceeding warning limit of {QueueEntriesWarningLevel}";
                    DebuggingMessagingUtils.LogAndTrace(message, Logger, Level.Warn);
                }
            }
        }

        /// <summary>
        /// Completed and Aborted build events with extra arguments. Every other case builds one
        /// from the instrument status alone, and any value not listed maps to UNKNOWN.
        /// </summary>
        private static EmpowerStatusEventArgs MapSiiInjectionStatusOntoEmpowerStatus(SiiInjectionStatus siiInjectionStatus)
        {
            INSTRUMENTIFCLib._InstrStatus status;

            switch (siiInjectionStatus)
            {
                case SiiInjectionStatus.Idle:
                    status = INSTRUMENTIFCLib._InstrStatus.InstrStatus_IDLE;
                    break;

                // PrepareInjection, Prepared and Injecting all report BUSY.
                case SiiInjectionStatus.PrepareInjection:
                    status = INSTRUMENTIFCLib._InstrStatus.InstrStatus_BUSY;
                    break;

                case SiiInjectionStatus.Prepared:
                    status = INSTRUMENTIFCLib._InstrStatus.InstrStatus_BUSY;
                    break;

                case SiiInjectionStatus.Injecting:
                    status = INSTRUMENTIFCLib._InstrStatus.InstrStatus_BUSY;
                    break;

                // Injected and Acquiring_Inactive both map to READYTOTRIGGER.
                case SiiInjectionStatus.Injected:
                    status = INSTRUMENTIFCLib._InstrStatus.InstrStatus_READYTOTRIGGER;
                    break;
                    
                case SiiInjectionStatus.Acquiring_Inactive:
                    status = INSTRUMENTIFCLib._InstrStatus.InstrStatus_READYTOTRIGGER;
                    break;

                case SiiInjectionStatus.Acquiring:
                    status = INSTRUMENTIFCLib._InstrStatus.InstrStatus_RUNNING;
                    break;

                case SiiInjectionStatus.Completed:
                    return new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_IDLE,
                        null,
                        true);

                case SiiInjectionStatus.Aborted:
                    return new EmpowerStatusEventArgs(INSTRUMENTIFCLib._InstrStatus.InstrStatus_TERMINATED,
                        false,
                        false);

                default:
                    status = INSTRUMENTIFCLib._InstrStatus.InstrStatus_UNKNOWN;
                    break;
            }

            EmpowerStatusEventArgs empowerStatusEventArgs = new EmpowerStatusEventArgs(status);

            return empowerStatusEventArgs;
        }
    }
}
