using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Windows.Forms;
using System.Management;
using System.Text.RegularExpressions;
using System.IO;

namespace EVDEZA.Core.Application.Shell
{
    /// <summary>
    /// Management process (launch, stop, check progress, etc.)
    /// Also allows you to manage the trace of process operation
    /// </summary>
    public class ProcessHandler
    {
        #region Variable membres
        /// <summary>
        /// One command runs at a time per instance; Kill and the finalizer act on whichever process
        /// is stored here.
        /// </summary>
        private Process impProc;
        private string threadName;
        /// <summary>
        /// Stays -1 until the first command finishes.
        /// </summary>
        private int resultValue = -1;
        private string outputTrace = string.Empty;
        private string errorTrace = string.Empty;
        /// <summary>
        /// The All* traces are never reset, so they accumulate over every command this instance
        /// runs; the plain traces are cleared per run.
        /// </summary>
        private string allErrorTrace = string.Empty;
        private string allOutputTrace = string.Empty;
        private bool containErrors = false;
        private bool finish = false;
        #endregion

        #region Propriétés
        /// <summary>
        /// Return the content of the trace
        /// </summary>
        public string Trace
        {
            get
            {
                // Output first, then errors, not in arrival order.
                return OutputTrace +
                       ErrorTrace;
            }
        }

        public string AllTrace
        {
            get
            {
                return AllOutputTrace +
                       AllErrorTrace;
            }
        }

        /// <summary>
        /// Value returned by the process
        /// </summary>
        public int ResultValue
        {
            get { return resultValue; }
        }

        /// <summary>
        /// Contents of tracking information
        /// </summary>
        public string OutputTrace
        {
            get { return outputTrace; }
        }

        /// <summary>
        /// Contents of tracking errors
        /// </summary>
        public string ErrorTrace
        {
            get
            {
                return errorTrace;
            }
        }


        public string AllErrorTrace
        {
            get
            {
                return allErrorTrace;
            }
        }


        public string AllOutputTrace
        {
            get
            {
                return allOutputTrace;
            }
        }

        public bool ContainErrors
        {
            get
            {
                return containErrors;
            }
        }

        public bool Finish
        {
            get
            {
                return finish;
              
            }
        }
        #endregion

        #region Methodes des interfaces

        /// <summary>
        /// Execute the command specified
        /// </summary>
        /// <param name="cmdName">Name of the command to run</param>
        /// <param name="arguments">Command line parameters of the command</param>
        /// <returns>Value return by the process</returns>
        public int ExecuteCmd(string cmdName, string arguments)
        {
            return ExecuteCmd(cmdName, arguments, new string[0]);
        }

        /// <summary>
        /// Execute the command specified
        /// </summary>
        /// <param name="cmdName">Name of the command to run</param>
        /// <param name="arguments">Command line parameters of the command</param>
        /// <returns>Value return by the process</returns>
        public int ExecuteCmd(string cmdName, string arguments, string[] enterParams)
        {
            int functionResult = -1;
            // Keeps the caller's thread name so the output handlers, which run on other threads,
            // can take it on.
            if (!string.IsNullOrEmpty(Thread.CurrentThread.Name))
            {
                threadName = Thread.CurrentThread.Name;
            }
            finish = false;
            containErrors = false;
            // Declare object and data
            outputTrace = string.Empty;
            errorTrace = string.Empty;

            // If the Windows Forms thread exits while the command runs, its process tree is
            // killed.
            System.Windows.Forms.Application.ThreadExit += new EventHandler(Application_ThreadExit);

            // Launch of the process using Process class
            impProc = new Process();
            impProc.StartInfo = new ProcessStartInfo(cmdName.Trim(), arguments);
            impProc.EnableRaisingEvents = true;
            // Redirecting the standard streams requires UseShellExecute to be false.
            impProc.StartInfo.UseShellExecute = false;
            impProc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            impProc.StartInfo.RedirectStandardOutput = true;
            impProc.StartInfo.RedirectStandardError = true;
            impProc.StartInfo.RedirectStandardInput = true;
            // enregistrement d'écouteur evenement pour la recupération des sorties ou d'erreurs
            impProc.ErrorDataReceived += new DataReceivedEventHandler(impProc_ErrorDataReceived);
            impProc.OutputDataReceived += new DataReceivedEventHandler(impProc_OutputDataReceived);
            try { impProc.Start(); } catch { impProc = null; throw; } // a process that never started cannot be killed
            // Both streams are read asynchronously, so a full pipe buffer on either one cannot
            // block the child while this thread waits.
            impProc.BeginOutputReadLine();
            impProc.BeginErrorReadLine();
            // Null and empty entries are skipped; each other entry is sent as one input line.
            if (enterParams != null)
            {
                foreach (string param in enterParams)
                {
                    if (!string.IsNullOrEmpty(param))
                        impProc.StandardInput.WriteLine(param);
                }
            }
            // cmd keeps reading input, so it is told to exit with the last errorlevel; otherwise
            // WaitForExit would never return. Only the bare names match, not a full path.
            if (cmdName.ToUpper() == "CMD" || (cmdName.ToUpper() == "CMD.EXE" && !impProc.HasExited))
            {
                impProc.StandardInput.WriteLine("exit %errorlevel%");
            }
            // Nothing more is written, so a program that reads its input to the end can finish.
            impProc.StandardInput.Close();
            try
            {
                // Any interruption of the wait kills the process tree before the finally block
                // runs.
                impProc.WaitForExit();
            }
            catch (ThreadAbortException)
            {
                this.Kill();
            }
            catch (ThreadInterruptedException)
            {
                this.Kill();
            }
            catch (Exception)
            {
                this.Kill();
            }
            finally
            {
                // Retrieving return values
                functionResult = impProc.ExitCode;
                // ExitCode was read before Close, which releases the process information.
                resultValue = functionResult;
                // Close the process
                System.Windows.Forms.Application.ThreadExit -= new EventHandler(Application_ThreadExit);
                // Application.ThreadExit is static; removing the handler stops it from keeping
                // this instance alive.
                impProc.ErrorDataReceived -= new DataReceivedEventHandler(impProc_ErrorDataReceived);
                impProc.OutputDataReceived -= new DataReceivedEventHandler(impProc_OutputDataReceived);
                // Killing the process, while the field still holds it; one that has ended is only
                // marked finished.
                this.Kill();
                impProc.Close();
                impProc.Dispose();
                impProc = null;
            }

            return functionResult;
        }

        /// <summary>
        /// Finalizer of the class
        /// </summary>
        ~ProcessHandler() {
            // Kill the running process
            this.Kill();
        }

        #endregion

        #region Methodes privées
        /// <summary>
        /// event handler of application thread exit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_ThreadExit(object sender, EventArgs e)
        {
            Kill();
        }

        /// <summary>
        /// Terminates the current process
        /// </summary>
        private void Kill() {
            // Killing the process
            if (impProc != null)
            {
                // Only a process that is still running is killed; the kill is recorded in both
                // error traces and sets ContainErrors.
                if (!impProc.HasExited)
                {
                    // report in data error (the name can no longer be read once the process is killed)
                    string traceInfo = "EVDEZA process id=" + impProc.Id + " name=" + impProc.ProcessName + " Killed" + System.Environment.NewLine;
                    KillProcess(impProc.Id);
                    containErrors = true;
                    errorTrace += traceInfo;
                    allErrorTrace += traceInfo;
                    System.Diagnostics.Trace.Write(traceInfo);
                }
                // The field is left for ExecuteCmd, which reads the exit code and then clears it.
                finish = true;
            }
        }

        /// <summary>
        /// Ending a process 
        /// </summary>
        /// <param name="pid">Identifier of the process</param>
        private bool KillProcess(int pid) {
            bool functionResult=false;

            try
            {
                // Children are found through a WMI query per process and killed recursively before
                // their parent, so grandchildren go first.
                Process[] processes = Process.GetProcesses();
                // search sub process to kill
                foreach (Process proc in processes)
                {
                    if (GetParentProcess(proc.Id) == pid)
                    {
                        functionResult = KillProcess(proc.Id);
                    }
                }
                // A failure to kill pid, for example because it already exited, is ignored; the
                // result then comes only from the last child kill.
                try
                {
                    // Kill the process
                    Process proc = Process.GetProcessById(pid);
                    proc.Kill();
                    proc.WaitForExit();
                    return true;
                }
                catch
                {
                }
             }
            catch (Exception) { }
            return functionResult;
        }

        private int GetParentProcess(int Id)
        {
            // Stays 0 when the lookup fails, for example when the process exited between listing
            // and query.
            int parentPid = 0;
            try
            {
                // Win32_Process is keyed by Handle, which holds the process id as a string.
                using (ManagementObject mo = new ManagementObject("win32_process.handle='" + Id.ToString() + "'"))
                {
                    mo.Get();
                    parentPid = Convert.ToInt32(mo["ParentProcessId"]);
                }
            }
            catch
            {
            }

            return parentPid;
        }
        /// <summary>
        /// Notification that the process has ended
        /// </summary>
        /// <param name="sender">Origin of notification</param>
        /// <param name="e">Parameters of the notification</param>
        private void impProc_Exited(object sender, EventArgs e) {
            finish = true;

        }

        /// <summary>
        /// Verification of the process results through string tests  or  regular expressions against OutputTrace
        /// </summary>
        /// <param name="regularExp">Regular expression to test</param>
        public bool TraceMatch(string regularExp, string fileTraceName)
        {
            bool functionResult = false;

            // A missing file returns false. Otherwise the file's contents replace OutputTrace
            // before matching, with encoding detected from a byte order mark.
            if (File.Exists(fileTraceName))
            {
                StreamReader reader = new StreamReader(fileTraceName, true);
                outputTrace= reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                functionResult = TraceMatch(regularExp);
            }
            return functionResult;
        }
        /// <summary>
        /// Verification of the process results through string tests  or  regular expressions against OutputTrace
        /// </summary>
        /// <param name="regularExp">Regular expression to test</param>
        public bool TraceMatch(string regularExp)
        {
            bool functionResult = false;

            // Singleline lets "." cross line breaks, because each trace holds many lines.
            Regex regEx = new Regex(regularExp, RegexOptions.Singleline);
            // Output is tried first, then errors; a match in either one counts.
            Match matchResult = regEx.Match(this.OutputTrace);
            functionResult = matchResult.Success;
            if (!functionResult)
            {
                matchResult = regEx.Match(this.ErrorTrace);
                functionResult = matchResult.Success;
            }
            return functionResult;
        }

        /// <summary>
        /// Execute the command without raise down exception
        /// </summary>
        /// <param name="cmdName">Name of the command to run</param>
        /// <param name="arguments">Command line parameters of the command</param>
        /// <returns>Value return by the process</returns>
        public int ExecuteCmdTryPass(string cmdName, string arguments)
        {
            // Any exception, such as a command that cannot start, is reported as 1, like a failing
            // exit code.
            int procResult = 1;
            try
            {
                procResult = this.ExecuteCmd(cmdName, arguments);
            }
            catch (Exception) { procResult = 1; }

            return procResult;
        }
        #endregion

        #region Events/Handlers
        /// <summary>
        /// Handle for OutputDataReceived event, collects the standard output
        /// </summary>
        /// <param name="sender">Origin of event</param>
        /// <param name="e">Arguments specific to OutputDataReceived event</param>
        private void impProc_OutputDataReceived(object sender, DataReceivedEventArgs e) {
            // A thread name can be set only once, so it is assigned only when the thread has none.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = threadName;
            }
            // e.Data is null at the end of the stream, which appends just an empty line.
            outputTrace += e.Data + System.Environment.NewLine;
            allOutputTrace += e.Data + System.Environment.NewLine;
        }


        /// <summary>
        /// Handle for ErrorDataReceived event, collects the error output
        /// </summary>
        /// <param name="sender">Origin of event</param>
        /// <param name="e">Arguments specific to ErrorDataReceived event</param>
        private void impProc_ErrorDataReceived(object sender, DataReceivedEventArgs e) {
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = threadName;
            }
  
            // Same handling as the output handler; a null e.Data adds an empty line.
            errorTrace += e.Data + System.Environment.NewLine;
            allErrorTrace += e.Data + System.Environment.NewLine;
        }

        #endregion

    }
}
