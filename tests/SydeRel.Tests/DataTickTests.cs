using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SydeRel.Tests
{
    public class DataTickTests
    {
        /// <summary>
        /// Alice's entry in the IdentityStore cache, where the agent finds users when there is no domain
        /// </summary>
        private static void AliceInIdentityStore(Sandbox sandbox)
        {
            // The last key segment is the account's SID; the user-data test expects it back as
            // Sid, and the other values as Upn and DomainName.
            var identity = @"SOFTWARE\Microsoft\IdentityStore\Cache\S-1-5-18\IdentityCache\S-1-12-1-1111-2222";
            sandbox.SetRegistry(identity, "SAMName", "alice");
            sandbox.SetRegistry(identity, "ProviderName", "AzureAD");
            sandbox.SetRegistry(identity, "UserName", "Alice@Contoso.com");
        }

        [Fact]
        public void OneTickPostsSessionsProcessesPerformanceAndWorker()
        {
            using (var sandbox = new Sandbox())
            {
                var process = sandbox.SessionProcess();
                // The third value is the session id: alice's session gets the id of a real process
                // so that process lands in her session, while bob's id 2 has no process of its
                // own.
                sandbox.Sessions(("Alice", "CONTOSO", process.Id), ("bob", "contoso", 2));
                AliceInIdentityStore(sandbox);

                var agent = sandbox.Start(sandbox.StartWorkspace());
                // Two events are awaited because each new session (alice and bob) produces one
                // UserData event.
                Sandbox.WaitFor(() => sandbox.RecordsOf("SYDELIX_CTX_Worker").Any() && sandbox.RecordsOf("SYDELIX_CTX_Events").Count == 2, 60, "the tick");
                Sandbox.Stop(agent);

                Assert.Equal("Agent start", (string)sandbox.RecordsOf("SYDELIX_CTX_Application").Single()["Event"]);
                var sessions = sandbox.RecordsOf("SYDELIX_CTX_Session");
                // User names arrive lower-cased ("Alice" becomes "alice") and in this order.
                Assert.Equal(new[] { "alice", "bob" }, sessions.Select(n => (string)n["UserName"]));
                var alice = sessions[0];
                Assert.Equal(process.Id, (int)alice["SessionId"]);
                // The hash is 16 bytes written as upper-case hex pairs joined by dashes; it must
                // differ between the two sessions.
                Assert.Matches("^[0-9A-F]{2}(-[0-9A-F]{2}){15}$", (string)alice["SessionHash"]);
                Assert.NotEqual((string)alice["SessionHash"], (string)sessions[1]["SessionHash"]);

                var processRecord = sandbox.RecordsOf("SYDELIX_CTX_Process").Single(n => (int)n["ProcessId"] == process.Id);
                Assert.Equal("sleep", (string)processRecord["Name"]);
                Assert.Equal("alice", (string)processRecord["UserName"]);
                Assert.Equal((string)alice["SessionHash"], (string)processRecord["SessionHash"]);
                // The agent's own process is also posted, but with no user name because it belongs
                // to no faked session.
                Assert.Contains(sandbox.RecordsOf("SYDELIX_CTX_Process"), n => (int)n["ProcessId"] == agent.Id && (string)n["UserName"] == null);

                Assert.Contains(sandbox.RecordsOf("SYDELIX_CTX_PerfData"), n => (string)n["Category"] == "Network Interface" && (string)n["Counter"] == "Bytes Total/sec");

                var worker = sandbox.RecordsOf("SYDELIX_CTX_Worker").Single();
                Assert.Equal(Environment.MachineName.ToUpper(), (string)worker["Name"]);
                Assert.Equal(Environment.ProcessorCount, (int)worker["NumberOfLogicalProcessors"]);
                Assert.False((bool)worker["IsAzure"]);

                // each new session's user data, from the IdentityStore cache since there is no domain
                var userData = sandbox.RecordsOf("SYDELIX_CTX_Events").Single(n => (string)n["UserName"] == "alice");
                Assert.Equal("UserData", (string)userData["EventType"]);
                Assert.Equal("alice@contoso.com", (string)userData["Upn"]);
                Assert.Equal("S-1-12-1-1111-2222", (string)userData["Sid"]);
                Assert.Equal("azuread", (string)userData["DomainName"]);
                // bob has no IdentityStore entry, so his user data carries an empty Sid rather
                // than none.
                Assert.Equal("", (string)sandbox.RecordsOf("SYDELIX_CTX_Events").Single(n => (string)n["UserName"] == "bob")["Sid"]);
            }
        }

        [Fact]
        public void DesktopGroupComesFromTheMonitoringAgentElseTheAlternativeNames()
        {
            using (var sandbox = new Sandbox())
            {
                var workspace = sandbox.StartWorkspace();
                sandbox.SetRegistry(@"SOFTWARE\Microsoft\RDMonitoringAgent", "SessionHostPool", "Pool");
                sandbox.SetRegistry(@"SOFTWARE\Microsoft\RDMonitoringAgent", "Tenant", "tenant");
                // Both runs append to the same Worker file, so Last() picks the record of the run
                // just made; the registry gives Tenant.SessionHostPool, upper-cased to
                // "TENANT.POOL".
                Assert.Equal(0, sandbox.Run(workspace));
                Assert.Equal("TENANT.POOL", (string)sandbox.RecordsOf("SYDELIX_CTX_Worker").Last()["DesktopGroup"]);

                // The registry values are still set here, yet -t and -h win: the name becomes
                // "OTHERTENANT.OTHERPOOL".
                Assert.Equal(0, sandbox.Run(workspace + " -t othertenant -h otherpool"));
                Assert.Equal("OTHERTENANT.OTHERPOOL", (string)sandbox.RecordsOf("SYDELIX_CTX_Worker").Last()["DesktopGroup"]);
            }
        }

        [Fact]
        public void SystemProcessesAreLeftOutAndUserNamesHashed()
        {
            using (var sandbox = new Sandbox())
            {
                var process = sandbox.SessionProcess();
                sandbox.Sessions(("Alice", "CONTOSO", process.Id));
                AliceInIdentityStore(sandbox);
                // With system processes ignored, only the session's process is left (Single
                // below), and -x makes every user name appear as a hash.
                Assert.Equal(0, sandbox.Run(sandbox.StartWorkspace() + " --ProcessesIgnoreSystem -x"));

                // The hash is taken of the name as given ("Alice"), then lower-cased to match the
                // posted value.
                var hashed = AzMonitorEuc.GetMd5Hash("Alice").ToLower();
                Assert.Equal(hashed, (string)sandbox.RecordsOf("SYDELIX_CTX_Session").Single()["UserName"]);
                var processes = sandbox.RecordsOf("SYDELIX_CTX_Process");
                Assert.Equal(process.Id, (int)processes.Single()["ProcessId"]);
                Assert.Equal(hashed, (string)processes.Single()["UserName"]);

                // the new session's user data is looked up under the account's own name, then hashed
                var userData = sandbox.RecordsOf("SYDELIX_CTX_Events").Single(n => (string)n["EventType"] == "UserData");
                // Sid and Upn are compared with the hash as GetMd5Hash returns it, not
                // lower-cased, and the Upn is hashed from its lower-cased form.
                Assert.Equal(AzMonitorEuc.GetMd5Hash("S-1-12-1-1111-2222"), (string)userData["Sid"]);
                Assert.Equal(AzMonitorEuc.GetMd5Hash("alice@contoso.com"), (string)userData["Upn"]);
            }
        }

        [Fact]
        public void UploadEachSkipsTheFollowingTicks()
        {
            using (var sandbox = new Sandbox())
            {
                // With a tick every unit, processes go out every 2nd tick and performance data
                // every 3rd, counting from the first.
                var agent = sandbox.Start(sandbox.StartWorkspace() + " -u 1 --ProcessesUploadEach 2 --PerfDataUploadEach 3");
                // Each tick ends with one "Information  Done" line, so four matches mean four
                // finished ticks.
                Sandbox.WaitFor(() => Regex.Matches(sandbox.Log, "Information  Done").Count >= 4, 60, "four ticks");
                Sandbox.Stop(agent);

                // Skip(1) drops the log text before the first tick. Tracing ticks 1 to 4:
                // processes are sent on 1 and 3, performance data on 1 and 4.
                var ticks = Regex.Split(sandbox.Log, "Start session data").Skip(1).Take(4).ToList();
                Assert.Equal(new[] { true, false, true, false }, ticks.Select(n => n.Contains("Sending data to SYDELIX_CTX_Process")));
                Assert.Equal(new[] { true, false, false, true }, ticks.Select(n => n.Contains("Sending data to SYDELIX_CTX_PerfData")));
                Assert.All(ticks, n => Assert.Contains("Sending data to SYDELIX_CTX_Session", n));
            }
        }
    }
}
