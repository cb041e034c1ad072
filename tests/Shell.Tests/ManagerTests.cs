/*
 * Drives D4ApplicationManager through the native-pointer entry points the shell uses, with
 * Shell.exe as the plug-in. The tests cover opening from bytes or from an XML config, naming and
 * lookup, pipe and REST service calls, a plug-in run in its own process, and every form of
 * CloseApplication. Names go in as Unicode strings in unmanaged memory built by Native. Tests
 * close what they open before they end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EVDEZA.Connection;
using Xunit;

namespace Shell.Tests
{
    /// <summary>
    /// The manager as the native shell calls it, with Shell.exe as the plug-in.
    /// </summary>
    public unsafe class ManagerTests
    {
        /// <summary>
        /// Path of the assembly that holds Program, used as the plug-in file.
        /// </summary>
        public static readonly string ShellPath = typeof(Program).Assembly.Location;

        public static string Text(byte[] content)
        {
            // Null content gives null instead of throwing.
            return content == null ? null : Encoding.UTF8.GetString(content);
        }

        /// <summary>
        /// A native string, as the shell hands it in (Unicode, the manager's default mode).
        /// </summary>
        public static void* Native(string value)
        {
            // Copies the string into COM task memory as UTF-16 and returns the raw pointer.
            return Marshal.StringToCoTaskMemUni(value).ToPointer();
        }

        private static object WaitFor(Func<object> probe)
        {
            object result = null;
            // Calls probe up to 50 times, 100 ms apart (about five seconds), and returns the first
            // non-null result, or null.
            for (int attempt = 0; attempt < 50 && (result = probe()) == null; attempt++)
            {
                Thread.Sleep(100);
            }
            return result;
        }

        [Fact]
        public void OpenApplication_WithShellBytes_RunsThePlugInInItsDomain()
        {
            D4ApplicationManager manager = new D4ApplicationManager();
            byte[] shell = File.ReadAllBytes(ShellPath);
            // The config names the domain and the assembly, the bytes are copied into memory for
            // the manager, and 0x1A2B is passed as the hook pointer. The result points to the
            // domain name actually used, which starts with the requested name.
            void* opened = manager.OpenApplication(Native("<application domainName=\"Opened\" assemblyName=\"Shell.exe\"/>"), Program.CopyToMemory(shell), shell.Length, (void*)0x1A2B);
            string domainName = Marshal.PtrToStringUni(new IntPtr(opened));
            try
            {
                Assert.StartsWith("Opened", domainName);
                ID4Application app = manager.GetRegisteredApplicationDomain(Native(domainName));
                RestToken token = new RestToken(Program.DefaultUrl, null);
                Assert.Equal(0, app.ExecuteUrlRequest(ref token));
                Assert.Contains("App in domain " + domainName + " of process", Text(token.ResponseContent));
                AppDomain domain = manager.GetRegisteredSystemDomain(domainName);
                // The hook shows up as eight upper-case hex digits in the domain's "-hook" data.
                // It may appear later than the open call returns, hence the polling.
                Assert.Equal("00001A2B", WaitFor(() => domain.GetData("-hook")));
            }
            finally
            {
                manager.CloseAllApplications();
            }

            byte[] junk = Encoding.ASCII.GetBytes("not an assembly");
            // Bytes that are not an assembly give a null pointer and leave nothing registered.
            Assert.True(manager.OpenApplication(Native("<application domainName=\"Junk\" assemblyName=\"Junk\"/>"), Program.CopyToLowMemory(junk), junk.Length, null) == null);
            Assert.Empty(manager.GetLoadedApplicationNames());
        }

        [Fact]
        public void OpenApplicationFrom_TakesTheTypeFromTheConfig()
        {
            D4ApplicationManager manager = new D4ApplicationManager();
            // The config's type attribute becomes DefaultApplicationType, and its text is the
            // plug-in path.
            ID4Application app = manager.OpenApplicationFrom(Native("<application type=\"Schema9\">" + ShellPath + "</application>"), null, Native("From"));

            Assert.Equal("Schema9", app.DefaultApplicationType);
            Assert.NotNull(manager.GetRegisteredApplicationDomain("From"));
            RestToken token = new RestToken(Program.DefaultUrl, null);
            app.ExecuteUrlRequest(ref token);
            Assert.Contains("App in domain From of process", Text(token.ResponseContent));
            manager.CloseApplication("From");
        }

        [Fact]
        public void OpenApplicationFrom_WithoutAName_GivesBackTheApplicationOpenedFromThatPath()
        {
            D4ApplicationManager manager = new D4ApplicationManager();
            void* config = Native("<application type=\"T1\">" + ShellPath + "</application>");
            // With no name, the application is registered under its path. A second open returns
            // the same object, and the loaded name is the path upper-cased.
            ID4Application first = manager.OpenApplicationFrom(config, null, null);
            try
            {
                Assert.Same(first, manager.OpenApplicationFrom(config, null, null));
                Assert.Same(first, manager.GetRegisteredApplicationDomain(ShellPath));
                Assert.Equal(new[] { ShellPath.ToUpper() }, manager.GetLoadedApplicationNames());
                RestToken token = new RestToken(Program.DefaultUrl, null);
                Assert.Equal(0, first.ExecuteUrlRequest(ref token));
                // The reply names Schema1 even though the config's type is T1.
                Assert.Contains("type=Schema1 name=MyTable params=7", Text(token.ResponseContent));
            }
            finally
            {
                manager.CloseAllApplications();
            }
        }

        [Fact]
        public void CallServicePipe_InstallsThePlugInAndAsksItsPipeServer()
        {
            D4ApplicationManager manager = new D4ApplicationManager();
            // Registers Program's install callback; the closing part of this test shows that
            // without it the plug-in cannot start.
            Program.SetInstallAssemblyCallBack(manager);
            short status;
            string headers;
            byte[] content;
            int length;

            // Called with true, the request gets 404; with false it succeeds and the plug-in file
            // is found installed under Apps/Shell.exe.
            manager.CallServicePipe(true, Program.DefaultUrl, "", "", out status, out headers, out content, out length);
            Assert.Equal(404, status);

            manager.CallServicePipe(false, Program.DefaultUrl, "", "", out status, out headers, out content, out length);
            Assert.Equal(200, status);
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Apps", "Shell.exe", "Shell.exe")));
            Assert.Equal("App in domain Shell.exe of process " + Process.GetCurrentProcess().Id + ": type=Schema1 name=MyTable params=7", Text(content));
            // length matches the content length, and headers carry the plain-text content type.
            Assert.Equal(content.Length, length);
            Assert.Contains("Value=\"text/plain; charset=UTF-8\"", headers);
            // Closed through the AppDomain the manager registered under Shell.exe.
            manager.CloseApplication(manager.GetRegisteredSystemDomain("Shell.exe"));

            // Without the install callback the plug-in cannot start, and nothing stays registered.
            D4ApplicationManager uninstalled = new D4ApplicationManager();
            uninstalled.CallServicePipe(false, "http://localhost/App/ROH?operation=A*B&assembly=Missing", "", "", out status, out headers, out content, out length);
            Assert.Equal(404, status);
            Assert.Empty(uninstalled.GetLoadedApplicationNames());
        }

        [Fact]
        public void CallService_RunsThePlugInWithRest()
        {
            D4ApplicationManager manager = new D4ApplicationManager();
            Program.SetInstallAssemblyCallBack(manager);

            manager.CallService(Program.DefaultUrl, "", "");

            // The REST run leaves 0 in the domain's "-rest" data. Closing by "Shell" shows the
            // name can be given without .exe.
            Assert.Equal(0, manager.GetRegisteredSystemDomain("Shell.exe").GetData("-rest"));
            manager.CloseApplication("Shell");
        }

        [Fact]
        public void CallProcessPipe_AsksTheStartedProcess_WhichItsInterruptedThreadKills()
        {
            D4ApplicationManager manager = new D4ApplicationManager();
            short status;
            string headers;
            byte[] content;
            int length;

            manager.CallProcessPipe(Program.DefaultUrl, "", "", out status, out headers, out content, out length);
            // The first call is expected to get 404, so the loop retries every 250 ms for up to 40
            // tries, about ten seconds.
            Assert.Equal(404, status);
            for (int attempt = 0; attempt < 40 && status == 404; attempt++)
            {
                Thread.Sleep(250);
                manager.CallProcessPipe(Program.DefaultUrl, "", "", out status, out headers, out content, out length);
            }

            Assert.Equal(200, status);
            int processId = int.Parse(Regex.Match(Text(content), "of process (\\d+): type=Schema1 name=MyTable").Groups[1].Value);
            // A different process id shows the plug-in ran outside this process.
            Assert.NotEqual(Process.GetCurrentProcess().Id, processId);
            // The process holds the name, and it has no domain for the in-domain calls.
            manager.CallService(Program.DefaultUrl, "", "");
            manager.CallServicePipe(false, Program.DefaultUrl, "", "", out status, out headers, out content, out length);
            Assert.Equal(404, status);
            Thread processThread = manager.GetRegisteredProcess("Shell.exe");
            // The manager keeps a thread for the process. Interrupting it kills the process, so
            // looking up the id afterwards throws ArgumentException.
            processThread.Interrupt();
            Assert.True(processThread.Join(10000));
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(processId));
            manager.CloseApplication("Shell");
            Assert.Null(manager.GetRegisteredProcess("Shell"));
        }

        [Fact]
        public void Lookups_AndEveryCloseApplicationForm()
        {
            D4ApplicationManager manager = new D4ApplicationManager();
            foreach (string name in new[] { "First", "Second", "Third", "Fourth" })
            {
                Assert.NotNull(manager.OpenApplicationFrom(ShellPath, 0, name));
            }

            // Names are stored upper-cased, in the order opened.
            Assert.Equal(new[] { "FIRST", "SECOND", "THIRD", "FOURTH" }, manager.GetLoadedApplicationNames());
            // Lookups ignore case and accept a ".exe" suffix, while the domain keeps the name's
            // original case as FriendlyName.
            Assert.NotNull(manager.GetRegisteredApplicationDomain("first.exe"));
            Assert.NotNull(manager.GetRegisteredApplicationDomain(Native("second")));
            Assert.Equal("First", manager.GetRegisteredSystemDomain("FIRST").FriendlyName);
            // An application opened in a domain has no registered process.
            Assert.Null(manager.GetRegisteredProcess("First"));
            Assert.Null(manager.GetRegisteredApplicationDomain("Fifth"));

            // One close by name, one by AppDomain and one by native string, each removing one
            // application.
            manager.CloseApplication("first");
            manager.CloseApplication(manager.GetRegisteredSystemDomain("Second"));
            manager.CloseApplication(Native("third"));
            Assert.Equal(new[] { "FOURTH" }, manager.GetLoadedApplicationNames());
            manager.CloseAllApplications();
            Assert.Empty(manager.GetLoadedApplicationNames());
        }
    }
}
