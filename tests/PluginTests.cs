/*
 * Checks the plug-in when no function library is loaded: what Initialize writes to the log, an
 * empty term list, both evaluators returning false with a null result, and the log file removed by
 * Dispose.
 */
using System;
using System.IO;

using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

using Xunit;

namespace OctaveCppMathLibrary.Tests
{
    // Each test starts the plug-in as the host does. On this runtime (Mono, or a 64-bit process) it
    // loads no library, by design.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own plug-in,
        /// initialized in the constructor and disposed after the test.
        /// </summary>
        private Plugin _plugin = new Plugin();

        public PluginTests()
        {
            _plugin.Initialize();
        }

        public void Dispose()
        {
            _plugin.Dispose();
        }

        [Fact]
        public void InitializeLogsTheRuntimeAndTheBuildAndLoadsNoFunction()
        {
            // The log file exists once Initialize has run, so it is read here before Dispose
            // removes it.
            string log = File.ReadAllText(Plugin.LogFile);
            Assert.Contains("[INFO ] [Plugin.Initialize()] OS: " + Environment.OSVersion, log);
            Assert.Contains("[INFO ] [Plugin.Initialize()] .Net: " + Environment.Version, log);
            Assert.Contains("[INFO ] [Plugin.Initialize()] Is64Bit() = " + Plugin.Is64Bit, log);
            // The build date comes from the automatic version, so it is the day the plug-in was built.
            string built = File.GetLastWriteTime(typeof(Plugin).Assembly.Location).ToLongDateString();
            Assert.Contains("[INFO ] OctaveCppMathLibrary, version 1.0.", log);
            Assert.Contains(", " + built + " ", log);
            // Zero functions agrees with the empty list checked in
            // GetTermsHandledIsEmptyWithoutTheLibrary.
            Assert.Contains("[INFO ] [Plugin.Initialize()] Successfully. 0 function(s) loaded.", log);
            Assert.DoesNotContain("[ERROR]", log);
        }

        [Fact]
        public void GetTermsHandledIsEmptyWithoutTheLibrary()
        {
            Assert.Empty(_plugin.GetTermsHandled(new SessionProfile()));
        }

        [Fact]
        public void TryEvaluateExpressionDeclinesWithoutTheLibrary()
        {
            Entry result;
            Assert.False(_plugin.TryEvaluateExpression(new Entry("ones", TermType.Function, 1), new Store(), out result));
            Assert.Null(result);
        }

        [Fact]
        public void NumericEvaluationDeclinesWithoutTheLibrary()
        {
            TNumber result = null;
            Assert.False(_plugin.NumericEvaluation(new Term("ones", TermType.Function, 1), new TNumber[] { new TNumber(2) }, ref result));
            // The ref argument stays null when the plug-in declines.
            Assert.Null(result);
        }

        [Fact]
        public void DisposeDeletesTheLog()
        {
            Assert.True(File.Exists(Plugin.LogFile));
            // xUnit still calls Dispose above after this test, so here the plug-in is disposed
            // twice.
            _plugin.Dispose();
            Assert.False(File.Exists(Plugin.LogFile));
        }
    }
}
