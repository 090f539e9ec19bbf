/*
 * Runs a receive callback in a loop on its own thread until told to stop, pausing briefly only
 * when the callback reports it found nothing. Start blocks until the thread is running, and Stop
 * either waits for the thread to end or only flags it to exit.
 */
using System;
using System.Threading;

namespace TalbeVan.CAN
{
	internal class RecvThread
    {
		private Thread thread;
		private ManualResetEvent startEvent;
		private ManualResetEvent stopEvent;
        private AutoResetEvent actionEvent = null;
        private volatile bool exit = false;

        public EventHandler OnStop;
        public Func<bool> OnRecv;

		public RecvThread()
		{
			startEvent = new ManualResetEvent(false);
			stopEvent = new ManualResetEvent(false);
            actionEvent = new AutoResetEvent(false);
        }

		public void Start()
		{
            // A worker told to stop without waiting is allowed to finish before a new one starts.
            if (thread != null && exit && thread != Thread.CurrentThread)
            {
                // The join is skipped when Start runs on the worker itself, since a thread joining
                // itself never returns.
                thread.Join();
            }

            if (thread == null || !thread.IsAlive)
            {
                startEvent.Reset();
                stopEvent.Reset();

                exit = false;
                thread = new Thread(this.Execute);
                thread.Start();
                startEvent.WaitOne();
            }
		}

		public void Stop(bool wait = true)
		{
			if (thread != null && thread.IsAlive)
			{
                stopEvent.Reset();
                // Without wait, the thread reference is kept, so the next Start can join it before
                // starting a new one.
                exit = true;
                if (wait)
                {
                    thread.Join();
                    thread = null;
                }
			}
		}

		protected void Execute()
		{
            startEvent.Set();

            while (!exit)
            {
                bool sleep = true;

                if (OnRecv != null)
                {
                    // A true return means work was done, so the loop polls again at once. A false
                    // return, or no callback at all, leads to a wait of up to 1 ms.
                    sleep = !OnRecv();
                }

                if (sleep)
                {
                    actionEvent.WaitOne(1);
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
