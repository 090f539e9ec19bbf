/*
 * Calls OnScan on its own thread on a fixed schedule of Interval steps from the start time,
 * catching up on missed ticks. It can also run an inserted action on that thread between ticks.
 * Start, Stop and SyncExecute share one lock, so they never overlap. Interval defaults to one
 * second and is read on every tick.
 */
using System;
using System.Threading;

namespace TalbeVan.CAN
{
	public class ScanThread
	{
		private Thread thread;
		private DateTime startScanTime;
		private DateTime nextScanTime;

		private ManualResetEvent startEvent;
		private ManualResetEvent stopEvent;

        private volatile bool exit;
        private object lockObject;

        private AutoResetEvent newActionEvent;
        private AutoResetEvent actionFinishedEvent;
        private Action insertAction;

        public delegate void ScanHandler(DateTime time, bool skip);

		public TimeSpan Interval { get; set; }

		public ScanHandler OnScan;

		public EventHandler OnStop;

		public ScanThread()
		{
			startEvent = new ManualResetEvent(false);
			stopEvent = new ManualResetEvent(false);

			Interval = new TimeSpan(0, 0, 1);

            lockObject = new object();
            newActionEvent = new AutoResetEvent(false);
            actionFinishedEvent = new AutoResetEvent(false);
        }

		public void Start()
		{
            lock (lockObject)
            {
                // A loop told to exit without waiting may still be inside a tick; let it finish.
                if (thread != null && exit)
                {
                    thread.Join();
                }

                if (thread == null || !thread.IsAlive)
                {
                    startScanTime = DateTime.Now;
                    nextScanTime = startScanTime;

                    startEvent.Reset();
                    stopEvent.Reset();

                    exit = false;
                    thread = new Thread(this.Execute);
                    thread.Start();
                    startEvent.WaitOne();
                }
            }
		}

		public void Stop(bool wait = true)
		{
            lock (lockObject)
            {
                // The !exit test makes a repeated Stop a no-op once exit is set, including a Stop
                // after Stop(false).
                if (thread != null && thread.IsAlive && !exit)
                {
                    if (wait)
                    {
                        // Execute sets stopEvent after OnStop, and that signal is what the WaitOne
                        // below waits for.
                        stopEvent.Reset();
                    }

                    exit = true;
                    if (wait)
                    {
                        stopEvent.WaitOne();
                        thread = null;
                    }
                }
            }
		}

        public void SyncExecute(Action action)
        {
            lock (lockObject)
            {
                // The caller blocks until the action has run on the scan thread. If the thread is
                // not running, the action is dropped without running.
                if (!exit && thread != null && thread.IsAlive)
                {
                    insertAction = action;
                    newActionEvent.Set();
                    actionFinishedEvent.WaitOne();
                    insertAction = null;
                }
            }
        }

		protected void Execute()
		{
            startEvent.Set();

            while (!exit)
			{
				DateTime now = DateTime.Now;

                bool newAction = false;
                // Ticks follow the schedule, not the clock. With a 20 ms interval from T and a
                // wake at T+45, OnScan gets T and T+20 with skip true, then T+40 with skip false,
                // and the next tick is T+60.
                while (!exit && now >= nextScanTime)
                {
                    bool skip = now >= nextScanTime + Interval;
                    if (OnScan != null)
				    {
					    this.OnScan(nextScanTime, skip);
				    }

                    nextScanTime += Interval;

                    // A pending SyncExecute action breaks out of the catch-up, so it runs before
                    // the remaining missed ticks.
                    newAction = newActionEvent.WaitOne(0);
                    if (newAction)
                    {
                        break;
                    }
                }

                if (!newAction)
                {
                    // Between ticks the loop waits up to 1 ms for an inserted action, which also
                    // sets how often the clock is checked again.
                    newAction = newActionEvent.WaitOne(1);
                }

                if (newAction && insertAction != null)
                {
                    insertAction();
                    actionFinishedEvent.Set();
                }
			}

			if (OnStop != null)
			{
				OnStop(this, null);
			}

            stopEvent.Set();
        }
    }
}
