/*
 * Drives one ITestScript through its life: Setup stores the script, device, parameters and custom
 * state; StartScript resets the timer and step and calls Initialize. ExecuteScript is called
 * repeatedly and passes the seconds elapsed since the current step began; CalcMetrics refreshes
 * channel data and asks the script for metrics; StopScript calls Finish. An exception, or Execute
 * returning false, sets runScriptError, after which Execute, CalcMetrics and Finish are skipped
 * until StartScript clears it. Exceptions are reported through RunScriptErrorEvent.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Message;

namespace MelviRix.Test.Script
{
    public class TestScriptRunner
    {
        public RunScriptMessageEventHandler RunScriptErrorEvent;
        private ITestScript testScript;
        private IVirtualDevice virtualDev;
        private bool runScriptError;
        private object customParam;
        public IVirtualDevice SubVirtualDev { get; set; }
        private Int32 testStepIndex = -1;
        
        private DateTime testStartTime = DateTime.MinValue;
        /// <summary>
        /// Replaced by the caller's dictionary in Setup, so the script and the caller share the
        /// same instance.
        /// </summary>
        private Dictionary<String,double> testParams = new Dictionary<String,double>();
        
        public TestScriptRunner()
        {
            SubVirtualDev = null;
        }

        public void Setup(ITestScript testScript, IVirtualDevice device, Dictionary<string,double> testParams, object param = null)
        {
            this.testScript = testScript;
            this.virtualDev = device;
            this.testParams = testParams;
            this.customParam = param;
        }

        public void StartScript()
        {
            testStartTime = DateTime.Now;
            testStepIndex = 0;
            // Clears the error state so a new run can execute after an earlier failure.
            runScriptError = false;
            try
            {
                if (testScript != null)
                {
                    testScript.Initialize(virtualDev, testParams, ref customParam);
                }
            }
            catch(Exception ex)
            {
                OnScriptError(ScriptErrorCode.UnknownException, ex.Message);
            }
        }


        public void ExecuteScript(ref bool finished, ref List<int> metricIndexes, ref Message message, object param = null)
        {
            try
            {
                if (testScript != null && !runScriptError)
                {
                    int curStepIndex = testStepIndex;
                    // Time is measured from the start of the current step, e.g. a step entered at
                    // 5 s with the clock now at 7.2 s gives 2.2.
                    var runTime = DateTime.Now - testStartTime;

                    bool ret = true;
                    // A non-null param is passed to the script instead of customParam, and
                    // whatever the script assigns to it is not kept afterwards.
                    if (param == null)
                    {
                        ret = testScript.Execute(runTime.TotalSeconds, virtualDev, testParams, ref customParam, ref testStepIndex, ref metricIndexes, ref message, ref finished);
                    }
                    else
                    {
                        ret = testScript.Execute(runTime.TotalSeconds, virtualDev, testParams, ref param, ref testStepIndex, ref metricIndexes, ref message, ref finished);
                    }

                    if (ret)
                    {
                        // Restarts the step timer whenever the script moves to another step or
                        // reports it has finished.
                        if (curStepIndex != testStepIndex || finished)
                        {
                            testStartTime = DateTime.Now;
                        }
                    }
                    else
                    {
                        // A false return stops later calls but raises no error event.
                        runScriptError = true;
                    }
                }
            }
            catch (Exception ex)
            {
                OnScriptError(ScriptErrorCode.UnknownException, ex.Message);
            }
        }

        public bool CalcMetrics(List<int> metricIndexes, List<double> metrics,List<string> levels)
        {
            bool ret = false;
            // Channel data is refreshed before the try and regardless of error state, so an
            // exception here reaches the caller rather than OnScriptError.
            virtualDev.UpdateChData();
            if (SubVirtualDev != null)
            {
                SubVirtualDev.UpdateChData();
            }
            try
            {
                if (testScript != null && !runScriptError)
                {
                    testScript.CalcMetrics(virtualDev, SubVirtualDev, testParams, ref customParam, metrics,levels, metricIndexes);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                OnScriptError(ScriptErrorCode.UnknownException, ex.Message);
            }
            // False when there is no script, the runner is in error, or the script threw.
            return ret;
        }


        public void StopScript()
        {
            try
            {
                if (testScript != null && !runScriptError)
                {
                    testScript.Finish(virtualDev, testParams, ref customParam);
                }
            }
            catch (Exception ex)
            {
                OnScriptError(ScriptErrorCode.UnknownException, ex.Message);
            }
        }

        /// <summary>
        /// NoError is ignored. Any other code sets the error flag even without subscribers, and an
        /// empty message is replaced by a generic script-error text.
        /// </summary>
        public void OnScriptError(ScriptErrorCode errorCode,string message="")
        {
            if (errorCode != ScriptErrorCode.NoError)
            {
                runScriptError = true;
                if (RunScriptErrorEvent != null)
                {
                    if (message.Length <= 0)
                    {
                        message = "脚本错误，请确认测试脚本后再试!";
                    }
                    RunScriptErrorEvent(this, message);
                }
            }
        }
    }
}
