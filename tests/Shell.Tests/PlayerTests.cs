/*
 * xUnit tests drive a D4Application through its URL-request and service paths, the pointer-based
 * request call, loading and saving an assembly from memory, startup from an XML settings string,
 * static-property access and type lookup. Every test reuses the same Shell bytes, and several read
 * or set HostInfos statics, which are process-wide. A value one test sets, such as HostLocation or
 * HostLogin, is still set when later tests run. The pointer-based calls get their input from
 * CoTaskMem strings, ManagerTests.Native or Program.CopyToLowMemory addresses cast to int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using EVDEZA.Connection;
using Xunit;

namespace Shell.Tests
{
    /// <summary>
    /// The player in the test's own domain: pointers cannot cross domains here.
    /// </summary>
    public unsafe class PlayerTests
    {
        /// <summary>
        /// Read once for the class; every load and save test uses the same array, and the save test
        /// checks the written file byte for byte against it.
        /// </summary>
        private static readonly byte[] Shell = File.ReadAllBytes(ManagerTests.ShellPath);

        [Fact]
        public void ExecuteUrlRequestAndExecuteService_ReachTheServerFoundInHostLocation()
        {
            // HostLocation is set before the player is built so the player can find the server
            // there. It is static and stays set for later tests.
            HostInfos.HostLocation = AppDomain.CurrentDomain.BaseDirectory;
            D4Application player = new D4Application();

            RestToken token = new RestToken(Program.DefaultUrl, null);
            Assert.Equal(0, player.ExecuteUrlRequest(ref token));
            Assert.Contains("type=Schema1 name=MyTable params=7", ManagerTests.Text(token.ResponseContent));

            // The operation value holds a type and a name joined by '*', and the response is
            // expected to echo them as type=Other name=Name.
            RestToken service = new RestToken("http://localhost/App/ROH?operation=Other*Name", null);
            Assert.Equal(0, player.ExecuteService(service));
            Assert.Contains("type=Other name=Name", ManagerTests.Text(service.ResponseContent));
        }

        [Fact]
        public void ExecuteUrlRequestCom_InUnicodeAndAnsiMode()
        {
            D4Application player = new D4Application();
            string xml = new RestToken(Program.DefaultUrl, null).ConvertToXmlMessage(Encoding.UTF8);
            void* content, contentType, headers;
            int size, status;
            // Each pass sets the string mode first, then marshals the XML to match: Unicode for
            // true, ANSI for false.
            foreach (bool unicode in new[] { true, false })
            {
                player.AppliUnicodeMode(unicode);
                IntPtr message = unicode ? Marshal.StringToCoTaskMemUni(xml) : Marshal.StringToCoTaskMemAnsi(xml);

                // Content comes back as a raw pointer plus a byte count, so it is copied by size.
                // The content type and headers are read as ANSI strings.
                Assert.Equal(0, player.ExecuteUrlRequestCom(message.ToPointer(), out content, out size, out contentType, out status, out headers));

                byte[] bytes = new byte[size];
                Marshal.Copy(new IntPtr(content), bytes, 0, size);
                Assert.Contains("type=Schema1 name=MyTable params=7", ManagerTests.Text(bytes));
                Assert.Equal(200, status);
                Assert.Equal("text/plain; charset=UTF-8", Marshal.PtrToStringAnsi(new IntPtr(contentType)));
                Assert.Contains("Name=\"Content-type\"", Marshal.PtrToStringAnsi(new IntPtr(headers)));
                // The three returned buffers go back through the player, and the message buffer is
                // freed, on every pass.
                player.EndExecuteUrlRequestCom(content, contentType, headers);
                Marshal.FreeCoTaskMem(message);
            }

            player.AppliUnicodeMode(true);
            // An empty message must fail with -1 and leave all three output pointers null, so
            // there is nothing to release afterwards.
            Assert.Equal(-1, player.ExecuteUrlRequestCom(ManagerTests.Native(string.Empty), out content, out size, out contentType, out status, out headers));
            Assert.True(content == null && contentType == null && headers == null);
        }

        [Fact]
        public void LoadAssemblyFromBytes_SwitchesToDynamicMode()
        {
            D4Application player = new D4Application();

            // The name passed differs from the assembly's own name. The next check confirms no
            // Shell.dll was written to the base directory.
            Assert.Equal(0, player.LoadAssembly((int)Program.CopyToLowMemory(Shell), Shell.Length, 0, "Any.dll", true, string.Empty));

            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shell.dll")));
            RestToken token = new RestToken(Program.DefaultUrl, null);
            Assert.Equal(0, player.ExecuteUrlRequest(ref token));
            Assert.Contains("type=Schema1", ManagerTests.Text(token.ResponseContent));
            // ExecuteService only uses the typed server, which dynamic mode leaves unset.
            RestToken service = new RestToken(Program.DefaultUrl, null);
            Assert.Equal(0, player.ExecuteService(service));
            Assert.Null(service.ResponseContent);

            // A server found before the switch stays the typed one, and requests still reach it.
            D4Application typed = new D4Application();
            typed.ExecuteService(new RestToken(Program.DefaultUrl, null));
            typed.LoadAssembly((int)Program.CopyToLowMemory(Shell), Shell.Length, 0, "Any.dll", true, string.Empty);
            RestToken afterSwitch = new RestToken(Program.DefaultUrl, null);
            Assert.Equal(0, typed.ExecuteUrlRequest(ref afterSwitch));
            Assert.Contains("type=Schema1", ManagerTests.Text(afterSwitch.ResponseContent));
        }

        [Fact]
        public void SaveAssembly_NamesTheFileAfterTheAssembly()
        {
            // A folder with a fresh GUID name keeps this test's output apart from other runs.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            D4Application player = new D4Application();
            int address = (int)Program.CopyToLowMemory(Shell);

            string saved = player.SaveAssembly(address, Shell.Length, Path.Combine(folder, "Any.dll"));

            // The expected path uses a backslash, so this check assumes Windows path separators.
            Assert.Equal(folder + "\\Shell.dll", saved);
            Assert.Equal(Shell, File.ReadAllBytes(Path.Combine(folder, "Shell.dll")));
            // A target folder that does not exist makes SaveAssembly return an empty string.
            Assert.Equal(string.Empty, player.SaveAssembly(address, Shell.Length, Path.Combine(folder, "missing", "Any.dll")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StartApplication_FillsHostInfos_AndOpensStaticProperties()
        {
            D4Application player = new D4Application();
            Assert.Null(player.GetPropertyStaticValue("EVDEZA.Connection.HostInfos", "HostLogin"));

            // The root element here is lowercase "application", and the test expects HostLogin not
            // to take the value given in it.
            player.StartApplication("<?xml version=\"1.0\"?><application currentUserLogin=\"unread\"/>", 0);
            Assert.NotEqual("unread", HostInfos.HostLogin);
            player.StartApplication("<Application databaseConnectionString=\"Data Source=db\" currentUserLogin=\"jdoe\"/>", 0);
            Assert.Equal("Data Source=db", HostInfos.HostFullConnectionString);
            Assert.Equal("jdoe", player.GetPropertyStaticValue("EVDEZA.Connection.HostInfos", "HostLogin"));

            // The setter takes native string pointers, while the getter takes managed strings.
            player.SetPropertyStaticValue(ManagerTests.Native("EVDEZA.Connection.HostInfos"), ManagerTests.Native("HostLogin"), ManagerTests.Native("other"));
            Assert.Equal("other", HostInfos.HostLogin);
        }

        [Fact]
        public void LoadType_CachesOnlyFoundTypesAskedToBeCached()
        {
            D4Application player = new D4Application();
            // The private findedTypeList field is read by reflection so the cache contents can be
            // checked directly.
            IDictionary<string, Type> cache = (IDictionary<string, Type>)typeof(D4Application).GetField("findedTypeList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);

            Assert.Equal(typeof(App.AppServer), player.LoadType("AppServer", false));
            Assert.Empty(cache);
            Assert.Equal(typeof(App.AppServer), player.LoadType("AppServer", true));
            // A type that is not found returns null and is not cached, even when caching is asked
            // for.
            Assert.Null(player.LoadType("NoSuchType", true));
            Assert.Equal(new[] { "AppServer" }, cache.Keys);
        }
    }
}
