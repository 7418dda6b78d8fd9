// Stand-in for Silverlight's System.Windows.Threading.DispatcherTimer: with no UI dispatcher here,
// Tick is raised on a timer thread.
using System;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        private readonly Timer _timer;

        public DispatcherTimer()
        {
            // Ticks can overlap here when a handler outlasts Interval, which Silverlight's
            // dispatcher-queued ticks cannot.
            _timer = new Timer(_ =>
            {
                var tick = Tick;
                if (IsEnabled && tick != null) tick(this, EventArgs.Empty);
            });
        }

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            IsEnabled = true;
            _timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            IsEnabled = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
