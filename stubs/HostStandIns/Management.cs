// Stand-in for WMI (System.Management; Mono's throws NotImplementedException for every call). It serves
// this machine's own data under root\cimv2: Win32_ComputerSystem, Win32_Process and
// Win32_PerfRawData_PerfProc_Process, read from System.Diagnostics.Process and /proc, with values boxed in
// the types WMI gives them; counters this host does not keep read 0. Any other namespace or class throws
// ManagementException, as on a host without it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using StandIns;

namespace System.Management
{
    /// <summary>
    /// Imitates System.Management for WMI reads. Searchers and classes resolve a class name through
    /// ManagementScope.Instances, which builds new objects from Process.GetProcesses and /proc on
    /// each call instead of asking a WMI service.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// A WMI datetime (yyyyMMddHHmmss.ffffff, then the UTC offset in minutes, as "+060") in local time
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            var time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture)), DateTimeKind.Utc).ToLocalTime();
        }
    }

    public class ManagementPath
    {
        private readonly string _path;

        public ManagementPath(string path)
        {
            _path = path;
        }

        public override string ToString()
        {
            return _path;
        }
    }

    public class ManagementScope
    {
        private readonly string _namespace;

        /// <summary>
        /// System.Management would connect to the named server, but here the server part is
        /// dropped, so a remote path still returns this machine's data.
        /// </summary>
        public ManagementScope(string path)
        {
            // "\\server\root\cimv2", "\root\cimv2" and "root\CIMV2" all name root\cimv2
            _namespace = Regex.Replace(path.ToLowerInvariant(), @"^\\\\[^\\]*", "").Trim('\\');
        }

        public void Connect()
        {
            if (_namespace != @"root\cimv2") throw new ManagementException("Invalid namespace " + _namespace);
        }

        internal ManagementObjectCollection Instances(string className)
        {
            Connect();
            switch (className.ToLowerInvariant())
            {
                case "win32_computersystem":
                    return new ManagementObjectCollection(new[] { ComputerSystem() });
                case "win32_process":
                case "win32_perfrawdata_perfproc_process":
                    var objects = new List<ManagementObject>();
                    var processClass = className.ToLowerInvariant() == "win32_process";
                    var bootTime = ProcFs.BootTimeUtc();
                    foreach (var process in Process.GetProcesses())
                    {
                        var item = ProcessObject(process, processClass, bootTime);
                        if (item != null) objects.Add(item);
                    }
                    return new ManagementObjectCollection(objects);
                default:
                    throw new ManagementException("Invalid class " + className);
            }
        }

        private static ManagementObject ComputerSystem()
        {
            return new ManagementObject("Win32_ComputerSystem.Name=\"" + Environment.MachineName + "\"", new Dictionary<string, object>
            {
                ["TotalPhysicalMemory"] = ProcFs.Values("/proc/meminfo")["MemTotal"],
                ["NumberOfLogicalProcessors"] = (uint)Environment.ProcessorCount
            });
        }

        private const ulong TicksPerClockTick = 100000; // 100-ns ticks per USER_HZ (100) tick

        private static ManagementObject ProcessObject(Process process, bool processClass, DateTime bootTime)
        {
            var pid = process.Id;
            var stat = ProcFs.Stat(pid);
            if (stat == null) return null;
            string name;
            try
            {
                name = process.ProcessName;
            }
            catch (Exception)
            {
                return null;
            }

            if (processClass)
            {
                string commandLine = null;
                try
                {
                    commandLine = File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ').Trim();
                }
                catch (Exception)
                {
                    // not readable
                }
                return new ManagementObject("Win32_Process.Handle=\"" + pid + "\"", new Dictionary<string, object>
                {
                    ["Name"] = name,
                    ["ProcessId"] = (uint)pid,
                    ["Caption"] = name,
                    ["CommandLine"] = commandLine,
                    ["ExecutablePath"] = ProcFs.LinkTarget("/proc/" + pid + "/exe"),
                    ["Priority"] = (uint)Math.Max(0, int.Parse(stat[15])),
                    ["SessionId"] = (uint)int.Parse(stat[3])
                });
            }

            var status = ProcFs.Values("/proc/" + pid + "/status");
            var io = ProcFs.Values("/proc/" + pid + "/io");
            ulong Get(Dictionary<string, ulong> values, string key) => values.TryGetValue(key, out var value) ? value : 0;
            var userTime = ulong.Parse(stat[11]) * TicksPerClockTick;
            var systemTime = ulong.Parse(stat[12]) * TicksPerClockTick;
            var start = bootTime.AddSeconds(ulong.Parse(stat[19]) / 100.0);
            uint handles = 0;
            try
            {
                handles = (uint)Directory.GetFileSystemEntries("/proc/" + pid + "/fd").Length;
            }
            catch (Exception)
            {
                // not readable
            }

            // Real WMI gives repeated process names suffixes such as #1 and adds a _Total
            // instance. Here each process keeps its plain name, so two processes of one program
            // share a path and no total row exists.
            return new ManagementObject("Win32_PerfRawData_PerfProc_Process.Name=\"" + name + "\"", new Dictionary<string, object>
            {
                ["Name"] = name,
                ["IDProcess"] = (uint)pid,
                ["CreatingProcessID"] = (uint)int.Parse(stat[1]),
                ["HandleCount"] = handles,
                ["TimeStamp_Sys100NS"] = (ulong)DateTime.UtcNow.ToFileTimeUtc(),
                ["ElapsedTime"] = (ulong)start.ToFileTimeUtc(),
                ["IODataBytesPersec"] = Get(io, "rchar") + Get(io, "wchar"),
                ["IODataOperationsPersec"] = Get(io, "syscr") + Get(io, "syscw"),
                ["IOOtherBytesPersec"] = 0UL,
                ["IOOtherOperationsPersec"] = 0UL,
                ["IOReadBytesPersec"] = Get(io, "rchar"),
                ["IOReadOperationsPerSec"] = Get(io, "syscr"),
                ["IOWriteBytesPerSec"] = Get(io, "wchar"),
                ["PageFaultsPersec"] = (uint)(ulong.Parse(stat[7]) + ulong.Parse(stat[9])),
                ["PageFileBytes"] = Get(status, "VmSwap"),
                ["PageFileBytesPeak"] = 0UL,
                ["PercentPrivilegedTime"] = systemTime,
                ["PercentProcessorTime"] = userTime + systemTime,
                ["PercentUserTime"] = userTime,
                ["PoolNonpagedBytes"] = 0U,
                ["PoolPagedBytes"] = 0U,
                ["PrivateBytes"] = Get(status, "VmData"),
                ["ThreadCount"] = (uint)int.Parse(stat[17]),
                ["VirtualBytes"] = ulong.Parse(stat[20]),
                ["VirtualBytesPeak"] = Get(status, "VmPeak"),
                ["WorkingSet"] = Get(status, "VmRSS"),
                ["WorkingSetPeak"] = Get(status, "VmHWM"),
                ["WorkingSetPrivate"] = Get(status, "RssAnon")
            });
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ObjectGetOptions
    {
        public ObjectGetOptions(object context, TimeSpan timeout, bool useAmendedQualifiers)
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementObject _owner;

        internal PropertyDataCollection(ManagementObject owner)
        {
            _owner = owner;
        }

        public PropertyData this[string propertyName] => new PropertyData(_owner[propertyName]);
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(string relativePath, Dictionary<string, object> properties)
        {
            Path = new ManagementPath(@"\\" + Environment.MachineName + @"\root\cimv2:" + relativePath);
            _properties = properties;
        }

        public ManagementPath Path { get; }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        public object this[string propertyName]
        {
            get
            {
                if (!_properties.TryGetValue(propertyName, out var value)) throw new ManagementException("Not found: " + propertyName);
                return value;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly IEnumerable<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        /// <summary>
        /// The options, and with them the enumeration timeout, are ignored here.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString), new EnumerationOptions())
        {
        }

        /// <summary>
        /// Only the class after FROM is used. Unlike WMI, the WHERE clause and the selected
        /// property list are ignored, so SELECT * FROM Win32_Process WHERE SessionId=2 returns
        /// every process.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_query.QueryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success) throw new ManagementException("Invalid query " + _query.QueryString);
            return _scope.Instances(match.Groups[1].Value);
        }
    }

    public class ManagementClass
    {
        private readonly ManagementScope _scope;
        private readonly ManagementPath _path;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            _scope = scope;
            _path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return _scope.Instances(_path.ToString());
        }
    }
}
