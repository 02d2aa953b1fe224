// Stands in for the control processor's SDK (Crestron.SimplSharp), which no registry here serves:
// only the members that src/ calls, doing their work on System.Net.Sockets and System.Threading.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// The text that the library hands to the control system's string delegates.
    /// </summary>
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value ?? "";
        }

        public static implicit operator SimplSharpString(string value) => new SimplSharpString(value);

        public static implicit operator string(SimplSharpString value) => value?._value;

        public override string ToString() => _value;
    }

    /// <summary>
    /// A one-shot timer: calls the callback once, dueTime ms after it was created or last reset.
    /// </summary>
    public class CTimer
    {
        private readonly Timer _timer;

        public CTimer(Action<object> callback, long dueTime)
        {
            _timer = new Timer(state => Background.Guard(() => callback(state)), null, dueTime, Timeout.Infinite);
        }

        public void Reset(long dueTime)
        {
            _timer.Change(dueTime, Timeout.Infinite);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Runs work off the caller's thread; nothing thrown there may end the host process.
    /// </summary>
    internal static class Background
    {
        internal static void Run(Action work)
        {
            new Thread(() => Guard(work)) { IsBackground = true }.Start();
        }

        internal static void Guard(Action work)
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
        }
    }
}
