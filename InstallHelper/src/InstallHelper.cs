/*
 * An installer that stops a Windows Task Scheduler task before install, and stops and deletes it
 * before uninstall, so the agent it runs is not active while files change. Each step appends a
 * timestamped line to a log file through LogToExternal. After install, it logs every parameter the
 * installer context received. Main builds the installer and runs the uninstall sequence directly.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Reflection;

namespace InstallHelper
{
    /// <summary>
    /// RunInstaller(true) lets installutil and setup custom actions find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerClass : Installer
    {
        private IContainer components;

        public InstallerClass()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);


            LogToExternal("Check parameters to configure the agent");
            foreach (DictionaryEntry de in this.Context.Parameters)
            {
                // The null-conditional calls stop a null key or value from throwing; such an entry
                // logs as an empty string.
                LogToExternal(de.Key?.ToString() + " - " + de.Value?.ToString());
            }



            
            // A parameter that was not passed comes back null, and concatenating null leaves only
            // the timestamp on that log line.
            LogToExternal(Context.Parameters["CustomerId"]);
            LogToExternal(Context.Parameters["iCustomerId"]);
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            LogToExternal("Un-installation or update started - " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            LogToExternal("===========================================================================");


            LogToExternal("Check for schedule task: SYDELIX-LogAnalyticAgent for RDS and Citrix");
            using (TaskService ts = new TaskService())
            {
                // Get the task to receive its status
                Task t = ts.GetTask("\\SYDELIX-LogAnalyticAgent for RDS and Citrix");
                // When the task does not exist, nothing is stopped or removed and uninstall goes
                // on.
                if (t != null)
                {
                    LogToExternal("Schedule task was found: SYDELIX-LogAnalyticAgent for RDS and Citrix");
                    t.Stop();
                    // Stop only requests the stop, so the state is polled once a second with no
                    // upper bound until the task leaves Running.
                    do
                    {
                        Thread.Sleep(1000);
                        if (Context != null)
                            Context.LogMessage("Stopping task");
                    } while (t.State == TaskState.Running);
                    LogToExternal("Removing task");
                    // The task is deleted only after it has stopped; the install path only stops
                    // it and leaves it registered.
                    ts.RootFolder.DeleteTask("\\SYDELIX-LogAnalyticAgent for RDS and Citrix");
                }

            }
        }

        protected override void OnCommitting(IDictionary savedState)
        {
            base.OnCommitting(savedState);
            Console.WriteLine("The OnCommitting method of MyInstaller called");
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            LogToExternal("Installation or update started - " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            LogToExternal("===========================================================================");


            LogToExternal("Check for schedule task: SYDELIX-LogAnalyticAgent for RDS and Citrix");
            using (TaskService ts = new TaskService())
            {
                // Get the task to receive its status
                Task t = ts.GetTask("\\SYDELIX-LogAnalyticAgent for RDS and Citrix");
                // Same stop-and-wait as before uninstall, so a running agent is halted before
                // files are replaced.
                if (t != null)
                {
                    LogToExternal("Schedule task was found: SYDELIX-LogAnalyticAgent for RDS and Citrix");
                    t.Stop();
                    do
                    {
                        Thread.Sleep(1000);
                        LogToExternal("Stopping task");
                    } while (t.State == TaskState.Running);
                }
            }

            // Writes the process id and version to installutil's output; nothing waits for a user.
            Console.WriteLine("MMMM3: " + Process.GetCurrentProcess().Id.ToString() + "   -   " + Assembly.GetExecutingAssembly().GetName().Version.ToString());

            LogToExternal("iiiiiiiiiiiiiiiiii");
            // This goes to installutil's own log, not to the TEMP file.
            Context.LogMessage("The 'Install' method has been called  MMMMM");
        }

        #region "Logging"
        private void LogToExternal(string message)
        {
            // The file sits in the TEMP folder and is opened in append mode, then closed after
            // each message, so no handle stays open between calls.
            using (StreamWriter sw = new StreamWriter(System.Environment.GetEnvironmentVariable("temp") + "\\Azure Monitor for WVD - Install.log", true))
            {
                // "O" writes a round-trip ISO 8601 timestamp, and UTC keeps lines comparable
                // across time zones.
                sw.WriteLine(DateTime.UtcNow.ToString("O") + "        " + message);
            }
        }

        #endregion

        /// <summary>
        /// Disposes the container created in InitializeComponent before the base installer cleans
        /// up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            InstallerClass ic = new InstallerClass();
            // Passing null means no saved state is available, so OnBeforeUninstall's task removal
            // runs outside installutil.
            ic.Uninstall(null);
        }
    }
}
