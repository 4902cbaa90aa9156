// Stand-in for the Remote Desktop Services session API (Cassia), which this machine lacks.
// The local server's sessions are read from sessions.json in the stand-ins' host-state folder
// (STANDIN_HOST_STATE): a JSON array of sessions with the properties below (a missing text reads ""); no
// file, no sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using StandIns;

namespace Cassia
{
    public enum ConnectionState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init
    }

    public class TerminalServicesSession
    {
        public string UserName { get; set; } = "";
        public string DomainName { get; set; } = "";
        public int SessionId { get; set; }
        public string WindowStationName { get; set; } = "";
        [JsonProperty("ClientIPAddress")]
        public string ClientAddress { get; set; }
        [JsonIgnore]
        public IPAddress ClientIPAddress => string.IsNullOrEmpty(ClientAddress) ? null : IPAddress.Parse(ClientAddress);
        public string ClientName { get; set; } = "";
        public ConnectionState ConnectionState { get; set; }
        public DateTime? ConnectTime { get; set; }
        public DateTime? LoginTime { get; set; }
        public TimeSpan IdleTime { get; set; }
    }

    public class TerminalServer : IDisposable
    {
        private bool _open = true;

        public IList<TerminalServicesSession> GetSessions()
        {
            if (!_open) throw new ObjectDisposedException(nameof(TerminalServer));
            var file = HostState.PathOf("sessions.json");
            if (!File.Exists(file)) return new List<TerminalServicesSession>();
            return JsonConvert.DeserializeObject<List<TerminalServicesSession>>(File.ReadAllText(file));
        }

        public void Close()
        {
            _open = false;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class TerminalServicesManager
    {
        public TerminalServer GetLocalServer()
        {
            return new TerminalServer();
        }
    }
}
