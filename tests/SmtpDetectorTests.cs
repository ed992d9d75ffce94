/*
 * Starts a local SMTP server on loopback ports 25 and 587, runs Detect on good and bad addresses,
 * then stops the server and checks the host:port list, StartTls and Authentication for each server
 * found. The theory checks that a bad address gives no servers and sets the shared ErrorMessage.
 */
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace GALLANIX.Util.MailService.Tests
{
    /// <summary>
    /// Runs inside the network namespace that tests/run makes, where dnsmasq answers for
    /// example.test. Both tests stay in this class because ErrorMessage is shared.
    /// </summary>
    public class SmtpDetectorTests
    {
        [Fact]
        public void DetectReturnsTheAnsweringServersOfTheMxAndGuessedHosts()
        {
            // The one-day self-signed certificate is given only to the 587 endpoint, which also
            // allows authentication without TLS; port 25 gets neither, so the test expects
            // StartTls and "PLAIN, LOGIN" only on 587.
            using var key = ECDsa.Create();
            using var certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            var options = new SmtpServerOptionsBuilder()
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, 587))
                    .Certificate(certificate).AllowUnsecureAuthentication(true))
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, 25)))
                .Build();
            var services = new ServiceProvider();
            // Rejects every login; the test checks only which mechanisms are advertised, never a
            // successful login.
            services.Add(new DelegatingUserAuthenticator((user, password) => false));
            // StartAsync is not awaited; cancelling this token stops the server once every Detect
            // call is done.
            using var stop = new CancellationTokenSource();
            // Qualified: inside this namespace SmtpServer is the library's struct.
            _ = new global::SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);

            // A failing call runs first, so the empty ErrorMessage asserted later shows that a
            // successful Detect clears the earlier message.
            SmtpDetector.Detect("no-at-sign");
            var servers = SmtpDetector.Detect("user@Example.Test");
            // tests/run makes alias.example.test a CNAME of example.test: the answer holds the
            // CNAME record before the MX records.
            var aliasServers = SmtpDetector.Detect("user@alias.example.test");
            stop.Cancel();

            Assert.Equal(string.Empty, SmtpDetector.ErrorMessage);
            // Three hosts times two ports gives six strings; both sides are sorted, so detection
            // order does not matter, and the guessed smtp host keeps the address's original
            // casing.
            var expected = new[] { "mx1.example.test", "mail.example.test", "smtp.Example.Test" }
                .SelectMany(host => new[] { host + ":25", host + ":587" });
            Assert.Equal(expected.OrderBy(s => s), servers.Select(s => s.ToString()).OrderBy(s => s));
            Assert.Contains(aliasServers, s => s.HostName == "mx1.example.test");
            foreach (var server in servers)
            {
                Assert.Equal(server.Port == 587, server.StartTls);
                Assert.Equal(server.Port == 587 ? "PLAIN, LOGIN" : "", server.Authentication);
            }
        }

        [Theory]
        [InlineData("no-at-sign", "Smtp server detection error: Invalide smtp address.")]
        [InlineData("user@", "Cannot get smtp domain from smtp address: user@")]
        public void DetectGivesNoServerAndAMessageForABadAddress(string address, string message)
        {
            Assert.Empty(SmtpDetector.Detect(address));
            Assert.Equal(message, SmtpDetector.ErrorMessage);
        }
    }
}
