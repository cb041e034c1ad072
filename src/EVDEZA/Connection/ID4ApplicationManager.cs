/*
 * Declares the calls a native shell makes on the manager: installing an assembly through a
 * registered native callback, and calling services over pipes or in process. It also covers
 * opening and looking up applications, and closing them by name, by domain-name pointer or all at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace EVDEZA.Connection
{
    /// <summary>
    /// The manager as the native shell sees it.
    /// </summary>
    public unsafe interface ID4ApplicationManager
    {
        void SetInstallAssemblyCallBack(IntPtr assemblyCallBackPtr);
        /// <summary>
        /// The shell passes a native copy of the assembly bytes and their byte count.
        /// </summary>
        void InstallAssembly(string assemblyName, int* assemblyPtr, int assemblyLength);
        void CallService(string serviceUrl, string serviceBody, string serviceHeaders);
        void CallServicePipe(bool processMode, string serviceUrl, string serviceBody, string serviceHeaders, out short responseStatus, out string responseHeader, out byte[] responseBytes, out int responseBytesLenght);
        /// <summary>
        /// The shell retries this call every 500 ms, up to 30 times, while the status is 404.
        /// </summary>
        void CallProcessPipe(string serviceUrl, string serviceBody, string serviceHeaders, out short responseStatus, out string responseHeader, out byte[] responseBytes, out int responseBytesLenght);
        Thread GetRegisteredProcess(string applicationName);
        /// <summary>
        /// The shell reads the returned pointer as a Unicode domain name, passes it to
        /// CloseApplication(void*) and then frees it with FreeCoTaskMem.
        /// </summary>
        void* OpenApplication(void* applicationConfigPrt, void* rawAssemblyPtr, int rawAssemblyPtrLength, void* parentHwnd);
        ID4Application OpenApplicationFrom(void* applicationConfigPtr, void* parentHwnd, void* applicationNamePtr);
        ID4Application GetRegisteredApplicationDomain(void* applicationNamePtr);
        List<string> GetLoadedApplicationNames();
        void CloseApplication(string applicationName);
        void CloseApplication(void* dotNetPlayerDomainName);
        void CloseAllApplications();
    }
}
