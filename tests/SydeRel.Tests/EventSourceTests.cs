/*
 * These tests check how the running agent turns outside events into records for alice's session.
 * The sources are Group Policy lines in the Sandbox's host-state channel file, FSLogix profile log
 * lines and Application log entries in Mono's file store. Each test starts the agent with
 * StartAgent and waits for its first tick, so the session record exists. It then writes the events
 * while the agent runs, waits for the matching records and stops the agent before asserting. Each
 * record must carry the session's user and SessionHash, taken from the first Session record.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SydeRel.Tests
{
    /// <summary>
    /// Logon/logoff and crash events the running agent turns into records: Group Policy channel, FSLogix profile log, Application log
    /// </summary>
    public class EventSourceTests
    {
        /// <summary>
        /// This is a fixed folder outside the sandbox, so the log file gets a test-specific name
        /// and is deleted in a finally block.
        /// </summary>
        private const string ProfileLogFolder = "/usr/share/FSLogix/Logs/Profile";

        /// <summary>
        /// Starts the agent with one session of alice's (a process in it) and waits for its first tick
        /// </summary>
        private static Process StartAgent(Sandbox sandbox, out Process sessionProcess)
        {
            sessionProcess = sandbox.SessionProcess();
            sandbox.Sessions(("alice", "contoso", sessionProcess.Id));
            // -u 1 makes ticks frequent, so events written later are picked up within the wait
            // limits used below.
            var agent = sandbox.Start(sandbox.StartWorkspace() + " -u 1");
            Sandbox.WaitFor(() => sandbox.Log.Contains("Information  Done"), 60, "the first tick");
            return agent;
        }

        private static string AliceSessionHash(Sandbox sandbox) => (string)sandbox.RecordsOf("SYDELIX_CTX_Session").First()["SessionHash"];

        private static JObject[] EventsOfType(Sandbox sandbox, string eventType) => sandbox.RecordsOf("SYDELIX_CTX_Events").Where(n => (string)n["EventType"] == eventType).ToArray();

        [Fact]
        public void GroupPolicyEventsBecomeLogonEventsOfTheSession()
        {
            // a host far east of UTC (UTC+13 in December), where local and UTC times differ by more than 9 hours
            using (var sandbox = new Sandbox { TimeZone = "Pacific/Auckland" })
            {
                var agent = StartAgent(sandbox, out _);
                string activity = Guid.NewGuid().ToString(), now = DateTime.UtcNow.ToString("o");
                // The 4001 line and two of the others share one ActivityId, which ties them to
                // alice's logon. The Folder Redirection 5016 line has a different ActivityId, and
                // the Single() below requires that it produces no record. The 5018 line carries
                // the user directly.
                File.AppendAllText(Path.Combine(sandbox.HostState, "Microsoft-Windows-GroupPolicy%4Operational.jsonl"), string.Join("\n",
                    $"{{\"Id\":4001,\"ActivityId\":\"{activity}\",\"TimeCreated\":\"{now}\",\"Properties\":[1,\"CONTOSO\\\\alice\"]}}",
                    $"{{\"Id\":5016,\"ActivityId\":\"{activity}\",\"TimeCreated\":\"{now}\",\"Properties\":[1500,0,\"Registry\"]}}",
                    $"{{\"Id\":5016,\"ActivityId\":\"{Guid.NewGuid()}\",\"TimeCreated\":\"{now}\",\"Properties\":[700,0,\"Folder Redirection\"]}}",
                    $"{{\"Id\":5018,\"TimeCreated\":\"{now}\",\"Properties\":[3,0,\"CONTOSO\\\\alice\",1]}}",
                    $"{{\"Id\":5257,\"ActivityId\":\"{activity}\",\"TimeCreated\":\"{now}\",\"Properties\":[false,2500]}}") + "\n");
                Sandbox.WaitFor(() => EventsOfType(sandbox, "GPOExtension").Any() && EventsOfType(sandbox, "Script").Any() && EventsOfType(sandbox, "GPO").Any(), 30, "the policy events");
                Sandbox.Stop(agent);

                var extension = EventsOfType(sandbox, "GPOExtension").Single();
                Assert.Equal("Registry", (string)extension["Event"]);
                // The 1500 in the 5016 line comes out as a Duration of 1.5, so milliseconds become
                // seconds; the same holds for 2500, which becomes 2.5 below.
                Assert.Equal(1.5, (double)extension["Duration"]);
                var script = EventsOfType(sandbox, "Script").Single();
                Assert.Equal("Run", (string)script["Event"]);
                // The 5018 line's first property, 3, becomes a Duration of 3.0.
                Assert.Equal(3.0, (double)script["Duration"]);
                var download = EventsOfType(sandbox, "GPO").Single();
                Assert.Equal("Download", (string)download["Event"]);
                Assert.Equal(2.5, (double)download["Duration"]);
                Assert.All(new[] { extension, script, download }, n =>
                {
                    Assert.Equal("Logon", (string)n["Trigger"]);
                    Assert.Equal("alice", (string)n["UserName"]);
                    Assert.Equal(AliceSessionHash(sandbox), (string)n["SessionHash"]);
                });
            }
        }

        /// <summary>
        /// Runs the agent beside a profile log it watches from its start; the lines are written while it runs
        /// </summary>
        private static void WithProfileLog(Action<Sandbox, Action<string>> test)
        {
            Directory.CreateDirectory(ProfileLogFolder);
            var file = Path.Combine(ProfileLogFolder, "Profile-zz-syderel-test.log");
            // The file is emptied first, so lines left over from an earlier run can't be read as
            // new events.
            File.WriteAllText(file, "");
            try
            {
                using (var sandbox = new Sandbox())
                {
                    test(sandbox, line => File.AppendAllText(file, line + "\r\n"));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Mimics an FSLogix profile log line: local wall-clock time to milliseconds, a thread id
        /// and a level, then the message.
        /// </summary>
        private static string ProfileLine(DateTime time, string text) => "[" + time.ToLocalTime().ToString("HH:mm:ss.fff") + "][tid:00000e1c.00000f00][INFO]             " + text;

        [Fact]
        public void ProfileLogBeginAndEndMakeOneLogonEvent()
        {
            WithProfileLog((sandbox, write) =>
            {
                var agent = StartAgent(sandbox, out _);
                var begin = DateTime.UtcNow.AddSeconds(-4);
                // An end line for bob with no begin line before it; the agent must log that it
                // can't be matched and skip it.
                write(ProfileLine(DateTime.UtcNow, "===== End Session: Unload profile: bob"));
                write(ProfileLine(begin, "===== Begin Session: LoadProfile: alice"));
                // The end is stamped exactly 4 s after the begin, so the event's Duration is 4.0.
                write(ProfileLine(begin.AddSeconds(4), "===== End Session: LoadProfile: alice"));
                Sandbox.WaitFor(() => EventsOfType(sandbox, "FSLogix").Any(), 30, "the profile event");
                Sandbox.Stop(agent);

                var logon = EventsOfType(sandbox, "FSLogix").Single();
                Assert.Equal("LoadProfile", (string)logon["Event"]);
                Assert.Equal("Logon", (string)logon["Trigger"]);
                Assert.Equal(4.0, (double)logon["Duration"]);
                Assert.Equal(AliceSessionHash(sandbox), (string)logon["SessionHash"]);
                Assert.Contains("Logreader: Couldn't match a logon/logoff event - skipping", sandbox.Log);
            });
        }

        [Fact]
        public void ProfileContainerSpaceIsPostedForResolvableSids()
        {
            WithProfileLog((sandbox, write) =>
            {
                var agent = StartAgent(sandbox, out _);
                // This domain SID can't be resolved here, so the agent only logs it and posts
                // nothing for it.
                write(ProfileLine(DateTime.UtcNow, "vhd(x) of S-1-5-21-1004336348-1177238915-682003330-1001 has 10 MB left (1 % free)"));
                // S-1-5-18 resolves to system in nt authority; 2048.5 MB and 40 % free come back
                // as MbyteFree and PercentFree.
                write(ProfileLine(DateTime.UtcNow, "vhd(x) of S-1-5-18 has 2048.5 MB left (40 % free)"));
                Sandbox.WaitFor(() => EventsOfType(sandbox, "ProfileData").Any(), 30, "the profile data");
                Sandbox.Stop(agent);

                var profile = EventsOfType(sandbox, "ProfileData").Single();
                Assert.Equal("system", (string)profile["UserName"]);
                Assert.Equal("nt authority", (string)profile["DomainName"]);
                Assert.Equal(2048.5, (double)profile["MbyteFree"]);
                Assert.Equal(40.0, (double)profile["PercentFree"]);
                Assert.Contains("Can't get user data for sid S-1-5-21-1004336348-1177238915-682003330-1001", sandbox.Log);
            });
        }

        /// <summary>
        /// Appends an entry to the Application log in Mono's file store, as another process writes it
        /// </summary>
        private static void WriteApplicationEntry(Sandbox sandbox, DateTime written, params string[] strings)
        {
            var folder = Path.Combine(sandbox.EventLogs, "Application");
            Directory.CreateDirectory(folder);
            var entry = Path.Combine(sandbox.EventLogs, "entry.tmp");
            // Replacement strings are NUL-terminated; TimeGenerated is local time formatted to
            // milliseconds.
            File.WriteAllText(entry, "InstanceID: 1000\nEntryType: 1\nSource: Application Error\nCategory: 0\nTimeGenerated: " + written.ToLocalTime().ToString("yyyyMMddHHmmssfff") +
                "\nReplacementStrings: " + strings.Length + "\n" + string.Concat(strings.Select(n => n + "\0")), Encoding.UTF8);
            // The file's write time is set to the entry's time as well as the TimeGenerated field.
            File.SetLastWriteTimeUtc(entry, written);
            // The entry is written under a temporary name and then moved, so the agent never reads
            // a half-written file. The file name is one more than the count of *.log files, so
            // entries are numbered 1, 2 and so on.
            File.Move(entry, Path.Combine(folder, (Directory.GetFiles(folder, "*.log").Length + 1) + ".log"));
        }

        [Fact]
        public void ApplicationCrashIsPostedWithTheProcessUser()
        {
            // The Application log is read from the sandbox's own event-log folder.
            using (var sandbox = new Sandbox { UseLocalEventLogs = true })
            {
                // The "crashed" process is alice's session process, so the crash record should get
                // her user and session hash.
                var agent = StartAgent(sandbox, out var crashed);
                // The process id goes in as lower-case hex as the ninth replacement string; the
                // record must give it back as the decimal ProcessId.
                var pid = crashed.Id.ToString("x");
                // This entry is dated four minutes back; the Single() below requires that only the
                // current entry is posted.
                WriteApplicationEntry(sandbox, DateTime.UtcNow.AddMinutes(-4), "old.exe", "0.9", "", "", "", "", "", "", pid);
                WriteApplicationEntry(sandbox, DateTime.UtcNow, "crashy.exe", "1.2.3.4", "", "", "", "", "", "", pid);
                Sandbox.WaitFor(() => sandbox.RecordsOf("SYDELIX_CTX_Application").Any(n => (string)n["Event"] == "crashed"), 30, "the crash record");
                Sandbox.Stop(agent);

                var crash = sandbox.RecordsOf("SYDELIX_CTX_Application").Single(n => (string)n["Event"] == "crashed");
                Assert.Equal("crashy.exe", (string)crash["Name"]);
                Assert.Equal("1.2.3.4", (string)crash["Version"]);
                Assert.Equal(crashed.Id, (int)crash["ProcessId"]);
                Assert.Equal("alice", (string)crash["UserName"]);
                Assert.Equal(AliceSessionHash(sandbox), (string)crash["SessionHash"]);
            }
        }
    }
}
