/*
 * Runs a background thread that fires OnScan at fixed Interval steps measured on BaseTime's
 * current time, and lets other threads run an action on that thread between scans. Start and Stop
 * block on events until the thread has started or finished, and lockObject serialises them with
 * SyncExecute. The loop catches up on missed steps by firing every overdue one, then waits up to 1
 * ms for an injected action.
 */
using System;
using System.Threading;
using MelviRix.Data.Core;

namespace MelviRix.Data.Engine
{

    public class ScanThread
    {
        public delegate void ScanHandler(DateTime time, bool skip);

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
        public ScanThread.ScanHandler OnScan;
        public EventHandler OnStop;

        public TimeSpan Interval { get; set; }

        public ScanThread()
        {
            this.startEvent = new ManualResetEvent(false);
            this.stopEvent = new ManualResetEvent(false);
            this.Interval = new TimeSpan(0, 0, 1);
            this.lockObject = new object();
            this.newActionEvent = new AutoResetEvent(false);
            this.actionFinishedEvent = new AutoResetEvent(false);
        }

        public void Start()
        {
            lock (this.lockObject)
            {
                if (this.thread != null && this.thread.IsAlive)
                    return;
                this.startScanTime = BaseTime.GetCurrTime();
                // The first scan is due at once.
                this.nextScanTime = this.startScanTime;
                this.startEvent.Reset();
                this.stopEvent.Reset();
                this.exit = false;
                this.thread = new Thread(new ThreadStart(this.Execute));
                this.thread.Start();
                this.startEvent.WaitOne();
            }
        }

        public void Stop(bool wait = true)
        {
            lock (this.lockObject)
            {
                if (this.thread == null || !this.thread.IsAlive)
                    return;
                if (wait)
                    this.stopEvent.Reset();
                this.exit = true;
                if (wait)
                    this.stopEvent.WaitOne();
                // When wait is false this runs without waiting, and the old thread may still be
                // finishing its pass.
                this.thread = (Thread)null;
            }
        }

        /// <summary>
        /// Blocks until the scan thread has run the action. If called on the scan thread itself it
        /// would wait forever, because only that thread sets actionFinishedEvent.
        /// </summary>
        public void SyncExecute(Action action)
        {
            lock (this.lockObject)
            {
                if (this.exit)
                    return;
                this.insertAction = action;
                this.newActionEvent.Set();
                this.actionFinishedEvent.WaitOne();
                this.insertAction = (Action)null;
            }
        }

        protected void Execute()
        {
            this.startEvent.Set();
            while (!this.exit)
            {
                DateTime currTime = BaseTime.GetCurrTime();
                bool signaled = false;
                while (!this.exit && currTime >= this.nextScanTime)
                {
                    // A step counts as skipped when the following step is already due too. With
                    // Interval 1 s, next step 10.0 and now 12.5, steps 10.0 and 11.0 fire with
                    // skip true, 12.0 fires with skip false, and the next step becomes 13.0.
                    bool skip = currTime >= this.nextScanTime + this.Interval;
                    if (this.OnScan != null)
                        this.OnScan(this.nextScanTime, skip);
                    this.nextScanTime += this.Interval;
                    // A pending action interrupts the catch-up; the remaining overdue steps fire
                    // on the next pass.
                    signaled = this.newActionEvent.WaitOne(0);
                    if (signaled)
                        break;
                }

                if (!signaled)
                    signaled = this.newActionEvent.WaitOne(1);
                if (signaled && this.insertAction != null)
                {
                    this.insertAction();
                    this.actionFinishedEvent.Set();
                }
            }
            if (this.OnStop != null)
                this.OnStop((object)this, (EventArgs)null);
            this.stopEvent.Set();
        }

    }
}
