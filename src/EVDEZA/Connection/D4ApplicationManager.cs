/*
 * Hosts separate applications for a native caller over COM, each in its own AppDomain, in a thread
 * that starts an external process, or behind a named pipe, and keeps them all in one dictionary
 * keyed by upper-cased name. REST-style calls build a RestToken from the URL and body, and open or
 * reuse the application named by its OperationAssembly. They then either execute that assembly
 * with "-rest" arguments, or send the token over a D4Connection pipe and copy back the status,
 * header XML and content bytes. The pointer-based entry points read strings as Unicode or ANSI, as
 * UnicodeMode says, and return strings allocated in COM task memory. Applications are found
 * through GetRegisteredKey and closed by unloading their domain and dropping the entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.Remoting;
using System.Linq;
using System.Xml;
using System.IO;
using System.Threading;

using System.Text;

namespace EVDEZA.Connection
{
    [Guid("F918116D-2E9C-4B02-B18F-4B767BF991EF")]
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class D4ApplicationManager : ID4ApplicationManager
    {
        /// <summary>
        /// One registry entry. playerDomain is the object handed back to callers, either a
        /// D4Application proxy or a bare marker object. systemDomain is the AppDomain that is
        /// unloaded on close. processThread is set only for entries made by RegisterProcess.
        /// </summary>
        private struct DotNetPlayerApplicationContext
        {
            public object playerDomain;
            public AppDomain systemDomain;
            public Thread processThread;
        }

        /// <summary>
        /// Native function called by SetupAppDomain with the assembly name as a task-memory string;
        /// it stays null until SetInstallAssemblyCallBack runs, and then the call is skipped.
        /// </summary>
        private InstallAssemblyCallBack installAssemblyCallBack;

        #region String Marshalling für .Net Framework 2.0

        /// <summary>
        /// Returns null for a null pointer; otherwise it reads a null-terminated string as UTF-16
        /// or ANSI. The initial empty string is overwritten on every path.
        /// </summary>
        public static unsafe string CreateString(void* unsafeString, bool isUnicode)
        {
            string marshaledString = string.Empty;
            if (new IntPtr(unsafeString) == IntPtr.Zero)
            {
                marshaledString = null;
            }
            else
            {
                IntPtr ptr = new IntPtr(unsafeString);
                if (isUnicode)
                {
                    marshaledString = Marshal.PtrToStringUni(ptr);
                }
                else
                {
                    marshaledString = Marshal.PtrToStringAnsi(ptr);
                }
            }
            return marshaledString;
        }

        /// <summary>
        /// Copies value into COM task memory as UTF-16 or ANSI. The receiver owns the block and
        /// must free it with the matching task-memory free.
        /// </summary>
        public static unsafe void* CreateTCharString(string value, bool isUnicode)
        {
            IntPtr ptr;

            if (isUnicode)
            {
                ptr = Marshal.StringToCoTaskMemUni(value);
            }
            else
            {
                ptr = Marshal.StringToCoTaskMemAnsi(value);
            }

            return ptr.ToPointer();
        }

        /// <summary>
        /// Copies the bytes into HGlobal memory owned by the caller. Null input, or a failed copy
        /// (after the block is freed), gives a null pointer. The length is not returned, so the
        /// caller must already know it.
        /// </summary>
        public static unsafe void* CreateByteArrayPtr(byte[] value)
        {
            IntPtr ptr = IntPtr.Zero;

            if (value != null)
            {
                ptr = Marshal.AllocHGlobal(value.Length);
                try
                {
                    Marshal.Copy(value, 0, ptr, value.Length); 
                }
                catch
                {
                    Marshal.FreeHGlobal(ptr);
                    ptr = IntPtr.Zero;
                }
            }

            return ptr.ToPointer();
        }

        #endregion String Marshalling für .Net Framework 2.0

        /// <summary>
        /// Defaults to Unicode, and decides the encoding for the pointer-to-string conversions and
        /// the strings returned as pointers by the instance methods.
        /// </summary>
        private bool unicodeMode = true;

        public bool UnicodeMode
        {
            get
            {
                return unicodeMode;
            }
            set
            {
                unicodeMode = value;
            }
        }

        /// <summary>
        /// Folder of the executing assembly; the Apps paths are built under it.
        /// </summary>
        private string ApplicationPath
        {
            get
            {
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }

        public D4ApplicationManager()
        {
            // Attached once per instance. OpenApplication and OpenApplicationFrom re-attach it
            // with a remove first, so it is not stacked.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OpenApplication_AssemblyResolve);
        }

        private string GetAssemblyPath(string assemblyName)
        {
            // Both paths are normalised so ".." segments are resolved before the check.
            string appsPath = Path.GetFullPath(ApplicationPath + "\\Apps\\");
            string assemblyPath = Path.GetFullPath(appsPath + assemblyName + "\\");
            // Rejects names that resolve to the Apps folder itself or outside it. An empty name
            // normalises to Apps and fails the length test. "..\Other" becomes a sibling of Apps
            // and fails the prefix test.
            if (assemblyPath.Length <= appsPath.Length || !assemblyPath.StartsWith(appsPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The assembly name does not denote a folder inside the Apps directory.", "assemblyName");
            }

            // Returns the unnormalised form ending in a backslash, which callers append file names
            // to.
            return ApplicationPath + "\\Apps\\" + assemblyName + "\\";
        }

        private string GetShadowPath(string assemblyName)
        {
            return GetAssemblyPath(assemblyName) + "\\Shadow";
        }

        private string GetAssemblyFullFileName(string assemblyName)
        {
            // The file takes the folder's own name, e.g. "Foo.exe" gives Apps\Foo.exe\Foo.exe.
            return GetAssemblyPath(assemblyName) + assemblyName;
        }

        private string GetConfigFileName(string assemblyName)
        {
            return GetAssemblyFullFileName(assemblyName) + ".config";
        }

        private string GetApplicationDomainName(string assemblyName)
        {
            // Key form used for domain names, pipe names and registry entries. Only the last
            // extension is dropped: "foo.exe" becomes "FOO" and "a.b.exe" becomes "A.B".
            return Path.GetFileNameWithoutExtension(assemblyName).ToUpper();
        }

        public void SetInstallAssemblyCallBack(IntPtr assemblyCallBackPtr)
        {
            // The pointer must be a native function matching the InstallAssemblyCallBack
            // signature; it replaces any earlier callback.
            installAssemblyCallBack = (InstallAssemblyCallBack)Marshal.GetDelegateForFunctionPointer(assemblyCallBackPtr, typeof(InstallAssemblyCallBack));
        }

        /// <summary>
        /// Maps an assembly name to the file written by InstallAssembly. SetupAppDomain drops the
        /// entry when it wipes that folder.
        /// </summary>
        private Dictionary<string, string> installedAssembly = new Dictionary<string, string>();

        public void CallService(string serviceUrl, string serviceBody, string serviceHeaders)
        {
            // OperationAssembly names the application, and OpenApplication is asked not to start a
            // server.
            RestToken token = new RestToken(serviceUrl, serviceBody);
            object app = OpenApplication(token, false);

            if (app != null)
            {
                // A non-null result from OpenApplication means a domain is registered under this
                // name, so this lookup finds it.
                AppDomain appDomain = GetRegisteredSystemDomain(token.OperationAssembly);

                // Runs the assembly's entry point inside that domain with "-rest" and the raw
                // request. The call returns when the entry point does, and nothing is read back.
                appDomain.ExecuteAssemblyByName(Path.GetFileNameWithoutExtension(token.OperationAssembly), null, new string[] { "-rest", serviceUrl, serviceBody, serviceHeaders });
            }
        }

        public void CallServicePipe(bool processMode, string serviceUrl, string serviceBody, string serviceHeaders, out short responseStatus, out string responseHeader, out byte[] responseBytes, out int responseBytesLenght)
        {
            // These defaults are what the caller gets when processMode is set, when no application
            // opens, or when the pipe cannot be connected.
            responseStatus = 404;
            responseHeader = string.Empty;
            responseBytes = null;
            responseBytesLenght = 0;

            if (!processMode)
            {
                RestToken token = new RestToken(serviceUrl, serviceBody);
                // With startServer true, a newly created domain runs its entry point with
                // "-server" and the pipe name; an already registered domain is reused as it is.
                object app = OpenApplication(token, true);

                if (app != null)
                {
                    AppDomain appDomain = GetRegisteredSystemDomain(token.OperationAssembly);
                    // The pipe name is the domain's ApplicationName, the same value passed after
                    // "-server", e.g. "FOO" for "foo.exe".
                    string pipeName = appDomain.SetupInformation.ApplicationName;

                    // A fresh token is sent. The response fields read below come from it after
                    // SendMessage returns it by ref.
                    RestToken newToken = new RestToken(serviceUrl, serviceBody);

                    D4Connection d4Conn = new D4Connection(pipeName);
                    if (d4Conn.TryConnect())
                    {
                        d4Conn.SendMessage(ref newToken);
                        d4Conn.Close();
                        responseStatus = (short)newToken.ResponseStatusCode;
                        responseHeader = newToken.GetHeaderResponseDictionaryXml();
                        responseBytes = newToken.ResponseContent;
                        responseBytesLenght = responseBytes == null ? 0 : responseBytes.Length;
                    }
                }
            }
        }

        public void CallProcessPipe(string serviceUrl, string serviceBody, string serviceHeaders, out short responseStatus, out string responseHeader, out byte[] responseBytes, out int responseBytesLenght)
        {
            responseStatus = 404;
            responseHeader = string.Empty;
            responseBytes = null;
            responseBytesLenght = 0;

            RestToken token = new RestToken(serviceUrl, serviceBody);
            // On first use this starts the process and returns null, so that call keeps the 404
            // defaults. Later calls find the registered thread and send the message.
            object app = OpenApplicationProcess(token, true);

            if (app != null)
            {
                // The process was started with "-server" and this same name, so the two ends agree
                // on the pipe.
                string pipeName = GetApplicationDomainName(token.OperationAssembly);

                RestToken newToken = new RestToken(serviceUrl, serviceBody);

                D4Connection d4Conn = new D4Connection(pipeName);
                if (d4Conn.TryConnect())
                {
                    d4Conn.SendMessage(ref newToken);
                    d4Conn.Close();
                    responseStatus = (short)newToken.ResponseStatusCode;
                    responseHeader = newToken.GetHeaderResponseDictionaryXml();
                    responseBytes = newToken.ResponseContent;
                    responseBytesLenght = responseBytes == null ? 0 : responseBytes.Length;
                }
            }
        }

        /// <summary>
        /// The order matters: the folder is wiped and recreated before the install callback runs,
        /// so files written by the callback survive. Any failure is passed on to the caller.
        /// </summary>
        private unsafe AppDomainSetup SetupAppDomain(RestToken token)
        {
            AppDomainSetup setup = null;
            // Throws ArgumentException for names outside Apps; OpenApplication's catch turns that
            // into a null result.
            string assemblyPath = GetAssemblyPath(token.OperationAssembly);

            if (Directory.Exists(assemblyPath))
            {
                Directory.Delete(assemblyPath, true);
            }
            Directory.CreateDirectory(assemblyPath);
            // The wiped folder no longer holds what was installed there.
            installedAssembly.Remove(token.OperationAssembly);

            //save file
            if (installAssemblyCallBack != null)
            {
                // The name is passed in the current UnicodeMode encoding.
                installAssemblyCallBack(CreateTCharString(token.OperationAssembly, UnicodeMode));
            }

            //create the app domain
            setup = new AppDomainSetup();
            setup.ApplicationName = GetApplicationDomainName(token.OperationAssembly);
            setup.ApplicationBase = GetAssemblyPath(token.OperationAssembly);
            setup.PrivateBinPath = GetAssemblyPath(token.OperationAssembly);
            setup.PrivateBinPathProbe = GetAssemblyPath(token.OperationAssembly);
            setup.ShadowCopyFiles = "false"; //set to true on demand
            setup.ShadowCopyDirectories = GetAssemblyPath(token.OperationAssembly);
            // The cache folder sits under the assembly folder, so the next wipe removes it too.
            setup.CachePath = GetShadowPath(token.OperationAssembly);
            // The config is expected beside the assembly as its file name plus ".config", e.g.
            // Apps\Foo.exe\Foo.exe.config.
            setup.ConfigurationFile = GetConfigFileName(token.OperationAssembly);

            return setup;
        }

        public unsafe void InstallAssembly(string assemblyName, int* assemblyPtr, int assemblyLength)
        {
            // A null pointer or a length of zero or less is ignored without error.
            if (new IntPtr(assemblyPtr) != IntPtr.Zero && assemblyLength > 0)
            {
                string assemblyFileName = GetAssemblyFullFileName(assemblyName);
                SaveAssembly(assemblyPtr, assemblyLength, assemblyFileName);
                // A name can be recorded only once. SetupAppDomain removes it when it wipes the
                // folder, and that lets a later install add it again.
                installedAssembly.Add(assemblyName, assemblyFileName);
            }
        }

        /// <summary>
        /// Returns the registered entry when one exists, or null when a process holds the name,
        /// since it has no domain to run in. Otherwise it creates a domain and registers a fresh
        /// marker object, which is what callers get back as proof of a running application.
        /// </summary>
        private object OpenApplication(RestToken token, bool startServer)
        {
            object result = null;

            //check if app wird schon ausgeführt
            result = GetRegisteredApplicationDomain(token.OperationAssembly);

            if (result != null && GetRegisteredSystemDomain(token.OperationAssembly) == null)
            {
                result = null;
            }
            else if (result == null)
            {
                // app stays null. It is only passed to CloseDotNetPlayerDomain, which does not use
                // it.
                ID4Application app = null;
                AppDomain appDomain = null;     

                try
                {   
                    //create the app domain
                    AppDomainSetup setup = SetupAppDomain(token);
                    // The domain's friendly name is the raw OperationAssembly. Its
                    // ApplicationName, which serves as the registry key and pipe name, is the
                    // upper-cased name without extension.
                    appDomain = AppDomain.CreateDomain(token.OperationAssembly, null, setup);
                    appDomain.InitializeLifetimeService();

                    result = new object();

                    // Registration comes before the server starts, so a failure in the entry point
                    // is undone by the catch below.
                    RegisterApplicationContext(result, appDomain);
                 
                    if (startServer)
                    {
                        string pipeName = setup.ApplicationName;
                        // Blocks until the assembly's entry point returns.
                        appDomain.ExecuteAssemblyByName(Path.GetFileNameWithoutExtension(token.OperationAssembly), null, new string[] { "-server", pipeName });
                    }
                }
                catch (Exception)
                {
                    // Undoes any registration made above, under the domain's name; the domain is
                    // unloaded below. A null result tells callers nothing is running.
                    dotNetPlayerApplicationDictionary.Remove(GetApplicationDomainName(token.OperationAssembly));
                    CloseDotNetPlayerDomain(app, appDomain);
                    result = null;
                }
            }

            return result;
        }

        private object OpenApplicationProcess(RestToken token, bool startServer)
        {
            object result = null;

            //check if app wird schon ausgeführt
            result = GetRegisteredProcess(token.OperationAssembly);

            if (result == null)
            {
                string name = GetApplicationDomainName(token.OperationAssembly);

                // StartProcess runs on a new thread. The thread is registered under the
                // upper-cased name without extension, which GetRegisteredProcess finds on the next
                // call.
                Thread processThread = new Thread(new ParameterizedThreadStart(StartProcess));
                processThread.Start(token);

                RegisterProcess(name, processThread);
            }

            return result;
        }

        private void StartProcess(object o)
        {
            RestToken token = (RestToken)o;
            Core.Application.Shell.ProcessHandler processHandler = new Core.Application.Shell.ProcessHandler();

            string pipeName = GetApplicationDomainName(token.OperationAssembly);
            // Launches OperationAssembly as a command with "-server" and the same pipe name that
            // CallProcessPipe connects to.
            processHandler.ExecuteCmd(token.OperationAssembly, "-server " + pipeName);
        }

        public void AppliUnicodeMode(bool value)
        {
            UnicodeMode = value;
        }
       
        [ComVisible(false)]
        public unsafe string CreateString(void* unsafeString)
        {
            return CreateString(unsafeString, UnicodeMode);
        }

        /// <summary>
        /// Parses the config string, writes the raw assembly to Apps\&lt;name&gt;\ and loads a
        /// D4Application from it in a new shadow-copying domain. It then starts the application and
        /// returns the domain name as a task-memory string, or null on any failure.
        /// </summary>
        [ComVisible(false)]
        public unsafe void* OpenApplication(void* applicationConfigPrt, void* rawAssemblyPtr, int rawAssemblyPtrLength, void* parentHwnd) 
        { 
            void* result = null;

            //read the ApplicationConfig.xml
            string applicationConfig = CreateString(applicationConfigPrt);

            string assemblyFileName = string.Empty;
            string localPathName = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            string sharedShadowPath = localPathName + "\\Shadow";
            string applicationConfigFilePath = string.Empty;

            // The text is re-encoded with the system ANSI code page before the XML is parsed.
            MemoryStream ms = new MemoryStream(Encoding.Default.GetBytes(applicationConfig));
            XmlReader xmlReader = XmlReader.Create(ms);

            string domainName = string.Empty;

            // Only the first node read is checked. The root element must therefore be APPLICATION
            // with no declaration or whitespace before it, and the attributes are read from that
            // element.
            if (xmlReader.Read() && xmlReader.Name.ToUpperInvariant() == "APPLICATION")
            {
                if (xmlReader.MoveToAttribute("domainName"))
                {
                    domainName = xmlReader.Value;
                }

                if (xmlReader.MoveToAttribute("assemblyName"))
                {
                    // Only the file-name part is kept. If it has no .exe or .dll ending, ".dll" is
                    // appended: "Foo" becomes "Foo.dll" and "Foo.exe" stays as it is.
                    assemblyFileName = Path.GetFileName(xmlReader.Value);
                    if (!assemblyFileName.ToUpper().EndsWith(".EXE") && !assemblyFileName.ToUpper().EndsWith(".DLL"))
                    {
                        assemblyFileName += ".dll";
                    }
                }

                if (xmlReader.MoveToAttribute("configFileLocation"))
                {
                    // Used as a prefix of the config file name, so it needs a trailing separator:
                    // a folder "cfg\" with assembly Foo gives "cfg\Foo.config".
                    applicationConfigFilePath = xmlReader.Value;
                }
            }

            if (string.IsNullOrEmpty(domainName))
            {
                domainName = Path.GetFileNameWithoutExtension(assemblyFileName);
            }
            // Appends the current local time with separators and spaces removed, so opens in
            // different seconds get different names. The digits follow the culture's date format.
            domainName += DateTime.Now.ToString().Replace("\\", "").Replace("/", "").Replace(" ", "").Replace("-", "").Replace(":", "");

            ms.Close();
            ms.Dispose();

            D4Application app = null;
            AppDomain appDomain = null;

            try
            {
                //zunächst das file im Apps Verzeichnis erstellen.
                string assemblyFileNameWithoutExtension = Path.GetFileNameWithoutExtension(assemblyFileName);

                // The folder is named after the file without its extension, unlike
                // GetAssemblyPath, which uses the full name.
                string assemblyFileDir = localPathName + "\\Apps\\" + assemblyFileNameWithoutExtension + "\\";

                string assemblyFullLocationName = assemblyFileDir + assemblyFileName;

                string configFileName = applicationConfigFilePath + assemblyFileNameWithoutExtension + ".config";

                //save file
                try
                {
                    //create directory
                    Directory.CreateDirectory(assemblyFileDir);
                    // Errors while creating the folder or writing the file are ignored here.
                    SaveAssembly(rawAssemblyPtr, rawAssemblyPtrLength, assemblyFullLocationName);
                }
                catch (Exception) { }

                //create the app domain
                AppDomainSetup setup = new AppDomainSetup();
                setup.ApplicationName = domainName;
                setup.ApplicationBase = assemblyFileDir;
                setup.PrivateBinPath = assemblyFileDir;
                setup.PrivateBinPathProbe = assemblyFileDir;
                // Shadow copying is on, and every domain opened this way shares the Shadow cache
                // next to the executing assembly.
                setup.ShadowCopyFiles = "true";
                setup.ShadowCopyDirectories = assemblyFileDir;
                setup.CachePath = sharedShadowPath;
                setup.ConfigurationFile = configFileName;

                appDomain = AppDomain.CreateDomain(domainName, null, setup);
                appDomain.InitializeLifetimeService();

                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(OpenApplication_AssemblyResolve);
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OpenApplication_AssemblyResolve);

                // Creates D4Application inside the new domain from the saved assembly, named by
                // its file name without extension.
                object oApp = appDomain.CreateInstanceAndUnwrap(assemblyFileNameWithoutExtension, typeof(D4Application).FullName);

                // A transparent proxy shows that the object lives in the other domain; otherwise
                // the new domain is torn down.
                if (RemotingServices.IsTransparentProxy(oApp))
                {
                    result = CreateTCharString(domainName, UnicodeMode);

                    app = (D4Application)oApp;
                    app.ApplicationName = domainName;
                    app.UnicodeMode = UnicodeMode;

                    // Registered under domainName upper-cased; any entry with that name is closed
                    // first.
                    RegisterApplicationContext(app, appDomain);

                    // Starts the application with the full config text and the parent window
                    // handle.
                    app.StartApplication(applicationConfig, (int)parentHwnd);
 
                    // With shadow copying on, the domain loaded a cached copy, so the file in Apps
                    // can be removed.
                    File.Delete(assemblyFullLocationName);
                }
                else
                {
                    CloseApplication(domainName);
                    CloseDotNetPlayerDomain(app, appDomain);
                    result = null;
                }
            }
            catch (Exception)
            {
                // If registration was never reached, CloseApplication finds nothing; unloading the
                // domain covers that case.
                CloseApplication(domainName);
                CloseDotNetPlayerDomain(app, appDomain);
                result = null;
            }

            return result; 
        }

        /// <summary>
        /// Copies the given number of bytes from native memory and writes them to the file,
        /// replacing any existing one. It returns the file name, or an empty string when no name is
        /// given or the write fails. A length of zero writes an empty file.
        /// </summary>
        private unsafe string SaveAssembly(void* rawAssemblyPtr, int rawAssemblyPtrLength, string assemblyFileName)
        {
            string result = string.Empty;

            //save file
            byte[] rawAssembly = new byte[rawAssemblyPtrLength];
            IntPtr bp = new IntPtr(rawAssemblyPtr);
            System.Runtime.InteropServices.Marshal.Copy(bp, rawAssembly, 0, rawAssemblyPtrLength);
            
            if (rawAssembly != null && !string.IsNullOrEmpty(assemblyFileName))
            {
                try
                {
                    using (FileStream fs = new FileStream(assemblyFileName, FileMode.Create))
                    {
                        fs.Write(rawAssembly, 0, rawAssemblyPtrLength);
                    }

                    result = assemblyFileName;
                }
                catch (Exception) { }
            }

            return result;
        }

        /// <summary>
        /// Reads the application type and the assembly path from the config, then opens that
        /// assembly through the string overload and records the type on the result.
        /// </summary>
        [ComVisible(false)]
        public unsafe ID4Application OpenApplicationFrom(void* applicationConfigPtr, void* parentHwnd,void* applicationNamePtr) 
        {
            ID4Application app = null;

            //read the ApplicationConfig.xml
            string assemblyFileName = string.Empty; 

            string applicationName = CreateString(applicationNamePtr);
            string applicationConfig = CreateString(applicationConfigPtr);

            MemoryStream ms = new MemoryStream(Encoding.Default.GetBytes(applicationConfig));
            XmlReader xmlReader = XmlReader.Create(ms);
            string applicationType = string.Empty;

            // The root's first child must be its text, e.g. <Application
            // type="x">Foo.dll</Application>, and that path is trimmed.
            if (xmlReader.Read() && xmlReader.Name.ToUpperInvariant() == "APPLICATION")
            {
                applicationType = xmlReader.GetAttribute("type");
                xmlReader.Read();
                assemblyFileName = xmlReader.Value.Trim();
            }

            ms.Close();
            ms.Dispose();

            // Without a name, the assembly path becomes the name. An entry already registered
            // under it upper-cased is returned instead of a second one being opened.
            if (string.IsNullOrEmpty(applicationName))
            {
                applicationName = assemblyFileName;
                if (dotNetPlayerApplicationDictionary.ContainsKey(applicationName.ToUpper()))
                {
                    return (ID4Application)dotNetPlayerApplicationDictionary[applicationName.ToUpper()].playerDomain;
                }
            }

            // With an explicit name a new domain is opened, and registering it closes any older
            // entry of that name.
            app = OpenApplicationFrom(assemblyFileName, (int)parentHwnd, applicationName);
            if (app != null)
            {
                app.DefaultApplicationType = applicationType;
            }

            return app; 
        }

        [ComVisible(false)]
        public ID4Application OpenApplicationFrom(string applicationAssemblyLocation, int parentHwnd, string applicationName)
        {
            // Uses the application assembly itself as the player assembly, and lets the default
            // config path apply.
            return OpenApplicationFrom(applicationAssemblyLocation, applicationAssemblyLocation, parentHwnd, applicationName, string.Empty);
        }
     
        [ComVisible(false)]
        public ID4Application OpenApplicationFrom(string applicationAssemblyLocation, string netPlayerAssemblyLocation, int parentHwnd, string applicationName, string configFile)
        {
            D4Application result = null;

            // Returns null without touching the registry when either file is missing.
            if (File.Exists(applicationAssemblyLocation) && File.Exists(netPlayerAssemblyLocation))
            {
                string localPath = System.IO.Path.GetDirectoryName(applicationAssemblyLocation);

                if (string.IsNullOrEmpty(configFile))
                {
                    // The default config is the assembly path plus ".config", e.g. Foo.exe.config.
                    configFile = applicationAssemblyLocation + ".config";
                }

                D4Application app = null;
                AppDomain appDomain = null;

                try
                {
                    AppDomainSetup setup = new AppDomainSetup();
                    setup.ApplicationName = applicationName;
                    setup.ApplicationBase = localPath; 
                    setup.PrivateBinPath = localPath;
                    setup.PrivateBinPathProbe = localPath;
                    setup.ShadowCopyFiles = "true";
                    setup.ShadowCopyDirectories = localPath;
                    // Each such domain keeps its shadow cache in a Shadow folder next to the
                    // application assembly.
                    setup.CachePath = localPath + "\\Shadow";
                    setup.ConfigurationFile = configFile;

                    appDomain = AppDomain.CreateDomain(applicationName, null, setup);
                    appDomain.InitializeLifetimeService();

                    AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(OpenApplication_AssemblyResolve);
                    AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OpenApplication_AssemblyResolve);

                    string netPlayerName = Path.GetFileNameWithoutExtension(netPlayerAssemblyLocation);
                    // D4Application is created from the player assembly, named by its file name
                    // without extension, inside the new domain.
                    object oApp = appDomain.CreateInstanceAndUnwrap(netPlayerName, typeof(D4Application).FullName);
                    app = (D4Application)oApp;
                    app.ApplicationName = applicationName;

                    // The check runs after the cast, so an object of another type fails at the
                    // cast and reaches the catch.
                    if (RemotingServices.IsTransparentProxy(app))
                    {
                        app.LoadAssembly(applicationAssemblyLocation, parentHwnd, false, string.Empty);
                        result = app;
                        result.UnicodeMode = UnicodeMode;

                        // Registration comes after LoadAssembly, so a failing load leaves no entry
                        // to undo.
                        RegisterApplicationContext(app, appDomain);
                    }
                    else
                    {
                        CloseApplication(applicationName);
                        CloseDotNetPlayerDomain(app, appDomain);
                        result = null;
                    }
                }
                catch (Exception)
                {
                    CloseApplication(applicationName);
                    CloseDotNetPlayerDomain(app, appDomain);
                    result = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Answers every failed resolve in this domain with the executing assembly, whatever name
        /// was requested.
        /// </summary>
        private System.Reflection.Assembly OpenApplication_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return System.Reflection.Assembly.GetExecutingAssembly();
        }
                     
        /// <summary>
        /// Registry of open applications keyed by upper-cased name. Domain entries use their
        /// ApplicationName, and process entries use the name without extension.
        /// </summary>
        Dictionary<string, DotNetPlayerApplicationContext> dotNetPlayerApplicationDictionary = new Dictionary<string, DotNetPlayerApplicationContext>();

        /// <summary>
        /// Replaces any entry of the same name by closing it first, which unloads its domain. A
        /// null domain registers nothing.
        /// </summary>
        private void RegisterApplicationContext(object playerDomain, AppDomain systemDomain)
        {
            if (systemDomain != null)
            {
                string applicationName = systemDomain.SetupInformation.ApplicationName.ToUpper();

                if (dotNetPlayerApplicationDictionary.ContainsKey(applicationName))
                {
                    CloseApplication(applicationName);
                }

                DotNetPlayerApplicationContext applicationContext = new DotNetPlayerApplicationContext();
                applicationContext.playerDomain = playerDomain;
                applicationContext.systemDomain = systemDomain;

                dotNetPlayerApplicationDictionary.Add(applicationName, applicationContext);
            }
        }

        /// <summary>
        /// Keys are used as given, so the caller passes the upper-cased name. A fresh object fills
        /// playerDomain so the name also shows through GetRegisteredApplicationDomain, while
        /// systemDomain stays null.
        /// </summary>
        private void RegisterProcess(string applicationName, Thread processThread)
        {
            if (processThread != null)
            {
                DotNetPlayerApplicationContext applicationContext = new DotNetPlayerApplicationContext();
                applicationContext.playerDomain = new object();
                applicationContext.processThread = processThread;

                dotNetPlayerApplicationDictionary.Add(applicationName, applicationContext);
            }
        }

        /// <summary>
        /// Liefert zurück ob die Application(appName) schon aktiv ist,und gibt die ApplicationDomainName zurück
        /// </summary>
        /// <param name="applicationNamePtr">der Name der ausgeführte Application</param>
        /// <returns>gibt NULL, wenn appName nicht aktive ist</returns>
        [ComVisible(false)]
        public unsafe ID4Application GetRegisteredApplicationDomain(void* applicationNamePtr)
        {
            // Upper-cases the name, then uses the same lookup as the string overload.
            string applicationName = CreateString(applicationNamePtr).ToUpper();

            return (ID4Application)GetRegisteredApplicationDomain(applicationName);
        }

        /// <summary>
        /// A name registered as given (a path, or a name with dots) is found as it is; otherwise the
        /// key drops the extension and upper-cases, so "foo.exe" and "FOO" find the same entry.
        /// </summary>
        private string GetRegisteredKey(string applicationName)
        {
            return dotNetPlayerApplicationDictionary.ContainsKey(applicationName.ToUpper()) ? applicationName.ToUpper() : GetApplicationDomainName(applicationName);
        }

        [ComVisible(false)]
        public object GetRegisteredApplicationDomain(string applicationName)
        {
            object result = null;

            applicationName = GetRegisteredKey(applicationName);

            if (dotNetPlayerApplicationDictionary.ContainsKey(applicationName))
            {
                // The player object, or null when nothing is registered under the key.
                result = dotNetPlayerApplicationDictionary[applicationName].playerDomain;
            }

            return result;
        }

        [ComVisible(false)]
        public Thread GetRegisteredProcess(string applicationName)
        {
            Thread result = null;

            applicationName = GetRegisteredKey(applicationName);

            if (dotNetPlayerApplicationDictionary.ContainsKey(applicationName))
            {
                // Null for domain entries, which have no thread.
                result = dotNetPlayerApplicationDictionary[applicationName].processThread;
            }

            return result;
        }
       
        [ComVisible(false)]
        public AppDomain GetRegisteredSystemDomain(string applicationName)
        {
            AppDomain result = null;

            applicationName = GetRegisteredKey(applicationName);

            if (dotNetPlayerApplicationDictionary.ContainsKey(applicationName))
            {
                // Null for process entries, which have no domain.
                result = dotNetPlayerApplicationDictionary[applicationName].systemDomain;
            }

            return result;
        }

        [ComVisible(false)]
        public void CloseAllApplications()
        {
            // Keys are copied first because CloseApplication removes entries during the loop.
            string[] keys = dotNetPlayerApplicationDictionary.Keys.ToArray();
            foreach (string key in keys)
            {
                CloseApplication(key);
            }
        }

        /// <summary>
        /// Compares the name against the name stored on each D4Application, ignoring case. Only the
        /// first match is closed, and marker entries never match.
        /// </summary>
        public unsafe void CloseApplication(void* dotNetPlayerDomainName)
        {
            string applicationName = CreateString(dotNetPlayerDomainName);

            string[] keys = dotNetPlayerApplicationDictionary.Keys.ToArray();
            foreach (string key in keys)
            {
                DotNetPlayerApplicationContext applicationContext = dotNetPlayerApplicationDictionary[key];
                D4Application player = applicationContext.playerDomain as D4Application;
                if (player != null && player.ApplicationName.ToUpper() == applicationName.ToUpper())
                {
                    // Closing goes through the domain's ApplicationName, which is the registry
                    // key.
                    CloseApplication(applicationContext.systemDomain);
                    return;
                }
            }
        }

        [ComVisible(false)]
        public void CloseApplication(AppDomain domain)
        {
            if (domain != null)
            {
                CloseApplication(domain.SetupInformation.ApplicationName);
            }
        }

        [ComVisible(false)]
        public void CloseApplication(string applicationName)
        {
            // Null or empty names are ignored. Other names are upper-cased but keep any extension,
            // so "foo.exe" does not find the key "FOO".
            if (!string.IsNullOrEmpty(applicationName))
            {
                applicationName = applicationName.ToUpper();

                if (dotNetPlayerApplicationDictionary.ContainsKey(applicationName))
                {
                    DotNetPlayerApplicationContext applicationContext = dotNetPlayerApplicationDictionary[applicationName];
                    // The domain is unloaded before the entry is dropped, so if Unload throws, the
                    // entry stays.
                    CloseDotNetPlayerDomain(applicationContext.playerDomain, applicationContext.systemDomain);
                    dotNetPlayerApplicationDictionary.Remove(applicationName);
                }
            }
        }

        /// <summary>
        /// Only the AppDomain is unloaded and the player object is not used. Process entries, which
        /// have no domain, leave their thread running.
        /// </summary>
        private void CloseDotNetPlayerDomain(object dotNetPlayerDomain, AppDomain appDomain)
        {
            if (appDomain != null)
            {
                AppDomain.Unload(appDomain);
            }
        }

        [ComVisible(false)]
        public List<string> GetLoadedApplicationNames()
        {
            List<string> result = new List<string>();

            // Returns the upper-cased keys, not the names as they were given.
            foreach (string key in dotNetPlayerApplicationDictionary.Keys)
            {
                result.Add(key);
            }

            return result;
        }
    }
}
