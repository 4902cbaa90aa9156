// Part of the host stand-ins (see README.md): reads this machine's process data from /proc.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIns
{
    internal static class ProcFs
    {
        /// <summary>
        /// The fields of /proc/PID/stat after the command name: index 0 is field 3 (state); null when the process is gone
        /// </summary>
        public static string[] Stat(int pid)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The process's start in clock ticks after boot (field 22), or null when it is gone or a zombie
        /// </summary>
        public static string StartTicks(int pid)
        {
            var stat = Stat(pid);
            return stat == null || stat[0] == "Z" ? null : stat[19];
        }

        /// <summary>
        /// The "Name: value kB" lines of a file such as /proc/PID/status, or its "name: value" lines, in bytes or counts
        /// </summary>
        public static Dictionary<string, ulong> Values(string file)
        {
            var values = new Dictionary<string, ulong>();
            try
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    var parts = line.Split(new[] { ':', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 1 && ulong.TryParse(parts[1], out var value))
                    {
                        values[parts[0]] = parts.Length > 2 && parts[2] == "kB" ? value * 1024 : value;
                    }
                }
            }
            catch (Exception)
            {
                // not readable: the counters read 0
            }
            return values;
        }

        /// <summary>
        /// The boot time of this machine (btime of /proc/stat)
        /// </summary>
        public static DateTime BootTimeUtc()
        {
            foreach (var line in File.ReadAllLines("/proc/stat"))
            {
                if (line.StartsWith("btime "))
                {
                    return DateTimeOffset.FromUnixTimeSeconds(long.Parse(line.Substring(6))).UtcDateTime;
                }
            }
            return DateTime.UtcNow;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buffer, ulong size);

        /// <summary>
        /// The target of a symbolic link such as /proc/PID/exe, or null when it is not readable
        /// </summary>
        public static string LinkTarget(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, (ulong)buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
        }
    }
}
