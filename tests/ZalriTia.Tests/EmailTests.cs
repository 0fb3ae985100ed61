/*
 * Sends mail through a real SMTP exchange on the loopback interface. The test creates a
 * self-signed certificate, adds it to the current user's root store, starts an SmtpServer instance
 * with STARTTLS and login, and points the e-mail delivery service at it. The nested message store
 * parses every accepted message with MimeKit so the test can inspect sender, subject, body and
 * attachment. The finally block removes the certificate and stops the server even when an
 * assertion fails.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using ZalriTia.Models;
using ZalriTia.Services;

namespace ZalriTia.Tests;

public class EmailTests : TestEnvironment
{
    [Fact]
    public async Task SendsOverStartTlsWithAttachmentAndTestsTheConnection()
    {
        // A local SMTP server with STARTTLS and login; its self-signed certificate is trusted for this test only.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The certificate is valid from a day ago to a day ahead, so the current time falls inside
        // the window.
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The certificate is exported as PKCS#12 and loaded again. This copy, with its private
        // key, is the one the server presents.
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        using var trust = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        trust.Open(OpenFlags.ReadWrite);
        trust.Add(created);

        // Binding to port 0 lets the system pick a free port. The listener is stopped at once, and
        // only its port number is handed to the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var store = new Store();
        var provider = new ServiceProvider();
        provider.Add(store);
        // Only the user tester with the password secret authenticates.
        provider.Add(new DelegatingUserAuthenticator((user, password) => user == "tester" && password == "secret"));
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(certificate)).Build();
        using var stop = new CancellationTokenSource();
        var server = new SmtpServer.SmtpServer(options, provider);
        var running = server.StartAsync(stop.Token);
        try
        {
            var settings = new AppSettingItem
            {
                SmtpHost = "127.0.0.1", SmtpPort = port, SmtpSecurity = "StartTls", SmtpUserName = "tester",
                SmtpFromAddress = "office@example.com", SmtpFromName = "Office"
            };
            var attachment = Path.Combine(Root, "AB-2026-0001.pdf");
            File.WriteAllText(attachment, "%PDF-1.4 test");

            // The right password must connect and the wrong one must throw. That exception is
            // classified further down.
            await EmailDeliveryService.TestConnectionAsync(settings, "secret");
            var wrongPassword = await Assert.ThrowsAnyAsync<Exception>(() => EmailDeliveryService.TestConnectionAsync(settings, "wrong"));
            var message = EmailDeliveryService.CreateMessage(settings, "kunde@example.com", "Auftrag", "Guten Tag", [attachment], "", "office@example.com");
            var result = await EmailDeliveryService.SendAsync(settings, "secret", message);
            // Settings with only a host and port 993 must be refused with the SMTP_PORT_IS_IMAP
            // message.
            var imap = await Assert.ThrowsAsync<InvalidOperationException>(() => EmailDeliveryService.TestConnectionAsync(new AppSettingItem { SmtpHost = "127.0.0.1", SmtpPort = 993 }, ""));

            Assert.Equal(SmtpConnectionFailure.Authentication, EmailDeliveryService.ClassifyConnectionFailure(wrongPassword));
            Assert.Equal(("kunde@example.com", 1), (result.Recipient, result.AttachmentCount));
            // Exactly one message reached the server: the connection tests sent none.
            var received = Assert.Single(store.Messages);
            Assert.Equal(("Office", "Auftrag", "Guten Tag"), (received.From.Mailboxes.Single().Name, received.Subject, received.TextBody?.Trim()));
            var part = Assert.IsType<MimePart>(Assert.Single(received.Attachments));
            Assert.Equal("AB-2026-0001.pdf", part.FileName);
            Assert.Equal("SMTP_PORT_IS_IMAP", imap.Message);
        }
        finally
        {
            trust.Remove(created);
            stop.Cancel();
            // ContinueWith yields a task that completes however the server task ends, so awaiting
            // it does not rethrow the cancellation.
            await running.ContinueWith(_ => { });
        }
    }

    private sealed class Store : MessageStore
    {
        public List<MimeMessage> Messages { get; } = [];

        /// <summary>
        /// Copies the received bytes, parses them into a MimeMessage and answers OK, so the client
        /// sees the message as accepted.
        /// </summary>
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Messages.Add(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
