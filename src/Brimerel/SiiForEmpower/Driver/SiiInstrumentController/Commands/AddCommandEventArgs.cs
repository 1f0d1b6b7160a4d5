namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    /// <summary>
    /// Event data for queuing one command; both values are set once here and are read-only
    /// afterwards.
    /// </summary>
    public class AddCommandEventArgs
    {

        /// <summary>
        /// Gets the command to be executed
        /// </summary>
        public Interfaces.ICommand Command { get; private set; }

        /// <summary>
        /// Gets a value indicating whether command was sent synchronously
        /// </summary>
        public bool SentSynchronous { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddCommandEventArgs"/> class. 
        /// </summary>
        /// <param name="command"> The command to be added to the command queue. </param>
        /// <param name="sentSynchronous"> The call will block until the command has been executed. </param>
        public AddCommandEventArgs(Interfaces.ICommand command, bool sentSynchronous)
        {
            // Stores the command and the caller's blocking request unchanged; a handler reads both
            // to decide how to queue and wait.
            Command = command;
            SentSynchronous = sentSynchronous;
        }
    }
}
