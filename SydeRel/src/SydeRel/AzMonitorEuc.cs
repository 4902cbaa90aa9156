/*
 * Collects session, process, performance-counter, crash and logon-phase data on a Windows session
 * host and uploads it as JSON to the Log Analytics data collector API, signed with a shared key.
 * Main checks a helper's signature and calls Run, which parses options, handles install, task
 * start/stop and test-upload modes, then calls Initialize and starts a timer. Initialize hooks
 * event logs, a GroupPolicy watcher and an FSLogix log tail that fill shared static lists, and
 * builds the counter set and worker. Each tick of UpdateData gathers sessions, then processes,
 * then counters, links pending events to sessions and posts each data set.
 */
using CommandLine;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Cassia;
using Task = System.Threading.Tasks.Task;

namespace SydeRel
{
    /// <summary>
    /// Everything here is static. The timer callback, the classic and GroupPolicy event-log
    /// callbacks, the FSLogix reader task and the fire-and-forget uploads all read and write the
    /// same fields, so changing what one field means affects several threads at once.
    /// </summary>
    internal class AzMonitorEuc
    {
        /// <summary>
        /// Starts as an empty Options object. Run replaces it with the parsed command line unless
        /// CustomerId was already set, and nearly every method reads its settings from here
        /// afterwards.
        /// </summary>
        internal static Options Configuration = new Options();
        /// <summary>
        /// Main appends ".log" to this value to name the agent's own log file.
        /// </summary>
        internal static string LogFileName = "Azure Monitor for WVD - Agent";
        /// <summary>
        /// Main compares this value with the serial number string of the certificate on the helper
        /// executable. A different serial makes the process exit with -2.
        /// </summary>
        private static string CertificateSn = "02CE4A52DB5B9A6CA81E5B92C3EBB785";
        /// <summary>
        /// Initialize sets this from the SimulateDataSend app setting. While it is true, PostData
        /// skips only the HTTP call; signing and header building still run.
        /// </summary>
        private static bool _simulateDataSend;
        /// <summary>
        /// Counts down by one per tick. Starting at 0 makes the very first tick send worker data;
        /// after each send it is reset to SendStaticWorkerDataEachTime.
        /// </summary>
        private static int _sendStaticWorkerDataEachTime = 0;
        /// <summary>
        /// Reset value for the worker-data countdown. Trace: tick 1 sees 0, sends, resets to 60 and
        /// decrements to 59; tick n then sees 61 - n, which reaches 0 on tick 61. Worker data
        /// therefore goes out once every 60 ticks, for example about once an hour with a 60-second
        /// interval.
        /// </summary>
        private const int SendStaticWorkerDataEachTime = 60;
        /// <summary>
        /// Countdown for process uploads, reset from ProcessesUploadEach after each upload. Because
        /// it starts at 0, the first tick always uploads processes.
        /// </summary>
        private static int _processesUploadEach = 0;
        /// <summary>
        /// Countdown for counter uploads, reset from PerfDataUploadEach after each upload. Starting
        /// at 0 makes the first tick upload counters. Example: with PerfDataUploadEach = 3 the
        /// uploads happen on ticks 1, 4, 7 and so on.
        /// </summary>
        private static int _perfDataUploadEach = 0;
        /// <summary>
        /// Host name placed into the Citrix WMI paths. GetWmiData also substitutes it for a literal
        /// "localhost" in any namespace it is given.
        /// </summary>
        private static string _targetSystem = "localhost";
        /// <summary>
        /// Assigned at the start of Main before anything else runs. The worker constructor, the
        /// callbacks and the upload code all write through it.
        /// </summary>
        private static LogWriter Log;
        /// <summary>
        /// Live list of sampled counters. Initialize creates it, InitPerformanceCounter appends
        /// counters that are not present yet, and GetPerfData removes any counter whose read
        /// throws.
        /// </summary>
        private static List<PerformanceCounter> _allPerfs;
        /// <summary>
        /// Session list from the last successful query. It stays null until the first success and
        /// is kept unchanged when a later query fails. Process rows, counters and the event
        /// callbacks use it to attach user names, domains and session hashes.
        /// </summary>
        private static List<StSession> _allSessions;
        /// <summary>
        /// Holds StProcessData values, not references. Code that changes an element must write the
        /// changed copy back by index, as GetPerfData does for input delay and GPU figures.
        /// </summary>
        private static List<StProcessData> _allProcesses;
        /// <summary>
        /// Created at the end of Initialize. GetSessionsData reads its WorkerStartId and UpdateData
        /// stamps the current desktop group on it before each worker upload, so both need
        /// Initialize to have run first.
        /// </summary>
        private static Worker _worker;
        /// <summary>
        /// Placeholder until Initialize deserializes the built-in counter list into it. GetPerfData
        /// and InitPerformanceCounter read the entries from here.
        /// </summary>
        private static MetricConfiguration _metricConfiguration = new MetricConfiguration();
        /// <summary>
        /// The names of these values are stored as text in the Trigger field of uploaded logon and
        /// logoff events.
        /// </summary>
        private enum Trigger
        {
            Logon,
            Logoff
        }

        /// <summary>
        /// Stored as text in LogonLogoffEvent.EventType to show which source produced the event:
        /// FSLogix log lines, GroupPolicy event 5016, GroupPolicy event 5257, or script event 5018.
        /// </summary>
        private enum EventType
        {
            FSLogix,
            GPOExtension,
            GPO,
            Script
        }

        /// <summary>
        /// Machine description uploaded with the worker data. Constructing it can take several
        /// seconds, because the constructor waits on the instance metadata service and retries once
        /// when it is not reachable.
        /// </summary>
        internal class Worker
        {
            /// <summary>
            /// A fresh Guid per Worker object. Initialize creates the worker once per run, and
            /// GetSessionsData copies this id into every session row, so all rows from one agent
            /// run share it.
            /// </summary>
            public Guid WorkerStartId { get; set; }
            public Guid Uid { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Lower-cased domain of the account the process runs under. It is set at the start of
            /// each metadata attempt, before the request is sent.
            /// </summary>
            public string Domain { get; set; }
            public string Location { get; set; }
            public string VmSize { get; set; }
            public string ProcessorIdentifier { get; set; }
            public string ProcessorName { get; set; }
            public uint NumberOfLogicalProcessors { get; set; }
            public ulong TotalPhysicalMemory { get; set; }
            /// <summary>
            /// Starts as "unknown". UpdateData overwrites it with the resolved desktop group right
            /// before every worker upload.
            /// </summary>
            public string DesktopGroup { get; set; }
            [JsonIgnore]
            public string Tags { get; set; }
            /// <summary>
            /// True only after the metadata response was read up to the tags; any exception while
            /// reading the response leaves it false.
            /// </summary>
            public bool IsAzure { get; set; }
           
            public string Tag { get; set; }
            public string LocalTimeZoneId { get; set; }
            /// <summary>
            /// A field initializer, so Helper.WindowsStartTime runs when the Worker is constructed,
            /// before the constructor body.
            /// </summary>
            public DateTime WindowsStartTimeUtc = Helper.WindowsStartTime();

            public Worker()
            {
                WorkerStartId = Guid.NewGuid();
                // MachineGuid is the default id. On Azure it is replaced by the VM id from
                // instance metadata.
                Uid = Guid.Parse((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", ""));
                // Identifier and name from the registry entry of the first processor. When a value
                // is missing, the empty default is returned.
                ProcessorIdentifier = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier", "");
                ProcessorName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "");
                // Upper-cased to match the Worker field of the other row types, which also use
                // Environment.MachineName.ToUpper().
                Name = Environment.MachineName.ToUpper();
                Location = "local/unknown";
                VmSize = "local/unknown";
                DesktopGroup = "unknown";
                // Copies _dataSetTag as it is at construction time. Initialize builds the worker
                // before the first UpdateData run reads the tag, and UpdateData later refreshes
                // only DesktopGroup on the worker, so this value is not updated.
                Tag = _dataSetTag;
                IsAzure = false;

                // Tuple of total physical memory in bytes and the logical processor count. Both
                // are 0 when the WMI query throws a ManagementException.
                var physicalMemoryAndProcessors = GetPhysicalMemory();
                TotalPhysicalMemory = physicalMemoryAndProcessors.Item1;
                NumberOfLogicalProcessors = physicalMemoryAndProcessors.Item2;

                var count = 0;
                // At most two metadata attempts, 800 ms apart, each limited to 4 s. Setting count
                // to 2 ends the loop after success.
                while (count < 2)
                {
                    try
                    {
                        // Set inside the retry loop, so it is filled on the first attempt even
                        // when the metadata call then fails.
                        LocalTimeZoneId = TimeZoneInfo.Local.Id;

                        Domain = Environment.UserDomainName.ToLower();
                        using (var client = new WebClientV2())
                        {
                            client.Timeout = 4000;
                            client.Headers.Add("Metadata", "true");
                            client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                            // The instance metadata service is reachable only from inside an Azure
                            // VM and requires the "Metadata: true" header.
                            var r = JObject.Parse(client.DownloadString(GetConfigManagerItem("InstanceMetadataAddress", "http://169.254.169.254") + "/metadata/instance?api-version=2018-10-01"));
                            // A missing or malformed vmId throws here and counts as a failed
                            // attempt. Fields assigned before a failing one keep their new values.
                            Uid = Guid.Parse((r["compute"]["vmId"]).ToString());
                            Name = (r["compute"]["name"]).ToString().ToUpper();
                            Location = (r["compute"]["location"]).ToString();
                            VmSize = (r["compute"]["vmSize"]).ToString();
                            // Kept as the JSON text of the tags object. UpdateData searches it
                            // case-insensitively for a "WVD.Path:" entry.
                            Tags = (r["compute"]["tags"]).ToString();
                            IsAzure = true;
                            count = 2;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Each failure counts once. After the second failure the local defaults
                        // stay in place: Uid keeps the MachineGuid and name, location and size
                        // keep the values set above.
                        count++;
                        Log.Warning("Cannot access VM meta data. This is expected if the VM is not running in Azure. Message: " + ex.Message);
                        Thread.Sleep(800);
                    }
                }
            }
        }

        /// <summary>
        /// Shape of the counter configuration that Initialize deserializes from JSON. Property
        /// names come from the JsonProperty attributes, so the JSON keys must match them.
        /// </summary>
        public class MetricConfiguration
        {
            [JsonProperty(PropertyName = "PerformanceCounter")]
            public PerformanceCounter[] PerformanceCounters { get; set; }
            /// <summary>
            /// This nested class shares its name with System.Diagnostics.PerformanceCounter.
            /// Outside MetricConfiguration the code names it
            /// MetricConfiguration.PerformanceCounter, while a plain PerformanceCounter there means
            /// the diagnostics type held in _allPerfs.
            /// </summary>
            public class PerformanceCounter
            {
                /// <summary>
                /// Passed to PerformanceCounterCategory, and compared exactly with CategoryName
                /// when GetPerfData looks up the configuration entry for a sampled counter.
                /// </summary>
                [JsonProperty(PropertyName = "Category")]
                public string Category { get; set; }

                /// <summary>
                /// Counter names separated by "|". InitPerformanceCounter compares them
                /// case-insensitively when it adds counters, but its duplicate check per instance
                /// compares them exactly.
                /// </summary>
                [JsonProperty(PropertyName = "CounterList")]
                public string CounterList { get; set; }

                /// <summary>
                /// InitPerformanceCounter treats null and "" differently, so the JSON must state
                /// null explicitly for single-instance categories.
                /// </summary>
                [JsonProperty(PropertyName = "Instance")]
                public string Instance { get; set; }

                /// <summary>
                /// Dynamic entries are initialized again on every GetPerfData call. Their instance
                /// names are mapped to sessions, processes or cards according to InstanceMatch.
                /// </summary>
                [JsonProperty(PropertyName = "IsDynamic")]
                public bool IsDynamic { get; set; }

                [JsonProperty(PropertyName = "Internal")]
                public bool Internal { get; set; }

                /// <summary>
                /// Has no JsonProperty attribute and is absent from the built-in JSON, so every
                /// entry there starts enabled. Only enabled entries are initialized or sampled.
                /// </summary>
                public bool Enabled { get; set; } = true;

                [JsonProperty(PropertyName = "InstanceMatch")]
                public string InstanceMatch { get; set; } = "";
            }
        }

        /// <summary>
        /// One logon or logoff phase of a user. FSLogix log lines and GroupPolicy events create
        /// these; UpdateData links completed ones to a session hash, converts the user name,
        /// uploads them and removes them from the pending list.
        /// </summary>
        public class LogonLogoffEvent
        {
            public string Trigger;
            public string EventType;
            public string Event;
            /// <summary>
            /// Result code taken from the GroupPolicy event properties. FSLogix events leave it at
            /// 0.
            /// </summary>
            public int ReturnValue;
            /// <summary>
            /// Length of the phase in seconds. FSLogix events compute it from the begin and end
            /// times; GroupPolicy events take it from the event properties.
            /// </summary>
            public double Duration;
            public string UserName;
            public string DomainName;
            /// <summary>
            /// Null until the event is tied to a session. UpdateData uploads only events that have
            /// one, set either at creation for logoff events or found later by user name.
            /// </summary>
            public string SessionHash;

            [JsonIgnore]
            public DateTime StartDateTime = DateTime.MinValue;

            /// <summary>
            /// DateTime.MinValue marks an FSLogix event whose end line has not arrived yet, and the
            /// end-line search in FsLogixProfileLogs looks for exactly that value.
            /// </summary>
            public DateTime EndDateTime = DateTime.MinValue;

            [JsonIgnore]
            public bool Complete;

            /// <summary>
            /// Evaluated when the event object is created, as are DesktopGroup and Tag below.
            /// </summary>
            public string Worker = Environment.MachineName.ToUpper();
            /// <summary>
            /// Copies the shared desktop group and data tag at creation. Events created before the
            /// first tick has resolved them carry the initial "unknown" group and a null tag.
            /// </summary>
            public string DesktopGroup = _desktopGroup;
            public string Tag = _dataSetTag;
        }

        /// <summary>
        /// Pending events. The FSLogix reader task and the GroupPolicy watcher add to it,
        /// FsLogixProfileLogs also updates open entries in place when an end line arrives, and
        /// UpdateData removes entries when it uploads or discards them.
        /// </summary>
        public static List<LogonLogoffEvent> LogonLogoffEvents = new List<LogonLogoffEvent>();

        /// <summary>
        /// Links a GroupPolicy activity id to the account named in the event that started it, so
        /// that later events of the same activity can be credited to that user.
        /// </summary>
        public class GpoActivityUser
        {
            public Guid? Activity;
            public string PrincipalSamName;
            /// <summary>
            /// Creation time, compared with a nine-hour cutoff whenever a new start event prunes
            /// the list.
            /// </summary>
            public DateTime TimeStamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Filled and read only by the GroupPolicy event handler.
        /// </summary>
        public static List<GpoActivityUser> GpoActivityUsers = new List<GpoActivityUser>();


        /// <summary>
        /// Follows a log file the way a tail does, raising NewLineWritten for each line read. A
        /// wildcard file name makes it switch to the newest matching file once one appears.
        /// </summary>
        public class FileStreamReader
        {
            /// <summary>
            /// Raised synchronously on the reading thread, so a slow handler delays the reading of
            /// the next line.
            /// </summary>
            public event EventHandler<string> NewLineWritten;
            protected virtual void OnNewLineWritten(string e)
            {
                NewLineWritten?.Invoke(this, e);
            }

            /// <summary>
            /// Blocks for as long as it follows the file. It returns when no file is found at the
            /// start, when a later lookup fails and yields null, or when reading throws.
            /// </summary>
            public void ConnectToFile(string path)
            {
                // Resolved once before the loop. currentlyObservedlogFile is the file being read
                // and newestLogFile the latest lookup result; the two differ only after a rotation
                // is detected.
                var currentlyObservedlogFile = GetNewestFile(path);
                var newestLogFile = currentlyObservedlogFile;

                if (newestLogFile == null)
                {
                    Log.Warning("Logreader: Cannot found log file " + path + ". Skipping some data.");
                }

                try
                {
                    // Each pass of this loop opens the current file from its beginning, so every
                    // line already in a newly opened file is replayed through the event.
                    while (newestLogFile != null)
                    {
                        // FileShare.ReadWrite lets the file be opened while the writing process
                        // still holds it open for writing.
                        using (var fs = new FileStream(currentlyObservedlogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            Log.Info("Logreader: Connected to " + currentlyObservedlogFile);
                            using (var sr = new StreamReader(fs))
                            {
                                // Idle poll counter. It is not reset when lines arrive, so the
                                // first re-scan after new data can come after fewer than 11 idle
                                // polls.
                                var i = 0;
                                while (true)
                                {
                                    while (!sr.EndOfStream)
                                    {
                                        // Drains everything currently in the file before idle
                                        // polling starts.
                                        OnNewLineWritten(sr.ReadLine());
                                    }

                                    // When the end of the file is reached, this polls every
                                    // second. After about 11 polls it checks whether a newer file
                                    // matching the pattern exists. It stays in this loop while the
                                    // current file is still the newest.
                                    while (sr.EndOfStream && newestLogFile == currentlyObservedlogFile)
                                    {
                                        Thread.Sleep(1000);
                                        i++;
                                        if (i > 10)
                                        {
                                            i = 0;
                                            newestLogFile = GetNewestFile(path);
                                        }
                                    }

                                    // Reads once more before switching, so a line written between
                                    // the last poll and the switch to a new file is not lost.
                                    OnNewLineWritten(sr.ReadLine());

                                    // On rotation the current reader is closed and the outer loop
                                    // reopens on the newest file from its start.
                                    if (newestLogFile != currentlyObservedlogFile)
                                    {
                                        currentlyObservedlogFile = newestLogFile;
                                        Log.Info("Logreader: New logfile to monitor is: " + currentlyObservedlogFile);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends the method for good; nothing in this class reopens the
                    // file afterwards.
                    Log.Error("Logreader: Error raised while reading log file from disk. File: " + currentlyObservedlogFile + " error message: " + e.Message + " stack trace " + e.StackTrace);
                }
            }


            /// <summary>
            /// Returns the path to open: the newest match for a wildcard name, the path itself
            /// otherwise, or null when the lookup throws.
            /// </summary>
            private string GetNewestFile(string path)
            {
                try
                {
                    // Only the last path segment may contain wildcards; the directory part is used
                    // as given.
                    var fileName = Path.GetFileName(path);

                    // Only a file name with * or ? is treated as a pattern. Any other path is
                    // returned as it is, even if it does not exist.
                    if (fileName.Contains("*") || fileName.Contains("?"))
                    {
                        // Full paths are returned, but they all share one directory, so sorting
                        // them orders them by file name.
                        var filesInFolder = Directory.GetFiles(Path.GetDirectoryName(path), fileName);

                        // With no matching file the pattern itself is returned. Opening that path
                        // then fails and ends the reader through the catch block below.
                        if (filesInFolder.Length == 0)
                        {
                            return path;
                        }

                        // The newest file is picked by sorting the names in descending order. This
                        // only finds the latest file if the names sort by date, as with
                        // Profile-*.log.
                        var allLogFiles = from n in filesInFolder
                                          orderby n descending
                                          select n;

                        return allLogFiles.First();
                    }

                    return path;
                }
                catch (Exception)
                {
                    // Null tells ConnectToFile that no file can be watched. The reader then only
                    // logs a warning and returns.
                    return null;
                }
            }
        }

        /// <summary>
        /// Maps a lower-cased container path to the SID of the session that wrote it. Configuration
        /// lines in the FSLogix log add entries and size lines look them up. Being a concurrent
        /// dictionary, it can have entries removed while it is enumerated.
        /// </summary>
        private static ConcurrentDictionary<string, FsLogixProfilePathMapper> _fsLogixProfilesMapper = new ConcurrentDictionary<string, FsLogixProfilePathMapper>();

        /// <summary>
        /// Resolves account names to UPN and SID, first through the domain and then through the
        /// local identity cache in the registry, and converts names for upload according to UseUpn
        /// and UseHashesInsteadUserNames.
        /// </summary>
        public class UserAccounts
        {
            /// <summary>
            /// Static, so the cache is shared by every instance. Entries are added only for
            /// successful domain lookups that had a domain name, and Clean drops them after an
            /// hour.
            /// </summary>
            private static List<UserData> UserDatas = new List<UserData>();


            /// <summary>
            /// Returns the UPN when UseUpn is set and the lookup succeeds, otherwise the given
            /// name. With UseHashesInsteadUserNames the result is MD5-hashed.
            /// </summary>
            public string HashAndModifyUserName(string userName, string domainName = "")
            {
                // Example: with UseUpn on and a lookup that yields a UPN, that UPN is returned, or
                // its MD5 form when hashing is on. With both settings off, the given name comes
                // back unchanged.
                var upn = userName;

                if (Configuration.UseUpn)
                {
                    // A null result, from a failed or empty lookup, leaves the original name in
                    // place.
                    var userData = GetDataFromSamAccount(userName, domainName);
                    if (userData != null)
                    {
                        upn = userData.Upn;
                    }
                }

                return Configuration.UseHashesInsteadUserNames ? GetMd5Hash(upn) : upn;
            }


            /// <summary>
            /// Returns cached data, freshly resolved data or null. With an empty user name or a
            /// null domain it skips every lookup and returns a new UserData whose name, domain, UPN
            /// and SID are empty strings.
            /// </summary>
            public UserData GetDataFromSamAccount(string userName, string domainName)
            {
                var userData = new UserData();
                if (!string.IsNullOrEmpty(userName) && domainName != null)
                {
                    // Both parts are lower-cased so that cache comparisons and the later registry
                    // comparison work in one case.
                    userName = userName.ToLower();
                    domainName = domainName.ToLower();
                    // A name containing "@" is looked up as a UPN. Otherwise the lookup is by user
                    // name, where an empty domain matches an entry from any domain.
                    var nameAlreadyFound = userName.Contains("@") ? UserDatas.FirstOrDefault(n => n.Upn == userName) : UserDatas.FirstOrDefault(n => (n.UserName == userName) && (n.DomainName == domainName || domainName == ""));
                    if (nameAlreadyFound != null)
                    {
                        // A cached entry with no SID counts as a failed lookup, and null is
                        // returned.
                        if (string.IsNullOrEmpty(nameAlreadyFound.Sid))
                        {
                            Log.Info("Returning empty user from cache");
                            return null;
                        }
                        Log.Info("Returning user from cache");
                        return nameAlreadyFound;
                    }

                    try
                    {
                        // Preset before the lookup, so that the registry fallback still returns
                        // the requested name and domain when it finds no matching entry.
                        userData.UserName = userName;
                        userData.DomainName = domainName;
                        userData.Upn = userName;

                        // Binds to the computer's domain. On a machine without a reachable domain
                        // this can throw, which leads to the registry fallback below.
                        using var principalContext = new PrincipalContext(ContextType.Domain);
                        // Query by example: a UserPrincipal with only SamAccountName set makes the
                        // searcher match accounts with that name.
                        var userPrincipal = new UserPrincipal(principalContext)
                        {
                            SamAccountName = userName
                        };

                        using var pS = new PrincipalSearcher(userPrincipal);

                        // FindOne returns the first match, or null when there is none.
                        var result = pS.FindOne();
                        if (result == null)
                        {
                            // An account not found in the domain returns null and is not cached,
                            // so it is looked up again next time.
                            return null;
                        }

                        // The SID is upper-cased and the UPN lower-cased, the same cases used for
                        // cached lookups and uploaded rows.
                        userData.Sid = result.Sid.ToString().ToUpper();
                        userData.Upn = result.UserPrincipalName.ToLower();
                        // Only lookups with a domain are cached. A domain-less lookup could match
                        // the wrong entry on the next call.
                        if (domainName != "")
                        {
                            UserDatas.Add(userData);
                        }

                        Log.Info("Returning user from domain");
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            // The fallback walks the identity cache kept for the local system
                            // account, taking each subkey name as the user's SID.
                            var subData = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\IdentityStore\Cache\S-1-5-18\IdentityCache");
                            foreach (var sub in subData.GetSubKeyNames())
                            {
                                var key = subData.OpenSubKey(sub);
                                // Compared without regard to case. When several subkeys match, the
                                // last one read wins, since the loop does not stop at a match.
                                if (string.Equals(key.GetValue("SAMName") as string, userName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    userData.DomainName = (key.GetValue("ProviderName") as string).ToLower();
                                    userData.Upn = (key.GetValue("UserName") as string).ToLower();
                                    userData.Sid = sub.ToUpper();

                                    Log.Info("Returning user from AzureAd sub-data");
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Reports the original exception from the domain lookup, not the one
                            // from the registry fallback.
                            Log.Info("Couldn't resolve sid and upn for user: " + e.Message + "\n" + e.StackTrace);
                            return null;
                        }
                    }
                }

                // The registry fallback returns userData even when no entry matched. Sid then
                // stays "" and Upn stays the lowercased user name.
                return userData;
            }

            /// <summary>
            /// Called from UpdateData on the worker-data schedule, so an entry can outlive its hour
            /// until the next such tick.
            /// </summary>
            public void Clean()
            {
                // Cache entries expire one hour after they were created. Clean is called when
                // worker data is sent.
                UserDatas.RemoveAll(n => n.Updated < DateTime.UtcNow.AddHours(-1));
            }
        }

        /// <summary>
        /// Account details uploaded as an info row on the events log type when a new session
        /// appears. The same type also serves as the cache entry in UserAccounts, where Updated
        /// drives expiry.
        /// </summary>
        public class UserData
        {
            public string Trigger = "Info";
            public string EventType = "UserData";
            public string Event = "Info";
            public string UserName = "";
            public string DomainName = "";
            public string Upn = "";
            public string Sid = "";
            public string DesktopGroup = _desktopGroup;
            [JsonIgnore]
            public DateTime Updated = DateTime.UtcNow;
            public string Tag;

            /// <summary>
            /// Copies the resolved values into this object instead of returning the cached one, so
            /// HashData on this object leaves the cached entry readable for later lookups. Returns
            /// false when the lookup gave null.
            /// </summary>
            public bool GetDataFromSamAccount()
            {
                var userData = _userAccounts.GetDataFromSamAccount(UserName, DomainName);
                if (userData == null) return false;
                UserName = userData.UserName;
                DomainName = userData.DomainName;
                Upn = userData.Upn;
                Sid = userData.Sid;
                return true;
            }

            /// <summary>
            /// Hashes the name, SID and UPN in place; DomainName stays readable.
            /// </summary>
            public void HashData()
            {
                UserName = GetMd5Hash(UserName);
                Sid = GetMd5Hash(Sid);
                Upn = GetMd5Hash(Upn);
            }
        }

        private static UserAccounts _userAccounts = new UserAccounts();

        /// <summary>
        /// Value type of the folder-to-SID map. DateUtc decides when the entry is dropped.
        /// </summary>
        public class FsLogixProfilePathMapper
        {
            public string Sid = "";

            public DateTime DateUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Free space in a user's profile container, uploaded as a "ProfileData" info row on the
        /// events log type.
        /// </summary>
        public class FsLogixProfile
        {
            public string Trigger = "Info";
            public string EventType = "ProfileData";
            public string Event = "Info";
            public string UserName = "";
            public string DomainName = "";
            /// <summary>
            /// -1 marks a value that was not parsed. FsLogixProfileLogs sends these objects only
            /// after both numbers parsed.
            /// </summary>
            public double MbyteFree = -1;
            public double PercentFree = -1;

            public string Worker = Environment.MachineName.ToUpper();
            public string DesktopGroup = _desktopGroup;
            public string Tag = _dataSetTag;

            /// <summary>
            /// Hashes the user and domain names in place.
            /// </summary>
            public void HashData()
            {
                UserName = GetMd5Hash(UserName);
                DomainName = GetMd5Hash(DomainName);
            }
        }
        /// <summary>
        /// Raw WMI samples from the previous GetProcessData call, used as the baseline for rate
        /// deltas.
        /// </summary>
        private static List<ManagementObject> _lastProcessPerformance = new List<ManagementObject>();
        /// <summary>
        /// Plain static flag that UpdateData sets at the start of a run and clears at its end; the
        /// skip counter below can also clear it.
        /// </summary>
        private static bool _isTaskRunning = false;
        /// <summary>
        /// Number of skipped ticks since the last forced reset. A normal run does not reset it.
        /// </summary>
        private static int _taskRunningMaxCount = 0;
        /// <summary>
        /// Limit for that count. When the count passes this value, the flag is cleared and the
        /// count starts over.
        /// </summary>
        private static int _TaskRunningMax = 30;
        /// <summary>
        /// Resolved at the start of every tick and copied into rows, events and the worker. It
        /// starts as "unknown" and after the first tick holds an upper-cased name or "empty".
        /// </summary>
        private static string _desktopGroup = "unknown";
        /// <summary>
        /// Null properties are left out of the uploaded JSON, so unset fields such as a null Tag or
        /// a null SessionHash do not appear in those rows.
        /// </summary>
        private static JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
        /// <summary>
        /// Optional DataTag registry value, null when missing or empty. It is copied into most rows
        /// so that data sets can be told apart.
        /// </summary>
        private static string _dataSetTag = null;
        /// <summary>
        /// Set once per tick and copied into the Now field of session, process and counter rows,
        /// which the uploads name as the time-generated field, so all rows of one tick share one
        /// timestamp.
        /// </summary>
        private static DateTime _now = DateTime.UtcNow;
        /// <summary>
        /// Card identifiers in the form "0x" followed by eight hex digits. InitPerformanceCounter
        /// adds per-process GPU counters only for cards in this list.
        /// </summary>
        private static List<string> _allowed3Dcards = new List<string>();
        /// <summary>
        /// Controls whether GetCitrixSessionsData queries WMI. The desktop-group fallbacks in
        /// UpdateData set it to false and nothing sets it back, so once cleared it stays cleared
        /// for the life of the process.
        /// </summary>
        private static bool CollectCitrixData = true;

        /// <summary>
        /// Callback procedure
        /// </summary>
        private static void UpdateData(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // The timer fires on a thread-pool thread even while the previous run is still busy.
            // This flag makes overlapping ticks skip their run.
            if (!_isTaskRunning)
            {
                // Set before any work, so a tick that arrives while this one runs takes the skip
                // branch.
                _isTaskRunning = true;

                // The desktop group is resolved on every tick in this order: Citrix registry
                // value, the configured alternative tenant/host pool, the remote-desktop
                // monitoring agent registry, Azure VM tags, and the runtime registry key. Every
                // fallback after the Citrix value also turns off Citrix data collection.
                _desktopGroup = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Citrix\VirtualDesktopAgent\State", "DesktopGroupName", "unknown");

                // Read on every tick, so a changed registry value applies without a restart.
                _dataSetTag = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Configuration.LocalRegistryPath, "DataTag", null);
                _dataSetTag = string.IsNullOrEmpty(_dataSetTag) ? null : _dataSetTag;
                if (_dataSetTag != null)
                {
                    Log.Info("Data tag is set to " + _dataSetTag);
                }

                // Run on every tick, so newly present adapters are added and the registry list of
                // card names is refreshed.
                _allowed3Dcards = GetCardAllowed(_allowed3Dcards);

                // Captured once here so that every row produced in this tick carries the same
                // timestamp.
                _now = DateTime.UtcNow;

                if (string.IsNullOrEmpty(_desktopGroup) || _desktopGroup == "unknown")
                {
                    // Both configured names must be present; either one alone is ignored.
                    if (!string.IsNullOrEmpty(Configuration.AlternativeHostPoolName) && !string.IsNullOrEmpty(Configuration.AlternativeTenantName))
                    {
                        _desktopGroup = Configuration.AlternativeTenantName + "." + Configuration.AlternativeHostPoolName;
                        CollectCitrixData = false;
                    }
                }

                if (string.IsNullOrEmpty(_desktopGroup) || _desktopGroup == "unknown")
                {
                    CollectCitrixData = false;

                    // If only the pool name exists, the result starts with a dot. Example: tenant
                    // "" and pool "p1" give ".p1", which becomes ".P1" after upper-casing below.
                    var spName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\RDMonitoringAgent", "SessionHostPool", "");
                    var tName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\RDMonitoringAgent", "Tenant", "");
                    if (!string.IsNullOrEmpty(spName))
                    {
                        _desktopGroup = tName + "." + spName;
                    }

                    if (string.IsNullOrEmpty(_desktopGroup) || _desktopGroup == "unknown")
                    {
                        // _worker is created in Initialize, which runs before the first tick; Tags
                        // is set only when metadata was read.
                        if (!string.IsNullOrEmpty(_worker?.Tags))
                        {
                            var pathTagIndex = _worker.Tags.IndexOf(@"WVD.Path:", StringComparison.InvariantCultureIgnoreCase);
                            if (pathTagIndex > -1)
                            {
                                // Expects a tag like "WVD.Path:a\b\c;…". The part up to ";" is
                                // split on "\". With three or more parts the result is first + "."
                                // + third, for example "a\b\c" gives "a.c". With fewer parts it is
                                // used as it is.
                                var pathTagValue = _worker.Tags.Substring(pathTagIndex).Replace(@"WVD.Path:", "");
                                var hostPoolPath = pathTagValue.Split(';')[0];
                                var components = hostPoolPath.Split('\\');
                                if (components.Length > 2)
                                {
                                    _desktopGroup = components[0] + "." + components[2];
                                }
                                else
                                {
                                    _desktopGroup = hostPoolPath;
                                }

                                Log.Info("Get a WVD environment from VM tags with name:  " + _desktopGroup);
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(_desktopGroup) || _desktopGroup == "unknown")
                    {
                        // The same "a\b\c" → "a.c" rule is applied to the registry value.
                        // "unknown" is used when the value is missing.
                        var hpName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RalreZa\WVD.Runtime", "WVD.HostPoolPath", "unknown") ?? "unknown";
                        var components = hpName.Split('\\');
                        if (components.Length > 2)
                        {
                            _desktopGroup = components[0] + "." + components[2];
                        }
                        else
                        {
                            _desktopGroup = hpName;
                        }

                        Log.Info("Get a WVD environment from registry with name:  " + _desktopGroup);
                    }
                    else
                    {
                        Log.Info("Detect a WVD environment with name:  " + _desktopGroup);
                    }
                }

                // A value is always set: "empty" for an empty result, otherwise uppercase so the
                // same group is not split by case.
                if (string.IsNullOrEmpty(_desktopGroup))
                {
                    _desktopGroup = "empty";
                }
                else
                {
                    _desktopGroup = _desktopGroup.ToUpper();
                }


                Log.Info("Start session data");
                // Sessions are read first, because process rows take their user from _allSessions
                // and counters and events are matched against it.
                var newSessions = GetSessionsData();
                if (newSessions != null)
                {
                    // Assigned only after GetSessionsData returns, because that method compares
                    // the new sessions with the previous list in _allSessions to find new ones.
                    _allSessions = newSessions;
                }
                else
                {
                    Log.Warning("Can't get session data von WTSAPI. Re-use last data set.");
                }
                Log.Info("Stop session data");

                Log.Info("Start processes");
                // Processes come before counters, since GetPerfData writes input delay and GPU
                // figures into the entries of this list.
                _allProcesses = GetProcessData();
                Log.Info("Stop processes");

                Log.Info("Start perfcounter update");
                // Also extends _allPerfs with instances of dynamic categories before sampling
                // them.
                var perfData = GetPerfData();
                Log.Info("Stop perfcounter update");

                foreach (var item in perfData)
                {
                    // Console copy of every sampled counter; these lines are not written to the
                    // log file.
                    Console.WriteLine(item.Category + "," + item.Instance + "," + item.Counter + "    -    " + item.value);
                }

                // Collects the events that are ready to upload during the scan below.
                var done = new List<LogonLogoffEvent>();

                try
                {
                    // The loop walks backwards so that RemoveAt does not shift entries that have
                    // not been visited yet.
                    for (var i = LogonLogoffEvents.Count; i > 0; i--)
                    {
                        var l = LogonLogoffEvents[i - 1];
                        // Events are discarded once they started more than 120 minutes ago, or
                        // once they are complete and ended more than 10 minutes ago without being
                        // sent. GPO and script events have StartDateTime equal to EndDateTime, so
                        // both limits apply to their end time.
                        if (l.StartDateTime < DateTime.UtcNow.AddMinutes(-120) || ((l.EndDateTime < DateTime.UtcNow.AddMinutes(-10)) && l.Complete))
                        {
                            LogonLogoffEvents.RemoveAt(i - 1);
                            Log.Warning("Removing old LogonLogoffEvents for user " + l.UserName + ": " + JsonConvert.SerializeObject(l, _jsonSerializerSettings));
                        }
                        else if ((l.SessionHash != null) && l.Complete)
                        {
                            // The stored name is the raw lower-cased account name; it is converted
                            // to UPN or hash only here, right before upload.
                            l.UserName = _userAccounts.HashAndModifyUserName(l.UserName, l.DomainName);
                            done.Add(l);
                            LogonLogoffEvents.RemoveAt(i - 1);
                        }
                        else if ((l.SessionHash == null) && l.Complete)
                        {
                            // Converted the same way as session user names, so the comparison and
                            // the hash lookup below can match.
                            var userName = _userAccounts.HashAndModifyUserName(l.UserName, l.DomainName);
                            if (string.IsNullOrEmpty(l.DomainName) && _allSessions != null)
                            {
                                // When no session matches, sess is a default struct. Its null
                                // UserName fails the comparison below and the domain stays empty.
                                var sess = _allSessions.FirstOrDefault(n => string.Equals(n.UserName, userName, StringComparison.CurrentCultureIgnoreCase));
                                if (string.Equals(sess.UserName, userName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    l.DomainName = sess.DomainName;
                                }
                            }
                                
                            var hash = GetNewestSessionHashFromUserName(l.DomainName + "\\" + userName);
                            // An event without a matching session stays in the list and is tried
                            // again on later ticks until one of the age limits removes it.
                            if (hash != null)
                            {
                                l.SessionHash = hash;
                                // Converted from the raw name together with the domain as it
                                // stands now, which may just have been filled in from the session
                                // above.
                                l.UserName = _userAccounts.HashAndModifyUserName(l.UserName, l.DomainName);
                                done.Add(l);
                                LogonLogoffEvents.RemoveAt(i - 1);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("While working with LogonLogoffEvents: " + e.Message + " " + e.StackTrace);
                }

                Log.Info("Send data to Azure Monitor");

                if (_allSessions != null)
                {
                    // Session rows name their Now field as the time-generated value.
                    PostData("SYDELIX_CTX_Session", JsonConvert.SerializeObject(_allSessions, _jsonSerializerSettings), _allSessions.Count, "Now");
                }
                else
                {
                    Log.Error("Can't get session data. Sessions are NULL");
                }
                // Posted on every tick even when no event is ready, in which case an empty JSON
                // array is sent with count 0.
                PostData("SYDELIX_CTX_Events", JsonConvert.SerializeObject(done, _jsonSerializerSettings), done.Count, "EndDateTime");

                // These are countdowns decremented on every tick. Example: with
                // ProcessesUploadEach = 5, the upload happens on tick 1, the counter goes 5→4→…→0
                // over the next ticks, and the next upload is on tick 6, so once every 5 ticks. A
                // value of 0 or 1 uploads on every tick.
                if (_processesUploadEach < 1)
                {
                    // The process rows include the input delay and GPU values that GetPerfData
                    // wrote into them during this tick.
                    PostData("SYDELIX_CTX_Process", JsonConvert.SerializeObject(_allProcesses, _jsonSerializerSettings), _allProcesses.Count, "Now");
                    _processesUploadEach = Configuration.ProcessesUploadEach;
                }
                else
                {
                    Log.Info("Skipping SYDELIX_CTX_Process");
                }

                if (_perfDataUploadEach < 1)
                {
                    PostData("SYDELIX_CTX_PerfData", JsonConvert.SerializeObject(perfData, _jsonSerializerSettings), perfData.Count, "Now");
                    _perfDataUploadEach = Configuration.PerfDataUploadEach;
                }
                else
                {
                    Log.Info("Skipping SYDELIX_CTX_PerfData");
                }

                // Static worker data is sent on the first tick and then once every 60 ticks. The
                // user cache is pruned on the same schedule.
                if (_sendStaticWorkerDataEachTime < 1)
                {
                    Log.Info("Send worker data to Azure Monitor");
                    _worker.DesktopGroup = _desktopGroup;

                    // The full worker record is also written to the log, indented for reading.
                    Log.Info(JsonConvert.SerializeObject(_worker, Formatting.Indented));


                    // Posted without a time-generated field, so these rows carry the ingestion
                    // time.
                    PostData("SYDELIX_CTX_Worker", JsonConvert.SerializeObject(_worker, _jsonSerializerSettings), 1);
                    _sendStaticWorkerDataEachTime = SendStaticWorkerDataEachTime;
                    _userAccounts.Clean();
                }

                // All three countdowns are decremented every tick, including ticks where they were
                // just reset.
                _sendStaticWorkerDataEachTime--;
                _processesUploadEach--;
                _perfDataUploadEach--;

                Log.Info("Done");

                _isTaskRunning = false;
            }
            else
            {
                Log.Warning("An UpdateData task is running. Skipping new task.");
                // If the flag stays set for more than 30 skipped ticks (for example after a run
                // threw before clearing it), it is cleared so collection can resume.
                _taskRunningMaxCount++;
                if (_taskRunningMaxCount > _TaskRunningMax)
                {
                    _taskRunningMaxCount = 0;
                    _isTaskRunning = false;
                    Log.Warning("Resetting _isTaskRunning");
                }
            }
        }
        /// <summary>
        /// Handles entries from the Application and System logs, which Initialize subscribes. Only
        /// recent entries with id 41 from Kernel-Power, or id 1000 passing the crash checks,
        /// produce an upload; all others are ignored.
        /// </summary>
        public static void EventListener(Object source, EntryWrittenEventArgs e)
        {
            // Filled only on the two handled paths and posted once per entry.
            var appEvent = new StApplicationEvent();
            // Only entries written within the last 3 minutes are handled, so entries raised around
            // start-up or delivered late do not create old crash reports.
            if (e.Entry.TimeWritten.ToUniversalTime() > DateTime.UtcNow.AddMinutes(-3))
            {
                switch (e.Entry.InstanceId)
                {
                    // Unclean shutdown
                    case 41:
                        try
                        {
                            // Event 41 is used only from the Kernel-Power source. Other sources
                            // reuse the same id.
                            if (e.Entry.Source == "Kernel-Power")
                            {
                                // For this source the first two replacement strings are sent as
                                // Name and Version, the same fields used for application crashes.
                                appEvent.Name = e.Entry.ReplacementStrings[0];
                                appEvent.Version = e.Entry.ReplacementStrings[1];
                                appEvent.Message = e.Entry.Message;
                                appEvent.Event = "System-Crash";
                                appEvent.Worker = Environment.MachineName.ToUpper();
                                appEvent.Tag = _dataSetTag;
                                appEvent.DesktopGroup = _desktopGroup;
                                Log.Info("System crash detected");
                                PostData("SYDELIX_CTX_Application", JsonConvert.SerializeObject(appEvent, _jsonSerializerSettings), 1);
                            }
                        }
                        catch (Exception) { }

                        break;
                    // Application crash
                    case 1000:
                        try
                        {
                            // Index 2 must exist; otherwise the exception ends handling through
                            // the catch below without an upload.
                            if (e.Entry.ReplacementStrings[2].Contains("CLR") || e.Entry.ReplacementStrings[2].Contains("APPCRASH") || e.Entry.Source == "Application Error")
                            {
                                var processId = 0U;
                                try
                                {
                                    // Replacement string 8 holds the process id in hex. Example:
                                    // "1a2c" gives 6700. It is matched against the last process
                                    // snapshot to find the user and session.
                                    processId = Convert.ToUInt32(e.Entry.ReplacementStrings[8], 16);
                                    // _allProcesses is the list from the most recent tick, so a
                                    // process that started and crashed between two ticks is not
                                    // found.
                                    var procData = _allProcesses.FirstOrDefault(n => n.ProcessId == processId);
                                    // When no process matches, procData is a default struct with
                                    // ProcessId 0, and the user fields stay unset.
                                    if (procData.ProcessId != 0)
                                    {
                                        appEvent.UserName = procData.UserName;
                                        appEvent.SessionHash = procData.SessionHash;
                                    }

                                    // Assigned only when the hex conversion succeeded; a
                                    // conversion error skips both the user fields and the process
                                    // id.
                                    appEvent.ProcessId = processId;
                                }
                                catch { }

                                appEvent.Name = e.Entry.ReplacementStrings[0];
                                appEvent.Version = e.Entry.ReplacementStrings[1];
                                appEvent.Message = e.Entry.Message;
                                appEvent.Event = "crashed";
                                appEvent.Worker = Environment.MachineName.ToUpper();
                                appEvent.Tag = _dataSetTag;
                                appEvent.DesktopGroup = _desktopGroup;
                                Log.Info("Application crash detected: " + appEvent.Name + " Version: " + appEvent.Version);
                                PostData("SYDELIX_CTX_Application", JsonConvert.SerializeObject(appEvent, _jsonSerializerSettings), 1);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        break;
                }
            }
        }


        /// <summary>
        /// Handler for each line of the FSLogix profile log. Three kinds of line are used:
        /// container size lines, which become ProfileData rows; session configuration lines, which
        /// map a container path to a SID; and begin/end session lines, which open and close
        /// LogonLogoffEvents.
        /// </summary>
        private static void FsLogixProfileLogs(object sender, string line)
        {
            // Only these event names open or close a LogonLogoffEvent; other begin and end lines
            // are parsed but ignored.
            var validEvents = new string[] { "LoadProfile", "Logon notification", "Unload profile" };

            try
            {
                if (!string.IsNullOrEmpty(line))
                {
                    // Surrounding whitespace is removed before the "[" check.
                    line = line.Trim();
                    if (line.StartsWith("["))
                    {
                        // Each match is one bracketed field. Group 2 holds the text inside the
                        // brackets, matched non-greedily so that adjacent fields stay separate.
                        var r = new Regex("(\\[(.*?)\\])");
                        var p = r.Matches(line);

                        // FSLogix lines start with "[time][class][type]". At least three bracketed
                        // groups are needed before the time can be parsed.
                        if (p.Count > 2)
                        {
                            var timeString = p[0].Groups[2].Value;
                            // Parsed with the current culture and treated as local time. A value
                            // that cannot be parsed throws and reaches the outer catch, which logs
                            // the line.
                            var time = DateTime.Parse(timeString).ToUniversalTime();

                            // Only lines from the last 5 minutes are used. When the reader first
                            // opens an existing log it replays old lines, and these must not
                            // create stale events.
                            if (time > DateTime.UtcNow.AddMinutes(-5))
                            {
                                var logClass = p[1].Groups[2].Value;
                                var logType = p[2].Groups[2].Value;
                                // Removes the three bracketed fields as one string, leaving the
                                // message text. Example: "[t][c][d] vhd(x) …" leaves "vhd(x) …".
                                var lineData = line.Replace("[" + timeString + "][" + logClass + "][" + logType + "]", "").Trim();

                                if (lineData.StartsWith("vhd(x)"))
                                {
                                    try
                                    {
                                        var rsc = new Regex("(vhd\\(x\\))|((\\\\.*?) h)|(as (.*) MB)|(left \\((.*) % free)");
                                        var pc = rsc.Matches(lineData);

                                        // Exactly four matches are expected: "vhd(x)", the
                                        // container path ending before " h", "as N MB" and "left
                                        // (N % free". Other layouts fall through to the SID-based
                                        // pattern below.
                                        if (pc.Count == 4)
                                        {
                                            // Group 2 of the second match still includes the
                                            // trailing " h". Trimming the letter h and then spaces
                                            // leaves the path, for example "\dir\file.vhdx h"
                                            // gives "\dir\file.vhdx".
                                            var folder = pc[1].Groups[2].Value.TrimEnd(new char[] { 'h' }).TrimEnd();
                                            if (!string.IsNullOrEmpty(folder))
                                            {
                                                folder = folder.ToLower();
                                            }

                                            // The container path is resolved to a SID through the
                                            // mapping filled in by "Session configuration wrote …
                                            // VHDRootFilePath" lines. No mapping means no profile
                                            // data for this line.
                                            if (_fsLogixProfilesMapper.TryGetValue(folder, out var mapper))
                                            {
                                                var sid = mapper.Sid;
                                                var mb = "";
                                                var perc = "";

                                                // Group 5 holds the number of "as (.*) MB" and group
                                                // 7 the number of "left \((.*) % free". The numbers
                                                // are parsed with the invariant culture, so a
                                                // decimal point is expected.
                                                if (pc[2].Groups.Count > 3)
                                                {
                                                    mb = pc[2].Groups[5].Value;
                                                }
                                                if (pc[3].Groups.Count > 5)
                                                {
                                                    perc = pc[3].Groups[7].Value;
                                                }
                                                // Item1 is the domain and Item2 the user name, the
                                                // reverse order of UserNameDomainNameFromSam.
                                                var userAndDomain = GetUserAndDomainFromSid(sid);
                                                // A SID that cannot be translated gives nulls, and
                                                // then no row is sent.
                                                if (!string.IsNullOrEmpty(userAndDomain.Item1) && !string.IsNullOrEmpty(userAndDomain.Item2))
                                                {
                                                    var profileData = new FsLogixProfile
                                                    {
                                                        UserName = userAndDomain.Item2,
                                                        DomainName = userAndDomain.Item1,
                                                        MbyteFree = double.Parse(mb, CultureInfo.InvariantCulture),
                                                        PercentFree = double.Parse(perc, CultureInfo.InvariantCulture)
                                                    };

                                                    // Only the user name is converted; the domain is
                                                    // uploaded as it is.
                                                    profileData.UserName = _userAccounts.HashAndModifyUserName(profileData.UserName, profileData.DomainName);
                                                    Log.Info("Sending profile container data");
                                                    // Sent without waiting, so the reader thread moves
                                                    // on to the next line at once.
                                                    PostDataAsync("SYDELIX_CTX_Events", JsonConvert.SerializeObject(profileData, _jsonSerializerSettings), 1);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The second layout names the SID ("S-1-5…") instead
                                            // of a path, with "has N MB" instead of "as N MB". The
                                            // group indexes differ from the first pattern.
                                            var rs = new Regex("(vhd\\(x\\))|(S-1-5.*?)[^0-9-]|(has (.*) MB)|(left \\((.*) % free)");
                                            var pm = rs.Matches(lineData);

                                            // The same four-match rule applies to this layout; a
                                            // line matching neither layout is ignored.
                                            if (pm.Count == 4)
                                            {
                                                var sid = "";
                                                var mb = "";
                                                var perc = "";

                                                if (pm[1].Groups.Count > 1)
                                                {
                                                    // The SID pattern stops at the first character that
                                                    // is neither a digit nor a dash. Example:
                                                    // "S-1-5-21-1-2-1001 has" gives "S-1-5-21-1-2-1001".
                                                    sid = pm[1].Groups[2].Value;
                                                }
                                                if (pm[2].Groups.Count > 3)
                                                {
                                                    mb = pm[2].Groups[4].Value;
                                                }
                                                if (pm[3].Groups.Count > 5)
                                                {
                                                    perc = pm[3].Groups[6].Value;
                                                }

                                                var userAndDomain = GetUserAndDomainFromSid(sid);
                                                if (!string.IsNullOrEmpty(userAndDomain.Item1) && !string.IsNullOrEmpty(userAndDomain.Item2))
                                                {
                                                    var profileData = new FsLogixProfile
                                                    {
                                                        UserName = userAndDomain.Item2,
                                                        DomainName = userAndDomain.Item1,
                                                        MbyteFree = double.Parse(mb, CultureInfo.InvariantCulture),
                                                        PercentFree = double.Parse(perc, CultureInfo.InvariantCulture)
                                                    };

                                                    profileData.UserName = _userAccounts.HashAndModifyUserName(profileData.UserName, profileData.DomainName);
                                                    Log.Info("Sending profile container data");
                                                    PostDataAsync("SYDELIX_CTX_Events", JsonConvert.SerializeObject(profileData, _jsonSerializerSettings), 1);
                                                }
                                            }
                                        }

                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("Logreader: Error while parsing FSLogix log line to get profile size data: " + line + " error message: " + e.Message + " " + e.StackTrace);
                                    }
                                }

                                // These lines record where a session's container lives, and they
                                // must be seen before size lines for that container can be mapped.
                                if (lineData.StartsWith("Session configuration wrote") && lineData.Contains("\\VHDRootFilePath"))
                                {
                                    try
                                    {
                                        // The SID is the first path segment after the Sessions
                                        // key. The folder is the first single-quoted value,
                                        // lowercased so it matches the lowercased path from vhd(x)
                                        // lines.
                                        var sidPart = lineData.Replace("Session configuration wrote (REG_SZ): SOFTWARE\\FSLogix\\Profiles\\Sessions\\", "");
                                        // The first segment after the removed prefix is the SID.
                                        // If the prefix text differs, the result is not a SID, and
                                        // GetUserAndDomainFromSid later returns nulls for it.
                                        var sid = sidPart.Split('\\')[0];
                                        // The path is taken from between the first pair of single
                                        // quotes. A line without a quote throws, and the empty
                                        // catch below drops it.
                                        var folder = lineData.Split('\'')[1].ToLower();
                                        // A leading "c:" is cut so the stored key starts at the
                                        // backslash, in the same form as the paths matched above.
                                        if (folder.StartsWith(@"C:\", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            folder = folder.Substring(2);
                                        }

                                        // Entries older than one hour are dropped whenever a new
                                        // mapping is recorded.
                                        foreach (var m in _fsLogixProfilesMapper)
                                        {
                                            if (m.Value.DateUtc < DateTime.UtcNow.AddHours(-1))
                                            {
                                                _fsLogixProfilesMapper.TryRemove(m.Key, out var removed);
                                            }
                                        }

                                        // TryAdd leaves an existing entry for the same folder
                                        // unchanged, including its original timestamp.
                                        _fsLogixProfilesMapper.TryAdd(folder, new FsLogixProfilePathMapper { Sid = sid });
                                    }
                                    catch (Exception) { }
                                }

                                // Begin and end lines start with five equals signs, and their
                                // parts are separated by colons.
                                if (lineData.StartsWith("====="))
                                {
                                    // Example: "===== Begin Session: Logon notification: alice"
                                    // splits into "===== Begin Session", " Logon notification" and
                                    // " alice"; trimmed, the event is "Logon notification" and the
                                    // user "alice".
                                    var t = lineData.Split(':');
                                    if (t.Length > 2)
                                    {
                                        var type = t[1].Trim();
                                        // Lower-cased so that the begin and end lines of one user
                                        // compare equal.
                                        var user = t[2].Trim().ToLower();
                                        // Lines read "===== Begin Session: <event>: <user>" and
                                        // "===== End Session: …". Begin opens an event and any
                                        // other prefix closes the most recent open event with the
                                        // same user and event name.
                                        var start = t[0] == "===== Begin Session";
                                        // Only "Unload profile" counts as logoff. Every other
                                        // event name counts as logon.
                                        var trigger = type == "Unload profile" ? Trigger.Logoff.ToString() : Trigger.Logon.ToString();
                                        string sessionHash = null;
                                        var domainName = "";
                                        // For logoff the session still exists, so its hash is
                                        // taken now. Logon events are linked to a session later in
                                        // UpdateData.
                                        if (trigger == Trigger.Logoff.ToString() && _allSessions != null && _allSessions.Any())
                                        {
                                            // Converted the same way as session user names,
                                            // without a domain, so the comparison with
                                            // _allSessions can match.
                                            var userName = _userAccounts.HashAndModifyUserName(user);
                                            var sess = _allSessions.FirstOrDefault(n => string.Equals(n.UserName, userName, StringComparison.CurrentCultureIgnoreCase));
                                            if (string.Equals(sess.UserName, userName, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                domainName = sess.DomainName;
                                                // Taken from the session when the converted names
                                                // match; otherwise the event starts without a hash
                                                // and UpdateData tries to link it later.
                                                sessionHash = sess.SessionHash;
                                            }
                                        }

                                        if (validEvents.Contains(type))
                                        {
                                            if (start)
                                            {
                                                // The raw lower-cased name is stored; UpdateData
                                                // converts it when the event is uploaded.
                                                var logonLogoffEvent = new LogonLogoffEvent { StartDateTime = time, UserName = user, DomainName = domainName, SessionHash = sessionHash, EventType = EventType.FSLogix.ToString(), Event = type, Trigger = trigger, Complete = false };
                                                LogonLogoffEvents.Add(logonLogoffEvent);
                                            }
                                            else
                                            {
                                                // An end line only closes an event that was started
                                                // less than 120 minutes ago and is not yet closed.
                                                // Without one the end line is ignored.
                                                var indexLastEvent = LogonLogoffEvents.FindIndex(n => n.UserName == user && n.Event == type && n.EndDateTime == DateTime.MinValue && n.StartDateTime > DateTime.UtcNow.AddMinutes(-120));

                                                if (indexLastEvent >= 0)
                                                {
                                                    var llEvent = LogonLogoffEvents[indexLastEvent];
                                                    // The end time also comes from the log line, so the
                                                    // duration measures log timestamps, not when the
                                                    // agent read the lines.
                                                    llEvent.EndDateTime = time;
                                                    // Example: begin at 10:00:00 and end at 10:00:12.5
                                                    // gives a duration of 12.5 seconds.
                                                    llEvent.Duration = (time - llEvent.StartDateTime).TotalSeconds;
                                                    llEvent.Complete = true;
                                                    Log.Info(string.Format("{0} {1}: Trigger:{2} Type:{3} Event:{4} DurationInSeconds:{5}", llEvent.EndDateTime.ToString(), (Configuration.UseHashesInsteadUserNames) ? GetMd5Hash(llEvent.UserName) : llEvent.UserName, llEvent.Trigger, llEvent.EventType, llEvent.Event, llEvent.Duration));
                                                }
                                                else
                                                {
                                                    Log.Warning("Logreader: Couldn't match a logon/logoff event - skipping");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Logreader: Error while parsing FSLogix log line: " + line + " error message: " + e.Message + " " + e.StackTrace);
            }
        }

        private static Tuple<string, string> UserNameDomainNameFromSam(string sam)
        {
            if (string.IsNullOrEmpty(sam))
            {
                return new Tuple<string, string>("", "");
            }

            sam = sam.ToLower();
            var userName = sam;
            var domainName = "";
            // Only the first two parts are used; text after a second backslash is dropped.
            var s2 = sam.Split('\\');
            if (s2.Length > 1)
            {
                userName = s2[1].ToLower();
                domainName = s2[0].ToLower();
            }


            return new Tuple<string, string>(userName, domainName);
        }

        /// <summary>
        /// Returns the hash of the matching session with the latest login, or null when no session
        /// list exists or nothing matches.
        /// </summary>
        private static string GetNewestSessionHashFromUserName(string user)
        {
            if (_allSessions == null) return null;

            var t = UserNameDomainNameFromSam(user);
            var userNamePart = t.Item1;
            var domainNamePart = t.Item2;

            // Sessions hold converted user names, so the input must already be converted. Sorting
            // by LoginTime descending puts the latest login first.
            var q = from n in _allSessions where ((string.Equals(n.UserName, userNamePart, StringComparison.CurrentCultureIgnoreCase)) && ((string.Equals(n.DomainName, domainNamePart, StringComparison.CurrentCultureIgnoreCase)) || (domainNamePart == ""))) orderby n.LoginTime descending select n;

            if (q.Any())
            {
                var sess = q.FirstOrDefault();
                // This must build the string exactly like the session hash in GetSessionsData so
                // that events link to the uploaded sessions.
                return GetMd5Hash((sess.UserName + "|" + sess.DomainName + "|" + sess.SessionId + "|" + Environment.MachineName + "|" + sess.LoginTime).ToLower());
            }

            return null;
        }

        /// <summary>
        /// Event callback
        /// </summary>
        private static void EventListener(object sender, EventRecordWrittenEventArgs e)
        {
            EventListenerSingleEvent(e.EventRecord);
        }

        /// <summary>
        /// Handles GroupPolicy Operational events. Event 4001 records who started an activity; 5016
        /// and 5257 become logon events for that user; 5018 becomes a logon or logoff script event
        /// named by its own properties.
        /// </summary>
        private static void EventListenerSingleEvent(EventRecord e)
        {
            // Reassigned in the cases below; ids that are not handled leave it empty and do
            // nothing.
            var principalSamName = "";
            var t = new Tuple<string, string>("", "");

            switch (e.Id)
            {
                // Event 4001 starts a user policy run. Its activity id is stored so that later
                // events with the same activity (5016, 5257) can be assigned to the user.
                case 4001:
                    if (e.Properties.Count > 1)
                    {
                        // A nullable Guid. Entries stored with null match any later event that
                        // also has no activity id.
                        var activity = e.ActivityId;

                        // Property 1 is stored as the account name that later 5016 and 5257 events
                        // of this activity inherit.
                        principalSamName = e.Properties[1].Value.ToString();
                        var startTime = e.TimeCreated;
                        if (startTime != null)
                        {
                            var timeStartDateTime = ((DateTime)startTime).ToUniversalTime();
                            // The activity is stored even for an empty name or "0"; the later
                            // handlers skip those names when they create events.
                            GpoActivityUsers.Add(new GpoActivityUser { Activity = activity, PrincipalSamName = principalSamName });
                            if (!string.IsNullOrEmpty(principalSamName) && principalSamName != "0")
                            {
                                Log.Info(timeStartDateTime.ToString() + " " + (Configuration.UseHashesInsteadUserNames ? GetMd5Hash(principalSamName) : principalSamName) + ": Starting user policy detected");
                            }
                        }
                        // Stored activities are pruned only here, when the next 4001 event
                        // arrives.
                        GpoActivityUsers.RemoveAll(n => n.TimeStamp < DateTime.UtcNow.AddHours(-9));
                    }
                    break;
                case 5016: // GPO-User Aufruf FinishTime
                    {
                        // Found by activity id. With several stored entries for one id, the oldest
                        // is used, since entries are appended.
                        var startUser = GpoActivityUsers.FirstOrDefault(n => n.Activity == e.ActivityId);
                        principalSamName = startUser?.PrincipalSamName;
                        // A null name gives two empty strings, but the null check below tests
                        // principalSamName itself.
                        t = UserNameDomainNameFromSam(principalSamName);
                        // Events without a recorded start activity are dropped, because the user
                        // cannot be determined.
                        if (principalSamName != null)
                        {
                            if (e.Properties.Count > 2)
                            {
                                // Property 0 is divided by 1000 to give seconds, for example 2500
                                // gives 2.5; property 1 becomes the return value and property 2
                                // the event name.
                                var llEvent = new LogonLogoffEvent
                                {
                                    EndDateTime = e.TimeCreated != null ? ((DateTime)e.TimeCreated).ToUniversalTime() : DateTime.UtcNow,
                                    UserName = t.Item1,
                                    DomainName = t.Item2,
                                    SessionHash = null,
                                    Trigger = Trigger.Logon.ToString(),
                                    ReturnValue = int.Parse(e.Properties[1].Value.ToString()),
                                    EventType = EventType.GPOExtension.ToString(),
                                    Event = e.Properties[2].Value.ToString(),
                                    Duration = double.Parse(e.Properties[0].Value.ToString()) / 1000,
                                    Complete = true
                                };
                                // These events report only a duration, so start equals end. This
                                // is what the age limits in UpdateData measure against.
                                llEvent.StartDateTime = llEvent.EndDateTime;

                                if (!string.IsNullOrEmpty(principalSamName) && principalSamName != "0")
                                {
                                    LogonLogoffEvents.Add(llEvent);
                                    Log.Info(string.Format("{0} {1}: Trigger:{2} Type:{3} Event:{4} DurationInSeconds:{5}", llEvent.EndDateTime.ToString(), (Configuration.UseHashesInsteadUserNames) ? GetMd5Hash(llEvent.UserName) : llEvent.UserName, llEvent.Trigger, llEvent.EventType, llEvent.Event, llEvent.Duration));
                                }
                            }
                        }

                        break;
                    }
                case 5018: // GPO-Computer related "executed"
                    {
                        // At least four properties are needed because index 3 is read.
                        if (e.Properties.Count > 3)
                        {
                            // Property 3 selects the trigger: 1 is logon and 2 is logoff. Other
                            // values are ignored.
                            if (int.Parse(e.Properties[3].Value.ToString()) == 1 || int.Parse(e.Properties[3].Value.ToString()) == 2)
                            {
                                string userSessionHash = null;
                                var trigger = int.Parse(e.Properties[3].Value.ToString()) == 1 ? Trigger.Logon.ToString() : Trigger.Logoff.ToString();
                                // For this event the account comes from property 2 of the event
                                // itself, not from a stored activity.
                                principalSamName = e.Properties[2].Value.ToString();
                                t = UserNameDomainNameFromSam(principalSamName);

                                if (trigger == Trigger.Logoff.ToString() && _allSessions != null)
                                {
                                    // Converted the same way as session names, so the comparison
                                    // can find the user's session.
                                    var userName = _userAccounts.HashAndModifyUserName(t.Item1);
                                    var sess = _allSessions.FirstOrDefault(n => string.Equals(n.UserName, userName, StringComparison.CurrentCultureIgnoreCase));
                                    if (string.Equals(sess.UserName, userName, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        userSessionHash = sess.SessionHash;
                                    }
                                }

                                // Duration takes property 0 as it is, without the division by 1000
                                // used for events 5016 and 5257.
                                var llEvent = new LogonLogoffEvent
                                {
                                    EndDateTime = e.TimeCreated != null ? ((DateTime)e.TimeCreated).ToUniversalTime() : DateTime.UtcNow,
                                    UserName = t.Item1,
                                    DomainName = t.Item2,
                                    SessionHash = userSessionHash,
                                    Trigger = trigger,
                                    ReturnValue = int.Parse(e.Properties[1].Value.ToString()),
                                    EventType = EventType.Script.ToString(),
                                    Event = "Run",
                                    Duration = double.Parse(e.Properties[0].Value.ToString()),
                                    Complete = true
                                };
                                llEvent.StartDateTime = llEvent.EndDateTime;

                                // Checked on the user part after splitting. A name such as
                                // "domain\" with nothing after the backslash gives an empty user
                                // and is dropped.
                                if (!string.IsNullOrEmpty(llEvent.UserName) && llEvent.UserName != "0")
                                {
                                    LogonLogoffEvents.Add(llEvent);
                                    Log.Info(string.Format("{0} {1}: Trigger:{2} Type:{3} Event:{4} DurationInSeconds:{5}", llEvent.EndDateTime.ToString(), (Configuration.UseHashesInsteadUserNames) ? GetMd5Hash(llEvent.UserName) : llEvent.UserName, llEvent.Trigger, llEvent.EventType, llEvent.Event, llEvent.Duration));
                                }
                            }
                        }

                        break;
                    }
                case 5257: // GPO Download success
                    {
                        if (e.Properties.Count > 1)
                        {
                            // Only events whose first property is false are recorded.
                            if (!(bool)e.Properties[0].Value)
                            {
                                var startUser = GpoActivityUsers.FirstOrDefault(n => n.Activity == e.ActivityId);
                                principalSamName = startUser?.PrincipalSamName;
                                t = UserNameDomainNameFromSam(principalSamName);
                                if (principalSamName != null)
                                {
                                    // Property 1 divided by 1000 gives the duration in seconds,
                                    // for example 800 gives 0.8.
                                    var llEvent = new LogonLogoffEvent
                                    {
                                        EndDateTime = e.TimeCreated != null ? ((DateTime)e.TimeCreated).ToUniversalTime() : DateTime.UtcNow,
                                        UserName = t.Item1,
                                        DomainName = t.Item2,
                                        SessionHash = null,
                                        Trigger = Trigger.Logon.ToString(),
                                        EventType = EventType.GPO.ToString(),
                                        Event = "Download",
                                        Duration = double.Parse(e.Properties[1].Value.ToString()) / 1000,
                                        Complete = true
                                    };
                                    llEvent.StartDateTime = llEvent.EndDateTime;

                                    if (!string.IsNullOrEmpty(principalSamName) && principalSamName != "0")
                                    {
                                        LogonLogoffEvents.Add(llEvent);
                                        Log.Info(string.Format("{0} {1}: Trigger:{2} Type:{3} Event:{4} DurationInSeconds:{5}", llEvent.EndDateTime.ToString(), (Configuration.UseHashesInsteadUserNames) ? GetMd5Hash(llEvent.UserName) : llEvent.UserName, llEvent.Trigger, llEvent.EventType, llEvent.Event, llEvent.Duration));
                                    }
                                }
                            }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Creates the log writer first, since every later step logs, then checks the helper's
        /// signing certificate and hands over to Run only when that check passes.
        /// </summary>
        public static void Main(string[] args)
        {
            Log = new LogWriter(LogFileName + ".log");
            Log.Verbose = true;

            // The version of the entry assembly, or nothing when it cannot be read.
            Log.Info("Application started - Version: " + Assembly.GetEntryAssembly()?.GetName().Version);

            try
            {
                // The helper executable must carry a signing certificate with the expected serial
                // number. Otherwise the agent exits with -2, or with -3 if the signature cannot be
                // read at all.
                var ssn = X509Certificate.CreateFromSignedFile(Helper.AssemblyDirectory() + @"\" + "SYDELIX-LogAnalyticsAgent-Helper.exe");
                // Exact, case-sensitive comparison of the two serial strings.
                if (ssn.GetSerialNumberString() == CertificateSn)
                {
                    Log.Info("SYDELIX-LogAnalyticsAgent-Helper.exe is valid");
                }
                else
                {
                    Log.Error("Cannot validate SYDELIX-LogAnalyticsAgent-Helper.exe - exiting. Existing signature: " + ssn.GetSerialNumberString());
                    Environment.Exit(-2);
                }
            }
            catch (Exception e)
            {
                Log.Error("Cannot validate SYDELIX-LogAnalyticsAgent-Helper.exe - exiting. " + e.Message + "\n" + e.StackTrace);
                Environment.Exit(-3);
            }

            Run(args);
        }

        /// <summary>
        /// Everything the agent does after the helper-signature check
        /// </summary>
        internal static void Run(string[] args)
        {
            // Translate single "-" to "--" 
            for (int i = 0; i < args.Length; i++)
            {
                // Null or empty arguments are left as they are.
                if (!string.IsNullOrEmpty(args[i]))
                {
                    // Only these three short forms are rewritten, compared without regard to case;
                    // any other argument reaches the parser unchanged. Example: "-test" becomes
                    // "--TestConnection".
                    switch (args[i].ToUpper())
                    {
                        case "-TEST":
                            args[i] = "--TestConnection";
                            break;
                        case "-INSTALL":
                            args[i] = "--Install";
                            break;
                        case "-NOQUIT":
                            args[i] = "--RunAnyway";
                            break;
                    }

                }
            }

            // Arguments are parsed only when no CustomerId is set yet. Configuration filled in
            // beforehand by a host is left as it is.
            if (Configuration.CustomerId == null)
            {
                // On success the parsed object replaces Configuration as a whole; when parsing
                // does not succeed the process exits with code 1.
                Parser.Default.ParseArguments<Options>(args)
                    .WithParsed(o => { Configuration = o; })
                    .WithNotParsed((x => { Environment.Exit(1); }));
            }

            // Settings come from app settings or the registry when no workspace id or key was
            // given. With explicit values, only proxy and hash settings are read, and only when no
            // proxy was given. StoreSettingsPermanent writes the current values to the registry
            // instead.
            if (!Configuration.StoreSettingsPermanent)
            {
                if (string.IsNullOrEmpty(Configuration.CustomerId) || string.IsNullOrEmpty(Configuration.SharedKey))
                {
                    Log.Info("Loading data from appsettings/registry to configure the agent.");
                    Configuration.LoadSettings();
                }
                else
                {
                    Log.Info("Using dll parameters or command line parameters to configure the agent.");
                    if (!Configuration.UseProxy)
                    {
                        Configuration.LoadOnlyProxyAndHashSettingsIfExist();
                    }                 
                }
            }
            else if (Configuration.StoreSettingsPermanent)
            {
                Log.Info("Storing configuration to registry");
                Configuration.SaveSettingsToRegistry();
            }

            // Stop and start each act on the scheduled task and exit the process.
            if (Configuration.EndScheduleTask)
            {
                using (TaskService tasksrvc = new TaskService())
                {
                    var myTask = tasksrvc.GetTask(@"\SYDELIX-LogAnalyticAgent for RDS and Citrix");
                    if (myTask != null)
                    {
                        Log.Info("Schedule task was found: SYDELIX-LogAnalyticAgent for RDS and Citrix");
                        Log.Info("Stopping task");
                        myTask.Stop();
                    }
                    else
                    {
                        Log.Info("Schedule task was not found: SYDELIX-LogAnalyticAgent for RDS and Citrix");
                    }
                    // Exits whether or not the task exists.
                    Environment.Exit(0);
                }
            }

            // When both flags are set, the stop branch above exits first and this branch is never
            // reached.
            if (Configuration.StartScheduleTask)
            {
                using (TaskService tasksrvc = new TaskService())
                {
                    var myTask = tasksrvc.GetTask(@"\SYDELIX-LogAnalyticAgent for RDS and Citrix");
                    if (myTask != null)
                    {
                        Log.Info("Schedule task was found: SYDELIX-LogAnalyticAgent for RDS and Citrix");
                        Log.Info("Starting task");
                        // The task is enabled before it is run, so a disabled task starts as well.
                        myTask.Enabled = true;
                        myTask.Run();
                    }
                    else
                    {
                        Log.Info("Schedule task was not found: SYDELIX-LogAnalyticAgent for RDS and Citrix");
                    }
                    Environment.Exit(0);
                }
            }

            Configuration.CheckLicense();

            Configuration.Display();

            // Checked after CheckLicense and Display, so both run even when the agent then refuses
            // to start.
            if (string.IsNullOrEmpty(Configuration.CustomerId) || string.IsNullOrEmpty(Configuration.SharedKey))
            {
                Log.Error("Cannot start: CustomerId or the SharedKey are invalid/empty. Please configure the agent correctly.");
                Environment.Exit(-1);
            }

            if (Configuration.Test)
            {
                Log.Info("Testing connection to Azure Monitor");
                // Initialize reads the SimulateDataSend setting again, so with that setting on,
                // the test post is simulated and still reports success.
                _simulateDataSend = false;

                // Test mode runs the full initialization, including the event hooks and the
                // worker's metadata lookup, before it posts.
                Initialize();

                Log.Info("\n\nEntering test mode. Try to send data to Azure Monitor\n");

                Log.Info("UseProxy:                " + Configuration.UseProxy);
                Log.Info("ProxyUri:                " + Configuration.ProxyUri);
                Log.Info("ProxyNeedAuthentication: " + Configuration.ProxyNeedAuthentication);
                Log.Info("ProxyUserName:           " + Configuration.ProxyUserName);
                // Only the length of the password is logged.
                Log.Info("ProxyPassword (length):  " + Configuration.ProxyPassword.Length);

                Log.Info("\nSending test data");

                // The test payload is posted synchronously, so its result can become the process
                // exit code.
                var success = PostData("SYDELIX_CTX_Application", "{\"Name\":\"" + Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location) + "\",\"Event\":\"internal_TestLogAnalyticsUpload\",\"Worker\":\"" + Environment.MachineName.ToUpper() + "\"}", 1);

                Log.Info("Connection test: Done.");
                // 0 when the post did not throw, -1 otherwise.
                Environment.Exit(success ? 0 : -1);
            }

            if (Configuration.Install)
            {
                using (TaskService tasksrvc = new TaskService())
                {
                    // Full path of the running executable. It becomes the task's command, and its
                    // folder the working directory.
                    var applicationPath = Process.GetCurrentProcess().MainModule?.FileName;
                    string applicationDir = Path.GetDirectoryName(applicationPath);

                    Log.Info("Create scheduled task for " + applicationDir + "\\" + applicationPath);

                    TaskDefinition td = tasksrvc.NewTask();
                    td.RegistrationInfo.Description = "Starts the SYDELIX Azure Monitor Agent";
                    // The task may also start on battery power.
                    td.Settings.DisallowStartIfOnBatteries = false;
                    // A zero execution limit lets the task run indefinitely. If it fails, it
                    // restarts after one minute, up to 999 times.
                    td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                    td.Settings.RestartCount = 999;
                    td.Settings.RestartInterval = new TimeSpan(0, 0, 1, 0);
                    // Starts the agent at every system boot.
                    td.Triggers.Add(new BootTrigger());
                    td.Actions.Add(new ExecAction(applicationPath, "", applicationDir));
                    // Registered as SYSTEM with a service-account logon, so no password is stored
                    // and the task runs at boot without a user.
                    tasksrvc.RootFolder.RegisterTaskDefinition(@"SYDELIX-LogAnalyticAgent for RDS and Citrix", td, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount );

                    if (!Configuration.NoStart)
                    {
                        Log.Info("Starting/restarting scheduled task.");
                        // Stop before Run makes an already running instance start again with the
                        // new definition.
                        tasksrvc.FindTask(@"SYDELIX-LogAnalyticAgent for RDS and Citrix", true).Stop();
                        tasksrvc.FindTask(@"SYDELIX-LogAnalyticAgent for RDS and Citrix", true).Run();
                    }
                    Log.Info("Done.");
                    Environment.Exit(0);
                }
            }

            // With NoStart set and no install, Run returns here without collecting anything.
            if (!Configuration.NoStart)
            {
                // Exits when another process with the same executable name is running, unless
                // RunAnyway is set.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location)).Count() > 1 && !Configuration.RunAnyway)
                {
                    // Returns from Run instead of calling Environment.Exit.
                    Log.Warning("Application is still running. Exiting this process");
                    return;
                }

                // Initialize runs before the startup message is posted, so the simulation setting
                // already applies to it.
                Initialize();

                var licenseMessage = "You are running the licensed Azure Monitoring Agent for WVD";
                if (Configuration.AzureMonitorLicense.IsTrial)
                {
                    licenseMessage = @"This version seems to be a community/test version of Azure Monitor for WVD. We are offering a supported version for a low rate to our customers on a per-user per-month base (0.60 cents per distinct user per month). The supported versions additionally can be configured via command line parameters and store the secrets encrypted in the registry. Additionally, we have a Power BI template to use the data. Contact sales@agent-vendor.example to get your quote.";
                }

                Log.Info("Sending startup info to Azure Monitor");
                // Posted synchronously without a time-generated field; its result is not checked.
                PostData("SYDELIX_CTX_Application", "{\"LicenseMessage\":\"" + licenseMessage + "\",\"Event\":\"Agent start\",\"Worker\":\"" + Environment.MachineName.ToUpper() + "\",\"Version\":\"" + Assembly.GetEntryAssembly()?.GetName().Version + "\"}", 1);

                // Interval is in milliseconds. Example: 60 seconds gives 60000.
                System.Timers.Timer timer = new System.Timers.Timer
                {
                    Interval = Configuration.UpdateIntervalInSeconds * 1000
                };
                // System.Timers.Timer repeats by default, so UpdateData runs once per interval
                // until the process ends.
                timer.Elapsed += UpdateData;
                timer.Start();

                // The timer's first tick only comes after one full interval, so data is collected
                // once right away.
                UpdateData(null, null);

                // Keeps the process alive. All work happens on the timer and the event callbacks.
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Prepares everything the tick needs: the simulation flag, logging of proxy and hashing
        /// settings, the GPU card list, the event-log and GroupPolicy listeners, the FSLogix log
        /// reader, the counter set and, last, the worker record. Run calls it once, in test mode
        /// before the test post and otherwise before the first tick.
        /// </summary>
        private static void Initialize()
        {
            Log.Info("Start init");
            Log.Info("Set refresh interval to (ms): " + Configuration.UpdateIntervalInSeconds * 1000);
            // The string "1" turns simulation on; any other value, or a missing setting, turns it
            // off.
            if (GetConfigManagerItem("SimulateDataSend", "0") == "1")
            {
                _simulateDataSend = true;
                Log.Warning("Simulation - No data will be send to Azure Monitor");
            }
            else
            {
                _simulateDataSend = false;
            }

            if (Configuration.UseHashesInsteadUserNames)
            {
                Log.Info("Due configuration: Usernames will be hashed before sending to Azure Monitor.");
            }

            if (Configuration.UseProxy)
            {
                Log.Info("Due configuration: A proxy will be use to send data to Azure Monitor.");
                Log.Info("Proxy Uri: " + Configuration.ProxyUri);

                if (Configuration.ProxyNeedAuthentication)
                {
                    Log.Info("Use proxy with authentication. Username: " + Configuration.ProxyUserName);
                }
                else
                {
                    Log.Info("Use proxy without authentication");
                }
            }

            // The stored GPU card list is cleared, then GetCardAllowed writes the list detected
            // now.
            Registry.LocalMachine.OpenSubKey(Configuration.LocalRegistryPath, true)?.SetValue("LastGpu-Cards", "");
            _allowed3Dcards = GetCardAllowed(_allowed3Dcards);

            // Listens on the local Application log; new entries raise EntryWritten, which runs
            // EventListener.
            EventLog logAppData = new EventLog { Log = "Application" };
            logAppData.EntryWritten += EventListener;
            logAppData.EnableRaisingEvents = true;

            // The System log uses the same handler.
            EventLog logSysData = new EventLog { Log = "System" };
            logSysData.EntryWritten += EventListener;
            logSysData.EnableRaisingEvents = true;

            // FsLogixProfileLogs is attached before the reader starts, so no line is read without
            // a handler.
            var fs = new FileStreamReader();
            fs.NewLineWritten += FsLogixProfileLogs;

            // A wildcard name, so the reader follows the newest Profile-*.log in that folder.
            var fsLogixLogFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\FSLogix\\Logs\\Profile\\Profile-*.log";

            // The FSLogix reader blocks for as long as it watches the log, so it runs on its own
            // task.
            Task.Run(() => { fs.ConnectToFile(fsLogixLogFile); });
            
            // Watches the GroupPolicy Operational channel. Each record goes through the
            // EventRecordWrittenEventArgs overload of EventListener to EventListenerSingleEvent.
            EventLogWatcher eventWatcher = new EventLogWatcher(new EventLogQuery(@"Microsoft-Windows-GroupPolicy/Operational", PathType.LogName));
            eventWatcher.EventRecordWritten += EventListener;
            // Setting Enabled starts the delivery of events.
            eventWatcher.Enabled = true;

            // Created empty here; the loop below fills it from the enabled entries.
            _allPerfs = new List<PerformanceCounter>();
            // Starts empty so that the crash handler can search it before the first tick fills it.
            _allProcesses = new List<StProcessData>();

            // Default counter set. Instance '' means all instances found at start-up (and again
            // each tick for dynamic entries), null means a single-instance category, and any other
            // value means that one instance. InstanceMatch selects how dynamic instances are tied
            // to sessions or processes in GetPerfData.
            _metricConfiguration = JsonConvert.DeserializeObject<MetricConfiguration>("{\r\n" +
                                                                                           "   'PerformanceCounter':[\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'Terminal Services',\r\n" +
                                                                                           "         'CounterList':'Active Sessions|Total Sessions|Inactive Sessions',\r\n" +
                                                                                           "         'Instance':null,\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'Processor Information',\r\n" +
                                                                                           "         'CounterList':'% Processor Time',\r\n" +
                                                                                           "         'Instance':'_Total',\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'PhysicalDisk',\r\n" +
                                                                                           "         'CounterList':'Avg. Disk Queue Length',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'LogicalDisk',\r\n" +
                                                                                           "         'CounterList':'Free Megabytes|% Disk Time|Avg. Disk Queue Length',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'ICA Session',\r\n" +
                                                                                           "         'CounterList':'Output Session Line Speed|Output Session Bandwidth|Input Session Bandwidth|Latency - Last Recorded|Latency - Session Average|Latency - Session Deviation',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'CitrixBrokerAgent',\r\n" +
                                                                                           "         'CounterList':'NumOfRegistrations|NumOfDeRegistrations',\r\n" +
                                                                                           "         'Instance':null,\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'System',\r\n" +
                                                                                           "         'CounterList':'Processor Queue Length|Context Switches/sec',\r\n" +
                                                                                           "         'Instance':null,\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'Memory',\r\n" +
                                                                                           "         'CounterList':'Available bytes|Pages / sec',\r\n" +
                                                                                           "         'Instance':null,\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'Paging File',\r\n" +
                                                                                           "         'CounterList':'% Usage',\r\n" +
                                                                                           "         'Instance':'_Total',\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'Network Adapter',\r\n" +
                                                                                           "         'CounterList':'Bytes Total/sec',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'Network Interface',\r\n" +
                                                                                           "         'CounterList':'Bytes Total/sec',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':false\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'RemoteFX Network',\r\n" +
                                                                                           "         'CounterList':'Total Sent Rate|Total Received Rate|Current TCP Bandwidth|Current TCP RTT|Current UDP Bandwidth|Current UDP RTT',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'RemoteFX Graphics',\r\n" +
                                                                                           "         'CounterList':'Output Frames/Second|Input Frames/Second|Average Encoding Time',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'User Input Delay per Session',\r\n" +
                                                                                           "         'CounterList':'Max Input Delay',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true,\r\n" +
                                                                                           "         'InstanceMatch':'SESSIONID'\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'User Input Delay per Process',\r\n" +
                                                                                           "         'CounterList':'Max Input Delay',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true,\r\n" +
                                                                                           "         'InstanceMatch':'PROCESSID',\r\n" +
                                                                                           "         'Internal':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'GPU Engine',\r\n" +
                                                                                           "         'CounterList':'Utilization Percentage',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true,\r\n" +
                                                                                           "         'InstanceMatch':'PROCESSIDGPU',\r\n" +
                                                                                           "         'Internal':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'GPU Process Memory',\r\n" +
                                                                                           "         'CounterList':'Total Committed',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true,\r\n" +
                                                                                           "         'InstanceMatch':'PROCESSIDGPU',\r\n" +
                                                                                           "         'Internal':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'GPU Process Memory',\r\n" +
                                                                                           "         'CounterList':'Dedicated Usage',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true,\r\n" +
                                                                                           "         'InstanceMatch':'PROCESSIDGPU',\r\n" +
                                                                                           "         'Internal':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'GPU Process Memory',\r\n" +
                                                                                           "         'CounterList':'Shared Usage',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'IsDynamic':true,\r\n" +
                                                                                           "         'InstanceMatch':'PROCESSIDGPU',\r\n" +
                                                                                           "         'Internal':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'GPU Adapter Memory',\r\n" +
                                                                                           "         'CounterList':'Dedicated Usage',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'InstanceMatch':'GPUCARD',\r\n" +
                                                                                           "         'IsDynamic':true\r\n" +
                                                                                           "      },\r\n" +
                                                                                           "      {\r\n" +
                                                                                           "         'Category':'GPU Adapter Memory',\r\n" +
                                                                                           "         'CounterList':'Shared Usage',\r\n" +
                                                                                           "         'Instance':'',\r\n" +
                                                                                           "         'InstanceMatch':'GPUCARD',\r\n" +
                                                                                           "         'IsDynamic':true\r\n" +
                                                                                           "      }\r\n" +
                                                                                           "   ]\r\n" +
                                                                                           "}");

            // Static entries are added only here; dynamic entries are added here and again on
            // every GetPerfData call.
            foreach (var counter in _metricConfiguration.PerformanceCounters)
            {
                if (counter.Enabled)
                {
                    InitPerformanceCounter(counter);
                }
            }

            // The worker is created last. The session code needs its WorkerStartId, and its
            // metadata lookup can take several seconds.
            _worker = new Worker();
            Log.Info("Stop init");
        }

        /// <summary>
        /// Reads a value from the appSettings section of the application configuration file and
        /// logs a warning whenever the default is used instead.
        /// </summary>
        private static string GetConfigManagerItem(string configManagerItemName, string configManagerItemDefault)
        {
            string resultString;
            // A missing or empty app setting falls back to the default and logs a warning.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings[configManagerItemName]))
            {
                Log.Warning("App.config doesn't contain a string for '" + configManagerItemName + "'. Using a default of '" + configManagerItemDefault + "'");
                resultString = configManagerItemDefault;
            }
            else
            {
                resultString = ConfigurationManager.AppSettings[configManagerItemName];
            }
            return resultString;
        }

        /// <summary>
        /// Builds one row per process by joining two WMI queries on the process id: raw performance
        /// data, turned into rates against the previous call's sample, and Win32_Process details.
        /// The user comes from _allSessions by session id.
        /// </summary>
        private static List<StProcessData> GetProcessData()
        {
            var processData = new List<StProcessData>();
            // Relative namespace, so the query runs against the local machine.
            var scope = new ManagementScope(@"\root\cimv2");

            // Raw counters are cumulative; the rates below come from differences between two
            // calls.
            var queryProcessPerf = new ObjectQuery("select * from Win32_PerfRawData_PerfProc_Process");
            var enumerationOptions = new EnumerationOptions();
            // Both WMI process queries share a 25 second timeout.
            enumerationOptions.Timeout = new TimeSpan(0, 0, 25);
            var searcherProcessPerf = new ManagementObjectSearcher(scope, queryProcessPerf, enumerationOptions);
            var currentPerformanceProcessCollection = searcherProcessPerf.Get();

            // Gives name, command line, path, priority and session id, which the raw performance
            // class does not carry.
            queryProcessPerf = new ObjectQuery("SELECT * FROM Win32_Process");
            var searcherProcessData = new ManagementObjectSearcher(scope, queryProcessPerf, enumerationOptions);
            var currentProcessDataCollection = searcherProcessData.Get();

            var processPerformanceData = new List<StProcessPerf>();

            try
            {
                foreach (ManagementObject processPerformance in currentPerformanceProcessCollection)
                {
                    ManagementObject previousProcessPerformance = null;
                    foreach (ManagementObject sp in _lastProcessPerformance)
                    {
                        // The previous sample must match on both PID and name. A reused PID under
                        // another name then counts as a new process and does not produce a delta
                        // against an unrelated process.
                        if ((uint)sp["IDProcess"] == (uint)processPerformance["IDProcess"] && (sp["Name"].ToString() == processPerformance["Name"].ToString()))
                        {
                            previousProcessPerformance = sp;
                            break;
                        }
                    }
                    // Overwritten in both branches below, so this initial value is never used as a
                    // divisor.
                    ulong deltaSys = 1;
                    var hasPrevious = true;
                    if (previousProcessPerformance != null)
                    {
                        // Elapsed time between the two samples, in 100 ns units.
                        deltaSys = (ulong)processPerformance["TimeStamp_Sys100NS"] - (ulong)previousProcessPerformance["TimeStamp_Sys100NS"];
                    }
                    else
                    {
                        // With no sample from the previous call, the process start time (timestamp
                        // minus ElapsedTime) is used as the baseline. The first rate is then an
                        // average over the process lifetime. hasPrevious = false also makes every
                        // subtraction below use 0.
                        deltaSys = (ulong)(processPerformance["TimeStamp_Sys100NS"]) - (ulong)(processPerformance["ElapsedTime"]);
                        hasPrevious = false;
                    }
                    // A zero interval would divide by zero in every rate below, so such a process
                    // gets no performance entry.
                    if (deltaSys != 0)
                    {
                        var data = new StProcessPerf();

                        data.NameInSession = (string)processPerformance["Name"];
                        data.CreatingProcessID = (uint)processPerformance["CreatingProcessID"];
                        data.HandleCount = (uint)processPerformance["HandleCount"];
                        data.IDProcess = (uint)processPerformance["IDProcess"];

                        // WMI raw counters are cumulative, so the rate is the counter delta
                        // divided by the elapsed time. deltaSys is in 100 ns units and 1.0E-07
                        // turns it into seconds. Example: 50,000,000 more bytes over deltaSys
                        // 50,000,000 (5 s) gives 10,000,000 bytes/s. Without a previous sample the
                        // whole counter is divided by the process lifetime instead.
                        data.IODataBytesPersec = (ulong)(((ulong)processPerformance["IODataBytesPersec"] - (hasPrevious ? (ulong)previousProcessPerformance["IODataBytesPersec"] : 0)) / (deltaSys * 1.0E-07));
                        data.IODataOperationsPersec = (ulong)(((ulong)processPerformance["IODataOperationsPersec"] - (hasPrevious ? (ulong)previousProcessPerformance["IODataOperationsPersec"] : 0)) / (deltaSys * 1.0E-07));
                        data.IOOtherBytesPersec = (ulong)(((ulong)processPerformance["IOOtherBytesPersec"] - (hasPrevious ? (ulong)previousProcessPerformance["IOOtherBytesPersec"] : 0)) / (deltaSys * 1.0E-07));
                        data.IOOtherOperationsPersec = (ulong)(((ulong)processPerformance["IOOtherOperationsPersec"] - (hasPrevious ? (ulong)previousProcessPerformance["IOOtherOperationsPersec"] : 0)) / (deltaSys * 1.0E-07));
                        data.IOReadBytesPersec = (ulong)(((ulong)processPerformance["IOReadBytesPersec"] - (hasPrevious ? (ulong)previousProcessPerformance["IOReadBytesPersec"] : 0)) / (deltaSys * 1.0E-07));
                        data.IOReadOperationsPerSec = (ulong)(((ulong)processPerformance["IOReadOperationsPerSec"] - (hasPrevious ? (ulong)previousProcessPerformance["IOReadOperationsPerSec"] : 0)) / (deltaSys * 1.0E-07));
                        data.IOWriteBytesPerSec = (ulong)(((ulong)processPerformance["IOWriteBytesPerSec"] - (hasPrevious ? (ulong)previousProcessPerformance["IOWriteBytesPerSec"] : 0)) / (deltaSys * 1.0E-07));
                        // Page faults are read as 32-bit values, unlike the 64-bit I/O counters,
                        // but use the same delta-over-time formula.
                        data.PageFaultsPersec = (uint)(((uint)processPerformance["PageFaultsPersec"] - (hasPrevious ? (uint)previousProcessPerformance["PageFaultsPersec"] : 0)) / (deltaSys * 1.0E-07));
                        // A current size rather than a cumulative counter, so it is copied without
                        // a delta.
                        data.PageFileBytes = (ulong)processPerformance["PageFileBytes"];
                        // CPU counters are also cumulative 100 ns ticks. Ticks over elapsed ticks,
                        // times 100, over the core count gives a share of the whole machine.
                        // Example: 20,000,000 ticks over deltaSys 50,000,000 on 4 cores gives 100
                        // * 0.4 / 4 = 10 %.
                        data.PercentPrivilegedTime = (float)(100.0 * ((ulong)processPerformance["PercentPrivilegedTime"] - (hasPrevious ? (ulong)(previousProcessPerformance["PercentPrivilegedTime"]) : 0)) / (float)deltaSys / Environment.ProcessorCount);
                        data.PercentProcessorTime = (float)(100.0 * ((ulong)processPerformance["PercentProcessorTime"] - (hasPrevious ? (ulong)(previousProcessPerformance["PercentProcessorTime"]) : 0)) / (float)deltaSys / Environment.ProcessorCount);
                        data.PercentUserTime = (float)(100.0 * ((ulong)processPerformance["PercentUserTime"] - (hasPrevious ? (ulong)(previousProcessPerformance["PercentUserTime"]) : 0)) / (float)deltaSys / Environment.ProcessorCount);

                        // Vista
                        data.PageFileBytesPeak = GetElementFromManagedObject<ulong>(processPerformance, "PageFileBytesPeak");
                        data.PoolNonpagedBytes = GetElementFromManagedObject<uint>(processPerformance, "PoolNonpagedBytes");
                        data.PoolPagedBytes = GetElementFromManagedObject<uint>(processPerformance, "PoolPagedBytes");
                        data.PrivateBytes = GetElementFromManagedObject<ulong>(processPerformance, "PrivateBytes");
                        data.ThreadCount = GetElementFromManagedObject<uint>(processPerformance, "ThreadCount");
                        data.VirtualBytes = GetElementFromManagedObject<ulong>(processPerformance, "VirtualBytes");
                        data.VirtualBytesPeak = GetElementFromManagedObject<ulong>(processPerformance, "VirtualBytesPeak");
                        data.WorkingSet = GetElementFromManagedObject<ulong>(processPerformance, "WorkingSet");
                        data.WorkingSetPeak = GetElementFromManagedObject<ulong>(processPerformance, "WorkingSetPeak");

                        // Win7/Srv08R2
                        data.WorkingSetPrivate = GetElementFromManagedObject<ulong>(processPerformance, "WorkingSetPrivate");

                        // Values above 1000 % cannot come from a real interval. They are logged
                        // and the process is left out of the performance list.
                        if (data.PercentProcessorTime > 1000.0f)
                        {
                            Log.Warning(string.Format("Skipping process while calculated performance data are out of range: {0} with PercentProcessorTime {1}", data.NameInSession, data.PercentProcessorTime));
                        }
                        else
                        {
                            processPerformanceData.Add(data);
                        }
                    }
                }

                try
                {
                    // The current raw sample becomes the baseline for the next call. If this
                    // fails, the old baseline stays and the next deltas span a longer interval.
                    _lastProcessPerformance = currentPerformanceProcessCollection.Cast<ManagementObject>().ToList();
                }
                catch (Exception)
                {
                    Log.Warning("Cannot save process performance list.");
                }

                // Each Win32_Process entry gives a row candidate, whether or not it had a
                // performance entry.
                foreach (ManagementObject processItem in currentProcessDataCollection)
                {
                    var entry = new StProcessData();
                    entry.Name = (string)processItem["Name"];
                    entry.ProcessId = (uint)processItem["ProcessId"];
                    entry.Caption = (string)processItem["Caption"];
                    entry.CommandLine = (string)processItem["CommandLine"];
                    entry.ExecutablePath = (string)processItem["ExecutablePath"];

                    entry.Priority = (uint)processItem["Priority"];
                    entry.SessionId = (uint)processItem["SessionId"];

                    // -1 marks a process without an input delay sample; GetPerfData replaces it
                    // when a counter instance matches the process id.
                    entry.UserInputDelay = -1.0f;

                    // GPU fields start at zero on every tick; GetPerfData raises them to the
                    // highest value it reads for the process.
                    entry.GPU_3D = 0f;
                    entry.GPU_TotalCommitted = 0;
                    entry.GPU_Reported = "";

                    // Performance Data
                    try
                    {
                        // When no performance entry exists for the PID, pp is a default struct and
                        // all performance fields read as zero. Worker, Tag, Now and DesktopGroup
                        // are set in this same block, so they are also left unset in that case.
                        var pp = processPerformanceData.FirstOrDefault(x => x.IDProcess == entry.ProcessId);
                        entry.NameInSession = pp.NameInSession;
                        entry.CreatingProcessID = pp.CreatingProcessID;
                        entry.HandleCount = pp.HandleCount;
                        entry.IODataBytesPersec = pp.IODataBytesPersec;
                        entry.IODataOperationsPersec = pp.IODataOperationsPersec;
                        entry.IOOtherBytesPersec = pp.IOOtherBytesPersec;
                        entry.IOOtherOperationsPersec = pp.IOOtherOperationsPersec;
                        entry.IOReadBytesPersec = pp.IOReadBytesPersec;
                        entry.IOReadOperationsPerSec = pp.IOReadOperationsPerSec;
                        entry.IOWriteBytesPerSec = pp.IOWriteBytesPerSec;
                        entry.PageFaultsPersec = pp.PageFaultsPersec;
                        entry.PageFileBytes = pp.PageFileBytes;
                        entry.PageFileBytesPeak = pp.PageFileBytesPeak;
                        entry.PercentPrivilegedTime = pp.PercentPrivilegedTime;
                        entry.PercentProcessorTime = pp.PercentProcessorTime;
                        entry.PercentUserTime = pp.PercentUserTime;
                        entry.PoolNonpagedBytes = pp.PoolNonpagedBytes;
                        entry.PoolPagedBytes = pp.PoolPagedBytes;
                        entry.PrivateBytes = pp.PrivateBytes;
                        entry.ThreadCount = pp.ThreadCount;
                        entry.VirtualBytes = pp.VirtualBytes;
                        entry.VirtualBytesPeak = pp.VirtualBytesPeak;
                        entry.WorkingSet = pp.WorkingSet;
                        entry.WorkingSetPeak = pp.WorkingSetPeak;
                        entry.WorkingSetPrivate = pp.WorkingSetPrivate;
                        entry.Worker = Environment.MachineName.ToUpper();
                        entry.Tag = _dataSetTag;
                        entry.Now = _now;
                        entry.DesktopGroup = _desktopGroup;
                    }
                    catch
                    {
                        // No nothing
                    }

                    try
                    {
                        if (_allSessions != null)
                        {
                            // Matched by session id. _allSessions already holds this tick's list,
                            // since UpdateData reads sessions before processes.
                            var username = _allSessions.FirstOrDefault(x => x.SessionId == entry.SessionId);
                            if (!string.IsNullOrEmpty(username.UserName))
                            {
                                entry.UserName = username.UserName;
                                entry.DomainName = username.DomainName;
                                entry.SessionHash = username.SessionHash;
                            }
                        }
                    }
                    catch
                    {
                        // No nothing
                    }

                    // With ProcessesIgnoreSystem set, only processes whose session maps to a user
                    // are kept.
                    if (!Configuration.ProcessesIgnoreSystem || !string.IsNullOrEmpty(entry.UserName))
                    {
                        processData.Add(entry);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Cannot get process data from WMI: " + e.Message + "\n" + e.StackTrace);
            }

            // When an exception interrupts the loops, the rows built before it are still returned.
            return processData;
        }

        /// <summary>
        /// Combines Windows and Citrix session data, computes the session hash, and for sessions
        /// not in the previous list sends user details, may start the helper in the session and may
        /// report the user for licensing. Returns null when the Windows query fails.
        /// </summary>
        private static List<StSession> GetSessionsData()
        {
            var sessionData = new List<StSession>();
            var windowsSessions = GetWindowsSessionsData();
            // A failed session query returns null so that UpdateData keeps the previous session
            // list instead of replacing it with an empty one.
            if (windowsSessions == null) return null;
            // An empty list comes back when Citrix collection is off or its session data cannot be
            // read.
            var citrixSessions = GetCitrixSessionsData();

            foreach (var windowsSession in windowsSessions)
            {
                // Citrix sessions are matched by station name. With no match, citrixSession is a
                // default struct and its fields are copied as defaults.
                var citrixSession = citrixSessions.FirstOrDefault(x => x.StationName == windowsSession.WindowStationName);

                var session = new StSession();

                // UserName is already converted by GetWindowsSessionsData and is lower-cased here;
                // the comparisons against it elsewhere ignore case.
                session.UserName = windowsSession.UserName.ToLower();
                session.DomainName = windowsSession.DomainName.ToLower();
                session.ClientIP = windowsSession.ClientIPAddress;
                // The client IP falls back to the Citrix value only when the Windows session
                // reports an empty string.
                if (windowsSession.ClientIPAddress == "")
                {
                    session.ClientIP = citrixSession.ClientIP;
                }

                session.ClientName = windowsSession.ClientName.ToUpper();

                session.EncryptionLevel = citrixSession.EncryptionLevel;
                session.IsBrokered = citrixSession.IsBrokered;
                session.IsPublishedApp = citrixSession.IsPublishedApp;
                session.ProductID = citrixSession.ProductID;
                session.PublishedName = citrixSession.PublishedName;
                session.SessionId = windowsSession.SessionId;
                session.SessionKey = citrixSession.SessionKey;
                session.ConnectionState = windowsSession.ConnectionState;
                session.StationName = windowsSession.WindowStationName;
                session.Worker = Environment.MachineName.ToUpper();
                session.Tag = _dataSetTag;
                session.Now = _now;
                // Requires _worker, so Initialize must have run before the first call.
                session.WorkerStartId = _worker.WorkerStartId;
                session.DesktopGroup = _desktopGroup;
                session.ConnectTime = windowsSession.ConnectTime;
                session.LoginTime = windowsSession.LoginTime;
                session.IdleTime = windowsSession.IdleTime;
                // The session hash is MD5 of user|domain|session id|machine|login time,
                // lowercased. The same sequence is rebuilt in GetNewestSessionHashFromUserName, so
                // both must stay identical or events will not match their sessions.
                session.SessionHash = GetMd5Hash((windowsSession.UserName + "|" + windowsSession.DomainName + "|" + windowsSession.SessionId + "|" + session.Worker + "|" + windowsSession.LoginTime).ToLower());

                // Logon timing and profile figures come only from Citrix data and stay null
                // without a matching Citrix session.
                session.LogonProfileLoadTime = citrixSession.LogonProfileLoadTime;
                session.LogonLogonScriptExecTime = citrixSession.LogonLogonScriptExecTime;
                session.LogonGPExecTime = citrixSession.LogonGPExecTime;
                session.LogonDuration = citrixSession.LogonDuration;
                session.LogonBytes = citrixSession.LogonBytes;
                session.LocalProfileSetupDuration = citrixSession.LocalProfileSetupDuration;

                sessionData.Add(session);

                // _allSessions still holds the previous tick's list here, because UpdateData
                // assigns the new list only after this method returns.
                var foundSession = new StSession();
                foreach (var loggedSession in _allSessions ?? new List<StSession>())
                {
                    if (loggedSession.SessionHash == session.SessionHash)
                    {
                        foundSession = loggedSession;
                        break;
                    }
                }

                // No session with the same hash existed in the previous list, so this session is
                // treated as new.
                if (foundSession.SessionHash == null)
                {
                    Log.Info("New session detected (" + session.SessionHash + " from " + session.ConnectTime + ")");
                    // A session without a connect time is never looked up or greeted, but can
                    // still be reported for licensing below.
                    if (session.ConnectTime != null)
                    {
                        var date = ((DateTime)session.ConnectTime).ToUniversalTime();
                        // User data is looked up and sent only for sessions that connected within
                        // the last 5 minutes. An agent restart then does not re-send data for
                        // long-running sessions.
                        if (date.AddMinutes(5) > DateTime.UtcNow)
                        {
                            // Looked up with the raw account name, not with the converted UserName
                            // of the session.
                            var userData = new UserData { DomainName = session.DomainName.ToLower(), UserName = windowsSession.AccountName.ToLower(), DesktopGroup = _desktopGroup };
                            // False when the lookup failed, and then no user row is sent.
                            if (userData.GetDataFromSamAccount())
                            {
                                if (Configuration.UseHashesInsteadUserNames)
                                {
                                    userData.HashData();
                                }
                                Log.Info("Sending user information (sama, sid, upn)");         
                                PostDataAsync("SYDELIX_CTX_Events", JsonConvert.SerializeObject(userData, _jsonSerializerSettings), 1);         
                            }

                            if (Configuration.AzureMonitorLicense.IsTrial)
                            {
                                Log.Info(String.Format("Community/Test version. Starting splash screen for session ({0})", session.SessionId));
                                try
                                {
                                    var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                                    // Started on a separate task, so session collection does not
                                    // wait for it; an exception inside that task does not reach
                                    // the catch below.
                                    Task.Factory.StartNew(() => ProcessImpersonation.StartProcessInSession(session.SessionId, path + "\\SYDELIX-LogAnalyticsAgent-Helper.exe", null, null, true));
                                }
                                catch (Exception e)
                                {
                                    Log.Error("Cannot execute command: " + e.Message + "\n" + e.StackTrace);
                                }
                            }
                        }
                    }

                    if (Configuration.AzureMonitorLicense.ReportToVendor == 1)
                    {
                        // The distinct-user list only keeps entries from the current month. Above
                        // 20 entries it is cut to today's entries, so a user can be reported again
                        // on a later day.
                        Configuration.DistinctUsers.RemoveAll(n => n.Item2 < new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1));
                        if (Configuration.DistinctUsers.Count > 20)
                        {
                            Configuration.DistinctUsers.RemoveAll(n => n.Item2 < new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day));
                        }

                        // The id is the session's user name as uploaded, so it is a hash when
                        // hashing is on.
                        var userUniqueId = session.UserName.ToLower();
                        // Each user id is reported at most once while it stays in the list. An
                        // empty user name is never reported.
                        if (!string.IsNullOrEmpty(userUniqueId) & Configuration.DistinctUsers.All(n => n.Item1 != userUniqueId))
                        {
                            // The id is hashed again with Crypto.GetHash before it leaves the
                            // machine.
                            var logAnalyticsLicenseHashed = new LicenseData { LicenseUsedByIdHashed = Crypto.GetHash(userUniqueId), Host = Configuration.AzureMonitorLicense.WorkspaceIdOrDomainName };
                            // Posted to a separate workspace with its own id and key, both taken
                            // from the license data.
                            PostDataAsync(Configuration.AzureMonitorLicense.logName, JsonConvert.SerializeObject(logAnalyticsLicenseHashed), Configuration.AzureMonitorLicense.workspaceId, Configuration.AzureMonitorLicense.workspaceKey);
                            // Stored with the current time so the month and day pruning above can
                            // drop it later.
                            Configuration.DistinctUsers.Add(new Tuple<string, DateTime>(userUniqueId, DateTime.UtcNow));
                        }
                    }
                }
            }


            return sessionData;
        }

        /// <summary>
        /// Queries the local Remote Desktop sessions through Cassia and keeps only sessions that
        /// have a user name. Returns null when the API returns no list or all three attempts fail,
        /// which callers treat as no new data.
        /// </summary>
        public static List<StWindowsSession> GetWindowsSessionsData()
        {
            var result = new List<StWindowsSession>();

            var manager = new TerminalServicesManager();
            try
            {
                var retryCount = 3;

                var success = false;
                // Up to 3 attempts, 1.2 s apart. A successful pass sets retryCount to 0 to leave
                // the loop.
                while (retryCount > 0)
                {
                    try
                    {
                        Log.Info("Querying the session data - Start");
                        using (var server = manager.GetLocalServer())
                        {
                            var sessions = server.GetSessions();
                            Log.Info("Querying the session data - Sessions received");
                            if (sessions != null)
                            {
                                foreach (var rdpSessionData in sessions)
                                {
                                    if (!string.IsNullOrEmpty(rdpSessionData.UserName))
                                    {
                                        StWindowsSession session;
                                        // The user name is already converted to UPN or hash here.
                                        // Every later match on session.UserName must use a name
                                        // converted the same way.
                                        session.UserName = _userAccounts.HashAndModifyUserName(rdpSessionData.UserName, rdpSessionData.DomainName);
                                        // The raw account name is kept beside the converted one
                                        // for lookups that need the real name.
                                        session.AccountName = rdpSessionData.UserName;
                                        session.DomainName = rdpSessionData.DomainName;
                                        session.SessionId = rdpSessionData.SessionId;
                                        session.WindowStationName = rdpSessionData.WindowStationName;
                                        // Convert.ToString turns a null address into an empty
                                        // string, which GetSessionsData treats as missing and
                                        // replaces with the Citrix value.
                                        session.ClientIPAddress = Convert.ToString(rdpSessionData.ClientIPAddress);
                                        session.ClientName = rdpSessionData.ClientName;
                                        session.ConnectionState = rdpSessionData.ConnectionState.ToString();
                                        session.ConnectTime = rdpSessionData.ConnectTime;
                                        session.LoginTime = rdpSessionData.LoginTime;
                                        session.IdleTime = rdpSessionData.IdleTime;
                                        result.Add(session);
                                    }
                                }

                                // Set once the list was read, even when no session had a user
                                // name, so an empty result counts as success.
                                success = true;
                            }
                            else
                            {
                                Log.Warning("Querying the session data - No data received (NULL)");
                                server.Close();
                                // No retry in this case; the method gives up at once.
                                return null;
                            }

                            server.Close();
                            retryCount = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        // Logs the count before it is decremented, so the three messages show 3, 2
                        // and 1.
                        Log.Error($"While reading session information from API - retrying {retryCount}\n{e.Message}");
                        Thread.Sleep(1200);
                        retryCount--;
                    }
                }

                if (!success)
                {
                    Log.Warning("Querying the session data failed. Working with the last session list");
                    return null;
                }
            }
            catch
            {
                Log.Error("Getting session data fails. Working with the last session list");
                return null;
            }

            Log.Info("Querying the session data - Stop");
            return result;
        }

        /// <summary>
        /// Reads Citrix session, logon timing and profile management data over WMI and merges them
        /// per session. Any exception during enumeration ends it and returns the sessions collected
        /// so far.
        /// </summary>
        private static List<StCitrixSession> GetCitrixSessionsData()
        {
            var citrixSessions = new List<StCitrixSession>();

            if (!CollectCitrixData)
            {
                return citrixSessions;
            }

            // A null result from any of the three reads leaves that source out; the list is still
            // built from the others.
            var managementObjectSearcherCitrixSessions = GetWmiData(@"\\" + _targetSystem + @"\root\citrix\hdx", "Citrix_Sessions");
            var managementObjectSearcherCitrixLogon = GetWmiData(@"\\" + _targetSystem + @"\root\citrix\profiles\metrics", "LogonTimings");
            var managementObjectSearcherCitrixProfileData = GetWmiData(@"\\" + _targetSystem + @"\root\cimv2", "Win32_PerfFormattedData_CitrixUserProfileManager_CitrixProfileManagement");

            try
            {
                if (managementObjectSearcherCitrixSessions != null)
                {
                    foreach (ManagementObject citrixSession in managementObjectSearcherCitrixSessions)
                    {
                        if (citrixSession["StationName"] != null)
                        {
                            if ((string)citrixSession["StationName"] != "")
                            {
                                var session = new StCitrixSession();
                                // Direct casts: a null or differently typed property throws and
                                // ends enumeration through the outer catch.
                                session.EncryptionLevel = (int)citrixSession["EncryptionLevel"];
                                session.IsBrokered = (bool)citrixSession["IsBrokered"];
                                session.IsPublishedApp = (bool)citrixSession["IsPublishedApp"];
                                session.ProductID = (int)citrixSession["ProductID"];
                                session.State = (int)citrixSession["State"];
                                session.StationName = citrixSession["StationName"].ToString();
                                session.ClientIP = (citrixSession["ClientIP"] ?? "").ToString();
                                session.ClientName = (citrixSession["ClientName"] ?? "").ToString();
                                session.PublishedName = (citrixSession["PublishedName"] ?? "").ToString();
                                session.SessionID = (uint)citrixSession["SessionID"];
                                session.SessionKey = (citrixSession["SessionKey"] ?? "").ToString();
                                // Logon figures start as null and stay null when no matching
                                // metric is found, so they are left out of the JSON.
                                session.LogonProfileLoadTime = null;
                                session.LogonLogonScriptExecTime = null;
                                session.LogonGPExecTime = null;
                                session.LogonDuration = null;
                                session.LogonBytes = null;
                                session.LocalProfileSetupDuration = null;

                                if (managementObjectSearcherCitrixLogon != null)
                                {
                                    // Logon metrics are matched to the session by its SessionKey
                                    // appearing in the WMI object path.
                                    var logonMetricsPerSession = (from ManagementObject items in managementObjectSearcherCitrixLogon where (items.Path.ToString().Contains(session.SessionKey)) select items).ToArray();

                                    if (logonMetricsPerSession.Any())
                                    {
                                        try
                                        {
                                            // Logon duration metrics
                                            var logonMetrics = logonMetricsPerSession.First();
                                            // Citrix logon timings are WMI datetime strings, whose
                                            // UTC offset is given in minutes. A failure in any of
                                            // the six values leaves all three durations null.
                                            DateTime groupPolicyStartTime = ManagementDateTimeConverter.ToDateTime(logonMetrics.Properties["GroupPolicyStart"].Value.ToString());
                                            DateTime groupPolicyEndTime = ManagementDateTimeConverter.ToDateTime(logonMetrics.Properties["GroupPolicyComplete"].Value.ToString());

                                            DateTime loginScriptStartTime = ManagementDateTimeConverter.ToDateTime(logonMetrics.Properties["LogonScriptsStart"].Value.ToString());
                                            DateTime loginScriptEndTime = ManagementDateTimeConverter.ToDateTime(logonMetrics.Properties["LogonScriptsComplete"].Value.ToString());

                                            DateTime profileLoadStartTime = ManagementDateTimeConverter.ToDateTime(logonMetrics.Properties["ProfileLoadStart"].Value.ToString());
                                            DateTime profileLoadEndTime = ManagementDateTimeConverter.ToDateTime(logonMetrics.Properties["ProfileLoaded"].Value.ToString());

                                            session.LogonProfileLoadTime = (profileLoadEndTime - profileLoadStartTime).TotalSeconds;
                                            session.LogonLogonScriptExecTime = (loginScriptEndTime - loginScriptStartTime).TotalSeconds;
                                            session.LogonGPExecTime = (groupPolicyEndTime - groupPolicyStartTime).TotalSeconds;
                                        }
                                        catch
                                        {
                                            Log.Warning("LogonTiming: Cannot convert WMI Logon Metrics");
                                        }
                                    }
                                }

                                if (managementObjectSearcherCitrixProfileData != null)
                                {
                                    // Profile counters are matched by the instance name "Session
                                    // <id>" in quotes inside the object path.
                                    var profilePerSession = from ManagementObject items in managementObjectSearcherCitrixProfileData where (items.Path.ToString().Contains("\"Session " + session.SessionID.ToString() + "\"")) select items;
                                    var arrayProfilePerSession = profilePerSession.ToArray();
                                    if (arrayProfilePerSession.Any())
                                    {
                                        var profileData = arrayProfilePerSession.First();
                                        try
                                        {
                                            // The profile counters are divided by 1000. Example: a
                                            // LogonDuration of 4500 gives 4.5.
                                            session.LogonDuration = Convert.ToDouble(profileData.Properties["LogonDuration"].Value) / 1000;
                                            session.LogonBytes = Convert.ToDouble(profileData.Properties["LogonBytes"].Value) / 1000;
                                            session.LocalProfileSetupDuration = Convert.ToDouble(profileData.Properties["LocalProfileSetupDuration"].Value) / 1000;
                                        }
                                        catch
                                        {
                                            Log.Warning("LogonTiming: Cannot convert WMI Logon Metrics (duration)");
                                        }
                                    }
                                }

                                citrixSessions.Add(session);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("GetCitrixSessionData: Error while enumerating sessions.\nError Message:\n" + e.Message + @" - Stack: " + e.StackTrace);
            }

            return citrixSessions;
        }

        public static string GetMd5Hash(string TextToHash)
        {
            // Null or empty input gives an empty string rather than the hash of nothing.
            if (string.IsNullOrEmpty(TextToHash)) return string.Empty;
            // MD5 gives a stable pseudonym: the same text always yields the same string, so hashed
            // names in different rows can still be joined.
            MD5CryptoServiceProvider md5Obj = new MD5CryptoServiceProvider();
            // Encoding.Default is the machine's ANSI code page. Non-ASCII names can therefore hash
            // differently on machines with different code pages.
            Byte[] bytesToHash = Encoding.Default.GetBytes(TextToHash);
            // BitConverter produces uppercase hex pairs separated by dashes, 47 characters for the
            // 16 MD5 bytes, in the form "XX-XX-…-XX".
            return BitConverter.ToString(md5Obj.ComputeHash(bytesToHash));
        }

        /// <summary>
        /// Connects to a WMI namespace and returns all instances of one class, or null when
        /// connecting or reading fails.
        /// </summary>
        private static ManagementObjectCollection GetWmiData(string wmiNamespace, string wmiClass)
        {
            ManagementObjectCollection managementCollection = null;
            try
            {
                // Only matters for a path that still contains the literal "localhost"; the callers
                // in this file already insert _targetSystem.
                wmiNamespace = wmiNamespace.Replace("localhost", _targetSystem);

                var scope = new ManagementScope(wmiNamespace);
                // Connect throws when the namespace does not exist, for example on a machine
                // without the Citrix components.
                scope.Connect();

                var classPath = new ManagementPath(wmiClass);
                // Each WMI class read is limited to 7 seconds so a missing Citrix namespace does
                // not stall the tick.
                var getOptions = new ObjectGetOptions(null, TimeSpan.FromSeconds(7), true);
                var managementClass = new ManagementClass(scope, classPath, getOptions);
                managementCollection = managementClass.GetInstances();
            }
            catch (Exception e)
            {
                Log.Warning("WMI: Cannot access WMI data: " + wmiNamespace + "," + wmiClass + "\nError Message:\n" + e.Message);
            }

            // Null means the namespace or class could not be read. Callers then leave the related
            // fields null.
            return managementCollection;
        }

        /// <summary>
        /// Reads the current values of all monitored performance counters
        /// </summary>
        private static List<StPerfData> GetPerfData()
        {
            // Dynamic categories are re-scanned on every tick, so counters for new sessions,
            // processes or GPU instances are added before sampling.
            var dynamicCounters = _metricConfiguration.PerformanceCounters.Where(n => n.Enabled == true);
            // Enabled dynamic entries only; InitPerformanceCounter skips instances that already
            // have counters.
            foreach (var counter in dynamicCounters)
            {
                if (counter.IsDynamic)
                {
                    InitPerformanceCounter(counter);
                }
            }
            var perfData = new List<StPerfData>();
            // Walks backwards because a failing counter is removed from _allPerfs inside the loop.
            for (var i = _allPerfs.Count - 1; i >= 0; i--)
            {
                var perfCounter = _allPerfs[i];
                try
                {
                    var data = new StPerfData();
                    var skip = false;

                    data.Category = perfCounter.CategoryName;
                    data.Counter = perfCounter.CounterName;
                    data.Instance = perfCounter.InstanceName;
                    // NextValue on a newly created counter returns 0 for rate counters. A real
                    // value appears from the second sample on.
                    data.value = perfCounter.NextValue();

                    // Additional defaults
                    data.SessionHash = "";
                    data.UserName = "";
                    data.DomainName = "";
                    // Machine-level defaults; the matching below replaces them with session or
                    // process values when an instance maps to one.
                    data.Worker = Environment.MachineName.ToUpper();
                    data.Tag = _dataSetTag;
                    data.Now = _now;
                    data.DesktopGroup = _desktopGroup;

                    // The first enabled entry for the category decides how instances are matched.
                    // Several entries share "GPU Process Memory" and therefore must use the same
                    // InstanceMatch and Internal values.
                    var counter = _metricConfiguration.PerformanceCounters.First(x => x.Enabled == true && x.Category == data.Category);

                    // Static entries skip all matching and keep the machine-level fields.
                    if (counter.IsDynamic)
                    {
                        // InstanceMatch values are compared in lower case; an unrecognized value
                        // falls to the default station-name matching.
                        switch (counter.InstanceMatch.ToLower())
                        {
                            case "sessionid":
                                try
                                {
                                    // Aggregate instances are not sessions and are not uploaded.
                                    if (string.Equals(data.Instance, "Max Input Delay", StringComparison.InvariantCultureIgnoreCase) || string.Equals(data.Instance, "max", StringComparison.InvariantCultureIgnoreCase) || string.Equals(data.Instance, "average", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        skip = true;
                                    }
                                    else
                                    {
                                        // Instance names of this category are session ids. Session
                                        // 0 and lower are not user sessions and are skipped.
                                        var sessionId = Convert.ToInt32(data.Instance);
                                        if (sessionId > 0)
                                        {
                                            // With no matching session, m is a default struct, and
                                            // its empty user name causes the counter to be
                                            // skipped.
                                            var m = _allSessions.FirstOrDefault(n => n.SessionId == sessionId);
                                            if (!string.IsNullOrEmpty(m.UserName))
                                            {
                                                data.SessionHash = m.SessionHash;
                                                data.UserName = m.UserName;
                                                data.DomainName = m.DomainName;
                                                data.Worker = m.Worker;
                                                data.Tag = _dataSetTag;
                                                data.Now = _now;
                                            }
                                            else
                                            {
                                                Log.Info("Removing deprecated dynamic Performance counter (" + data.Category + "/" + data.Counter + ") while instance " + data.Instance + " couldn't match to a session");
                                                skip = true;
                                            }
                                        }
                                        else
                                        {
                                            skip = true;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Error("While working with dynamic instances. Category: " + data.Category + " - Instance: " + data.Instance + " - Type: " + counter.InstanceMatch + "\n" + e.Message);
                                }
                                break;
                            case "gpucard":
                                try
                                {
                                    // GPU adapter instances read like "luid_0x…_0x…_phys_0". Index
                                    // 2 is the low LUID part, in the same "0x" + 8 hex digits form
                                    // that GetCardAllowed stores.
                                    var instanceParts = data.Instance.Split('_');
                                    // A name with fewer than three parts throws; the error is
                                    // logged and the counter is uploaded with its raw instance
                                    // name.
                                    var card = instanceParts[2];
                                    // The instance is replaced by the card's description from the
                                    // registry, or by "unknown".
                                    data.Instance = GetCardNameFromLuid(card);
                                }
                                catch (Exception e)
                                {
                                    Log.Error("While working with dynamic instances. Category: " + data.Category + " - Instance: " + data.Instance + " - Type: " + counter.InstanceMatch + "\n" + e.Message);
                                }

                                break;
                            case "processid":
                                try
                                {
                                    if (string.Equals(data.Instance, "Max Input Delay", StringComparison.InvariantCultureIgnoreCase) || string.Equals(data.Instance, "max", StringComparison.InvariantCultureIgnoreCase) || string.Equals(data.Instance, "average", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        skip = true;
                                    }
                                    else
                                    {
                                        // Instances read "pid:<number> <name>". The text after ":"
                                        // up to the first space is the process id, for example
                                        // "pid:1234 app" gives 1234.
                                        var pid = data.Instance.Split(' ')[0].Split(':')[1];
                                        // A value that is not a number throws and is logged; the
                                        // counter stays in _allPerfs.
                                        var pidNum = Convert.ToInt32(pid);
                                        if (pidNum > 0)
                                        {
                                            // FindIndex instead of a lookup of the struct, because
                                            // the changed element has to be written back by index.
                                            var pp = _allProcesses.FindIndex(n => n.ProcessId == pidNum);
                                            if (pp > -1)
                                            {
                                                var process = _allProcesses[pp];
                                                // StProcessData is stored by value, so the modified
                                                // copy has to be written back into the list.
                                                process.UserInputDelay = data.value;
                                                _allProcesses[pp] = process;

                                                // Read from the element just written back, so these
                                                // are the process's own session fields.
                                                data.SessionHash = _allProcesses[pp].SessionHash;
                                                data.UserName = _allProcesses[pp].UserName;
                                                data.DomainName = _allProcesses[pp].DomainName;
                                                data.Worker = _allProcesses[pp].Worker;
                                                data.Tag = _dataSetTag;
                                                data.Now = _now;
                                            }
                                            else
                                            {
                                                Log.Info("Removing deprecated dynamic Performance counter (" + data.Category + "/" + data.Counter + ") while instance " + data.Instance + " couldn't match to a process");
                                                skip = true;
                                            }
                                        }
                                        else
                                        {
                                            skip = true;
                                        }

                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Error("While working with dynamic instances. Category: " + data.Category + " - Instance: " + data.Instance + " - Type: " + counter.InstanceMatch + "\n" + e.Message);
                                }
                                break;
                            case "processidgpu":
                                try
                                {
                                    // Engine instances are kept only when they end in 3D, Copy or
                                    // VideoEncode; the three memory counters are kept for every
                                    // instance.
                                    if (!data.Instance.EndsWith("3D") && !data.Instance.EndsWith("Copy") && !data.Instance.EndsWith("VideoEncode") && (data.Counter != "Total Committed") && (data.Counter != "Dedicated Usage") && (data.Counter != "Shared Usage"))
                                    {
                                        skip = true;
                                    }
                                    else
                                    {
                                        // Example instance
                                        // "pid_1234_luid_0x00000000_0x0000D1E7_phys_0_eng_0_engtype_3D"
                                        // splits into parts[1] = "1234", parts[4] = "0x0000D1E7"
                                        // and parts[10] = "3D".
                                        var parts = data.Instance.Split('_');
                                        var processId = parts[1];
                                        // Index 4 is the low part of the adapter LUID, the same
                                        // form that GetCardAllowed stores and GetCardNameFromLuid
                                        // reads.
                                        var gpuCard = parts[4];

                                        var pidNum = Convert.ToInt32(processId);
                                        if (pidNum > 0)
                                        {
                                            var pp = _allProcesses.FindIndex(n => n.ProcessId == pidNum);
                                            if (pp > -1)
                                            {
                                                // d is a copy, and its changes reach the list only
                                                // through the write-back after the checks.
                                                var d = _allProcesses[pp];
                                                data.SessionHash = _allProcesses[pp].SessionHash;
                                                data.UserName = _allProcesses[pp].UserName;
                                                data.DomainName = _allProcesses[pp].DomainName;
                                                data.Worker = _allProcesses[pp].Worker;
                                                data.Tag = _dataSetTag;
                                                data.Now = _now;
                                                // Zero and negative readings leave the process entry
                                                // unchanged.
                                                if (data.value > 0)
                                                {
                                                    if (data.Counter == "Total Committed")
                                                    {
                                                        // Per process, only the highest value seen across
                                                        // engines and cards is kept, together with the name
                                                        // of the card that reported it.
                                                        if (d.GPU_TotalCommitted < data.value)
                                                        {
                                                            // The float reading is cast to uint, which drops any
                                                            // fraction; for example 1234.9 becomes 1234.
                                                            d.GPU_TotalCommitted = (uint)data.value;
                                                            d.GPU_Reported = GetCardNameFromLuid(gpuCard);
                                                        }
                                                    }

                                                    if (data.Counter == "Dedicated Usage")
                                                    {
                                                        if (d.GPU_Dedicated < data.value)
                                                        {
                                                            d.GPU_Dedicated = (uint)data.value;
                                                            d.GPU_Reported = GetCardNameFromLuid(gpuCard);
                                                        }
                                                    }

                                                    if (data.Counter == "Shared Usage")
                                                    {
                                                        if (d.GPU_SharedUsage < data.value)
                                                        {
                                                            d.GPU_SharedUsage = (uint)data.value;
                                                            d.GPU_Reported = GetCardNameFromLuid(gpuCard);
                                                        }
                                                    }

                                                    if (data.Counter == "Utilization Percentage")
                                                    {
                                                        // The card name is looked up for each utilization
                                                        // reading of a matched process and written to the
                                                        // log.
                                                        var gpuCardName = GetCardNameFromLuid(gpuCard);
                                                        Log.Info(gpuCardName);
                                                        // GPU_3D is filled only for cards whose name
                                                        // contains "adeon". Utilization from other cards is
                                                        // not stored on the process.
                                                        if (gpuCardName.Contains("adeon") && d.GPU_3D < data.value)
                                                        {
                                                            var engineType = "Unknown";
                                                            if (parts.Length > 10)
                                                            {
                                                                engineType = parts[10];
                                                            }

                                                            d.GPU_3D = data.value;
                                                            d.GPU_Reported = gpuCardName;
                                                            d.GPU_Engine = engineType;
                                                        }
                                                    }


                                                    // Written back because d is a copy of the struct.
                                                    _allProcesses[pp] = d;
                                                }
                                            }
                                            else
                                            {
                                                Log.Info("Removing deprecated dynamic Performance counter (" + data.Category + "/" + data.Counter + ") while instance " + data.Instance + " couldn't match to a process");
                                                skip = true;
                                            }
                                        }
                                        else
                                        {
                                            skip = true;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Error("While working with dynamic instances. Category: " + data.Category + " - Instance: " + data.Instance + " - Type: " + counter.InstanceMatch + "\n" + e.Message);
                                }

                                break;
                            default:
                                // This default path serves the categories without InstanceMatch,
                                // such as ICA Session and the RemoteFX counters, whose instances
                                // start with a station name.
                                var sn = data.Instance.Split('(');
                                if (sn.Any())
                                {
                                    try
                                    {
                                        if (string.Equals(data.Instance, "max", StringComparison.InvariantCultureIgnoreCase) || string.Equals(data.Instance, "average", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            skip = true;
                                        }
                                        else
                                        {
                                            // Station names in counter instances use spaces where
                                            // session station names use "#". Example: "ICA-TCP 0
                                            // (user)" gives "ICA-TCP#0".
                                            var stationName = sn[0].Trim().Replace(' ', '#');

                                            var m = new StSession();

                                            // Throws when no session list exists yet; the catch
                                            // logs it and the counter is uploaded with
                                            // machine-level fields.
                                            foreach (var n in _allSessions)
                                            {
                                                var mappedStationName = n.StationName;
                                                // "rdp-sxs…#n" sessions are also compared as
                                                // "RDP-Tcp#n", since the counter instances use that
                                                // name.
                                                if (mappedStationName.Contains("rdp-sxs") && mappedStationName.Split('#').Length != 0)
                                                {
                                                    // Example: "rdp-sxs123#4" is also compared as
                                                    // "RDP-Tcp#4".
                                                    mappedStationName = "RDP-Tcp#" + mappedStationName.Split('#')[1];
                                                }

                                                if (string.Equals(stationName, n.StationName, StringComparison.CurrentCultureIgnoreCase) || (string.Equals(mappedStationName, stationName, StringComparison.CurrentCultureIgnoreCase)))
                                                {
                                                    m = n;
                                                    break;
                                                }
                                            }

                                            // With no matching session these fields become null,
                                            // and the counter is skipped below.
                                            data.SessionHash = m.SessionHash;
                                            data.UserName = m.UserName;
                                            data.DomainName = m.DomainName;
                                            data.Worker = m.Worker;
                                            data.Tag = _dataSetTag;
                                            data.Now = _now;

                                            // With hashing on, the part in parentheses is cut from
                                            // ICA instance names so the readable user name is not
                                            // uploaded.
                                            if (Configuration.UseHashesInsteadUserNames && (data.Category == "ICA Session") && data.Instance.Contains("("))
                                            {
                                                data.Instance = data.Instance.Split('(')[0];
                                            }

                                            if (string.IsNullOrEmpty(m.UserName))
                                            {
                                                Log.Info("Removing deprecated dynamic Performance counter (" + data.Category + "/" + data.Counter + ") while no user name could be validated for station name: " + stationName);
                                                skip = true;
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("While working with instances: " + e.Message + "\n" + e.StackTrace);
                                    }
                                }
                                break;
                        }
                    }

                    // Internal counters only feed the process list (input delay, GPU usage) and
                    // are never uploaded as separate rows.
                    if (!skip && !counter.Internal)
                    {
                        perfData.Add(data);
                    }
                }
                catch
                {
                    // Any exception, for example from NextValue on an instance that no longer
                    // exists, drops the counter from _allPerfs. A dynamic instance is added again
                    // on a later scan only once none of its listed counters remains in _allPerfs.
                    Log.Info("PerfomanceCounter: Removing counter: " + perfCounter.CategoryName + "," + perfCounter.CounterName + "," + perfCounter.InstanceName);
                    // Removed by matching category, counter and instance rather than by index.
                    _allPerfs.Remove(_allPerfs.First(x => x.CounterName == perfCounter.CounterName && x.CategoryName == perfCounter.CategoryName && x.InstanceName == perfCounter.InstanceName));
                }
            }

            return perfData;
        }

        /// <summary>
        /// Adds the diagnostics counters described by one configuration entry to _allPerfs.
        /// Instance null adds the category's single-instance counters; any other value adds
        /// counters per instance after the InstanceMatch filters and the duplicate check.
        /// </summary>
        private static void InitPerformanceCounter(MetricConfiguration.PerformanceCounter counter)
        {
            string[] counterInstances = { "" };
            // Failures to read the category are caught around each use below and logged as
            // warnings.
            var performanceCounterCategory = new PerformanceCounterCategory(counter.Category);
            // Instance "" enumerates all current instances. A category that cannot be read leaves
            // the list as { "" }, which the loop below skips.
            if (counter.Instance == "")
            {
                try
                {
                    counterInstances = performanceCounterCategory.GetInstanceNames();
                }
                catch
                {
                    Log.Warning("PerformanceCounter: Category \"" + counter.Category + "\" seems to be invalid");
                }
            }
            else
            {
                // A fixed instance name such as "_Total" is used as given; null also lands here
                // and is handled by the single-instance branch below.
                counterInstances = new string[] { counter.Instance };
            }

            if (counter.Instance == null)
            {
                try
                {
                    // GetCounters without an instance returns the counters of a single-instance
                    // category.
                    var perfCounters = performanceCounterCategory.GetCounters();
                    foreach (var perf in perfCounters)
                    {
                        // Only counters named in CounterList are added, compared without regard to
                        // case. Existing entries are not added again.
                        if (counter.CounterList.ToLower().Split('|').Contains(perf.CounterName.ToLower()) && !_allPerfs.Exists(x => x.CounterName == perf.CounterName && x.CategoryName == perf.CategoryName && x.InstanceName == perf.InstanceName))
                        {
                            Log.Info("PerfomanceCounter: Adding counter: " + perf.CategoryName + "," + perf.CounterName + "," + perf.InstanceName);
                            _allPerfs.Add(perf);
                        }
                    }
                }
                catch
                {
                    Log.Warning("PerformanceCounter: Could not add single instance counter in category " + counter.Category);
                }
            }
            else
            {
                foreach (var instance in counterInstances)
                {
                    if (!string.IsNullOrEmpty(instance))
                    {
                        try
                        {
                            var skip = false;
                            // Only the two process-based match types filter instances here; any
                            // other value admits every instance not yet present.
                            switch (counter.InstanceMatch.ToLower())
                            {
                                case "processid":
                                    if (string.Equals(instance, "Max Input Delay", StringComparison.InvariantCultureIgnoreCase) || string.Equals(instance, "max", StringComparison.InvariantCultureIgnoreCase) || string.Equals(instance, "average", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        skip = true;
                                    }

                                    break;
                                case "processidgpu":
                                    var parts = instance.Split('_');
                                    // A name with fewer than five parts throws, and the instance
                                    // is logged as not added.
                                    var gpuCard = parts[4];

                                    // GPU process instances are added only for cards in
                                    // _allowed3Dcards. parts[4] is the low LUID part, compared in
                                    // the same "0x" + 8 hex digits form.
                                    if (!_allowed3Dcards.Contains(gpuCard))
                                    {
                                        skip = true;
                                    }
                                    else
                                    {
                                        // Skip _3D, since it is just a general usage without "statistical" value
                                        if (counter.Category == "GPU Engine" && instance.EndsWith("_99999999"))
                                        {
                                            skip = true;
                                        }
                                    }

                                    break;
                            }

                            if (!string.IsNullOrEmpty(counter.CounterList))
                            {
                                var instanceCounters = counter.CounterList.Split('|');
                                foreach (var ic in instanceCounters)
                                {
                                    // An instance that already has any of its listed counters is
                                    // skipped as a whole, so repeated dynamic scans do not add
                                    // duplicates.
                                    if (_allPerfs.Exists(y => y.CounterName == ic && y.CategoryName == counter.Category && y.InstanceName == instance))
                                    {
                                        skip = true;
                                    }
                                }
                            }

                            if (!skip)
                            {
                                // Reads all counters of this instance and keeps the ones named in
                                // CounterList.
                                var perfCounters = performanceCounterCategory.GetCounters(instance);
                                foreach (var instanceData in perfCounters)
                                {
                                    if (counter.CounterList.ToLower().Split('|').Contains(instanceData.CounterName.ToLower()))
                                    {
                                        Log.Info("PerfomanceCounter: Adding counter: " + instanceData.CategoryName + "," + instanceData.CounterName + "," + instanceData.InstanceName);
                                        _allPerfs.Add(instanceData);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            Log.Warning("PerformanceCounter: Could not add instance " + instance + " in category " + counter.Category);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the SharedKey signature: HMAC-SHA256 over the UTF-8 bytes of the string to sign,
        /// keyed with the decoded workspace key, returned as Base64.
        /// </summary>
        public static string LogAnalyticsBuildSignature(string message, string secret)
        {
            var encoding = new UTF8Encoding();
            // The workspace key is Base64 and is decoded before it is used as the HMAC key. A key
            // that is not valid Base64 throws here, before the try block in PostData.
            Byte[] keyByte = Convert.FromBase64String(secret);
            Byte[] messageBytes = encoding.GetBytes(message);
            using (var hmacSha256 = new HMACSHA256(keyByte))
            {
                Byte[] hash = hmacSha256.ComputeHash(messageBytes);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Cache from LUID text to adapter description, filled by GetCardNameFromLuid; entries are
        /// only ever added.
        /// </summary>
        private static Dictionary<string, string> _videoDevices = new Dictionary<string, string>();

        /// <summary>
        /// Looks up the adapter description for a LUID string by comparing it with the AdapterLuid
        /// value of each DirectX registry subkey.
        /// </summary>
        public static string GetCardNameFromLuid(string luidHex)
        {
            // Results are cached per LUID, including "unknown", so the registry is read once for
            // each card.
            if (_videoDevices.ContainsKey(luidHex))
            {
                return _videoDevices[luidHex];
            }

            // The "0x" prefix is removed and the rest is parsed as hex. Example: "0x0000D1E7"
            // gives 53735, which is compared with AdapterLuid.
            var luidHexNum = Int64.Parse(luidHex.Replace("0x", ""), NumberStyles.HexNumber);

            var videoDevices = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX", false).GetSubKeyNames();
            foreach (var videoDevice in videoDevices)
            {
                var reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX\" + videoDevice, false);
                var luidLong = (long)reg.GetValue("AdapterLuid");
                if (luidHexNum == luidLong)
                {
                    var cardName = (string)reg.GetValue("Description");
                    // Stored under the exact text passed in, so "0x0000D1E7" and "0xd1e7" are
                    // cached separately even though they parse to one LUID.
                    _videoDevices.Add(luidHex, cardName);
                    return cardName;
                }
            }

            _videoDevices.Add(luidHex, "unknown");
            return "unknown";
        }

        /// <summary>
        /// Adds adapters found under the DirectX registry key to the given list and records their
        /// names in the agent's registry key.
        /// </summary>
        public static List<string> GetCardAllowed(List<string> allowed)
        {
            // The given list is extended in place. Cards that are no longer present stay in it.
            var result = allowed ?? new List<string>();
            var videoDevices = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX", false);
            if (videoDevices != null)
            {
                foreach (var videoDevice in videoDevices.GetSubKeyNames())
                {
                    var reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX\" + videoDevice, false);
                    // AdapterLuid, SoftwareAdapter and Description are read for each adapter
                    // subkey.
                    var luid = (long)reg.GetValue("AdapterLuid");
                    var software = (int)reg.GetValue("SoftwareAdapter");
                    var description = (string)reg.GetValue("Description");
                    // Only adapters with a non-zero LUID that are not software adapters are
                    // accepted.
                    if (luid != 0 && software == 0)
                    {
                        // Formatted as "0x" + at least 8 uppercase hex digits. Example: LUID 53735
                        // gives "0x0000D1E7", the form that appears in GPU counter instance names.
                        var card = "0x" + luid.ToString("x8").ToUpper();
                        if (!result.Contains(card))
                        {
                            Log.Info("Detected " + description + " as a possible 3D video card/device");
                            result.Add(card);
                        }
                    }
                }
            }

            // Each name is looked up through GetCardNameFromLuid, which also fills its cache.
            var cardNames = "";
            foreach (var card in result)
            {
                cardNames += GetCardNameFromLuid(card) + ";";
            }

            // The detected card names are stored ";"-separated in the agent's registry key for
            // inspection.
            Registry.LocalMachine.OpenSubKey(Configuration.LocalRegistryPath, true)?.SetValue("LastGpu-Cards", cardNames.TrimEnd(';'));
            return result;
        }

        /// <summary>
        /// Overload for another workspace with an explicit id and key; GetSessionsData uses it for
        /// licensing reports.
        /// </summary>
        public static void PostDataAsync(string logName, string json, string workspaceId, string workspaceKey)
        {
            // This is fire-and-forget: the result of PostData is dropped and failures only show up
            // in the log.
            Task.Run(() => PostData(logName, json, 1, workspaceId, workspaceKey));
        }

        /// <summary>
        /// Uses the configured workspace id and key.
        /// </summary>
        public static bool PostData(string logName, string json, long count, string timeGeneratedField = "")
        {
            return PostData(logName, json, count, Configuration.CustomerId, Configuration.SharedKey, timeGeneratedField);
        }

        /// <summary>
        /// Fire-and-forget variant for the configured workspace, without a time-generated field.
        /// </summary>
        public static void PostDataAsync(string logName, string json, long count)
        {
            Task.Run(() => PostData(logName, json, count, Configuration.CustomerId, Configuration.SharedKey, ""));
        }

        /// <summary>
        /// Signs and posts one JSON payload to the data collector endpoint. The log type becomes
        /// the Log-Type header and the optional field name the time-generated-field header; returns
        /// false when building the client or uploading throws inside the try block.
        /// </summary>
        public static bool PostData(string logName, string json, long count, string workspaceId, string workspaceKey, string timeGeneratedField = "")
        {
            Log.Info(string.Format("Sending data to {0} - Count {1}", logName, count));
            // "r" gives the RFC 1123 form in UTC, which is the date format the x-ms-date header
            // expects.
            var now = DateTime.UtcNow.ToString("r");
            // This is the Log Analytics shared-key string-to-sign: verb, content length, content
            // type, the x-ms-date header and the resource path, joined by newlines. The x-ms-date
            // header must carry exactly the same date string, so both are built from `now`.
            var signature = LogAnalyticsBuildSignature("POST\n" + json.Length + "\napplication/json\nx-ms-date:" + now + "\n/api/logs", workspaceKey);
            // Authorization header in the form "SharedKey <workspace id>:<signature>".
            var authorization = "SharedKey " + workspaceId + ":" + signature;
            // The host name is the workspace id followed by the configured upload endpoint.
            var url = "https://" + workspaceId + "." + Configuration.DataUploadEndpoint + "/api/logs?api-version=2016-04-01";

            try
            {
                // A new client per call, disposed after the post.
                using (var x = new WebClient())
                {
                    if (Configuration.UseProxy)
                    {
                        if (Configuration.ProxyNeedAuthentication)
                        {
                            ICredentials c = new NetworkCredential(Configuration.ProxyUserName, Configuration.ProxyPassword);
                            // The second argument false means local addresses also go through the
                            // proxy.
                            x.Proxy = new WebProxy(Configuration.ProxyUri, false, null, c);
                        }
                        else
                        {
                            x.Proxy = new WebProxy(Configuration.ProxyUri);
                        }
                    }

                    x.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    x.Headers.Add("Log-Type", logName);
                    x.Headers.Add("Authorization", authorization);
                    x.Headers.Add("x-ms-date", now);
                    // Names the JSON property that the service should use as TimeGenerated, such
                    // as "Now" or "EndDateTime". An empty value means the ingestion time is used.
                    x.Headers.Add("time-generated-field", timeGeneratedField);

                    // In simulation mode everything is built and signed but not sent, and the call
                    // still reports success.
                    if (!_simulateDataSend)
                    {
                        x.UploadString(new Uri(url), "POST", json);
                    }
                }
                // True only means the upload did not throw. Callers in test mode turn it into the
                // exit code.
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Azure Monitor: Cannot send data\nError Message: " + e.Message + "\n" + e.StackTrace);
                Log.Error("Azure Monitor: Is proxy enabled: " + Configuration.UseProxy);
                return false;
            }
        }

        /// <summary>
        /// Reads total physical memory and the logical processor count from Win32_ComputerSystem.
        /// </summary>
        private static Tuple<ulong,uint> GetPhysicalMemory()
        {
            ulong pysicalMemory = 0;
            uint processors = 0;

            try
            {
                var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // When several instances are returned, the last one wins. On failure both
                    // values stay 0.
                    pysicalMemory = (ulong)obj["TotalPhysicalMemory"];
                    processors = (uint)obj["NumberOfLogicalProcessors"];
                }
            }
            catch (ManagementException e)
            {
                Log.Info("Couldn't get data from WMI: " + e.Message + " " + e.StackTrace);
            }

            return new Tuple<ulong, uint>(pysicalMemory, processors);
        }

        /// <summary>
        /// Reads one WMI property as T, falling back to the default value, or 0, converted to T
        /// when the property is missing or of another type.
        /// </summary>
        private static T GetElementFromManagedObject<T>(ManagementObject managementObject, string property, object defaultValue = null) where T : new()
        {
            try
            {
                // An unboxing cast: the stored type must be exactly T, so a uint property read as
                // ulong throws and takes the fallback.
                return (T)managementObject[property];
            }
            catch
            {
                Log.Warning("Cannot resolve WMI property " + property);
                // On failure the default, or 0, is converted to T, so missing properties on older
                // systems read as zero.
                return (T)Convert.ChangeType(defaultValue ?? 0, typeof(T));
            }
        }

        private static Tuple<string, string> GetUserAndDomainFromSid(string sid)
        {
            try
            {
                var account = (new SecurityIdentifier(sid)).Translate(typeof(NTAccount))?.ToString().ToLower();
                // Example: "corp\alice" gives ("corp", "alice"). An account name without a
                // backslash throws on the second index and also gives (null, null).
                return new Tuple<string, string>(account.Split('\\')[0], account.Split('\\')[1]);
            }
            catch (Exception e)
            {
                Log.Warning("Can't get user data for sid " + sid + ": " + e.Message + "\n" + e.StackTrace);
            }

            return new Tuple<string, string>(null, null);
        }
    }
}
