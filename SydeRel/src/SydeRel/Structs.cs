/*
 * Plain records of the agent's data. StWindowsSession and StCitrixSession hold what the remote
 * desktop services and the Citrix providers report, and StSession carries fields of both together
 * with worker, tag, time and hash fields. StProcessPerf holds rates from two WMI samples, and
 * StProcessData repeats its fields beside process details and GPU values, while StPerfData and
 * StApplicationEvent hold single counter values and application events. All are structs with
 * public fields and no code, so each assignment or list read gives a copy, and changing a field of
 * that copy leaves the stored record unchanged.
 */
using System;

namespace SydeRel
{
    /// <summary>
    /// A session as uploaded to the workspace (log type ending in _CTX_Session)
    /// </summary>
    public struct StSession
    {
        public string UserName;
        public string DomainName;
        /// <summary>
        /// ClientIP and StationName carry the Citrix record's names; StWindowsSession calls them
        /// ClientIPAddress and WindowStationName.
        /// </summary>
        public string ClientIP;
        public string ClientName;
        public int EncryptionLevel;
        public bool IsBrokered;
        public bool IsPublishedApp;
        public int ProductID;
        public string PublishedName;
        /// <summary>
        /// int here and in StWindowsSession, but StCitrixSession holds a uint SessionID, so
        /// matching the two records needs a cast.
        /// </summary>
        public int SessionId;
        public string SessionKey;
        /// <summary>
        /// Text here and in StWindowsSession, while StCitrixSession has only an int State.
        /// </summary>
        public string ConnectionState;
        public string StationName;
        public string Worker;
        public string Tag;
        public DateTime Now;
        public Guid WorkerStartId;
        public string DesktopGroup;
        /// <summary>
        /// ConnectTime and LoginTime are nullable but IdleTime is not, so an idle time that was
        /// never set reads as TimeSpan.Zero.
        /// </summary>
        public DateTime? ConnectTime;
        public DateTime? LoginTime;
        public TimeSpan IdleTime;
        public string SessionHash;
        /// <summary>
        /// These six timings are nullable, so a timing that was not obtained stays null instead of
        /// reading as zero.
        /// </summary>
        public double? LogonProfileLoadTime;
        public double? LogonLogonScriptExecTime;
        public double? LogonGPExecTime;
        public double? LogonDuration;
        public double? LogonBytes;
        public double? LocalProfileSetupDuration;
    }

    /// <summary>
    /// A session as the remote desktop services report it
    /// </summary>
    public struct StWindowsSession
    {
        public string UserName;
        // The user name as the session reports it, before conversion to UPN or hash
        public string AccountName;
        public string DomainName;
        public int SessionId;
        public string WindowStationName;
        public string ClientIPAddress;
        public string ClientName;
        public string ConnectionState;
        public DateTime? ConnectTime;
        public DateTime? LoginTime;
        public TimeSpan IdleTime;
    }

    /// <summary>
    /// A session as the Citrix WMI providers report it, with its logon timings
    /// </summary>
    public struct StCitrixSession
    {
        public int EncryptionLevel;
        public bool IsBrokered;
        public bool IsPublishedApp;
        public int ProductID;
        public int State;
        public string StationName;
        public string ClientIP;
        public string ClientName;
        public string PublishedName;
        public uint SessionID;
        public string SessionKey;
        public double? LogonProfileLoadTime;
        public double? LogonLogonScriptExecTime;
        public double? LogonGPExecTime;
        public double? LogonDuration;
        public double? LogonBytes;
        public double? LocalProfileSetupDuration;
    }

    /// <summary>
    /// Rates of one process computed from two raw WMI samples
    /// </summary>
    public struct StProcessPerf
    {
        /// <summary>
        /// Every field here except IDProcess reappears in StProcessData with the same name and
        /// type; there the id is kept as ProcessId.
        /// </summary>
        public string NameInSession;
        public uint CreatingProcessID;
        public uint HandleCount;
        public uint IDProcess;
        public ulong IODataBytesPersec;
        public ulong IODataOperationsPersec;
        public ulong IOOtherBytesPersec;
        public ulong IOOtherOperationsPersec;
        public ulong IOReadBytesPersec;
        public ulong IOReadOperationsPerSec;
        public ulong IOWriteBytesPerSec;
        public uint PageFaultsPersec;
        public ulong PageFileBytes;
        public ulong PageFileBytesPeak;
        public float PercentPrivilegedTime;
        public float PercentProcessorTime;
        public float PercentUserTime;
        public uint PoolNonpagedBytes;
        public uint PoolPagedBytes;
        public ulong PrivateBytes;
        public uint ThreadCount;
        public ulong VirtualBytes;
        public ulong VirtualBytesPeak;
        public ulong WorkingSet;
        public ulong WorkingSetPeak;
        public ulong WorkingSetPrivate;
    }

    /// <summary>
    /// A process as uploaded to the workspace (log type ending in _CTX_Process)
    /// </summary>
    public struct StProcessData
    {
        public string Name;
        /// <summary>
        /// ProcessId, Priority and SessionId are uint, the types WMI's Win32_Process gives them, so
        /// the boxed values unbox with a direct cast. SessionId is still int in StSession, so it
        /// must be converted to join a process to its session.
        /// </summary>
        public uint ProcessId;
        public string Caption;
        public string CommandLine;
        public string ExecutablePath;
        public uint Priority;
        public uint SessionId;
        public float UserInputDelay;
        public float GPU_3D;
        public uint GPU_TotalCommitted;
        public uint GPU_Dedicated;
        public uint GPU_SharedUsage;
        public string GPU_Reported;
        public string GPU_Engine;
        public string NameInSession;
        public uint CreatingProcessID;
        public uint HandleCount;
        public ulong IODataBytesPersec;
        public ulong IODataOperationsPersec;
        public ulong IOOtherBytesPersec;
        public ulong IOOtherOperationsPersec;
        public ulong IOReadBytesPersec;
        public ulong IOReadOperationsPerSec;
        public ulong IOWriteBytesPerSec;
        public uint PageFaultsPersec;
        public ulong PageFileBytes;
        public ulong PageFileBytesPeak;
        public float PercentPrivilegedTime;
        public float PercentProcessorTime;
        public float PercentUserTime;
        public uint PoolNonpagedBytes;
        public uint PoolPagedBytes;
        public ulong PrivateBytes;
        public uint ThreadCount;
        public ulong VirtualBytes;
        public ulong VirtualBytesPeak;
        public ulong WorkingSet;
        public ulong WorkingSetPeak;
        public ulong WorkingSetPrivate;
        /// <summary>
        /// Worker, Tag, DesktopGroup, UserName, DomainName and SessionHash repeat the same-named
        /// StSession fields.
        /// </summary>
        public string Worker;
        public string Tag;
        public DateTime Now;
        public string DesktopGroup;
        public string UserName;
        public string DomainName;
        public string SessionHash;
    }

    /// <summary>
    /// One performance counter value (log type ending in _CTX_PerfData)
    /// </summary>
    public struct StPerfData
    {
        public string Category;
        public string Counter;
        public string Instance;
        public float value;
        public string SessionHash;
        public string UserName;
        public string DomainName;
        public string Worker;
        public string Tag;
        public DateTime Now;
        public string DesktopGroup;
    }

    /// <summary>
    /// An application crash or unclean shutdown (log type ending in _CTX_Application)
    /// </summary>
    public struct StApplicationEvent
    {
        /// <summary>
        /// Unlike StSession, StProcessData and StPerfData, this record has no Now timestamp.
        /// </summary>
        public string Name;
        public string Version;
        public string Message;
        public string Event;
        public uint ProcessId;
        public string UserName;
        public string SessionHash;
        public string Worker;
        public string Tag;
        public string DesktopGroup;
    }
}
