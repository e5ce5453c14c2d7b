/*
 * Sets a ContentControl's content, an element's IsEnabled or a BarButtonItem's content from any
 * thread by queuing the change on the owner's Dispatcher with BeginInvoke. Each call returns at
 * once, so the change is applied later, and an exception from it surfaces on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DevExpress.Xpf.Bars;

namespace fenriFen
{
    /// <summary>
    /// Sets control values from any thread through the owner's Dispatcher (UI thread).
    /// </summary>
    public static class Dispatch
    {
        public static void SetText(DispatcherObject owner, ContentControl control, string text)
        {
            owner.Dispatcher.BeginInvoke(new Action(() => control.Content = text));
        }

        public static void SetListEnable(DispatcherObject owner, UIElement list, bool enable)
        {
            owner.Dispatcher.BeginInvoke(new Action(() => list.IsEnabled = enable));
        }

        public static void SetBarButtonName(DispatcherObject owner, BarButtonItem button, string name)
        {
            owner.Dispatcher.BeginInvoke(new Action(() => button.Content = name));
        }
    }
}
