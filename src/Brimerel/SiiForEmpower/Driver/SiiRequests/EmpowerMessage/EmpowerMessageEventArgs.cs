namespace Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage
{
    using System;

    using INSTRUMENTIFCLib;

    /// <summary>
    /// The instrument message event args.
    /// </summary>
    public class EmpowerMessageEventArgs : EventArgs
    {
        #region Constructors and Destructors

        /// <summary>
        /// Prevents a default instance of the <see cref="EmpowerMessageEventArgs"/> class from being created.
        /// </summary>
        private EmpowerMessageEventArgs()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the instrument error info.
        /// </summary>
        public _InstrErrorInfo InstrumentErrorInfo { get; private set; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="EmpowerMessageEventArgs"/> class.
        /// </summary>
        /// <param name="instrumentErrorInfo">
        /// The instrument Error Info.
        /// </param>
        public EmpowerMessageEventArgs(_InstrErrorInfo instrumentErrorInfo)
        {
            // The caller's error info is stored as given.
            this.InstrumentErrorInfo = instrumentErrorInfo;
        }

        /// <summary>
        /// Error id, level and text become a single message entry; SiiCommunication passes 0 as the
        /// id for its own messages.
        /// </summary>
        public EmpowerMessageEventArgs(uint errorId, _eInstrAlarmLevel alarmLevel, string sMsg)
        {
            this.InstrumentErrorInfo = new _InstrErrorInfo()
            {
                errorId = errorId,
                level = alarmLevel,
                text = sMsg
            };
        }
     }
}
