/*
 * Exercises the install helper's installer hooks against the agent's scheduled task and checks the
 * install log they write. Hooks exposes the protected OnBeforeUninstall and OnAfterInstall so
 * tests can call them in-process, while one test runs the whole assembly through Mono's
 * installutil instead. InstallLog points the temp variable at the sandbox while the hook runs,
 * because the log is read from there, and then strips the leading field of each line. Tests that
 * need a running task register one with ScheduledTaskTests.RegisterLongRunningTask and start it
 * before the hook.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using InstallHelper;
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace SydeRel.Tests
{
    public class InstallHelperTests
    {
        /// <summary>
        /// The installer class's hooks, as installutil calls them
        /// </summary>
        private class Hooks : InstallerClass
        {
            /// <summary>
            /// Null stands for the saved-state dictionary that installutil would pass to the hook.
            /// </summary>
            public void RunBeforeUninstall() => OnBeforeUninstall(null);

            public void RunAfterInstall() => OnAfterInstall(null);
        }

        /// <summary>
        /// Runs a hook with the environment variable temp pointing at the sandbox; returns the install log's lines
        /// </summary>
        private static string[] InstallLog(Sandbox sandbox, Action hook)
        {
            // The old value is kept so the finally block can restore it. The variable is
            // process-wide, so leaving it changed would send later tests' logs into a deleted
            // sandbox.
            var temp = Environment.GetEnvironmentVariable("temp");
            Environment.SetEnvironmentVariable("temp", sandbox.Dir);
            try
            {
                hook();
                // Reading the log from the sandbox works because temp pointed there while the hook
                // ran. Everything before the first space of each line is dropped and the rest
                // trimmed, so a line "x Removing task" compares as "Removing task".
                return File.ReadAllLines(sandbox.Dir + "\\Azure Monitor for WVD - Install.log").Select(n => n.Substring(n.IndexOf(' ')).Trim()).ToArray();
            }
            finally
            {
                Environment.SetEnvironmentVariable("temp", temp);
            }
        }

        /// <summary>
        /// The assembly version of InstallerClass, which each hook writes into the first line of
        /// its log.
        /// </summary>
        private static readonly string Version = typeof(InstallerClass).Assembly.GetName().Version.ToString();

        [Fact]
        public void BeforeUninstallStopsAndDeletesTheRunningTask()
        {
            using (var sandbox = new Sandbox())
            {
                ScheduledTaskTests.RegisterLongRunningTask();
                var task = new TaskService().GetTask(@"\" + ScheduledTaskTests.TaskName);
                task.Run();
                // Guards the precondition: without a running task, the test could not show that
                // the hook stops one.
                Assert.Equal(TaskState.Running, task.State);

                var log = InstallLog(sandbox, () => new Hooks().RunBeforeUninstall());

                // The task must be unregistered, not only stopped.
                Assert.Null(new TaskService().GetTask(@"\" + ScheduledTaskTests.TaskName));
                Assert.Equal(new[]
                {
                    "Un-installation or update started - " + Version,
                    "===========================================================================",
                    "Check for schedule task: SYDELIX-LogAnalyticAgent for RDS and Citrix",
                    "Schedule task was found: SYDELIX-LogAnalyticAgent for RDS and Citrix",
                    "Removing task"
                }, log);
            }
        }

        [Fact]
        public void InstallStopsTheRunningTaskWithoutWaitingForAUser()
        {
            using (var sandbox = new Sandbox())
            {
                ScheduledTaskTests.RegisterLongRunningTask();
                var task = new TaskService().GetTask(@"\" + ScheduledTaskTests.TaskName);
                task.Run();

                // installutil on a display of its own, where nobody answers a window; it is ended after 40 s
                var log = InstallLog(sandbox, () =>
                {
                    // timeout ends installutil after 40 seconds if it waits for an answer, and
                    // xvfb-run -a gives it a free virtual display. The working folder is the
                    // InstallHelper build output, so installutil finds InstallHelper.exe by its
                    // bare name.
                    var start = new ProcessStartInfo("timeout", "40 xvfb-run -a mono /usr/lib/mono/4.5/installutil.exe InstallHelper.exe")
                    {
                        WorkingDirectory = Path.GetDirectoryName(Sandbox.Output("InstallHelper", "InstallHelper.exe")),
                        UseShellExecute = false
                    };
                    // MONO_IOMAP=all lets Mono match Windows-style paths regardless of letter case
                    // and separators.
                    start.EnvironmentVariables["MONO_IOMAP"] = "all";
                    Process.Start(start).WaitForExit();
                });

                // After the full install the task must still be registered but no longer running.
                Assert.NotNull(new TaskService().GetTask(@"\" + ScheduledTaskTests.TaskName));
                Assert.NotEqual(TaskState.Running, task.State);
                Assert.Equal(new[]
                {
                    "Installation or update started - " + Version,
                    "===========================================================================",
                    "Check for schedule task: SYDELIX-LogAnalyticAgent for RDS and Citrix",
                    "Schedule task was found: SYDELIX-LogAnalyticAgent for RDS and Citrix"
                }, log.Take(4));
                // "Stopping task" may repeat; at least one such line must follow the four fixed
                // lines.
                Assert.NotEmpty(log.Skip(4).TakeWhile(n => n == "Stopping task"));
                // After the run of "Stopping task" lines, exactly one further line may remain,
                // with the given text.
                Assert.Equal(new[] { "iiiiiiiiiiiiiiiiii" }, log.Skip(4).SkipWhile(n => n == "Stopping task"));
            }
        }

        [Fact]
        public void BeforeUninstallWithoutTaskOnlyChecks()
        {
            using (var sandbox = new Sandbox())
            {
                var log = InstallLog(sandbox, () => new Hooks().RunBeforeUninstall());

                // Without a task the log has just three lines, the check being the third, so
                // neither the found line nor "Removing task" appears.
                Assert.Equal(3, log.Length);
                Assert.Equal("Check for schedule task: SYDELIX-LogAnalyticAgent for RDS and Citrix", log[2]);
            }
        }

        [Fact]
        public void AfterInstallLogsTheParameters()
        {
            using (var sandbox = new Sandbox())
            {
                // Mono's InstallContext keeps the "/" in a key; the parameters are those Windows' installutil makes of /CustomerId=... /iCustomerId=...
                var hooks = new Hooks { Context = new InstallContext() };
                // The parameters are set on a fresh InstallContext directly, so no command line is
                // parsed.
                hooks.Context.Parameters["CustomerId"] = "workspace-from-setup";
                hooks.Context.Parameters["iCustomerId"] = "workspace-typed-in";

                var log = InstallLog(sandbox, () => hooks.RunAfterInstall());

                Assert.Equal("Check parameters to configure the agent", log[0]);
                // The log prints each key lower-cased, followed by its value.
                Assert.Contains("customerid - workspace-from-setup", log);
                Assert.Contains("icustomerid - workspace-typed-in", log);
                // The last two lines hold the two values alone, CustomerId's first and then
                // iCustomerId's.
                Assert.Equal(new[] { "workspace-from-setup", "workspace-typed-in" }, log.Skip(log.Length - 2));
            }
        }
    }
}
