/*
 * Exercises the gateway side of the server started without a database (NoDbPort). It checks the
 * default reply, how requests without GWMAC are handled, two requests on one connection, closing
 * after the gateway's half-close, and entries in the shared event log.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace ElbeRo.Tests
{
    [Collection("Servers")]
    public class GatewayTests
    {
        private readonly Servers servers;

        public GatewayTests(Servers servers)
        {
            this.servers = servers;
        }

        private static void AssertDefaultReply(string reply)
        {
            Assert.NotNull(reply);
            // The prefix is 33 characters long, so Substring(33) is the Unix time in seconds. That
            // time must lie within the 30 seconds up to now.
            Assert.StartsWith("MEASUREMENT_PERIOD_MS=30000\nTIME=", reply);
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.InRange(long.Parse(reply.Substring(33)), now - 30, now);
        }

        [Fact]
        public void MeasurementWithoutDatabaseGetsTheDefaultPeriodAndTheTime()
        {
            AssertDefaultReply(Servers.Send(servers.NoDbPort, Servers.Measurement("001122334455", "0011223344556677", "0A1B,00FF")));
        }

        [Fact]
        public void InitWithoutGwMacGetsTheDefaultReply()
        {
            AssertDefaultReply(Servers.Send(servers.NoDbPort, "GET /INIT HTTP/1.1\r\n\r\n"));
        }

        [Fact]
        public void RequestWithNeitherGwMacNorInitClosesTheConnection()
        {
            // Null means the server closed the connection without sending a NUL-terminated reply.
            Assert.Null(Servers.Send(servers.NoDbPort, "GET /index.html HTTP/1.1\r\n\r\n"));
        }

        [Fact]
        public void TwoRequestsOnOneConnectionAreBothAnswered()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", servers.NoDbPort))
            {
                client.ReceiveTimeout = 20000;
                // Both requests share one TcpClient, so the second is answered only if the handler
                // went back into the pool after the first.
                AssertDefaultReply(Servers.Exchange(client.GetStream(), Servers.Request("001122334455", "30", "&PODABSENTLIST=01 ")));
                AssertDefaultReply(Servers.Exchange(client.GetStream(), Servers.Request("001122334455", "40", "&GWHW=2&GWRESET=01")));
            }
        }

        [Fact]
        public void LocalComputerIpThatIsNoAddressIsLoggedAndTheProcessGoesOn()
        {
            Assert.True(Servers.WaitFor(() => servers.Logged("Listner can't start: no IP address localhost")));
        }

        [Fact]
        public void ClientCountBeyondTheEventIdRangeIsLoggedAndTheLogIsKept()
        {
            // 66000 is above the event id range of 0 to 65535, so the write with an id throws and
            // EvLog writes again without the id. The earlier entry "Waiting for a connection..."
            // must survive, which shows the log was not cleared.
            EvLog.Log("Client#66000 connected! ", EventLogEntryType.Information, servers.EventLog, 66000);
            Assert.True(servers.Logged("Client#66000 connected!"));
            Assert.True(servers.Logged("Waiting for a connection..."));
        }

        [Fact]
        public void ConnectionIsClosedOnceTheGatewayHasClosedItsSide()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", servers.NoDbPort))
            {
                client.ReceiveTimeout = 20000;
                byte[] request = System.Text.Encoding.ASCII.GetBytes(Servers.Request("001122334455", "30", "&PODABSENTLIST=01 "));
                client.GetStream().Write(request, 0, request.Length);
                // Shutting down the send side half-closes the socket. The loop reads up to the
                // reply's NUL or the end of the stream, and the next read must then give -1,
                // meaning the server closed its side.
                client.Client.Shutdown(SocketShutdown.Send);
                while (client.GetStream().ReadByte() > 0)
                {
                }
                Assert.Equal(-1, client.GetStream().ReadByte());
            }
        }
    }
}
