// Stand-in for the native shell that calls D4ApplicationManager (there is no COM here), and the plug-in
// that it opens: one exe that carries the player, the App server and this file.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using EVDEZA.Connection;

namespace Shell
{
    /// <summary>
    /// Plays both sides of the library. With arguments that start with "-" it is the plug-in, as the
    /// library starts it: -server PIPE, -rest URL BODY HEADERS, -hook HWNDHEX. Otherwise it is the
    /// native shell: its arguments are request URLs, and it opens itself as a plug-in.
    /// </summary>
    public static class Program
    {
        public const string DefaultUrl = "http://localhost/App/ROH?operation=Schema1*MyTable&id=7&assembly=Shell";

        /// <summary>
        /// Kept alive for as long as the manager may call its native pointer.
        /// </summary>
        private static InstallAssemblyCallBack installAssemblyCallBack;
        private static long nextLowAddress = 0x10000000;

        [DllImport("libc")]
        private static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0].StartsWith("-"))
            {
                RunPlugin(args);
            }
            else
            {
                RunShell(args.Length > 0 ? args : new string[] { DefaultUrl });
            }
        }

        private static void RunPlugin(string[] args)
        {
            switch (args[0])
            {
                case "-server":
                    new D4Application().InitRestApplication(args[1]);
                    break;
                case "-rest":
                    int result = new D4Application().CallService(args[1], args[2], args[3]);
                    AppDomain.CurrentDomain.SetData("-rest", result);
                    Console.WriteLine("plug-in -rest: CallService returned " + result);
                    break;
                case "-hook":
                    AppDomain.CurrentDomain.SetData("-hook", args[1]);
                    Console.WriteLine("plug-in -hook: started for window " + args[1]);
                    break;
            }
        }

        /// <summary>
        /// Copies bytes into memory below 2 GiB, for the player's methods that take an address as int.
        /// </summary>
        public static unsafe int* CopyToLowMemory(byte[] bytes)
        {
            IntPtr address = mmap(new IntPtr(Interlocked.Add(ref nextLowAddress, 0x1000000)), new UIntPtr((uint)bytes.Length), 3, 0x22, -1, IntPtr.Zero);
            if (address.ToInt64() <= 0 || address.ToInt64() >= int.MaxValue)
            {
                throw new OutOfMemoryException("No memory below 2 GiB.");
            }
            Marshal.Copy(bytes, 0, address, bytes.Length);
            return (int*)address;
        }

        /// <summary>
        /// Copies bytes into native memory wherever it lies, as a 64-bit native shell hands them to the manager.
        /// </summary>
        public static unsafe int* CopyToMemory(byte[] bytes)
        {
            IntPtr address = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, address, bytes.Length);
            return (int*)address;
        }

        /// <summary>
        /// The install callback hands this program's own bytes to InstallAssembly.
        /// </summary>
        public static unsafe void SetInstallAssemblyCallBack(ID4ApplicationManager manager)
        {
            installAssemblyCallBack = assemblyName =>
            {
                byte[] self = File.ReadAllBytes(typeof(Program).Assembly.Location);
                manager.InstallAssembly(Marshal.PtrToStringUni(new IntPtr(assemblyName)), CopyToMemory(self), self.Length);
            };
            manager.SetInstallAssemblyCallBack(Marshal.GetFunctionPointerForDelegate(installAssemblyCallBack));
        }

        private static void Print(string job, short status, byte[] content)
        {
            Console.WriteLine(job + ": " + status + " " + (content == null ? string.Empty : Encoding.UTF8.GetString(content)));
        }

        private static unsafe void RunShell(string[] urls)
        {
            ID4ApplicationManager manager = new D4ApplicationManager();
            SetInstallAssemblyCallBack(manager);
            short status;
            string headers;
            byte[] content;
            int length;
            foreach (string url in urls)
            {
                string name = Path.GetFileNameWithoutExtension(new RestToken(url, null).OperationAssembly);
                manager.CallServicePipe(false, url, string.Empty, string.Empty, out status, out headers, out content, out length);
                Print("CallServicePipe", status, content);
                manager.CallService(url, string.Empty, string.Empty);
                // The process is registered under the same name, so the domain is closed first.
                manager.CloseApplication(name);
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    manager.CallProcessPipe(url, string.Empty, string.Empty, out status, out headers, out content, out length);
                    if (status != 404)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }
                Print("CallProcessPipe", status, content);
                Thread process = manager.GetRegisteredProcess(name);
                process.Interrupt();
                process.Join();
                manager.CloseApplication(name);
            }

            string shellPath = typeof(Program).Assembly.Location;
            byte[] self = File.ReadAllBytes(shellPath);
            IntPtr config = Marshal.StringToCoTaskMemUni("<application domainName=\"ShellApp\" assemblyName=\"Shell.exe\"/>");
            void* opened = manager.OpenApplication(config.ToPointer(), CopyToMemory(self), self.Length, (void*)0x1A2B);
            string domainName = Marshal.PtrToStringUni(new IntPtr(opened));
            Console.WriteLine("OpenApplication: " + domainName);

            IntPtr fromConfig = Marshal.StringToCoTaskMemUni("<application type=\"Schema1\">" + shellPath + "</application>");
            IntPtr fromName = Marshal.StringToCoTaskMemUni("ShellFrom");
            ID4Application from = manager.OpenApplicationFrom(fromConfig.ToPointer(), null, fromName.ToPointer());
            Console.WriteLine("OpenApplicationFrom: DefaultApplicationType " + from.DefaultApplicationType);

            RestToken token = new RestToken(urls[0], null);
            manager.GetRegisteredApplicationDomain(fromName.ToPointer()).ExecuteUrlRequest(ref token);
            Print("ExecuteUrlRequest through ID4Application", (short)token.ResponseStatusCode, token.ResponseContent);
            Console.WriteLine("GetLoadedApplicationNames: " + string.Join(", ", manager.GetLoadedApplicationNames()));

            D4Application player = new D4Application();
            IntPtr xml = Marshal.StringToCoTaskMemUni(new RestToken(urls[0], null).ConvertToXmlMessage(Encoding.UTF8));
            void* contentPtr, contentTypePtr, headersPtr;
            int contentSize, responseStatusCode;
            player.ExecuteUrlRequestCom(xml.ToPointer(), out contentPtr, out contentSize, out contentTypePtr, out responseStatusCode, out headersPtr);
            content = new byte[contentSize];
            Marshal.Copy(new IntPtr(contentPtr), content, 0, contentSize);
            Print("ExecuteUrlRequestCom", (short)responseStatusCode, content);
            player.EndExecuteUrlRequestCom(contentPtr, contentTypePtr, headersPtr);

            manager.CloseApplication(opened);
            manager.CloseAllApplications();
            Console.WriteLine("GetLoadedApplicationNames after closing: " + manager.GetLoadedApplicationNames().Count);
            foreach (IntPtr text in new IntPtr[] { config, new IntPtr(opened), fromConfig, fromName, xml })
            {
                Marshal.FreeCoTaskMem(text);
            }
        }
    }
}
