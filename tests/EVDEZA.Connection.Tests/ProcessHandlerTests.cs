/*
 * Runs real commands through ProcessHandler, using sh, cat, sleep and true. The tests check exit
 * codes, captured output and error text, standard input, regex matching on traces and files, a
 * missing command and an interrupted run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using EVDEZA.Core.Application.Shell;
using Xunit;

namespace EVDEZA.Connection.Tests
{
    public class ProcessHandlerTests
    {
        [Fact]
        public void ExecuteCmd_ReturnsTheExitCodeAndBothTraces()
        {
            ProcessHandler handler = new ProcessHandler();

            // The script prints out to standard output, prints err to standard error and exits 3.
            // That 3 comes back both as the result and in ResultValue, and a non-zero exit alone
            // leaves ContainErrors false.
            Assert.Equal(3, handler.ExecuteCmd("sh", "-c \"echo out; echo err >&2; exit 3\""));

            Assert.Equal(3, handler.ResultValue);
            Assert.Contains("out", handler.OutputTrace);
            Assert.Contains("err", handler.ErrorTrace);
            Assert.False(handler.ContainErrors);
            Assert.True(handler.TraceMatch("^err"));
            Assert.False(handler.TraceMatch("missing"));

            // After a second run, Trace no longer holds the first run's output, while AllTrace
            // keeps it.
            handler.ExecuteCmd("true", "");
            Assert.DoesNotContain("out", handler.Trace);
            Assert.Contains("out", handler.AllTrace);
        }

        [Fact]
        public void ExecuteCmd_WritesTheGivenLinesToStandardInput()
        {
            ProcessHandler handler = new ProcessHandler();

            // The script reads two lines and prints them reversed. Getting "second-first" shows
            // that the null and empty entries were not sent as lines.
            Assert.Equal(0, handler.ExecuteCmd("sh", "-c \"read a; read b; echo $b-$a\"", new[] { "first", null, "", "second" }));

            Assert.Contains("second-first", handler.OutputTrace);

            // A program that reads its input to the end finishes once the lines are written.
            Thread cat = new Thread(() => handler.ExecuteCmd("cat", "", new[] { "line" }));
            cat.Start();
            Assert.True(cat.Join(10000));
            Assert.Contains("line", handler.OutputTrace);
        }

        [Fact]
        public void TraceMatch_OnAFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "line 1\nresult=OK\n");
            ProcessHandler handler = new ProcessHandler();

            Assert.True(handler.TraceMatch("result=(OK|DONE)", file));
            // A missing file gives false rather than an exception.
            Assert.False(handler.TraceMatch("result", file + ".missing"));
            File.Delete(file);
        }

        [Fact]
        public void TryPass_OnAMissingCommand_ReturnsOneAndLeavesNothingToKill()
        {
            ProcessHandler handler = new ProcessHandler();

            // A command that cannot start returns 1.
            Assert.Equal(1, handler.ExecuteCmdTryPass("no-such-command", ""));

            // The finalizer runs the same Kill; it must not throw for a process that never started.
            typeof(ProcessHandler).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(handler, null);
        }

        [Fact]
        public void InterruptedCommand_IsKilledAndRecorded()
        {
            ProcessHandler handler = new ProcessHandler();
            Exception error = null;
            // sleep 30 is interrupted after a second. The run must return without throwing, be
            // marked finished with errors, and leave a Killed line naming the process id and name.
            Thread thread = new Thread(() =>
            {
                try { handler.ExecuteCmd("sleep", "30"); }
                catch (Exception ex) { error = ex; }
            });
            thread.Start();
            Thread.Sleep(1000);
            thread.Interrupt();

            Assert.True(thread.Join(10000));
            Assert.Null(error);
            Assert.True(handler.ContainErrors);
            Assert.True(handler.Finish);
            Assert.Matches("EVDEZA process id=\\d+ name=sleep Killed", handler.AllErrorTrace);
        }
    }
}
