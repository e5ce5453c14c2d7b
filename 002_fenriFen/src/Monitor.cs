/*
 * Relays status text: MonitorCenter and InFunction wrap the string in MessageArgs and raise the
 * static PartEvent with a null sender, doing nothing when there are no subscribers.
 */
using System;

namespace fenriFen
{
    public static class Monitor
    {
        public static event EventHandler<MessageArgs> PartEvent;

        public static void InFunction(string message)
        {
            var textBoxEventArgs = new MessageArgs(message);
            if (PartEvent != null)
            {
                PartEvent(null, textBoxEventArgs);
            }
        }

        public static void MonitorCenter(string s)
        {
            InFunction(s);
        }
    }

    public class MessageArgs : EventArgs
    {
        public MessageArgs(string message)
        {
            TxtMessage = message;
        }

        public string TxtMessage { get; set; }
    }
}
