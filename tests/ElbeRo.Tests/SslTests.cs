/*
 * Tests the server's TLS listener over loopback, using ports from the shared Servers fixture. Each
 * test opens a TcpClient, wraps its stream in an SslStream whose validation callback accepts any
 * server certificate, authenticates with the test certificate name, and then checks the HTTP reply
 * or the server log. Exchange sends one ASCII request and reads until the XML body's closing
 * sequence arrives or the stream ends.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ElbeRo.Tests
{
    /// <summary>
    /// SSL mode, with the certificate that .ci/run puts in the machine store under the name
    /// Servers.TestCertificate.
    /// </summary>
    [Collection("Servers")]
    public class SslTests
    {
        private readonly Servers servers;

        /// <summary>
        /// xUnit injects the one fixture instance shared by every class in the "Servers"
        /// collection.
        /// </summary>
        public SslTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void MeasurementOverTlsGetsTheHttpReplyWithTheXmlBody()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", servers.SslPort))
            using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                // Bounds each blocking Read to 20 seconds, so a silent server fails the test
                // instead of hanging it.
                client.ReceiveTimeout = 20000;
                // Because the callback above returns true, a name or chain mismatch on the server
                // certificate does not abort the handshake.
                ssl.AuthenticateAsClient(Servers.TestCertificate);
                string reply = Exchange(ssl, Servers.Measurement("001122334455", "0011223344556677", "0A1B,00FF"));

                Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
                Assert.Contains("<GW_MAC>001122334455</GW_MAC>\n", reply);
                Assert.Contains("<MEASUREMENT_PERIOD_MS> 30000 </MEASUREMENT_PERIOD_MS>\n", reply);
            }
        }

        /// <summary>
        /// Sends the request and reads the HTTP reply up to the end of its XML body.
        /// </summary>
        private static string Exchange(SslStream ssl, string request)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            ssl.Write(bytes, 0, bytes.Length);
            StringBuilder reply = new StringBuilder();
            byte[] buffer = new byte[4096];
            int n;
            // The terminator is checked before each Read, so no Read blocks once the full reply is
            // in. A Read of 0 means the server closed the connection and also ends the loop.
            while (!reply.ToString().EndsWith("</hostrsp>\n\r\n\r\n") && (n = ssl.Read(buffer, 0, buffer.Length)) > 0)
                reply.Append(Encoding.ASCII.GetString(buffer, 0, n));
            return reply.ToString();
        }

        [Fact]
        public void TlsGatewayThatStaysConnectedIsClosedAndTheServerGoesOn()
        {
            string request = Servers.Request("001122334455", "30", "&PODABSENTLIST=01 ");
            using (TcpClient client = new TcpClient("127.0.0.1", servers.SslPort))
            using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                client.ReceiveTimeout = 20000;
                ssl.AuthenticateAsClient(Servers.TestCertificate);
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", Exchange(ssl, request));
                Thread.Sleep(1000); // past the server's read timeout of 500 ms

                // A Read of 0 means the server closed the idle TLS connection rather than waiting
                // for a second request.
                Assert.Equal(0, ssl.Read(new byte[1], 0, 1));
            }
            // A fresh connection with the same request shows the listener still serves after
            // dropping the previous client.
            using (TcpClient client = new TcpClient("127.0.0.1", servers.SslPort))
            using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                client.ReceiveTimeout = 20000;
                ssl.AuthenticateAsClient(Servers.TestCertificate);
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", Exchange(ssl, request));
            }
        }

        [Fact]
        public void CertNameThatNoCertificateHasDiscardsTheClient()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", servers.BadCertificatePort))
            using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                client.ReceiveTimeout = 20000;
                // This port's server finds no certificate under its configured name, so the
                // client's handshake fails with an IOException or a derived type.
                Assert.ThrowsAny<IOException>(() => ssl.AuthenticateAsClient(Servers.TestCertificate));
            }
            Assert.True(servers.Logged("No certificate found: NoSuchCertificate"));
            Assert.True(servers.Logged("Client discarded"));
        }
    }
}
