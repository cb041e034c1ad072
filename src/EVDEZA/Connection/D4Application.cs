using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using EVDEZA.Connection.Reflection;
using System.Text;
using SylaRio.InterProcessComm;
using System.Diagnostics;

namespace EVDEZA.Connection
{
    /// <summary>
    /// Implements methods to interact with the EVDEZA API.
    /// </summary>
    [Serializable]
    public class D4Application : MarshalByRefObject, ID4Application
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static D4Application instance = null;
        /// <summary>
        /// Singleton instance accessor
        /// </summary>
        public static D4Application Instance
        {
            // Null until the first D4Application is constructed. Only that first instance is ever
            // returned.
            get { return D4Application.instance; }
        }


        #region OnMessage
        /// <summary>
        /// Assertion of availability of a message for all application
        /// </summary>
        public event DotNetPlayerDomainMessage OnMessage;

        /// <summary>
        /// Sending a messsage for all application.
        /// </summary>
        /// <param name="messageToken">Message to send.</param>
        public void SendMessage(MessageToken messageToken)
        {
            // Handlers run synchronously on the caller's thread, so an exception in a handler
            // reaches the sender. Null tokens are dropped.
            if (OnMessage != null && messageToken != null)
            {
                OnMessage(messageToken);
            }
        }
        #endregion

        #region OnTrace
        /// <summary>
        /// Assertion of availability of a trace for all application
        /// </summary>
        public event DotNetPlayerDomainTrace OnTrace;

        /// <summary>
        /// Sending a trace for all application.
        /// </summary>
        /// <param name="trace">Trace to send.</param>
        /// <param name="traceName">Name of the trace.</param>
        public void SendTrace(string trace, string traceName)
        {
            // Unlike the message and news senders, this passes a null trace or name through to the
            // handlers.
            if (OnTrace != null)
            {
                OnTrace(trace, traceName);
            }
        }
        #endregion

        #region OnNews
        /// <summary>
        /// Assertion of availability of a news for all application.
        /// </summary>
        public event DotNetPlayerDomainNews OnNews;

        /// <summary>
        /// Sending a news for all application.
        /// </summary>
        /// <param name="newsMessageToken">News to send.</param>
        public void SendNews(NewsMessageToken newsMessageToken)
        {
            if (OnNews != null && newsMessageToken != null)
            {
                OnNews(newsMessageToken);
            }
        }
        #endregion

        // Manage the requests
        #region EVDEZA Applicaion
        /// <summary>
        /// Save last loaded assembly location.
        /// </summary>
        private string savedAssemblyLocation = string.Empty;
        /// <summary>
        /// Assemblies and types loaded by PlayerCall.
        /// </summary>
        private Dictionary<string, Type> findedTypeList = new Dictionary<string, Type>();

        private string defaultApplicationType = string.Empty;
        public string DefaultApplicationType
        {
            get { return defaultApplicationType; }
            set { defaultApplicationType = value; }
        }

        private string applicationName = string.Empty;
        /// <summary>
        /// Name of SylaRio.
        /// </summary>
        public string ApplicationName
        {
            get { return applicationName; }
            // Write-once: after a non-empty name is stored, later assignments are ignored.
            set {
                if(string.IsNullOrEmpty(applicationName))
                {
                    applicationName = value; 
                }
            }
        }

        private bool unicodeMode = true;

        /// <summary>
        /// Unicode Mode or not (DataBase).
        /// </summary>
        public bool UnicodeMode
        {
            get { return unicodeMode; }
            set { unicodeMode = value; }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Constructors.
        /// </summary>
        public D4Application()
        {
            // Later instances still work but are never reachable through Instance.
            if (instance == null)
            {
                instance = this;
            }
        }

        /// <summary>
        /// Interface Instance initialiser (application server)
        /// </summary>
        private void InitApplicationServer()
        {
            // Double-checked so the directory scan runs once when several threads arrive together.
            // Instance must already be set, since lock on null throws.
            if (applicationServer == null && applicationServerObject == null)
            {
                lock (D4Application.Instance)
                {
                    if (applicationServer == null && applicationServerObject == null)
                    {
                        // The first type found that is not D4Application and has a Singleton
                        // property wins. When nothing matches, both fields stay null and the next
                        // call scans again.
                        List<Type> types = D4Type.FindTypeFromDirectory(typeof(IApplicationServerRest), HostInfos.HostLocation);
                        foreach (Type type in types)
                        {
                            if (type.Name != typeof(D4Application).Name)
                            {
                                try
                                {
                                    PropertyInfo pi = type.GetProperty("Singleton");
                                    if (pi != null)
                                    {
                                        // The mode in force at the first successful lookup decides
                                        // which field gets filled. Later changes to dynamicMode do
                                        // not move the server.
                                        if (dynamicMode)
                                            applicationServerObject = D4Type.GetPropertyValue(pi, null);
                                        else
                                            applicationServer = (IApplicationServerRest)D4Type.GetPropertyValue(pi, null);

                                        break;
                                    }
                                }
                                catch (Exception)
                                {
                                    // A type whose Singleton getter throws is skipped, and the
                                    // search goes on with the next type.
                                    applicationServer = null;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Init Rest Application
        public void InitRestApplication(string pipeName)
        {
            // Only the typed server is used here, so in dynamic mode this call does nothing.
            InitApplicationServer();
            if (applicationServer != null)
            {
                applicationServer.InitRestApplication(pipeName);
            }
        }

        public int CallService(string serviceUrl, string serviceBody, string serviceHeaders)
        {
            RestToken restToken = new RestToken(serviceUrl, serviceBody);
            return ExecuteService(restToken);
        }

        /// <summary>
        /// Returns 0 when there is no typed server, even in dynamic mode. ExecuteUrlRequest returns
        /// -1 for the same case.
        /// </summary>
        public int ExecuteService(RestToken restToken)
        {
            int responseStatusCode = 0;
            InitApplicationServer();
            if (applicationServer != null)
            {
                responseStatusCode = applicationServer.ExecuteUrlRequest(ref restToken);
            }
            return responseStatusCode;
        }

        public void AppliUnicodeMode(bool value)
        {
            unicodeMode = value;
        }

        /// <summary>
        /// The pointer is read as Unicode or ANSI according to UnicodeMode at the time of the call.
        /// </summary>
        public unsafe string CreateString(void* unsafeString)
        {
            return D4ApplicationManager.CreateString(unsafeString, UnicodeMode);
        }

        public unsafe void* CreateTCharString(string value, bool isUnicode)
        {
            return D4ApplicationManager.CreateTCharString(value, isUnicode);
        }


        public object GetPropertyStaticValue(string objectTypeName, string propertyName)
        {
            object result = null;

            // Returns null until an assembly is loaded or StartApplication has run. The type is
            // resolved and cached through LoadType.
            if (loadedAssembly != null)
            {
                Type objectType = LoadType(objectTypeName, true);
                if (objectType != null)
                {
                    PropertyInfo property = objectType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static);
                    if (property != null)
                    {
                        result = property.GetValue(null, null);
                    }
                }
            }

            return result;
        }

        public void SetRootVisualSize(int width, int height)
        {

        }

        /// <summary>
        /// The value always arrives as a string, so the target property must accept a string or
        /// SetValue throws.
        /// </summary>
        public unsafe void SetPropertyStaticValue(void* objectTypeNamePtr, void* propertyNamePtr, void* valuePtr)
        {
            string objectTypeName = CreateString(objectTypeNamePtr);
            string propertyName = CreateString(propertyNamePtr);
            string value = CreateString(valuePtr);

            if (loadedAssembly != null)
            {
                Type objectType = loadedAssembly.GetType(objectTypeName);
                if (objectType != null)
                {
                    PropertyInfo property = objectType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static);
                    if (property != null)
                    {
                        property.SetValue(null, value, null);
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: the server is closed first, and trace output is flushed before the
        /// listeners close. loadedAssembly is cleared last, so the static property accessors do
        /// nothing afterwards.
        /// </summary>
        public void Close() 
        {
            if (applicationServer != null)
            {
                applicationServer.Close();
            }
            Trace.Flush();
            Trace.Close();
            System.Windows.Forms.Application.Exit();
            System.Windows.Forms.Application.ExitThread();
            loadedAssembly = null;
        }

        /// <summary>
        /// Returns -1 for an empty message, otherwise the ExecuteUrlRequest result. The caller must
        /// release the three returned buffers with EndExecuteUrlRequestCom. The returned strings
        /// are always built as non-Unicode, whatever UnicodeMode is.
        /// </summary>
        public unsafe int ExecuteUrlRequestCom(void* xmlMessagePtr, out void* contentPtr, out int contentSize, out void* contentTypePtr, out int responseStatusCode, out void* responseXmlHeadersPtr)
        {
            responseStatusCode = 200;
            contentPtr = null;
            contentTypePtr = null;
            responseXmlHeadersPtr = null;
            contentSize = 0;
            int result = 0;

            string xmlMessage = CreateString(xmlMessagePtr);
            if (string.IsNullOrEmpty(xmlMessage))
            {
                result = -1;
            }
            else
            {
                RestToken httpToken = new RestToken(xmlMessage, !UnicodeMode);
                result = ExecuteUrlRequest(ref httpToken);

                responseStatusCode = httpToken.ResponseStatusCode;
                responseXmlHeadersPtr = CreateTCharString(httpToken.GetHeaderResponseDictionaryXml(), false);
                contentPtr = D4ApplicationManager.CreateByteArrayPtr(httpToken.ResponseContent);
                contentSize = httpToken.ResponseContentSize;
                contentTypePtr = CreateTCharString(httpToken.ResponseContentType, false);
            }
            return result;
        }

        /// <summary>
        /// Free the buffers returned by ExecuteUrlRequestCom.
        /// </summary>
        /// <param name="contentPtr">Response content buffer.</param>
        /// <param name="contentTypePtr">Response content type string.</param>
        /// <param name="responseXmlHeadersPtr">Response headers xml string.</param>
        public unsafe void EndExecuteUrlRequestCom(void* contentPtr, void* contentTypePtr, void* responseXmlHeadersPtr)
        {
            // Each free call must match how D4ApplicationManager allocated that buffer: HGlobal
            // for the content, CoTaskMem for the two strings. Null pointers are skipped, so
            // results from a failed request can be passed back too.
            if (contentPtr != null)
            {
                IntPtr contentIntPtr = new IntPtr(contentPtr);
                Marshal.FreeHGlobal(contentIntPtr);
            }

            if (contentTypePtr != null)
            {
                IntPtr contentTypeIntPtr = new IntPtr(contentTypePtr);
                Marshal.FreeCoTaskMem(contentTypeIntPtr);
            }

            if (responseXmlHeadersPtr != null)
            {
                IntPtr responseXmlHeadersIntPtr = new IntPtr(responseXmlHeadersPtr);
                Marshal.FreeCoTaskMem(responseXmlHeadersIntPtr);
            }
        }

        /// <summary>
        /// Execute a Query.
        /// </summary>
        /// <param name="httpToken">Token containing the request</param>
        /// <returns>An integer (0 is used for OK).</returns>
        public int ExecuteUrlRequest(ref RestToken httpToken)
        {
            // Returns -1 when no server is found. A server found in dynamic mode is called by name,
            // and changes to the token's members are visible. A token replaced by the callee is not
            // copied back into httpToken.
            int result = -1;
            InitApplicationServer();
            if (applicationServer != null || applicationServerObject != null)
            {
                if (applicationServerObject != null)
                {
                    object[] parameters = new object[] { httpToken };
                    result = (int)(applicationServerObject.GetType().InvokeMember("ExecuteUrlRequest", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, applicationServerObject, parameters));
                }
                else
                    result = applicationServer.ExecuteUrlRequest(ref httpToken);
            }
            return result;
        }

        /// <summary>
        /// Save an assembly to disk, next to the given location.
        /// </summary>
        /// <param name="rawAssemblyPtr">Array of bytes.</param>
        /// <param name="rawAssemblyPtrLength">Array length.</param>
        /// <param name="assemblyLocation">Location whose directory receives the assembly.</param>
        /// <returns>Location of the saved assembly, empty on failure.</returns>
        public string SaveAssembly(int rawAssemblyPtr, int rawAssemblyPtrLength, string assemblyLocation)
        {
            // The file gets the assembly's simple name, not the given file name. For example,
            // location C:\App\x.dll with an assembly named "Foo, Version=…" is written to
            // C:\App\Foo.dll. Bytes that are not an assembly make ReflectionOnlyLoad throw. Write
            // failures return an empty string.
            string result = string.Empty;

            byte[] rawAssembly = new byte[rawAssemblyPtrLength];
            IntPtr rawAssemblyIntptr = new IntPtr(rawAssemblyPtr);
            Marshal.Copy(rawAssemblyIntptr, rawAssembly, 0, rawAssemblyPtrLength);

            if (rawAssembly != null && !string.IsNullOrEmpty(assemblyLocation))
            {
                Assembly loadedAssembly = Assembly.ReflectionOnlyLoad(rawAssembly);
                string assemblyName = loadedAssembly.FullName.Split(",".ToCharArray())[0];
                assemblyLocation = Path.GetDirectoryName(assemblyLocation) + "\\" + assemblyName + ".dll";
                try
                {

                    using (FileStream fileStream = new FileStream(assemblyLocation, FileMode.Create))
                    {
                        fileStream.Write(rawAssembly, 0, rawAssemblyPtrLength);
                    }
                    result = assemblyLocation;
                }
                catch (Exception)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Save an assembly and load it.
        /// </summary>
        /// <param name="rawAssemblyPtr">Array of bytes.</param>
        /// <param name="rawAssemblyPtrLength">Array length.</param>
        /// <param name="parentHwnd">Hwnd of parent window (always 0)</param>
        /// <param name="assemblyName">Name for the assembly (ex : SylaRioName.dll)</param>
        /// <param name="deleteAssembly">Delete the assembly after loading.</param>
        /// <param name="applicationConfig">Configuration xml string.</param>
        /// <returns></returns>
        public short LoadAssembly(int rawAssemblyPtr, int rawAssemblyPtrLength, int parentHwnd, string assemblyName, bool deleteAssembly, string applicationConfig)
        {
            short result = -1;

            // SaveAssembly keeps only the directory of this path, so assemblyName decides nothing
            // but the folder.
            string assemblyLocation = AppDomain.CurrentDomain.BaseDirectory + "\\" + assemblyName;
            assemblyLocation = SaveAssembly(rawAssemblyPtr, rawAssemblyPtrLength, assemblyLocation);
            // If saving failed, the empty location is passed on and the load throws.
            result = LoadAssembly(assemblyLocation, parentHwnd, deleteAssembly, applicationConfig);

            // This must be set before the first server lookup, because that lookup fixes which
            // call path is used.
            dynamicMode = true;
            return result;
        }

        public void StartApplication(string applicationConfig, int parentHwnd)
        {
            // Replaces any assembly loaded by LoadAssembly with this library's own assembly.
            loadedAssembly = Assembly.GetExecutingAssembly();
            if (!string.IsNullOrEmpty(applicationConfig))
            {
                // Only the first node is examined. Its attributes are read only when it is an
                // element named application (any case), so a leading XML declaration or comment
                // skips them.
                MemoryStream memStm = new MemoryStream(Encoding.Default.GetBytes(applicationConfig));
                XmlReader xmlReader = XmlReader.Create(memStm);
                string xmlReferenceName = string.Empty;
                if (xmlReader.Read())
                {
                    if (xmlReader.Name.ToUpperInvariant() == "APPLICATION")
                    {
                        if (xmlReader.MoveToAttribute("databaseConnectionString"))
                        {
                            HostInfos.HostFullConnectionString = xmlReader.Value;
                        }
                        if (xmlReader.MoveToAttribute("currentUserLogin"))
                        {
                            HostInfos.HostLogin = xmlReader.Value;
                        }
                    }
                }
                memStm.Close();
                memStm.Dispose();
            }

            string hWndHex = null;
            // The handle is formatted as eight hex digits, e.g. 6699 becomes "00001A2B". The entry
            // point starts only when this is positive.
            if (parentHwnd > 0)
            {
                hWndHex = parentHwnd.ToString("X8");
            }

            if (loadedAssembly != null && loadedAssembly.EntryPoint != null && !string.IsNullOrEmpty(hWndHex))
            {
                // STA is required for Windows Forms and WPF windows. The thread is a foreground
                // thread, so the process stays alive until Main returns.
                startThread = new System.Threading.Thread(Start);
                startThread.SetApartmentState(System.Threading.ApartmentState.STA);
                startThread.Start(new string[] { "-hook", hWndHex });
            }
        }
        #endregion

        #region serverWPF
        /// <summary>
        /// Load an assembly in D4Appllication.
        /// </summary>
        /// <param name="assemblyLocation">Assembly location on disk.</param>
        /// <param name="deleteAssembly">Delete the assembly after loading.</param>
        /// <param name="applicationConfig">Configuration xml string.</param>
        /// <returns></returns>
        public short LoadAssembly(string assemblyLocation, int parentHwnd, bool deleteAssembly, string applicationConfig)
        {
            // Always returns 0. Load failures surface as exceptions.
            short result = 0;
            savedAssemblyLocation = assemblyLocation;
            // An assembly that is deleted afterwards is loaded from its bytes, which leaves the file
            // unlocked.
            loadedAssembly = deleteAssembly ? Assembly.Load(File.ReadAllBytes(savedAssemblyLocation)) : Assembly.LoadFrom(savedAssemblyLocation);
            if (deleteAssembly)
            {
                File.Delete(savedAssemblyLocation);
            }

            return result;
        }

        /// <summary>
        /// Start the loaded assembly (Main mthod).
        /// </summary>
        private void Start(object args)
        {
            if (loadedAssembly != null && loadedAssembly.EntryPoint != null)
            {
                // Assumes Main takes a string array. A parameterless Main makes Invoke throw
                // because the parameter count differs.
                loadedAssembly.EntryPoint.Invoke(null, new object[] { args });
            }
        }
        private System.Threading.Thread startThread;
        /// <summary>
        /// Load a type by name
        /// </summary>
        /// <param name="typeName">Type name</param>
        /// <param name="cache">mise en cache du type.</param>
        /// <returns>loaded type</returns>
        public Type LoadType(string typeName, bool cache)
        {
            Type result = null;

            // Only successful lookups made with cache true are stored. Misses are searched again
            // on every call.
            if (findedTypeList.ContainsKey(typeName))
                result = findedTypeList[typeName];
            else if ((result = D4Type.FindType(typeName)) != null)
            {
                if (cache)
                    findedTypeList.Add(typeName, result);
            }

            return result;
        }
        #endregion

        // Reflection Mode
        bool dynamicMode = false;
        object playerAssemblyEntryInstance = null;
        Type loadedAssemblyEntryType = null;
        Assembly loadedAssembly = null;
        IApplicationServerRest applicationServer = null;
        object applicationServerObject = null;
    }
}
