/*
 * Runs a background loop that calls OnScan on a fixed Interval grid and lets other threads run
 * actions on that same loop thread. Start launches the thread and waits for startEvent; Stop sets
 * the exit flag and blocks until the loop has raised OnStop and set stopEvent. SyncExecute passes
 * an action through shared fields and two auto-reset events, waits for it to finish and rethrows
 * its exception. All three take lockObject, so they run one at a time.
 */
using System;
using System.Threading;

namespace MelviRix.Test.Panel
{
    public class ScanThread
    {
        Thread thread;
        DateTime startScanTime;
        DateTime nextScanTime;
        ManualResetEvent startEvent;
        ManualResetEvent stopEvent;
        volatile bool exit;
        object lockObject;

        AutoResetEvent newActionEvent;
        AutoResetEvent actionFinishedEvent;
        Action insertAction;
        Exception actionException;

        public TimeSpan Interval { get; set; }

        public delegate void ScanHandler(DateTime time, bool skip);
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
                if (thread == null || !thread.IsAlive)
                {
                    startScanTime = DateTime.Now;
                    // The first tick is due at once, at the start time itself.
                    nextScanTime = startScanTime;
                    startEvent.Reset();
                    stopEvent.Reset();

                    exit = false;
                    thread = new Thread(Execute);
                    thread.Start();

                    startEvent.WaitOne();
                }
            }
        }

        public void Stop()
        {
            lock (lockObject)
            {
                if (thread != null && thread.IsAlive)
                {
                    stopEvent.Reset();
                    exit = true;
                    stopEvent.WaitOne();
                    thread = null;
                }
            }
        }

        public void SyncExecute(Action action)
        {
            lock (lockObject)
            {
                // If the loop is not running or is exiting, the action is not run and no error is
                // reported.
                if (!exit && thread != null && thread.IsAlive)
                {
                    insertAction = action;
                    newActionEvent.Set();
                    actionFinishedEvent.WaitOne();
                    insertAction = null;
                    Exception error = actionException;
                    actionException = null;
                    if (error != null)
                    {
                        throw error;
                    }
                }
            }
        }

        protected void Execute()
        {
            startEvent.Set();
            while (!exit)
            {
                DateTime now = DateTime.Now;
                bool test;
                test = false;

                // Due ticks are replayed one by one against a single reading of now: with a 1 s
                // interval and now 2.5 s past a due tick t, OnScan gets t and t+1 with skip true,
                // then t+2 with skip false, and nextScanTime moves to t+3.
                while (!exit && now >= nextScanTime)
                {
                    bool skip = now >= (nextScanTime + Interval);

                    if (OnScan != null)
                    {
                        OnScan(nextScanTime, skip);
                    }

                    nextScanTime += Interval;
                    // Checks for a pending action without waiting after each tick and leaves the
                    // catch-up loop, so a waiting SyncExecute caller is served before the
                    // remaining ticks.
                    test = newActionEvent.WaitOne(0); //0-wait no time
                    if (test)
                    {
                        break;
                    }
                }

                if (!test)
                {
                    // With nothing pending, waits at most 1 ms for an action, which also paces the
                    // polling loop.
                    test = newActionEvent.WaitOne(1);
                }


                // The auto-reset event is consumed by the wait, so each Set runs the action once;
                // its exception is stored for the caller instead of ending the loop.
                if (test && insertAction != null)
                {
                    try
                    {
                        insertAction();
                    }
                    catch (Exception e)
                    {
                        actionException = e;
                    }
                    actionFinishedEvent.Set();
                }
            }

            if (OnStop != null)
                OnStop(this, null);

            stopEvent.Set();
        }
    }
}
