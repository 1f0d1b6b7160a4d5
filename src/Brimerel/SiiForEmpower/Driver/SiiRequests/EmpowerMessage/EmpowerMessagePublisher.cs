/*
 * Passes message event args to subscribers. RaiseEmpowerMessageEvent invokes them synchronously
 * with the publisher as sender and does nothing when none are attached.
 */
namespace Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage
{
    public class EmpowerMessagePublisher
    {
        public delegate void EmpowerMessageEventHandler(object sender, EmpowerMessageEventArgs e);

        public event EmpowerMessageEventHandler EmpowerMessageEvent;

        public void RaiseEmpowerMessageEvent(EmpowerMessageEventArgs empowerMessageEventArgs)
        {
            if (EmpowerMessageEvent != null)
            {
                EmpowerMessageEvent(this, empowerMessageEventArgs);
            }
        }

    }
}
