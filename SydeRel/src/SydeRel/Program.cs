/*
 * Stores the options and log name in AzMonitorEuc's static fields before its Main reads them, then
 * runs Main on a background task that is returned to the caller.
 */
using CommandLine;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;


namespace SydeRel
{
    public static class Control
    {
        public static Task StartEngine(Options options)
        {
            AzMonitorEuc.Configuration = options;
            AzMonitorEuc.LogFileName = "Azure Monitor for WVD - Agent";

            TaskFactory factory = new TaskFactory();
            return factory.StartNew(() =>
            {
                AzMonitorEuc.Main(new string[] {""});
            });
        }
    }
}
