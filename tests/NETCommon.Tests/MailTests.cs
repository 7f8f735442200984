/*
 * Sends mail with SendMail.SendSMTP to an in-process netDumbster SMTP server and inspects what
 * arrived. SmtpServerFixture starts one server per test class on the port from the program's
 * mailSettings configuration, which is the port SendSMTP uses, and stops it when the class is
 * done. Each MailTests instance clears the server's received mail, so counts start at zero.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net.Configuration;
using System.Threading;
using NETCommon.Mail;
using netDumbster.smtp;
using Xunit;

namespace NETCommon.Tests
{
    public class SmtpServerFixture : IDisposable
    {
        public SimpleSmtpServer Server = SimpleSmtpServer.Start(((SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp")).Network.Port);

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// SendSMTP against a real SMTP server on 127.0.0.1. SendSMTP takes a host name; the port
    /// comes from the program's configuration (App.config, system.net/mailSettings).
    /// </summary>
    public class MailTests : IClassFixture<SmtpServerFixture>
    {
        SimpleSmtpServer server;

        public MailTests(SmtpServerFixture fixture)
        {
            server = fixture.Server;
            server.ClearReceivedEmail();
        }

        SmtpMessage Received()
        {
            // Delivery finishes on the server's thread, so this polls every 20 ms for up to five
            // seconds; Single then fails the test if no message or more than one arrived.
            for (DateTime until = DateTime.Now.AddSeconds(5); server.ReceivedEmailCount == 0 && DateTime.Now < until; Thread.Sleep(20)) { }
            return server.ReceivedEmail.Single();
        }

        // Attachments are left out: netDumbster reads Attachment.ContentId, which Mono leaves null,
        // and drops the connection on any attached file.
        [Fact]
        public void SendSMTPDeliversTheMail()
        {
            SendMail.SendSMTP("127.0.0.1", "app@example.com", new[] { "ops@example.com", "audit@example.com" }, "Nightly report", "All jobs done.");

            SmtpMessage mail = Received();
            Assert.Equal("app@example.com", mail.FromAddress.Address);
            Assert.Equal(new[] { "ops@example.com", "audit@example.com" }, mail.ToAddresses.Select(a => a.Address));
            Assert.Equal("Nightly report", mail.Subject);
            Assert.Contains(mail.MessageParts, p => p.BodyData.Contains("All jobs done."));
        }

        [Fact]
        public void RecipientTypesChooseTheHeaderAndABadAddressSendsNothing()
        {
            MailMessage message = new MailMessage { Subject = "Status", Body = "ok" };
            // RecipientType.Orig makes this recipient the sender, with its display name in the
            // From header; a recipient built from an address alone goes to To.
            message.Recipients.Add(new MailRecipient("Archiver", "app@example.com", RecipientType.Orig));
            message.Recipients.Add(new MailRecipient("to@example.com"));
            message.Recipients.Add(new MailRecipient("cc@example.com", RecipientType.Cc));
            message.Recipients.Add(new MailRecipient("bcc@example.com", RecipientType.Bcc));
            SendMail.SendSMTP(message, "127.0.0.1");

            SmtpMessage mail = Received();
            Assert.Equal("app@example.com", mail.FromAddress.Address);
            Assert.Equal(new[] { "to@example.com" }, mail.ToAddresses.Select(a => a.Address));
            Assert.Equal(new[] { "cc@example.com" }, mail.CcAddresses.Select(a => a.Address));
            // The Bcc recipient must not appear anywhere in the raw message data.
            Assert.DoesNotContain("bcc@example.com", mail.Data);
            Assert.Contains("Archiver", mail.Headers["From"]);

            // The malformed address throws FormatException. After a pause that would let a late
            // delivery arrive, the count must still be one.
            Assert.Throws<FormatException>(() => SendMail.SendSMTP("127.0.0.1", "app@example.com", "not an address", "Status", "ok"));
            Thread.Sleep(200);
            Assert.Equal(1, server.ReceivedEmailCount);
        }
    }
}
