using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using LogAnalyticsStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeRel.Tests
{
    /// <summary>
    /// A folder of its own for one test: the agent's working folder (its log), its registry (Mono's file
    /// store, named by MONO_REGISTRY_PATH), the stand-ins' host state and the workspace stand-in's records.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public const string WorkspaceId = "0f1e2d3c-test-workspace";
        public static readonly string SharedKey = Convert.ToBase64String(Enumerable.Range(1, 32).Select(n => (byte)n).ToArray());
        public const string AgentKey = @"SOFTWARE\pririvo\Azure Monitor for EUC";
        private static readonly string TestOutput = Path.GetDirectoryName(new Uri(typeof(Sandbox).Assembly.CodeBase).LocalPath);
        private static readonly string Certificate = Path.Combine(Path.GetTempPath(), "syderel-tests-standin.pfx");
        private DataCollector _workspace;

        public Sandbox()
        {
            Dir = Path.Combine(Path.GetTempPath(), "syderel-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(HostState);
            SetRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid", Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("STANDIN_HOST_STATE", HostState);
        }

        public string Dir { get; }
        public string HostState => Path.Combine(Dir, "host");
        public string Records => Path.Combine(Dir, "workspace");
        public string EventLogs => Path.Combine(Dir, "eventlog");
        public bool UseLocalEventLogs { get; set; }
        public string TimeZone { get; set; }
        public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        public void ClearLog() => File.Delete(LogFile);

        private string LogFile => Path.Combine(Dir, "Azure Monitor for WVD - Agent.log");

        /// <summary>
        /// The folder of a project's build output, beside the tests' own
        /// </summary>
        public static string Output(string project, string file)
        {
            var configuration = new DirectoryInfo(TestOutput).Parent.Name;
            return Path.GetFullPath(Path.Combine(TestOutput, "../../../../..", project, "bin", configuration, "net48", file));
        }

        /// <summary>
        /// Starts the Log Analytics stand-in; returns the options that point the agent at it
        /// </summary>
        public string StartWorkspace()
        {
            _workspace = new DataCollector(WorkspaceId, SharedKey, Records, Certificate);
            return "-c " + WorkspaceId + " -k " + SharedKey + " -p --ProxyUri 127.0.0.1:" + _workspace.Port;
        }

        public string ProxyUri => "127.0.0.1:" + _workspace.Port;

        /// <summary>
        /// The records the stand-in holds under a log type
        /// </summary>
        public List<JObject> RecordsOf(string logType)
        {
            var file = Path.Combine(Records, logType + ".jsonl");
            return File.Exists(file) ? File.ReadAllLines(file).Select(JObject.Parse).ToList() : new List<JObject>();
        }

        /// <summary>
        /// Writes an app.config with these settings for the agent
        /// </summary>
        public void Config(params (string Key, string Value)[] settings)
        {
            var file = Path.Combine(Dir, "agent.config");
            new XElement("configuration", new XElement("appSettings",
                settings.Concat(new[] { ("InstanceMetadataAddress", "http://127.0.0.1") }).Select(s => new XElement("add", new XAttribute("key", s.Item1), new XAttribute("value", s.Item2))))).Save(file);
            _config = file;
        }

        private string _config;

        private static string KeyFile(string root, string key) => Path.Combine(new[] { root, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());

        /// <summary>
        /// Writes a value into the agent's registry (Mono's values.xml of the key)
        /// </summary>
        public void SetRegistry(string key, string name, object value)
        {
            var file = KeyFile(Path.Combine(Dir, "registry"), key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Elements().Where(n => (string)n.Attribute("name") == name).Remove();
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value.ToString()));
            values.Save(file);
        }

        /// <summary>
        /// A value of the agent's registry, or null
        /// </summary>
        public string GetRegistry(string key, string name)
        {
            var file = KeyFile(Path.Combine(Dir, "registry"), key);
            return File.Exists(file) ? XElement.Load(file).Elements().Where(n => (string)n.Attribute("name") == name).Select(n => n.Value).FirstOrDefault() : null;
        }

        /// <summary>
        /// Starts the agent behind its signature check (the test helper) in a child process
        /// </summary>
        public Process Start(string arguments, string program = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + (program ?? Output("tests/AgentRunner", "AgentRunner.exe")) + "\" " + arguments)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (UseLocalEventLogs)
            {
                // Mono's file event logs; at the process's end their finalizer may throw, so the exit code is not the agent's
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogs;
            }
            if (TimeZone != null) start.EnvironmentVariables["TZ"] = TimeZone;
            start.EnvironmentVariables["STANDIN_HOST_STATE"] = HostState;
            start.EnvironmentVariables["AGENT_CONFIG"] = _config ?? "";
            var process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { lock (_output) _output.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (_output) _output.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private readonly List<string> _output = new List<string>();

        public string Output()
        {
            lock (_output) return string.Join("\n", _output);
        }

        /// <summary>
        /// Runs the agent with its standard input closed; returns its exit code as the shell sees it
        /// </summary>
        public int Run(string arguments, string program = null)
        {
            var process = Start(arguments, program);
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(90000), "the agent did not end: " + Log);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Ends an agent started with its standard input open: Console.ReadLine returns
        /// </summary>
        public static void Stop(Process process)
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(30000)) process.Kill();
        }

        /// <summary>
        /// Writes this host's remote-desktop sessions for the Cassia stand-in: user, domain, session id, connected now
        /// </summary>
        public void Sessions(params (string User, string Domain, int Id)[] sessions)
        {
            var now = DateTime.UtcNow;
            File.WriteAllText(Path.Combine(HostState, "sessions.json"), Newtonsoft.Json.JsonConvert.SerializeObject(sessions.Select(n => new
            {
                UserName = n.User, DomainName = n.Domain, SessionId = n.Id, WindowStationName = "RDP-Tcp#" + n.Id,
                ClientIPAddress = "10.1.2.3", ClientName = "client" + n.Id, ConnectionState = "Active", ConnectTime = now, LoginTime = now
            })));
        }

        /// <summary>
        /// Starts a process in a session of its own (its session id is its process id), ended with the sandbox
        /// </summary>
        public Process SessionProcess()
        {
            var process = Process.Start(new ProcessStartInfo("setsid", "sleep 120") { UseShellExecute = false });
            _processes.Add(process);
            return process;
        }

        private readonly List<Process> _processes = new List<Process>();

        /// <summary>
        /// Waits until the condition holds, at most the given seconds
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            _workspace?.Dispose();
            _processes.ForEach(n => n.Kill());
            try
            {
                if (Environment.GetEnvironmentVariable("KEEP_SANDBOX") == null) Directory.Delete(Dir, true);
            }
            catch (Exception)
            {
                // a child may still hold a file
            }
        }
    }
}
