using INSTRUMENTIFCLib;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus
{
    /// <summary>
    /// A status to be queued, with optional finish flags; a null flag means "not reported" and does
    /// not clear a value reported earlier.
    /// </summary>
    public class EmpowerStatusEventArgs
    {
        /// <summary>
        /// Gets or sets a value indicating whether  remove previous EmpowerStatus from instrument
        /// </summary>
        public bool ClearStatusQueueFirst { get; set; }

        /// <summary>
        /// Gets the status that the Empower instrument should query next
        /// </summary>
        public _InstrStatus EmpowerInstrumentStatus { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether DataAcquisitionIsFinished
        /// </summary>
        public bool? DataAcquisitionIsFinished { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether InjectionIsFinished
        /// </summary>
        public bool? InjectionIsFinished { get; set; }

        /// <summary>
        /// constructor for empower status
        /// </summary>
        /// <param name="instrumentStatus">status of empower instrument</param>
        public EmpowerStatusEventArgs(_InstrStatus instrumentStatus)
        {
            // Both finish flags stay null, so this status is queued straight away without waiting
            // for finishes.
            EmpowerInstrumentStatus = instrumentStatus;
        }

        /// <summary>
        /// standard ctor
        /// </summary>
        /// <param name="instrumentStatus"></param>
        /// <param name="dataAcquisitionIsFinished"></param>
        /// <param name="injectionIsFinished"></param>
        public EmpowerStatusEventArgs(_InstrStatus instrumentStatus, bool? dataAcquisitionIsFinished, bool? injectionIsFinished)
        {
            EmpowerInstrumentStatus = instrumentStatus;
            DataAcquisitionIsFinished = dataAcquisitionIsFinished;
            InjectionIsFinished = injectionIsFinished;
        }

		/// <summary>
		/// Only sets ClearStatusQueueFirst; acting on it is up to the subscriber.
		/// </summary>
		public EmpowerStatusEventArgs(_InstrStatus instrumentStatus, bool clearStatusQueueFirst)
		{
		    ClearStatusQueueFirst = clearStatusQueueFirst;
            EmpowerInstrumentStatus = instrumentStatus; 
		}
	}
}
