namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    public class AddCommandPublisher
    {

        public delegate void AddCommandEventHandler(object sender, AddCommandEventArgs e);

        public event AddCommandEventHandler AddCommandEvent;

        /// <summary>
        /// Raises the event synchronously on the caller's thread; with no subscriber the command is
        /// silently dropped.
        /// </summary>
        public void RaiseAddCommandEvent(Interfaces.ICommand oCommand, bool sentSynchronous)
        {
            // Copying the delegate first means a subscriber leaving between the null check and the
            // call cannot cause a null reference.
            AddCommandEventHandler handler = AddCommandEvent;

            // Event will be null if there are no subscribers. If there is at least one subscriber the
            // event will not be null.
            if (handler != null)
                handler(this, new AddCommandEventArgs(oCommand, sentSynchronous));
        }
    }
}
