// Stand-in for the Log Analytics data collector endpoint (https://<workspace>.<endpoint>/api/logs), a
// server that can't be had here. It listens on 127.0.0.1, answers a proxy's CONNECT and then speaks TLS
// with a self-signed certificate (made with openssl when its file is missing). It takes POST /api/logs,
// checks the SharedKey signature against the workspace it was started with and appends each record of an
// accepted request, one JSON object a line, to <folder>/<Log-Type>.jsonl. A wrong signature or another
// workspace gets 403 and nothing is stored.
// Usage: mono LogAnalyticsStandIn.exe <port> <workspaceId> <sharedKey> <folder>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LogAnalyticsStandIn
{
    public class DataCollector : IDisposable
    {
        private const string CertificatePassword = "standin";
        private readonly string _workspaceId;
        private readonly byte[] _key;
        private readonly string _folder;
        private readonly X509Certificate2 _certificate;
        private readonly TcpListener _listener;

        public DataCollector(string workspaceId, string sharedKey, string folder, string certificateFile, int port = 0)
        {
            _workspaceId = workspaceId;
            _key = Convert.FromBase64String(sharedKey);
            _folder = folder;
            Directory.CreateDirectory(folder);
            _certificate = LoadOrMakeCertificate(certificateFile);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: LogAnalyticsStandIn.exe <port> <workspaceId> <sharedKey> <folder>");
                return 1;
            }
            using (var collector = new DataCollector(args[1], args[2], args[3], Path.Combine(args[3], "standin.pfx"), int.Parse(args[0])))
            {
                Console.WriteLine("Listening on 127.0.0.1:" + collector.Port + " for workspace " + args[1] + ", records in " + Path.GetFullPath(args[3]));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>
        /// A PKCS#12 file in the format Mono reads (SHA1-3DES), made with openssl when missing
        /// </summary>
        private static X509Certificate2 LoadOrMakeCertificate(string file)
        {
            if (!File.Exists(file))
            {
                var pem = file + ".pem";
                RunOpenSsl("req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -keyout \"" + pem + "\" -out \"" + pem + "\"");
                RunOpenSsl("pkcs12 -export -in \"" + pem + "\" -out \"" + file + "\" -passout pass:" + CertificatePassword + " -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                File.Delete(pem);
            }
            return new X509Certificate2(file, CertificatePassword);
        }

        private static void RunOpenSsl(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments + " failed");
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var network = client.GetStream();
                    var head = ReadHead(network);
                    if (head == null || !head[0].StartsWith("CONNECT "))
                    {
                        // the agent reaches the workspace through its proxy settings only
                        if (head != null) Reply(network, "405 Method Not Allowed");
                        return;
                    }

                    var host = head[0].Split(' ')[1].Split(':')[0];
                    Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                    var stream = new SslStream(network);
                    stream.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    head = ReadHead(stream);
                    while (head != null)
                    {
                        Answer(stream, head, host);
                        head = ReadHead(stream);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Connection ended: " + e.Message);
                }
            }
        }

        private void Answer(Stream stream, List<string> head, string host)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in head.GetRange(1, head.Count - 1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            headers.TryGetValue("Content-Length", out var length);
            var body = new byte[int.Parse(length ?? "0")];
            for (var read = 0; read < body.Length;)
            {
                var n = stream.Read(body, read, body.Length - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }

            var request = head[0].Split(' ');
            // The query string is cut off and ignored, so a missing or unsupported api-version is
            // accepted here, while the service rejects it with 400.
            if (request[0] != "POST" || request[1].Split('?')[0] != "/api/logs")
            {
                Reply(stream, "404 Not Found");
                return;
            }

            headers.TryGetValue("Content-Type", out var contentType);
            headers.TryGetValue("x-ms-date", out var date);
            headers.TryGetValue("Authorization", out var authorization);
            headers.TryGetValue("Log-Type", out var logType);
            var workspace = host.Split('.')[0];
            string expected;
            using (var hmac = new HMACSHA256(_key))
            {
                expected = "SharedKey " + _workspaceId + ":" + Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(
                    "POST\n" + body.Length + "\n" + contentType + "\nx-ms-date:" + date + "\n/api/logs")));
            }
            // A missing or empty Log-Type gets 403 here, where the service answers 400.
            if (!string.Equals(workspace, _workspaceId, StringComparison.OrdinalIgnoreCase) || authorization != expected || string.IsNullOrEmpty(logType))
            {
                Console.WriteLine("Refused a request for " + workspace + " (" + logType + ")");
                Reply(stream, "403 Forbidden");
                return;
            }

            // Records are stored exactly as posted, one line each. The service adds fields such as
            // TimeGenerated and files the records in a table named after Log-Type with a _CL
            // suffix.
            var json = JToken.Parse(Encoding.UTF8.GetString(body));
            var list = json is JArray ? new List<JToken>(json.Children()) : new List<JToken> { json };
            var records = new StringBuilder();
            foreach (var record in list)
            {
                records.Append(record.ToString(Formatting.None)).Append('\n');
            }
            lock (this)
            {
                File.AppendAllText(Path.Combine(_folder, logType + ".jsonl"), records.ToString());
            }
            Console.WriteLine("Stored " + list.Count + " record(s) under " + logType);
            Reply(stream, "200 OK");
        }

        private static void Reply(Stream stream, string status)
        {
            Write(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\n\r\n");
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// The request line and header lines, read up to the empty line; null at the end of the stream
        /// </summary>
        private static List<string> ReadHead(Stream stream)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            while (true)
            {
                var b = stream.ReadByte();
                if (b < 0) return null;
                if (b == '\n')
                {
                    var text = line.ToString().TrimEnd('\r');
                    if (text == "") return lines.Count > 0 ? lines : null;
                    lines.Add(text);
                    line.Clear();
                }
                else
                {
                    line.Append((char)b);
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
