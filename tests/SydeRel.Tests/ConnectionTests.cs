using System;
using Xunit;

namespace SydeRel.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectionTestPostsTheTestRecord()
        {
            using (var sandbox = new Sandbox())
            {
                Assert.Equal(0, sandbox.Run("-TEST " + sandbox.StartWorkspace()));

                var record = Assert.Single(sandbox.RecordsOf("SYDELIX_CTX_Application"));
                Assert.Equal("internal_TestLogAnalyticsUpload", (string)record["Event"]);
                Assert.Equal(Environment.MachineName.ToUpper(), (string)record["Worker"]);
            }
        }

        [Fact]
        public void WrongKeyFailsAndNothingIsStored()
        {
            using (var sandbox = new Sandbox())
            {
                var workspace = sandbox.StartWorkspace().Replace(Sandbox.SharedKey, Convert.ToBase64String(new byte[32]));
                Assert.Equal(255, sandbox.Run("--TestConnection " + workspace));

                Assert.Contains("Azure Monitor: Cannot send data", sandbox.Log);
                Assert.Empty(sandbox.RecordsOf("SYDELIX_CTX_Application"));
            }
        }

        [Fact]
        public void SimulatedSendReachesNothing()
        {
            using (var sandbox = new Sandbox())
            {
                // Only the app.config setting changes; the command line is the same as in the
                // first test, so the missing record comes from the setting alone.
                sandbox.Config(("SimulateDataSend", "1"));
                Assert.Equal(0, sandbox.Run("-TEST " + sandbox.StartWorkspace()));

                Assert.Contains("Simulation - No data will be send to Azure Monitor", sandbox.Log);
                Assert.Empty(sandbox.RecordsOf("SYDELIX_CTX_Application"));
            }
        }
    }
}
