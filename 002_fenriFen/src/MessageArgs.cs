/*
 * Broadcasts text messages to subscribers of the static PartEvent: MonitorCenter forwards to
 * InFunction, which wraps the text in MessageArgs and raises the event with a null sender.
 */
using System;

namespace fenriFen
{
    public static class Monitor
    {
        public static event EventHandler<MessageArgs> PartEvent;

        //控制器,线程内函数，所有的操作都推送到此函数，统一处理
        public static void MonitorCenter(string s)
        {
            InFunction(s);
        }

        /// <summary>
        /// 输出监控信息，此处也可以输出至其他信息
        /// </summary>
        public static void InFunction(string message)
        {
            MessageArgs arg = new MessageArgs(message);
            // Copying to a local means a subscriber removed between the check and the call cannot
            // cause a null invocation.
            EventHandler<MessageArgs> handler = PartEvent;
            if (handler != null)
            {
                handler(null, arg);
            }
        }
    }

    public class MessageArgs : EventArgs
    {
        public MessageArgs(string message)
        {
            this.TxtMessage = message;
        }
        public string TxtMessage { get; set; }
    }
}
