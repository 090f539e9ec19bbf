using System;
using System.Collections.Generic;
using System.Reflection;
using MelviRix.Test.Script;
using Xunit;

namespace TestLogic.Tests
{
    public class ScriptTests
    {
        // A two-step script as a test's "脚本路径" file holds it; the helper class comes from the
        // TestSystem.cs beside it, compiled together as the runners do.
        private const string Script = @"
using System.Collections.Generic;
using MelviRix.Test.Script;
public class StepScript : ITestScript
{
    public void Initialize(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam) { customParam = 0.0; }
    public bool Execute(double stepTime, IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam,
        ref int stepIndex, ref List<int> metricIndexes, ref Message message, ref bool finished)
    {
        customParam = (double)customParam + TestSystem.Gain * testParams[""limit""];
        stepIndex++;
        finished = stepIndex >= 2;
        if (finished) { message = new Message(""done"", true, MessageType.Summary); metricIndexes.Add(0); }
        return true;
    }
    public void CalcMetrics(IVirtualDevice device, IVirtualDevice subDevice, Dictionary<string, double> testParams, ref object customParam,
        List<double> metrics, List<string> levels, List<int> metricIndexes)
    { metrics[metricIndexes[0]] = (double)customParam; levels[metricIndexes[0]] = ""A""; }
    public void Finish(IVirtualDevice device, Dictionary<string, double> testParams, ref object customParam) { }
}";
        /// <summary>
        /// Compiled as a second source. The script refers to TestSystem.Gain, so the script alone
        /// does not compile.
        /// </summary>
        private const string TestSystem = "public static class TestSystem { public const double Gain = 2; }";

        [Fact]
        public void TestScriptCompilesAndItsStepsRun()
        {
            // All sources passed in become one assembly, so code in one can use types from
            // another.
            Assembly assembly = RunScriptTool.CompileCode(new string[] { Script, TestSystem });
            ITestScript script = RunScriptTool.MakeTestScriptInterface(assembly);

            var testParams = new Dictionary<string, double>() { { "limit", 1.5 } };
            // Initialize must run first. It sets the state to 0.0, and Execute unboxes it as a
            // double, which throws on null.
            object state = null;
            script.Initialize(null, testParams, ref state);
            int step = 0;
            bool finished = false;
            var indexes = new List<int>();
            // The message keeps these empty values until the final step replaces it.
            var message = new Message("", false, MessageType.GENERAL, false, false, 0, false, false, false, false);
            // The script sets finished itself, after its second step.
            while (!finished)
            {
                Assert.True(script.Execute(0, null, testParams, ref state, ref step, ref indexes, ref message, ref finished));
            }
            // Pre-sized with one entry, because CalcMetrics writes by index (metricIndexes[0] is
            // 0). An empty list would throw.
            var metrics = new List<double>() { double.NaN };
            var levels = new List<string>() { "" };
            script.CalcMetrics(null, null, testParams, ref state, metrics, levels, indexes);

            Assert.Equal(2, step);
            // Two steps, each adding Gain times limit: 2 × 2 × 1.5 = 6.0.
            Assert.Equal(6.0, metrics[0]);
            Assert.Equal("A", levels[0]);
            Assert.Equal(MessageType.Summary, message.messageType);
            Assert.Equal("done", message.content);
        }

        [Fact]
        public void ScriptThatDoesNotCompileGivesTheCompilerErrors()
        {
            // The exception type is left open. Only the message has to name the interface the
            // class fails to implement.
            var error = Assert.ThrowsAny<Exception>(() => RunScriptTool.CompileCode(new string[] { "public class Broken : ITestScript { }" }));
            Assert.Contains("ITestScript", error.Message);
        }
    }
}
