using System;
using System.Threading;
using Xunit;

namespace ElbeRo.Tests
{
    /// <summary>
    /// The jobs that run through the database, with the SQL Server stand-in as the data source.
    /// </summary>
    [Collection("Servers")]
    public class DatabaseTests
    {
        private readonly Servers servers;

        public DatabaseTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void MeasurementIsStoredAndTheReplyCarriesThePeriodAndThePendingCommandOnce()
        {
            // The same measurement goes out twice. The pending command with CommandId 1 must show
            // up as RESET=1 in the first reply only, because serving it sets its Sent flag.
            string first = Servers.Send(servers.DbPort, Servers.Measurement("001122334455", "AABBCCDDEEFF0011", "0A1B,00FF"));
            string second = Servers.Send(servers.DbPort, Servers.Measurement("001122334455", "AABBCCDDEEFF0011", "0A1B,00FF"));

            Assert.Matches("^MEASUREMENT_PERIOD_MS=60000\nTIME=[0-9]+\nRESET=1$", first);
            Assert.Matches("^MEASUREMENT_PERIOD_MS=60000\nTIME=[0-9]+$", second);
            Assert.Equal(true, servers.Query("SELECT Sent FROM GatewayCommand WHERE CommandId = 1"));
            // The stored raw data is built from the measurement fields: PODDATA 0A1B,00FF gives
            // 2587 and 255, PODLQI 00C8 gives 200 and PODBATT gives 3.
            Assert.Equal("2587,255,200,3", servers.Query("SELECT RawData FROM RawUnitValues WHERE UnitID = 'AABBCCDDEEFF0011'"));
        }

        [Fact]
        public void GatewayErrorIsStoredWithSpaces()
        {
            // The %20 escapes in GWERRSTR must be stored as spaces.
            Servers.Send(servers.DbPort, Servers.Request("0A0B0C0D0E01", "50", "&GWERRSTR=sensor%20link%20lost"));

            Assert.Equal("sensor link lost", servers.Query("SELECT Error FROM GatewayError WHERE GWMac = '0A0B0C0D0E01'"));
        }

        [Fact]
        public void PodIntroGatewayStatusAndGatewayIntroAreStoredAsGatewayEvents()
        {
            Servers.Send(servers.DbPort, Servers.Request("0A0B0C0D0E03", "20", "&PODEUI=0011223344556688&PODTYPE=1"));
            Servers.Send(servers.DbPort, Servers.Request("0A0B0C0D0E03", "30", "&PODABSENTLIST=0011223344556699 "));
            Servers.Send(servers.DbPort, Servers.Request("0A0B0C0D0E03", "40", "&GWHW=2&GWRESET=01"));

            // For OP 20 and OP 40 the message text is the query after OP. For OP 30 only the
            // absent list is kept, without its trailing space. Ordering by Id keeps the three
            // events in the order they were sent.
            Assert.Equal("20:PODEUI=0011223344556688&PODTYPE=1|30:0011223344556699|40:GWHW=2&GWRESET=01",
                servers.Query("SELECT group_concat(OPCode || ':' || MessageText, '|') FROM (SELECT * FROM GatewayEvent WHERE GWMac = '0A0B0C0D0E03' ORDER BY Id)"));
        }

        [Fact]
        public void ReadingAboveTheLimitEndsInAnOutboxMailAndAFlaggedEntry()
        {
            // The seeded point watches unit 0011223344556677 with a limit of 1000; 0x0A1B is 2587.
            Servers.Send(servers.DbPort, Servers.Measurement("0A0B0C0D0E02", "0011223344556677", "0A1B,00FF"));

            // Mail goes out from a background job, so the test waits until an EmailLog row is
            // marked SentOK.
            Assert.True(Servers.WaitFor(() => servers.Query("SELECT Sent FROM EmailLog WHERE SentOK = 1") != null));
            string body = (string)servers.Query("SELECT Body FROM Outbox WHERE ToAddress = 'alarms@example.com' AND Subject = 'EnviroPoint Alarm : Freezer 1'");
            Assert.Contains("Value: 2587\r\n", body);
            Assert.Equal(body, servers.Query("SELECT EmailBodyText FROM EmailLog"));

            // An entry with no address is refused and flagged as not sent, and the entry after it is sent.
            servers.Query("INSERT INTO EmailLog (AlarmId, EmailAddress, Detailed) VALUES ((SELECT MAX(AlarmId) FROM Alarm), NULL, 0);" +
                          "INSERT INTO EmailLog (AlarmId, EmailAddress, Detailed) VALUES ((SELECT MAX(AlarmId) FROM Alarm), 'later@example.com', 0)");
            Assert.True(Servers.WaitFor(() => servers.Query("SELECT Sent FROM EmailLog WHERE EmailAddress = 'later@example.com' AND SentOK = 1") != null));
            // The row inserted with a NULL address is found by an empty address, so the failed
            // entry is stored with ''.
            Assert.Equal(false, servers.Query("SELECT SentOK FROM EmailLog WHERE EmailAddress = ''"));
        }

        [Fact]
        public void ExpiredLicenceIsLoggedAndStopsTheHeartbeats()
        {
            // The first count is taken after a pause and compared with a second count 3 seconds
            // later. Equal counts mean no HeartBeat row was added once the expiry was logged.
            Assert.True(Servers.WaitFor(() => servers.Logged("License Expired")));
            Thread.Sleep(1500);
            object heartbeats = servers.Query("SELECT COUNT(*) FROM HeartBeat");
            Thread.Sleep(3000);

            Assert.Equal(heartbeats, servers.Query("SELECT COUNT(*) FROM HeartBeat"));
        }
    }
}
