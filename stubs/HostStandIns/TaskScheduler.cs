// Stand-in for the Windows Task Scheduler, which this machine lacks. Registered tasks live as JSON
// files in the folder "tasks" of the stand-ins' host-state folder (STANDIN_HOST_STATE), so separate
// processes see the same tasks. Run starts the task's action as a process and records it; the task
// is Running while that process lives. No boot happens here, so a boot trigger is only stored.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using StandIns;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskState
    {
        Unknown,
        Disabled,
        Queued,
        Ready,
        Running
    }

    public enum TaskCreation
    {
        Create = 2,
        Update = 4,
        CreateOrUpdate = 6
    }

    public enum TaskLogonType
    {
        None,
        Password,
        S4U,
        InteractiveToken,
        Group,
        ServiceAccount,
        InteractiveTokenOrPassword
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public TimeSpan ExecutionTimeLimit { get; set; } = TimeSpan.FromDays(3);
        public int RestartCount { get; set; }
        public TimeSpan RestartInterval { get; set; }
    }

    public class Trigger
    {
        public string Kind { get; set; }
    }

    public class BootTrigger : Trigger
    {
        public BootTrigger()
        {
            Kind = "Boot";
        }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; set; } = new RegistrationInfo();
        public TaskSettings Settings { get; set; } = new TaskSettings();
        public List<Trigger> Triggers { get; set; } = new List<Trigger>();
        public List<ExecAction> Actions { get; set; } = new List<ExecAction>();
    }

    /// <summary>
    /// What the stand-in stores of a registered task
    /// </summary>
    internal class TaskFile
    {
        public TaskDefinition Definition;
        public string UserId;
        public TaskLogonType LogonType;
        public bool Enabled = true;
        public int ProcessId;
        public string ProcessStartTicks;

        public static string PathOf(string name)
        {
            var folder = HostState.PathOf("tasks");
            Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, name.TrimStart('\\') + ".json");
        }

        public static TaskFile Load(string name)
        {
            var file = PathOf(name);
            return File.Exists(file) ? JsonConvert.DeserializeObject<TaskFile>(File.ReadAllText(file)) : null;
        }

        public void Save(string name)
        {
            File.WriteAllText(PathOf(name), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        [JsonIgnore]
        public bool IsRunning => ProcessId > 0 && ProcessStartTicks != null && ProcFs.StartTicks(ProcessId) == ProcessStartTicks;
    }

    public class Task
    {
        private readonly string _name;

        internal Task(string name)
        {
            _name = name.TrimStart('\\');
        }

        public string Name => _name;

        public TaskState State
        {
            get
            {
                var file = TaskFile.Load(_name);
                if (file == null) return TaskState.Unknown;
                if (file.IsRunning) return TaskState.Running;
                return file.Enabled ? TaskState.Ready : TaskState.Disabled;
            }
        }

        public bool Enabled
        {
            get => TaskFile.Load(_name)?.Enabled ?? false;
            set
            {
                var file = TaskFile.Load(_name);
                file.Enabled = value;
                file.Save(_name);
            }
        }

        /// <summary>
        /// Starts the task's action as a process, unless it is disabled or already running
        /// </summary>
        public void Run()
        {
            var file = TaskFile.Load(_name);
            if (!file.Enabled || file.IsRunning) return;
            // Only the first action is started; Task Scheduler runs every action of a task in
            // turn.
            var action = file.Definition.Actions[0];
            var process = Process.Start(new ProcessStartInfo(action.Path, action.Arguments ?? "")
            {
                WorkingDirectory = action.WorkingDirectory ?? "",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            file.ProcessId = process.Id;
            file.ProcessStartTicks = ProcFs.StartTicks(process.Id);
            file.Save(_name);
        }

        /// <summary>
        /// Ends the running instance of the task
        /// </summary>
        public void Stop()
        {
            var file = TaskFile.Load(_name);
            if (file != null && file.IsRunning)
            {
                Process.GetProcessById(file.ProcessId).Kill();
            }
        }
    }

    public class TaskFolder
    {
        /// <summary>
        /// createType and password are ignored, so a task is created or overwritten in every case,
        /// while Task Scheduler refuses Create for an existing task and Update for a missing one.
        /// An existing file's Enabled flag and process data are kept.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
        {
            var file = TaskFile.Load(path) ?? new TaskFile();
            file.Definition = definition;
            file.UserId = userId;
            file.LogonType = logonType;
            file.Save(path);
            return new Task(path);
        }

        public void DeleteTask(string name)
        {
            var file = TaskFile.PathOf(name);
            if (!File.Exists(file)) throw new FileNotFoundException("The task does not exist: " + name);
            File.Delete(file);
        }
    }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public Task GetTask(string taskPath)
        {
            return TaskFile.Load(taskPath) == null ? null : new Task(taskPath);
        }

        /// <summary>
        /// searchAllFolders is ignored and name is looked up as a path from the root, while the
        /// library searches the folders for a task of that name.
        /// </summary>
        public Task FindTask(string name, bool searchAllFolders)
        {
            return GetTask(name);
        }

        /// <summary>
        /// This is empty here; the library's TaskService releases its connection to the Task
        /// Scheduler service.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
