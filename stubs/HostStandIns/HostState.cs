// Part of the host stand-ins (see README.md): the folder that holds the state of the stand-in hosts.
using System;
using System.IO;

namespace StandIns
{
    internal static class HostState
    {
        /// <summary>
        /// The folder named by STANDIN_HOST_STATE, else standin-host-state in the temp folder
        /// </summary>
        public static string PathOf(string name)
        {
            var folder = Environment.GetEnvironmentVariable("STANDIN_HOST_STATE");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "standin-host-state");
            }
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }
    }
}
