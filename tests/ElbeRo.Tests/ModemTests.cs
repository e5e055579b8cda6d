using System.IO;
using Xunit;

namespace ElbeRo.Tests
{
    /// <summary>
    /// SMS through the serial modem set-up, with the modem stand-in on the configured port.
    /// </summary>
    [Collection("Servers")]
    public class ModemTests
    {
        private readonly Servers servers;

        public ModemTests(Servers servers)
        {
            this.servers = servers;
        }

        private object Queue(string number)
        {
            servers.Query("INSERT INTO Alarm (PointId, Value, OnTime, AlarmOff, Queued) VALUES (1, '900', CURRENT_TIMESTAMP, 1, 1);" +
                          "INSERT INTO SMSLog (AlarmId, Number, Detailed) VALUES (last_insert_rowid(), '" + number + "', 1)");
            Assert.True(Servers.WaitFor(() => servers.Query("SELECT Sent FROM SMSLog WHERE Sent = 1 AND Number = '" + number + "'") != null));
            return servers.Query("SELECT SentOK FROM SMSLog WHERE Number = '" + number + "'");
        }

        [Fact]
        public void PendingSmsReachesTheModemAndIsFlaggedSentUntilTheModemStopsAnswering()
        {
            Assert.Equal(true, Queue("+4500000001"));
            Assert.Contains("+4500000001\tEnviroPoint Alarm - ALARM OFF  - Point: Freezer 1 Alarm: High temperature", File.ReadAllLines(servers.SentSms));

            // An entry with no number is refused after its text and flagged as not sent, and the entry after it is sent.
            servers.Query("INSERT INTO SMSLog (AlarmId, Number, Detailed) VALUES ((SELECT MAX(AlarmId) FROM Alarm), NULL, 1)");
            Assert.Equal(true, Queue("+4500000003"));
            Assert.Equal(false, servers.Query("SELECT SentOK FROM SMSLog WHERE Number = ''"));

            servers.Modem.Kill();
            servers.Modem.WaitForExit();

            Assert.Equal(false, Queue("+4500000002"));
        }
    }
}
