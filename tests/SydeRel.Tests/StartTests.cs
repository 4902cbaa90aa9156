/*
 * xUnit tests check how the agent turns command-line arguments into options and what each run mode
 * logs and returns. One test parses with the CommandLine library directly. The rest launch the
 * program inside a Sandbox, check the exit code, then search sandbox.Log or sandbox.Output(). Each
 * Sandbox is disposed at the end of its test.
 */
using CommandLine;
using Xunit;

namespace SydeRel.Tests
{
    public class StartTests
    {
        [Fact]
        public void CommandLineIsParsedIntoOptions()
        {
            Options options = null;
            // WithParsed runs the lambda only on a successful parse, so a failed parse leaves
            // options null and the asserts below throw. The interval of 60 and the endpoint are
            // not passed here, so they must come from Options' defaults.
            Parser.Default.ParseArguments<Options>(new[] { "-c", "workspace", "--SharedKey", "key", "-x" }).WithParsed(o => options = o);

            Assert.Equal("workspace", options.CustomerId);
            Assert.Equal("key", options.SharedKey);
            Assert.True(options.UseHashesInsteadUserNames);
            Assert.Equal(60, options.UpdateIntervalInSeconds);
            Assert.Equal("ods.opinsights.azure.com", options.DataUploadEndpoint);
        }

        [Fact]
        public void AgentExitsAtTheHelperSignatureCheck()
        {
            using (var sandbox = new Sandbox())
            {
                // Exit code 253 goes with the helper validation message, showing the run stopped
                // at that check.
                Assert.Equal(253, sandbox.Run("-v", Sandbox.Output("SydeRel", "SydeRel.exe")));
                Assert.Contains("Cannot validate SYDELIX-LogAnalyticsAgent-Helper.exe - exiting.", sandbox.Log);
            }
        }

        [Fact]
        public void HostStartEngineRunsMainIntoTheSignatureCheck()
        {
            using (var sandbox = new Sandbox())
            {
                Assert.Equal(253, sandbox.Run("--StartEngine"));
                Assert.Contains("Cannot validate SYDELIX-LogAnalyticsAgent-Helper.exe - exiting.", sandbox.Log);
            }
        }

        [Fact]
        public void NoStartShowsTheConfigurationAndTheTrialNotice()
        {
            using (var sandbox = new Sandbox())
            {
                // Secrets must be logged only as lengths: "c2VjcmV0" has 8 characters and "pw123"
                // has 5. With -n, the log must not contain "Start init".
                Assert.Equal(0, sandbox.Run("-c myworkspace -k c2VjcmV0 --ProxyPassword pw123 -n"));

                var log = sandbox.Log;
                // Log lines are a name padded to 40 characters followed by its value, so the
                // expected strings are built with PadRight(40).
                Assert.Contains("CustomerId".PadRight(40) + "myworkspace", log);
                Assert.Contains("SharedKey".PadRight(40) + "Length: 8", log);
                Assert.Contains("ProxyPassword".PadRight(40) + "Length: 5", log);
                Assert.DoesNotContain("ProxyPassword".PadRight(40) + "pw123", log);
                Assert.Contains("License is valid".PadRight(40) + "False", log);
                Assert.Contains("community/test version", log);
                Assert.DoesNotContain("Start init", log);
            }
        }

        [Fact]
        public void InvalidLicenseStaysInTrialMode()
        {
            using (var sandbox = new Sandbox())
            {
                // A license that cannot be decoded still gives exit code 0. The decode error shows
                // on the output, and the log reports the license as not valid.
                Assert.Equal(0, sandbox.Run("-c myworkspace -k c2VjcmV0 -l bm90LWEtbGljZW5zZQ== -n"));

                Assert.Contains("Cannot decode license key", sandbox.Output());
                Assert.Contains("License is valid".PadRight(40) + "False", sandbox.Log);
            }
        }

        [Fact]
        public void WithoutWorkspaceTheAgentCannotStart()
        {
            using (var sandbox = new Sandbox())
            {
                // Running without -c and -k ends with code 255 before anything else is checked.
                Assert.Equal(255, sandbox.Run("-n"));
                Assert.Contains("Cannot start: CustomerId or the SharedKey are invalid/empty.", sandbox.Log);
            }
        }

        [Fact]
        public void HelpPrintsTheOptions()
        {
            using (var sandbox = new Sandbox())
            {
                // --help returns 1 and writes the option list to the output, not the log.
                Assert.Equal(1, sandbox.Run("--help"));
                Assert.Contains("--TestConnection", sandbox.Output());
                Assert.Contains("--UpdateIntervalInSeconds", sandbox.Output());
            }
        }

        [Fact]
        public void SingleDashWordsAreTranslatedToLongOptions()
        {
            using (var sandbox = new Sandbox())
            {
                // The config entry is set once, before every run in this test.
                sandbox.Config(("SimulateDataSend", "1"));
                Assert.Equal(0, sandbox.Run("-TEST -c myworkspace -k c2VjcmV0"));
                Assert.Contains("Testing connection to Azure Monitor", sandbox.Log);

                Assert.Equal(0, sandbox.Run("-INSTALL -n -c myworkspace -k c2VjcmV0"));
                // GetTask returns null when no task with that path exists, so this confirms
                // -INSTALL registered the task.
                Assert.NotNull(new Microsoft.Win32.TaskScheduler.TaskService().GetTask(@"\SYDELIX-LogAnalyticAgent for RDS and Citrix"));

                Assert.Equal(0, sandbox.Run("-NOQUIT -n -c myworkspace -k c2VjcmV0"));
                // An unrecognised single-dash word gives exit code 1, the same as --help.
                Assert.Equal(1, sandbox.Run("-UNKNOWN -n -c myworkspace -k c2VjcmV0"));
            }
        }
    }
}
