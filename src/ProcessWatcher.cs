/*
 * Polls one process on a System.Timers.Timer and turns its state into events. While the process
 * responds it is checked every five seconds. On the first unresponsive check a stopwatch starts
 * and polling speeds up to once a second. ProcessWasNotRespondingTooLong is raised each time the
 * stopwatch reaches five seconds, and ProcessIsRespondingAgain when the process answers after a
 * hang. When the process has exited, polling stops and ProcessExited is raised.
 */
namespace Calmezo.Connector
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Timers;

    public class ProcessWatcher : IDisposable
    {
        /// <summary>
        /// With one-second polling, a report comes on about the fifth check after the hang is first
        /// seen.
        /// </summary>
        private readonly static TimeSpan MaxAllowedNotRespondingTime = TimeSpan.FromSeconds(5.0);
        private readonly Stopwatch notRespondingStopwatch;
        private Process process;
        private bool isRunningWatchTimerElapsedHandler;
        private static int instanceCounter;
        private readonly static double LongTimeInterval = TimeSpan.FromSeconds(5.0).TotalMilliseconds;
        private readonly static double ShortTimeInterval = TimeSpan.FromSeconds(1.0).TotalMilliseconds;
        private readonly object syncRoot = new object();
        private readonly System.Timers.Timer watchTimer;

        public event EventHandler ProcessExited;

        public event EventHandler ProcessWasNotRespondingTooLong;

        public event EventHandler ProcessIsRespondingAgain;

        public ProcessWatcher()
        {
            Interlocked.Increment(ref instanceCounter);
            this.notRespondingStopwatch = new Stopwatch();
            this.watchTimer = new System.Timers.Timer(LongTimeInterval);
            // AutoReset keeps the timer firing, so Elapsed handlers may overlap on pool threads;
            // the flag under syncRoot guards against that.
            this.watchTimer.AutoReset = true;
            this.watchTimer.Elapsed += this.WatchTimer_Elapsed;
        }

        ~ProcessWatcher()
        {
            Interlocked.Decrement(ref instanceCounter);
        }

        public void Dispose()
        {
            this.Disable();
            this.watchTimer.Dispose();
        }

        /// <summary>
        /// Resetting the stopwatch means a later Enable starts hang timing from scratch.
        /// </summary>
        public void Disable()
        {
            this.watchTimer.Stop();
            this.notRespondingStopwatch.Reset();
        }

        public void Enable()
        {
            if (!this.IsEnabled)
            {
                this.watchTimer.Start();
            }
        }

        protected virtual void OnProcessExited(EventArgs args)
        {
            this.ProcessExited.Raise(this, args);
        }

        protected virtual void OnProcessIsRespondingAgain(EventArgs args)
        {
            this.ProcessIsRespondingAgain.Raise(this, args);
        }

        protected virtual void OnProcessWasNotRespondingTooLong(EventArgs args)
        {
            this.ProcessWasNotRespondingTooLong.Raise(this, args);
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            this.OnProcessExited(e);
        }

        /// <summary>
        /// Passing null stops polling. Otherwise the process replaces any earlier one and polling
        /// starts if it is not already running.
        /// </summary>
        public void Watch(Process proc)
        {
            this.Process = proc;
            if (Check.IsNull(proc))
            {
                this.Disable();
            }
            else
            {
                this.Enable();
            }
        }

        public Process Process
        {
            get
            {
                return this.process;
            }
            set
            {
                this.process = value;
            }
        }

        public bool IsEnabled
        {
            get
            {
                return this.watchTimer.Enabled;
            }
        }

        private void WatchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (this.syncRoot)
                {
                    // A tick that arrives while an earlier one is still running is skipped rather
                    // than queued, so two ticks never run the checks below at once.
                    if (this.isRunningWatchTimerElapsedHandler)
                    {
                        return;
                    }
                    this.isRunningWatchTimerElapsedHandler = true;
                }
                Process process = this.Process;
                if (Check.IsNull(process))
                {
                    this.Disable();
                }
                else if (process.HasExited)
                {
                    this.Disable();
                    this.OnProcessExited(EventArgs.Empty);
                }
                else if (process.Responding)
                {
                    // Whether a hang was being timed before the reset decides if recovery is
                    // reported; a process that was never unresponsive raises nothing here.
                    bool isRunning = this.notRespondingStopwatch.IsRunning;
                    this.notRespondingStopwatch.Reset();
                    this.watchTimer.Interval = LongTimeInterval;
                    if (isRunning)
                    {
                        this.OnProcessIsRespondingAgain(EventArgs.Empty);
                    }
                }
                else if (!this.notRespondingStopwatch.IsRunning)
                {
                    this.notRespondingStopwatch.Start();
                    // The first unresponsive check only starts timing; no event is raised yet.
                    this.watchTimer.Interval = ShortTimeInterval;
                }
                else if (this.notRespondingStopwatch.Elapsed >= MaxAllowedNotRespondingTime)
                {
                    // Restarting rather than resetting keeps the fast polling and yields a further
                    // report every five seconds while the hang lasts.
                    this.notRespondingStopwatch.Restart();
                    this.OnProcessWasNotRespondingTooLong(EventArgs.Empty);
                }
            }
            finally
            {
                // Cleared in finally so an exception from a Process call cannot leave every later
                // tick skipped.
                lock (this.syncRoot)
                {
                    this.isRunningWatchTimerElapsedHandler = false;
                }
            }
        }
    }
}
