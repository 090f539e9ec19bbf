/*
 * Runs a background loop that calls OnScan on a fixed Interval schedule and lets other threads run
 * actions on that same loop thread. Start creates the thread and blocks until the loop has begun;
 * Stop sets the exit flag and blocks until the loop raises OnStop and signals. SyncExecute hands
 * an action over through newActionEvent, waits on actionFinishedEvent, and rethrows any exception
 * the action raised. All three public calls take lockObject, so only one of them runs at a time.
 */
using System;
using System.Threading;

namespace MelviRix.DAQEngine
{
    public class ScanThread
    {
        private Thread thread;
        private DateTime startScanTime;
        private DateTime nextScanTime;
        private ManualResetEvent startEvent;
        private ManualResetEvent stopEvent;
        private volatile bool exit;
        private Object lockObject;
        private AutoResetEvent newActionEvent;
        private AutoResetEvent actionFinishedEvent;
        private Action insertAction;
        private Exception actionException;
        /// <summary>
        /// 扫描间隔，默认为1s
        /// </summary>
        public TimeSpan Interval { get; set; }
        public ScanThread()
        {
            startEvent = new ManualResetEvent(false);
            stopEvent = new ManualResetEvent(false);
            Interval = new TimeSpan(0, 0, 1);
            lockObject = new Object();
            newActionEvent = new AutoResetEvent(false);
            actionFinishedEvent = new AutoResetEvent(false);
        }

        public void Start()
        {
            lock (lockObject)
            {
                // A running thread makes Start a no-op; a fresh start resets the schedule so the
                // first tick is due at once.
                if (thread == null || !thread.IsAlive)
                {
                    startScanTime = DateTime.Now;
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

        public void Stop() {
            lock (lockObject)
            {
                if (thread != null && thread.IsAlive)
                {
                    stopEvent.Reset();
                    exit = true;
                    // Blocks until the loop finishes its current tick or action, so Stop must not
                    // be called from the loop thread itself, which is the only thread that sets
                    // stopEvent.
                    stopEvent.WaitOne();
                    thread = null;
                }
            }
        }


        public void SyncExecute(Action action)
        {
            lock (lockObject)
            {
                // When the loop is not running, the action is not run at all and the call returns
                // at once.
                if (!exit && thread != null && thread.IsAlive)
                {
                    insertAction = action;
                    newActionEvent.Set();//激活执行线程，转入独占线程执行
                    actionFinishedEvent.WaitOne();//等待执行线程执行完成
                    insertAction = null;
                    // An exception of the action is thrown here, in the caller, as if it had run inline.
                    Exception error = actionException;
                    actionException = null;
                    if (error != null)
                    {
                        throw error;
                    }
                }
            }
        }

        public delegate void ScanHandler(DateTime time, bool skip);
        /// <summary>
        /// 时间到达，进行通道的更新触发
        /// </summary>
        public ScanHandler OnScan;

        public EventHandler OnStop;
        /// <summary>
        /// 修改，将等待下一次时间到达时间(收到独占事件，插入同步执行动作时)存储，处理完成独占动作后再进行等待
        /// </summary>
        protected void Execute()
        {
            startEvent.Set();
            while (!exit)
            {
                DateTime current = DateTime.Now;
                bool insertAccess = false;
                // Catches up on missed ticks, firing OnScan once per tick; skip is true when a
                // tick is at least one full interval late. With a 1 s interval, a next tick at
                // 10.0 and the time at 12.5, ticks 10.0 and 11.0 fire with skip, 12.0 fires
                // without it, and the next tick becomes 13.0.
                while (!exit && current >= nextScanTime)
                {
                    bool skip = (current >= nextScanTime + Interval);
                    if (OnScan != null)
                    {
                        OnScan(nextScanTime, skip);
                    }
                    nextScanTime += Interval;
                    // Polls without waiting and leaves the catch-up loop early so a pending action
                    // runs before the remaining ticks, which fire on the next pass.
                    insertAccess = newActionEvent.WaitOne(0);
                    if (insertAccess)
                    {
                        //存在独占动作待执行
                        break;
                    }
                }
                if (!insertAccess)
                {
                    //唤醒信号没有到达则进行最长1ms的等待
                    insertAccess = newActionEvent.WaitOne(1);
                }
            
                if(insertAccess && insertAction!=null)
                {
                    //当前同步动作存在则优先执行，若不存在则等待直到下一次采样过程再启动采样到达触发
                    try
                    {
                        insertAction();
                    }
                    catch (Exception e)
                    {
                        // Handed to the SyncExecute caller, so the loop thread goes on.
                        actionException = e;
                    }
                    // Always signalled after the action, even when it threw, so the waiting
                    // SyncExecute caller is released.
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
