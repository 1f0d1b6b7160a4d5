/*
 * Buffers Empower instrument statuses in a thread-safe queue, so that each read of CurrentEmStatus
 * takes one status in the order the statuses were set. When the queue is empty, a read returns the
 * last status taken. AddEmpowerStatusToQueue is the only writer: plain updates are enqueued
 * directly, while updates that carry completion flags are enqueued only when the stored
 * data-acquisition and injection flags are both true or both false. Clear empties the queue.
 */
using System.Collections.Concurrent;
using System.Reflection;
using INSTRUMENTIFCLib;
using log4net;
using log4net.Core;
using Brimerel.SiiForEmpower.Common.Utils;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus
{
    /// <summary>
    /// class to keep the current EmpowerStatus.
    /// Write access is limited to AddEmpowerStatusToQueue() 
    /// </summary>
    public class EmpowerStatus
    {
        /// <summary>
        /// Queue length above which each further set logs a warning; for example, the eleventh
        /// queued status triggers one.
        /// </summary>
        private const int EmQueueSizeWarningLevel = 10;
        /// <summary>
        /// The completion flags persist across calls. Each call updates only the flags it carries,
        /// and neither AddEmpowerStatusToQueue nor Clear resets them.
        /// </summary>
        private bool _siiInjectionHasFinished;
        private bool _dataAcquisitionHasFinished;

        /// <summary>
        /// Starts as IDLE, so a read before any status has been set returns IDLE.
        /// </summary>
        private _InstrStatus _polledEmStatus = _InstrStatus.InstrStatus_IDLE;
        private readonly ConcurrentQueue<_InstrStatus> _empowerStatii = new ConcurrentQueue<_InstrStatus>();

        public _InstrStatus CurrentEmStatus
        {
            get
            {
                // Each read takes at most one queued status. If another reader takes the item
                // between the Count check and TryDequeue, this read returns UNKNOWN.
                if (_empowerStatii.Count > 0)
                {
                    if (!_empowerStatii.TryDequeue(out _polledEmStatus))
                    {
                        _polledEmStatus = _InstrStatus.InstrStatus_UNKNOWN; // should not happen!
                    }
                }

                // Per-read logging uses a separate logger, and the message is built only when that
                // logger's debug level is enabled.
                if (HighSpeedLogger.IsDebugEnabled)
                {
                    string message = string.Format("Get EmStatus = {0}. Number of queued stati remaining = {1}", _polledEmStatus, _empowerStatii.Count);
                    DebuggingMessagingUtils.LogAndTrace(message, HighSpeedLogger, Level.Debug);
                }

                return _polledEmStatus;
            }
            private set
            {
                _empowerStatii.Enqueue(value);
                string message = string.Format("Set EmStatus = {0}. Number of queued stati = {1}", value, _empowerStatii.Count);
                DebuggingMessagingUtils.LogAndTrace(message, Logger, Level.Debug);

                // The warning drops nothing; entries leave the queue only through reads or Clear.
                if (_empowerStatii.Count > EmQueueSizeWarningLevel)
                {
                    string warningMessage = string.Format("Empower Status queue contains = {0} stati. Exceeding warning limit of {1}", _empowerStatii.Count,
                                                          EmQueueSizeWarningLevel);
                    Logger.Warn(warningMessage);
                }
            }
        }

        public void AddEmpowerStatusToQueue(EmpowerStatusEventArgs empowerStatus)
        {
            // Neither completion flag is set, so the status is enqueued without regard to the
            // stored flags.
            if ((empowerStatus.DataAcquisitionIsFinished == null) && (empowerStatus.InjectionIsFinished == null))
            {
                CurrentEmStatus = empowerStatus.EmpowerInstrumentStatus;
            }
            else
            {
                if (empowerStatus.DataAcquisitionIsFinished != null)
                {
                    _dataAcquisitionHasFinished = empowerStatus.DataAcquisitionIsFinished.Value;
                }

                if (empowerStatus.InjectionIsFinished != null)
                {
                    _siiInjectionHasFinished = empowerStatus.InjectionIsFinished.Value;
                }

                // For example, a call with DataAcquisitionIsFinished true sets only that flag and
                // logs without enqueuing. A later call with InjectionIsFinished true makes both
                // flags true and enqueues that later call's status.
                if (_dataAcquisitionHasFinished && _siiInjectionHasFinished)
                {
                    DebuggingMessagingUtils.LogAndTrace("Data acquisition and injection has finished. Set Empower status = " + empowerStatus.EmpowerInstrumentStatus,
                                                        Logger, Level.Info);
                    CurrentEmStatus = empowerStatus.EmpowerInstrumentStatus;
                }
                else
                {
                    if (_dataAcquisitionHasFinished)
                    {
                        DebuggingMessagingUtils.LogAndTrace("Data acquisition has finished but not injection yet. Do not set Empower status", Logger, Level.Info);
                    }
                    else
                    {
                        if (_siiInjectionHasFinished)
                        {
                            DebuggingMessagingUtils.LogAndTrace("Injection has finished but not data acquisition yet. Do not set Empower status", Logger, Level.Info);
                        }
                        else
                        {
                            // Both stored flags are false, for example after a call reporting
                            // false, so the status is still enqueued.
                            CurrentEmStatus = empowerStatus.EmpowerInstrumentStatus;
                        }
                    }
                }
            }
        }

        public void Clear()
        {
            // TryDequeue writes into _polledEmStatus. After Clear, a read with no new statuses
            // therefore returns the last entry that was cleared rather than the earlier polled
            // value.
            while (!_empowerStatii.IsEmpty)
            {
                _empowerStatii.TryDequeue(out _polledEmStatus);
            }
        }

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A separately named logger for per-read debug output, so that this output can be enabled
        /// apart from Logger.
        /// </summary>
        protected static readonly ILog HighSpeedLogger = LogManager.GetLogger("Brimerel.SiiForEmpower.HighSpeed");
    }
}
