// Test helper: sets the agent's log writer the way its Main does and runs the agent's jobs behind the
// helper-signature check with the command line it is given. AGENT_CONFIG names another app.config;
// "--StartEngine" makes the host's call Control.StartEngine instead.
using System;
using System.Net;
using System.Reflection;
using SydeRel;

static class AgentRunner
{
    static int Main(string[] args)
    {
        var config = Environment.GetEnvironmentVariable("AGENT_CONFIG");
        if (!string.IsNullOrEmpty(config) && AppDomain.CurrentDomain.IsDefaultAppDomain())
        {
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            return AppDomain.CreateDomain("agent", null, setup).ExecuteAssembly(Assembly.GetEntryAssembly().Location, args);
        }

        // accept the Log Analytics stand-in's self-signed certificate
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;

        if (args.Length > 0 && args[0] == "--StartEngine")
        {
            Control.StartEngine(new Options()).Wait();
            return 0;
        }

        var log = new LogWriter(AzMonitorEuc.LogFileName + ".log") { Verbose = true };
        typeof(AzMonitorEuc).GetField("Log", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, log);
        AzMonitorEuc.Run(args);
        return 0;
    }
}
