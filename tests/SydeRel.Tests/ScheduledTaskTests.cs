using System;
using System.IO;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SydeRel.Tests
{
    public class ScheduledTaskTests
    {
        internal const string TaskName = "SYDELIX-LogAnalyticAgent for RDS and Citrix";

        /// <summary>
        /// Registers the agent's task with a long-running program as its action, as Install would with the agent
        /// </summary>
        internal static void RegisterLongRunningTask()
        {
            // CreateOrUpdate replaces a task left by an earlier test. The action sleeps 120 s, so
            // the task stays Running long enough to be observed.
            using (var service = new TaskService())
            {
                var definition = service.NewTask();
                definition.Actions.Add(new ExecAction("sleep", "120", Path.GetTempPath()));
                service.RootFolder.RegisterTaskDefinition(TaskName, definition, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount);
            }
        }

        [Fact]
        public void InstallRegistersTheTaskWithoutStartingIt()
        {
            using (var sandbox = new Sandbox())
            {
                Assert.Equal(0, sandbox.Run("-i -n -c myworkspace -k c2VjcmV0"));

                var task = JObject.Parse(File.ReadAllText(Path.Combine(sandbox.HostState, "tasks", TaskName + ".json")));
                Assert.Equal("Starts the SYDELIX Azure Monitor Agent", (string)task["Definition"]["RegistrationInfo"]["Description"]);
                Assert.Equal("Boot", (string)task["Definition"]["Triggers"][0]["Kind"]);
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, (string)task["Definition"]["Actions"][0]["Path"]);
                Assert.Equal("SYSTEM", (string)task["UserId"]);
                // With -n the task is registered but left in Ready.
                Assert.Equal(TaskState.Ready, new TaskService().GetTask(@"\" + TaskName).State);
            }
        }

        [Fact]
        public void InstallAndStartThenEndLeavesTheTaskRegisteredAndNotRunning()
        {
            using (var sandbox = new Sandbox())
            {
                Assert.Equal(0, sandbox.Run("-i -c myworkspace -k c2VjcmV0"));
                Assert.Equal(0, sandbox.Run("-e"));

                var task = new TaskService().GetTask(@"\" + TaskName);
                Assert.NotNull(task);
                // Stopping is not immediate, so the state is polled every 200 ms for up to 10 s
                // instead of being asserted once.
                Sandbox.WaitFor(() => task.State != TaskState.Running, 10, "the task to stop");
            }
        }

        [Fact]
        public void StartRunsTheTaskAndEndStopsIt()
        {
            using (var sandbox = new Sandbox())
            {
                RegisterLongRunningTask();
                var task = new TaskService().GetTask(@"\" + TaskName);

                Assert.Equal(0, sandbox.Run("-g"));
                Assert.Equal(TaskState.Running, task.State);

                Assert.Equal(0, sandbox.Run("-e"));
                Sandbox.WaitFor(() => task.State != TaskState.Running, 10, "the task to stop");
                Assert.Contains("Schedule task was found", sandbox.Log);
            }
        }

        [Fact]
        public void EndWithoutTaskLogsThatItWasNotFound()
        {
            using (var sandbox = new Sandbox())
            {
                // With no task registered, -e still exits with 0 and only logs that the task was
                // not found.
                Assert.Equal(0, sandbox.Run("-e"));
                Assert.Contains("Schedule task was not found: SYDELIX-LogAnalyticAgent for RDS and Citrix", sandbox.Log);
            }
        }
    }
}
