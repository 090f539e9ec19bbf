using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Server.Test;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;

namespace MelviRix.TestServer
{
    /// <summary>
    /// Running tests: the server keeps each open or running test (RecoverableTest) by its ID, steps
    /// the running ones from its timer and numbers their instant messages. StartTests, at the
    /// program's start, recovers the tests that the database says are running and starts the
    /// timer; Close ends it, leaving running tests to be recovered at the next start.
    /// </summary>
    public partial class TestService
    {
        /// <summary>Period of the timer that steps the data engine and the running tests.</summary>
        public const int TestTimerPeriod = 100;

        /// <summary>
        /// Keyed by test ID. Device tests use negative IDs and stored tests positive ones. Every
        /// read or write takes this lock.
        /// </summary>
        private readonly Dictionary<long, RecoverableTest> tests = new Dictionary<long, RecoverableTest>();
        private readonly InstantMessageBox messageBox = new InstantMessageBox();
        private Timer testTimer;
        private long timerCount = 0;
        /// <summary>
        /// 1 while a timer tick or CloseTests holds the stepping, else 0. It keeps ticks from
        /// overlapping each other and from overlapping shutdown.
        /// </summary>
        private int stepping = 0;
        /// <summary>
        /// Only ever raised by Interlocked.Increment, so concurrent StartTestDevice calls get
        /// distinct IDs.
        /// </summary>
        private long lastDeviceTestID = 0;

        /// <summary>Recovers the running tests of the database and starts the timer.</summary>
        public void StartTests()
        {
            // Without an engine nothing is recovered and no timer is started, so no test is ever
            // stepped.
            if (engine == null)
            {
                return;
            }
            using (ConfigdataEntities context = new ConfigdataEntities(connectionString))
            {
                List<TestNode> running;
                DBTest.GetRunningTestItems(context, out running);
                foreach (TestNode node in running)
                {
                    TestSetting stored;
                    // The result is not checked. A null setting makes CreateTest build a plain
                    // RecoverableTest.
                    DBTest.GetItem(context, node.ID, out stored);
                    RecoverableTest test = CreateTest(stored);
                    ErrorCode code = test.Recover(context, node.ID);
                    LogWriter.Instance.WriteToLog(code == ErrorCode.Success ? EventLogEntryType.Information : EventLogEntryType.Error,
                        string.Format("Recovery of test {0} ({1}): {2}.", node.Name, node.ID, code));
                    // A test that fails to recover is only logged. It is not kept, so nothing
                    // steps it.
                    if (code == ErrorCode.Success)
                    {
                        lock (tests)
                        {
                            tests[node.ID] = test;
                        }
                    }
                }
            }
            // Started only after recovery, so the first tick already sees the recovered tests. Due
            // time and period are both 100 ms.
            testTimer = new Timer(OnTestTimer, null, TestTimerPeriod, TestTimerPeriod);
        }

        /// <summary>Stops the timer; running tests write and close their files and stay running in the database.</summary>
        private void CloseTests()
        {
            // Disposing the timer first stops new ticks, but a tick already in progress may still
            // be running.
            if (testTimer != null)
            {
                testTimer.Dispose();
                testTimer = null;
            }
            // Waits for that tick to finish, then claims the flag. The flag is never given back,
            // so any late callback returns at once.
            while (Interlocked.CompareExchange(ref stepping, 1, 0) != 0)
            {
                Thread.Sleep(10);
            }
            lock (tests)
            {
                foreach (RecoverableTest test in tests.Values)
                {
                    test.Shutdown();
                }
                tests.Clear();
            }
        }

        private void OnTestTimer(object state)
        {
            // If the previous tick is still stepping, or the service has closed, this tick is
            // skipped rather than queued.
            if (Interlocked.CompareExchange(ref stepping, 1, 0) != 0)
            {
                return;
            }
            try
            {
                // The engine gets the running tick count: 0 on the first tick, then 1, 2 and so
                // on.
                engine.OnExecute(timerCount++);
                List<RecoverableTest> running;
                lock (tests)
                {
                    // A snapshot taken under the lock, so Execute runs without holding it and
                    // open, close and start calls are not blocked.
                    running = tests.Values.Where(t => t.IsAcquiring).ToList();
                }
                foreach (RecoverableTest test in running)
                {
                    try
                    {
                        test.Execute();
                    }
                    catch (Exception ex)
                    {
                        // An exception from one test is logged so the others are still stepped on
                        // this tick.
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            finally
            {
                // Released in finally, so an exception from engine.OnExecute cannot leave stepping
                // stuck at 1.
                Interlocked.Exchange(ref stepping, 0);
            }
        }

        /// <summary>
        /// The server's test for a stored setting: 019's DriftAnalysisTest for a drift-analysis
        /// setting (the class name 018's panel gives it), 019's DualIntervalTest for a
        /// dual-interval setting (036's), else RecoverableTest; a temperature-rise test stops by
        /// the stop condition of its setting.
        /// </summary>
        private RecoverableTest CreateTest(TestSetting setting)
        {
            // A null setting gives an empty class name and so a plain RecoverableTest.
            string className = setting != null ? setting.ClassName : "";
            RecoverableTest test = className == "DriftAnalysisTestSetting"
                ? new DriftAnalysisTest(engine, config.DataFolder, null, true)
                : className == "DualIntervalTestSetting"
                ? new DualIntervalTest(engine, config.DataFolder, null, true)
                : new RecoverableTest(engine, config.DataFolder, null, true);
            if (className == "TempUpTestSetting")
            {
                // Only the stop condition is taken, read through a TempUpTestSetting built from
                // the stored setting.
                test.StopCondition = new TempUpTestSetting(setting).StopCondition;
            }
            test.MessageBox = messageBox;
            // Each test opens its own database context when it needs one, apart from any session's
            // context.
            test.NewContext = () => new ConfigdataEntities(connectionString);
            return test;
        }

        private RecoverableTest FindTest(long testID)
        {
            lock (tests)
            {
                RecoverableTest test;
                tests.TryGetValue(testID, out test);
                return test;
            }
        }

        /// <summary>Runs work on the test testID, opened for the session first when the session has not opened it.</summary>
        private ErrorCode RunTest(Guid sessionID, long testID, Func<Session, RecoverableTest, ErrorCode> work)
        {
            return RunSession(sessionID, session =>
            {
                RecoverableTest test = FindTest(testID);
                if (test == null)
                {
                    TestSetting setting;
                    // On success OpenTest has stored the test, so it is looked up again to get
                    // that instance.
                    ErrorCode code = OpenTest(session, testID, out setting);
                    if (code != ErrorCode.Success)
                    {
                        return code;
                    }
                    test = FindTest(testID);
                }
                return work(session, test);
            });
        }

        private ErrorCode OpenTest(Session session, long testID, out TestSetting setting)
        {
            // FindTest takes the same lock again, which Monitor allows on the same thread. Holding
            // the lock across find, create and store keeps two sessions from creating the same
            // test twice.
            lock (tests)
            {
                RecoverableTest test = FindTest(testID);
                if (test == null)
                {
                    TestSetting stored;
                    if (!DBTest.GetItem(session.Context, testID, out stored))
                    {
                        setting = null;
                        return ErrorCode.NodeNotFound;
                    }
                    test = CreateTest(stored);
                }
                // Open runs even for a test already held, so each session registers on it.
                ErrorCode code = test.Open(session, session.Context, testID, out setting);
                if (code == ErrorCode.Success)
                {
                    // A newly created test is stored only if Open succeeds. Otherwise it is
                    // dropped.
                    tests[testID] = test;
                }
                return code;
            }
        }

        #region Tests
        public ErrorCode OpenTest(Guid sessionID, long testID, long testType, out TestSetting setting)
        {
            TestSetting result = null;
            ErrorCode code = RunSession(sessionID, session => OpenTest(session, testID, out result));
            setting = result;
            return code;
        }

        /// <summary>The server forgets a test that no session has open and that does not run.</summary>
        public ErrorCode CloseTest(Guid sessionID, long testID)
        {
            return RunSession(sessionID, session =>
            {
                lock (tests)
                {
                    RecoverableTest test = FindTest(testID);
                    if (test == null)
                    {
                        return ErrorCode.NodeNotFound;
                    }
                    ErrorCode code = test.Close(session.ID);
                    // A running test stays in the dictionary after its last session closes, so the
                    // timer keeps stepping it.
                    if (test.SessionNum == 0 && !test.IsAcquiring)
                    {
                        tests.Remove(testID);
                    }
                    return code;
                }
            });
        }

        public ErrorCode StartTest(Guid sessionID, long testID)
        {
            return RunTest(sessionID, testID, (session, test) => test.Start(session.Context));
        }

        public ErrorCode StopTest(Guid sessionID, long testID)
        {
            return RunTest(sessionID, testID, (session, test) => test.Stop(session.Context));
        }

        public ErrorCode PauseTest(Guid sessionID, long testID)
        {
            return RunTest(sessionID, testID, (session, test) => test.Pause(session.Context));
        }

        public ErrorCode ResumeTest(Guid sessionID, long testID)
        {
            return RunTest(sessionID, testID, (session, test) => test.Resume(session.Context));
        }

        public ErrorCode TriggerTest(Guid sessionID, long testID, int triggerType, string param)
        {
            return RunTest(sessionID, testID, (session, test) => test.Trigger(triggerType, param));
        }

        public ErrorCode CancelTest(Guid sessionID, long testID)
        {
            return RunTest(sessionID, testID, (session, test) => test.Cancel(session.Context));
        }

        public ErrorCode ResetTest(Guid sessionID, TestSetting setting)
        {
            return RunTest(sessionID, setting.ID, (session, test) => test.Reset(session, session.Context, setting));
        }

        public ErrorCode GetTestStatus(Guid sessionID, long testID, out TestRunStatus status)
        {
            TestRunStatus result = TestRunStatus.None;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                result = test.Setting.Status;
                return ErrorCode.Success;
            });
            status = result;
            return code;
        }

        public ErrorCode GetOpenedTestSetting(Guid sessionID, long testID, out TestSetting setting)
        {
            TestSetting result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                result = test.Setting;
                return ErrorCode.Success;
            });
            setting = result;
            return code;
        }

        public ErrorCode GetActveTestIDList(Guid sessionID, out List<long> testIDList)
        {
            List<long> result = null;
            ErrorCode code = RunSession(sessionID, session =>
            {
                lock (tests)
                {
                    // ID > 0 leaves out device tests, whose IDs are negative.
                    result = tests.Values.Where(t => t.IsAcquiring && t.ID > 0).Select(t => t.ID).ToList();
                }
                return ErrorCode.Success;
            });
            testIDList = result;
            return code;
        }

        public ErrorCode GetRunningTestList(Guid sessionID, out List<TestNode> tests)
        {
            List<TestNode> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                DBTest.GetRunningTestItems(context, out result);
                return ErrorCode.Success;
            });
            tests = result;
            return code;
        }
        #endregion

        #region Test data
        public ErrorCode GetTestData(Guid sessionID, long testID, ref long startNo, ref long endNo, out MemDataProvider data)
        {
            // Lambdas cannot capture ref parameters, so the range is copied in and written back
            // after the call. On failure the caller gets its own values back unchanged.
            long s = startNo;
            long e = endNo;
            MemDataProvider result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                IDataProvider provider;
                test.GetData(ref s, ref e, out provider);
                result = ToMemDataProvider(provider);
                return ErrorCode.Success;
            });
            startNo = s;
            endNo = e;
            data = result;
            return code;
        }

        public ErrorCode GetTestRawData(Guid sessionID, long testID, ref long startNo, ref long endNo, out byte[] data)
        {
            long s = startNo;
            long e = endNo;
            byte[] result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                result = test.GetRawData(ref s, ref e);
                return ErrorCode.Success;
            });
            startNo = s;
            endNo = e;
            data = result;
            return code;
        }

        public ErrorCode GetTestDataRange(Guid sessionID, long testID, out long startNo, out long endNo)
        {
            long s = -1;
            long e = -1;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                test.GetDataRange(out s, out e);
                return ErrorCode.Success;
            });
            startNo = s;
            endNo = e;
            return code;
        }

        public ErrorCode GetTestAllData(Guid sessionID, long testID, out MemDataProvider data)
        {
            MemDataProvider result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                result = ToMemDataProvider(test.GetAllData());
                return ErrorCode.Success;
            });
            data = result;
            return code;
        }

        /// <summary>The second interval of a dual-interval test (DualIntervalTest), as GetTestData gives the first; other tests have none.</summary>
        public ErrorCode GetDualTestData(Guid sessionID, long testID, ref long startNo, ref long endNo, out MemDataProvider data)
        {
            long s = startNo;
            long e = endNo;
            MemDataProvider result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                DualIntervalTest dual = test as DualIntervalTest;
                // For a test that is not a DualIntervalTest the data is null and the code is still
                // Success.
                result = dual != null ? ToMemDataProvider(dual.GetDualData(ref s, ref e, RecoverableTest.MaxDataNumPerCall)) : null;
                return ErrorCode.Success;
            });
            startNo = s;
            endNo = e;
            data = result;
            return code;
        }

        public ErrorCode GetDualTestRawData(Guid sessionID, long testID, ref long startNo, ref long endNo, out byte[] data)
        {
            long s = startNo;
            long e = endNo;
            byte[] result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                DualIntervalTest dual = test as DualIntervalTest;
                result = dual != null ? dual.GetDualRawData(ref s, ref e) : null;
                return ErrorCode.Success;
            });
            startNo = s;
            endNo = e;
            data = result;
            return code;
        }

        public ErrorCode GetDualTestAllData(Guid sessionID, long testID, out MemDataProvider data)
        {
            long s = -1;
            long e = -1;
            MemDataProvider result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                DualIntervalTest dual = test as DualIntervalTest;
                result = dual != null ? ToMemDataProvider(dual.GetDualData(ref s, ref e, 0)) : null;
                return ErrorCode.Success;
            });
            data = result;
            return code;
        }

        public ErrorCode GetTestMark(Guid sessionID, long testID, ref int startIndex, ref int endIndex, out List<DataMark> marks)
        {
            int s = startIndex;
            int e = endIndex;
            List<DataMark> result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                result = test.GetMarks(ref s, ref e);
                return ErrorCode.Success;
            });
            startIndex = s;
            endIndex = e;
            marks = result;
            return code;
        }

        public ErrorCode AppendTestMark(Guid sessionID, long testID, DataMark mark)
        {
            return RunTest(sessionID, testID, (session, test) =>
            {
                test.AppendMark(mark);
                return ErrorCode.Success;
            });
        }

        public ErrorCode DeleteTestMark(Guid sessionID, long testID, long groupMask, long startDataNo, long endDataNo)
        {
            return RunTest(sessionID, testID, (session, test) =>
            {
                test.DeleteMark(groupMask, startDataNo, endDataNo);
                return ErrorCode.Success;
            });
        }

        public ErrorCode GetTestAlarmHold(Guid sessionID, long testID, out bool hold)
        {
            bool result = false;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                result = test.GetAlarmHold();
                return ErrorCode.Success;
            });
            hold = result;
            return code;
        }

        public ErrorCode AckTestAlarm(Guid sessionID, long testID)
        {
            return RunTest(sessionID, testID, (session, test) => test.AckAlarm());
        }

        public ErrorCode GetTestDevState(Guid sessionID, long testID, out List<DeviceCommStatus> statuses)
        {
            List<DeviceCommStatus> result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                result = test.GetDeviceStatus();
                return ErrorCode.Success;
            });
            statuses = result;
            return code;
        }

        public ErrorCode GetTestDisplaySetting(Guid sessionID, long testID, out byte[] data)
        {
            byte[] result = null;
            ErrorCode code = RunTest(sessionID, testID, (session, test) =>
            {
                result = test.GetDisplaySetting();
                return ErrorCode.Success;
            });
            data = result;
            return code;
        }

        public ErrorCode UpdateTestDisplaySetting(Guid sessionID, long testID, byte[] data)
        {
            return RunTest(sessionID, testID, (session, test) => test.UpdateDisplaySetting(data));
        }

        public ErrorCode WriteTestData(Guid sessionID, long testID, int tagIndex, double value)
        {
            return RunTest(sessionID, testID, (session, test) => test.WriteData(tagIndex, value));
        }

        private static MemDataProvider ToMemDataProvider(IDataProvider provider)
        {
            MemDataProvider mem = provider as MemDataProvider;
            // A null provider, or one that is exactly a MemDataProvider, is returned as it is. A
            // subclass or any other provider is copied into a plain MemDataProvider.
            if (provider == null || (mem != null && mem.GetType() == typeof(MemDataProvider)))
            {
                return mem;
            }
            // Capacity is at least 1, so an empty provider (DataNum 0) gives a copy with capacity
            // 1.
            MemDataProvider copy = new MemDataProvider(provider.Tags, provider.OriginNo, provider.OriginTime, provider.Interval, Math.Max(1, provider.DataNum));
            copy.AppendData(provider);
            return copy;
        }
        #endregion

        #region Device test and reference counts
        /// <summary>
        /// The device test gets an ID below -1 (the engine's answer for no task), which no stored test has, and lives until
        /// StopTestDevice.
        /// </summary>
        public ErrorCode StartTestDevice(Guid sessionID, TestSetting setting, out long testID)
        {
            long result = -1;
            ErrorCode code = RunSession(sessionID, session =>
            {
                // The first device test gets -1 - 1 = -2, the next -3, and so on. The caller's
                // setting gets the ID even if Start fails, and a failed start still uses up its
                // number.
                setting.ID = -1 - Interlocked.Increment(ref lastDeviceTestID);
                RecoverableTest test = RecoverableTest.CreateDeviceTest(engine, config.DataFolder, setting, null, true);
                test.MessageBox = messageBox;
                ErrorCode started = test.Start(session.Context);
                if (started == ErrorCode.Success)
                {
                    lock (tests)
                    {
                        // Kept only after a successful start. A failed device test is never
                        // stored.
                        tests[setting.ID] = test;
                    }
                    result = setting.ID;
                }
                return started;
            });
            testID = result;
            return code;
        }

        public ErrorCode StopTestDevice(Guid sessionID, long testID)
        {
            return RunSession(sessionID, session =>
            {
                RecoverableTest test;
                lock (tests)
                {
                    test = FindTest(testID);
                    // The entry is removed before Stop runs, whatever Stop returns.
                    tests.Remove(testID);
                }
                return test != null ? test.Stop() : ErrorCode.NodeNotFound;
            });
        }

        private List<RecoverableTest> AcquiringTests()
        {
            lock (tests)
            {
                return tests.Values.Where(t => t.IsAcquiring).ToList();
            }
        }

        public ErrorCode GetDeviceRefNumList(Guid sessionID, out Dictionary<long, int> refNumList)
        {
            Dictionary<long, int> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                System.Collections.ObjectModel.ObservableCollection<DeviceSetting> devices;
                DBDevice.GetItems(context, out devices);
                List<RecoverableTest> running = AcquiringTests();
                // Each running test counts once per device, however many of its channels use that
                // device. A device no running test uses maps to 0.
                result = devices.ToDictionary(d => d.ID, d => running.Count(t => t.Devices.Any(u => u.ID == d.ID)));
                return ErrorCode.Success;
            });
            refNumList = result;
            return code;
        }

        public ErrorCode GetChannelRefNumList(Guid sessionID, long deviceID, out Dictionary<long, int> refNumList)
        {
            Dictionary<long, int> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                DeviceSetting device;
                if (!DBDevice.GetItem(context, deviceID, out device))
                {
                    return ErrorCode.NodeNotFound;
                }
                List<TestChannelSetting> used = UsedChannels();
                // Counts channel entries across all running tests. A channel of this device that
                // nothing uses maps to 0.
                result = device.Channels.ToDictionary(c => c.ID, c => used.Count(u => u.DevID == deviceID && u.DevChID == c.ID));
                return ErrorCode.Success;
            });
            refNumList = result;
            return code;
        }

        public ErrorCode GetTerminalRefNumList(Guid sessionID, long benchID, out Dictionary<long, int> refNumList)
        {
            Dictionary<long, int> result = null;
            ErrorCode code = Run(sessionID, context =>
            {
                BenchSetting bench;
                if (!DBBench.GetItem(context, benchID, out bench))
                {
                    return ErrorCode.NodeNotFound;
                }
                List<TestChannelSetting> used = UsedChannels();
                result = bench.Terminals.ToDictionary(t => t.ID, t => used.Count(u => u.BenchID == benchID && u.TerminalID == t.ID));
                return ErrorCode.Success;
            });
            refNumList = result;
            return code;
        }

        /// <summary>The channels of the running tests, once per test.</summary>
        private List<TestChannelSetting> UsedChannels()
        {
            return AcquiringTests().SelectMany(t => t.Setting.Groups.SelectMany(g => g.Channels)).ToList();
        }
        #endregion

        #region Instant messages
        public ErrorCode GetInstantMessage(Guid sessionID, long startNo, long endNo, out List<InstantMessage> messages)
        {
            List<InstantMessage> result = null;
            ErrorCode code = RunSession(sessionID, session =>
            {
                result = messageBox.Get(startNo, endNo);
                return ErrorCode.Success;
            });
            messages = result;
            return code;
        }

        public ErrorCode GetInstantMessageByTime(Guid sessionID, DateTime startTime, out List<InstantMessage> messages)
        {
            List<InstantMessage> result = null;
            ErrorCode code = RunSession(sessionID, session =>
            {
                result = messageBox.Get(startTime);
                return ErrorCode.Success;
            });
            messages = result;
            return code;
        }
        #endregion
    }
}
