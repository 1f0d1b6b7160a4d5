namespace Brimerel.SiiForEmpower.Driver.SiiRequests
{
    /// <summary>
    /// Class with states of the state machine
    /// </summary>
    class SiiStates
    {
        /// <summary>
        /// States of the state machine hosted by the client
        /// </summary>
        public enum EStates
        {
            /// <summary>
            /// The great initial state after startup.
            /// </summary>
            Idle,

            /// <summary>
            /// State after Abort is called.
            /// </summary>
            Abort,

            /// <summary>
            /// State when Setup method called without instrument readiness check and without starting workflows.
            /// </summary>
            SetupMethodButton,

            /// <summary>
            /// state when the instrument readiness is 'monitor baseline' (does not start running workflows.
            /// </summary>
            ButtonMonitorBaseLine,

            /// <summary>
            /// state when the instrument readiness is 'check baseline' (starts running workflows.
            /// </summary>
            InjectionMightHappen
        }
    }
}
