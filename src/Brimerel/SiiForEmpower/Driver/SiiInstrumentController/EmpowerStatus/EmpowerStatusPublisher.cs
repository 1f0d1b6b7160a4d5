namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus
{
    public class EmpowerStatusPublisher
    {

        public delegate void EmpowerStatusEventHandler(object sender, EmpowerStatusEventArgs e);

        public event EmpowerStatusEventHandler EmpowerStatusEvent;

        public void RaiseEmpowerStatusEvent(EmpowerStatusEventArgs empowerStatus)
        {
            // Local copy so that an unsubscribe racing with the null check cannot raise a null
            // reference.
            EmpowerStatusEventHandler handler = EmpowerStatusEvent;

            // Event will be null if there are no subscribers. If there is at least one subscriber the
            // event will not be null.
            if (handler != null)
                handler(this, empowerStatus);
        }
    }
}
