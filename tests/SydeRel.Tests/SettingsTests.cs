/*
 * Checks where the agent takes its settings from and how it logs them: options stored in the
 * registry with -s, the app.config written by Sandbox.Config, or the command line. Each test runs
 * the agent through Sandbox.Run and searches sandbox.Log for rows of the settings table, which
 * Shown rebuilds. Secrets are checked to be stored only in encrypted form and logged only as their
 * length.
 */
using Xunit;

namespace SydeRel.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Pads the name to 40 characters and appends the value's string form, so Shown("UseUpn",
        /// true) gives "UseUpn", 34 spaces and "True".
        /// </summary>
        private static string Shown(string name, object value) => name.PadRight(40) + value;

        [Fact]
        public void StoredSettingsAreLoadedBackDecrypted()
        {
            using (var sandbox = new Sandbox())
            {
                var workspace = sandbox.StartWorkspace();
                Assert.Equal(0, sandbox.Run("-s -n " + workspace + " --ProxyPassword pw123 -u 30 --ProcessesIgnoreSystem -x --PerfDataUploadEach 4"));

                var key = Sandbox.AgentKey;
                Assert.Equal(Sandbox.WorkspaceId, sandbox.GetRegistry(key, "CustomerId"));
                Assert.Equal("30", sandbox.GetRegistry(key, "UpdateIntervalInSeconds"));
                Assert.Equal("1", sandbox.GetRegistry(key, "ProcessesIgnoreSystem"));
                Assert.Equal("1", sandbox.GetRegistry(key, "UseHashesInsteadUserNames"));
                Assert.Equal("1", sandbox.GetRegistry(key, "UseProxy"));
                // The shared key and the proxy password must appear only under their -Encrypted
                // names, never in plain form.
                Assert.Null(sandbox.GetRegistry(key, "SharedKey"));
                Assert.Null(sandbox.GetRegistry(key, "ProxyPassword"));
                Assert.NotEqual(Sandbox.SharedKey, sandbox.GetRegistry(key, "SharedKey-Encrypted"));
                Assert.DoesNotContain("pw123", sandbox.GetRegistry(key, "ProxyPassword-Encrypted"));

                // no id or key: the registry's settings, the shared key decrypted (else the upload is refused)
                Assert.Equal(0, sandbox.Run("-v"));
                // PerfDataUploadEach 4 and the proxy address come back from what the -s run
                // stored, and the password only as its length of five.
                var log = sandbox.Log;
                Assert.Contains("Reading configuration only from registry", log);
                Assert.Contains(Shown("UpdateIntervalInSeconds", 30), log);
                Assert.Contains(Shown("PerfDataUploadEach", 4), log);
                Assert.Contains(Shown("ProxyUri", sandbox.ProxyUri), log);
                Assert.Contains(Shown("ProxyPassword", "Length: 5"), log);
                Assert.Single(sandbox.RecordsOf("SYDELIX_CTX_Application"));
            }
        }

        [Fact]
        public void WithoutRegistrySettingsComeFromAppConfig()
        {
            using (var sandbox = new Sandbox())
            {
                // Config also adds InstanceMetadataAddress, and ProcessesUploadEach is
                // deliberately left empty.
                sandbox.Config(("CustomerId", "configworkspace"), ("SharedKey", "c2VjcmV0"), ("UpdateIntervalInSeconds", "45"),
                    ("UseHashesInsteadUserNames", "1"), ("ProcessesUploadEach", ""));
                // With no registry values and no id or key on the command line, the agent reads
                // everything from app.config.
                Assert.Equal(0, sandbox.Run("-n"));

                var log = sandbox.Log;
                Assert.Contains("Loading all data from app settings", log);
                Assert.Contains(Shown("CustomerId", "configworkspace"), log);
                Assert.Contains(Shown("SharedKey", "Length: 8"), log);
                Assert.Contains(Shown("UpdateIntervalInSeconds", 45), log);
                Assert.Contains(Shown("UseHashesInsteadUserNames", true), log);
                // The empty ProcessesUploadEach is logged as 1, and the unset DataUploadEndpoint
                // as ods.opinsights.azure.com.
                Assert.Contains(Shown("ProcessesUploadEach", 1), log);
                Assert.Contains(Shown("DataUploadEndpoint", "ods.opinsights.azure.com"), log);
            }
        }

        [Fact]
        public void ProxyAndHashSettingsComeFromRegistryElseAppConfig()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.Config(("UseProxy", "1"), ("ProxyUri", "configproxy:3128"), ("UpdateIntervalInSeconds", "50"));
                Assert.Equal(0, sandbox.Run("-c myworkspace -k c2VjcmV0 -n"));
                // With no registry values yet, the proxy, hash and interval settings come from
                // app.config.
                Assert.Contains("Reading proxy, hash, interval settings from app settings", sandbox.Log);
                Assert.Contains(Shown("ProxyUri", "configproxy:3128"), sandbox.Log);
                Assert.Contains(Shown("UpdateIntervalInSeconds", 50), sandbox.Log);

                sandbox.SetRegistry(Sandbox.AgentKey, "CustomerId", "storedworkspace");
                sandbox.SetRegistry(Sandbox.AgentKey, "UseProxy", 1);
                sandbox.SetRegistry(Sandbox.AgentKey, "ProxyUri", "registryproxy:8080");
                sandbox.SetRegistry(Sandbox.AgentKey, "UseUpn", 1);
                // Clearing the log keeps the asserts below from matching lines of the first run.
                sandbox.ClearLog();
                Assert.Equal(0, sandbox.Run("-c myworkspace -k c2VjcmV0 -n"));
                var log = sandbox.Log;
                Assert.Contains("Reading proxy, hash, interval settings from registry", log);
                // The id given on the command line wins over the stored CustomerId.
                Assert.Contains(Shown("CustomerId", "myworkspace"), log);
                Assert.Contains(Shown("ProxyUri", "registryproxy:8080"), log);
                Assert.Contains(Shown("UseUpn", true), log);
                // Once the registry is the source, app.config's interval of 50 is no longer used
                // and 60 is logged instead.
                Assert.Contains(Shown("UpdateIntervalInSeconds", 60), log);
            }
        }

        [Fact]
        public void CommandLineLicenseWinsOverTheRegistry()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.SetRegistry(Sandbox.AgentKey, "CustomerId", "storedworkspace");
                sandbox.SetRegistry(Sandbox.AgentKey, "License", "cmVnaXN0cnk=");
                // The registry holds an id and a license, while the command line gives a key and a
                // license of its own with -l.
                Assert.Equal(0, sandbox.Run("-k c2VjcmV0 -l Y29tbWFuZGxpbmU= -n"));

                // The rest of the configuration still comes from the registry, while the license
                // is taken from the command line.
                Assert.Contains("Reading configuration only from registry", sandbox.Log);
                Assert.Contains("Using license string from command line", sandbox.Log);
            }
        }
    }
}
