// Stand-in for the Windows event log channel subscription (System.Diagnostics.Eventing.Reader), which
// Mono lacks. A channel is a file in the stand-ins' host-state folder (STANDIN_HOST_STATE), named after
// the channel with "/" written as "%4" and ending in ".jsonl", one event a line:
// {"Id":4001,"ActivityId":"...","TimeCreated":"2026-01-01T10:00:00Z","Properties":[0,"DOMAIN\\user"]}.
// While a watcher is enabled it raises EventRecordWritten once for each event appended to the file;
// events already in the file when it is enabled are not raised, as with a live subscription.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class EventRecord
    {
        public int Id { get; internal set; }
        public Guid? ActivityId { get; internal set; }
        public DateTime? TimeCreated { get; internal set; }
        public IList<EventProperty> Properties { get; internal set; }

        internal static EventRecord Parse(string line)
        {
            JObject json;
            using (var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None })
            {
                json = JObject.Load(reader);
            }
            var activity = (string)json["ActivityId"];
            var time = (string)json["TimeCreated"];
            return new EventRecord
            {
                Id = (int)json["Id"],
                ActivityId = string.IsNullOrEmpty(activity) ? (Guid?)null : Guid.Parse(activity),
                TimeCreated = string.IsNullOrEmpty(time) ? (DateTime?)null : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Properties = ((JArray)json["Properties"] ?? new JArray()).Select(n => new EventProperty(((JValue)n).Value)).ToList()
            };
        }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord eventRecord)
        {
            EventRecord = eventRecord;
        }

        public EventRecord EventRecord { get; }
    }

    public class EventLogWatcher
    {
        private readonly string _file;
        private Timer _timer;
        private long _position;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            _file = HostState.PathOf(eventQuery.Path.Replace("/", "%4") + ".jsonl");
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get => _timer != null;
            set
            {
                if (value == Enabled) return;
                if (value)
                {
                    _position = File.Exists(_file) ? new FileInfo(_file).Length : 0;
                    _timer = new Timer(_ => ReadNewEvents(), null, 200, 200);
                }
                else
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void ReadNewEvents()
        {
            if (!Monitor.TryEnter(_file)) return;
            try
            {
                if (!File.Exists(_file)) return;
                using (var stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Position = _position;
                    var text = new StreamReader(stream).ReadToEnd();
                    // only whole lines; a line still being written is read on the next round
                    var end = text.LastIndexOf('\n') + 1;
                    _position += System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, end));
                    foreach (var line in text.Substring(0, end).Split('\n').Where(n => n.Trim() != ""))
                    {
                        EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(EventRecord.Parse(line)));
                    }
                }
            }
            finally
            {
                Monitor.Exit(_file);
            }
        }
    }
}
