/*
 * Hands every trace line to the Activity Monitor's shared message list. The list is bound to a
 * ListBox, so it is only changed on the UI thread; BeginInvoke queues the change without waiting,
 * so a background thread that traces while the UI thread waits for it can't deadlock.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace ZalveLix.Windows;

public class CustomTraceListener : TraceListener
{
    public override void Write(string message)
    {
        WriteLine(message);
    }

    public override void WriteLine(string message)
    {
        Application.Current?.Dispatcher.BeginInvoke(new Action(() => ActivityMonitorWindow.TraceMessages.Add(message)));
    }
}
