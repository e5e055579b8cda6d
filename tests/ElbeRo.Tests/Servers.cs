using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ElbeRo;
using Mono.Data.Sqlite;
using SqlServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElbeRo.Tests
{
    /// <summary>
    /// Starts, once for all tests, TcpCommunicationServers the way the programs do: one without a
    /// database, two in SSL mode (one with the test certificate, one with a name no certificate
    /// has), one whose LocalComputerIp is a host name, and last one whose database is the SQL
    /// Server stand-in and whose SMS modem is the modem stand-in. The server's flags are static,
    /// so the servers share one process run.
    /// </summary>
    public class Servers : IDisposable
    {
        public const string TestCertificate = "elbero-test";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "elbero-tests-" + Guid.NewGuid().ToString("N"));
        public readonly EventLog EventLog;
        public readonly int NoDbPort, SslPort, BadCertificatePort, DbPort;
        public readonly string SentSms;
        public readonly Process Modem;
        private readonly TcpCommunicationServer[] servers = new TcpCommunicationServer[5];

        public Servers()
        {
            Directory.CreateDirectory(Folder);
            // With this variable Mono keeps event logs as files under the test folder, so the
            // entries belong to this run only.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Folder);
            if (!EventLog.SourceExists("GARLENO"))
                EventLog.CreateEventSource("GARLENO", "IxtenoLog");
            EventLog = new EventLog { Source = "GARLENO", Log = "IxtenoLog" };

            // Each server's index is its slot in the servers array. The one at index 4 gets the
            // host name localhost as LocalComputerIp, and its port is not kept.
            NoDbPort = Start(0, "", "", "", "True");
            SslPort = Start(1, TestCertificate, "", "", "True");
            BadCertificatePort = Start(2, "NoSuchCertificate", "", "", "True");
            Start(4, "", "", "", "True", "localhost");

            int sqlPort = FreePort();
            new TdsServer(Path.Combine(Folder, "stub.db")).Start(sqlPort);
            string modemLink = Path.Combine(Folder, "modem");
            SentSms = Path.Combine(Folder, "sms.txt");
            string modemScript = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/modem/modem.sh"));
            // socat makes a pseudo-terminal reachable at modemLink and connects it to the modem
            // script, which is given SentSms as its argument. The loop waits up to 5 seconds (50
            // times 100 ms) for the link to appear.
            Modem = Process.Start("socat", "PTY,link=" + modemLink + ",raw,echo=0 EXEC:\"bash " + modemScript + " " + SentSms + "\"");
            for (int i = 0; i < 50 && !File.Exists(modemLink); i++)
                Thread.Sleep(100);
            DbPort = Start(3, "", "Data Source=localhost," + sqlPort + ";Initial Catalog=EnviroPoint;User ID=EnviroPoint_Server;Password=<password>;", modemLink, "False");
        }

        private int Start(int index, string certName, string sqlConnectString, string smsComPort, string isUSB, string localComputerIp = "127.0.0.1")
        {
            int port = FreePort();
            servers[index] = new TcpCommunicationServer();
            servers[index].StartElbeRo(port, certName, sqlConnectString, EventLog, 5, 2, localComputerIp, 1, 1000, 1000, smsComPort, 115200, isUSB);
            return port;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, and stopping the listener frees it for the
            // server. Another process could still take the port in between.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            foreach (TcpCommunicationServer server in servers)
                server.StopElbeRo();
            if (!Modem.HasExited)
                Modem.Kill();
        }

        public bool Logged(string text)
        {
            return new EventLog("IxtenoLog").Entries.Cast<EventLogEntry>().Any(e => e.Message.Contains(text));
        }

        public object Query(string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "stub.db")))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                    return command.ExecuteScalar();
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Checks the condition every 200 ms until the deadline, 20 seconds by default, and
            // gives false if it never held.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (condition())
                    return true;
            return false;
        }

        /// <summary>
        /// A gateway request line, as a gateway sends it.
        /// </summary>
        public static string Request(string gwMac, string op, string fields)
        {
            // For example, Request("001122334455", "30", "&X=1") gives "GET
            // /ixteno?GWMAC=001122334455&OP=30&X=1 HTTP/1.1", a Host header and a blank line.
            return "GET /ixteno?GWMAC=" + gwMac + "&OP=" + op + fields + " HTTP/1.1\r\nHost: localhost\r\n\r\n";
        }

        public static string Measurement(string gwMac, string unit, string data)
        {
            return Request(gwMac, "10", "&PODEUI=" + unit + "&PODDATA=" + data + "&DATATS=1700000000&PODLQI=00C8&PODBATT=3");
        }

        /// <summary>
        /// Sends the text and reads the reply up to its closing NUL; null when the server closes
        /// the connection instead.
        /// </summary>
        public static string Exchange(Stream stream, string request)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            StringBuilder reply = new StringBuilder();
            int b;
            // A 0 byte ends the reply and -1 means the stream ended, so only a NUL-terminated
            // reply is returned.
            while ((b = stream.ReadByte()) > 0)
                reply.Append((char)b);
            return b == 0 ? reply.ToString() : null;
        }

        public static string Send(int port, string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                client.ReceiveTimeout = 20000;
                return Exchange(client.GetStream(), request);
            }
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Servers")] shares the one Servers instance built by
    /// this definition.
    /// </summary>
    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<Servers>
    {
    }
}
