using System.Net.Sockets;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Builds document e-mails and sends them over the SMTP account from the settings.
/// </summary>
public static class EmailDeliveryService
{
    /// <summary>
    /// Sender from SmtpFromAddress/SmtpFromName; recipient, cc and bcc may each hold several
    /// comma-separated addresses, and blank cc/bcc are left out. The files are attached as they are.
    /// </summary>
    public static MimeMessage CreateMessage(AppSettingItem settings, string recipient, string subject, string body, IEnumerable<string> attachments, string cc, string bcc)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(settings.SmtpFromName, settings.SmtpFromAddress));
        message.To.AddRange(InternetAddressList.Parse(recipient));
        if (!string.IsNullOrWhiteSpace(cc)) message.Cc.AddRange(InternetAddressList.Parse(cc));
        if (!string.IsNullOrWhiteSpace(bcc)) message.Bcc.AddRange(InternetAddressList.Parse(bcc));
        message.Subject = subject;
        var builder = new BodyBuilder { TextBody = body };
        foreach (var path in attachments) builder.Attachments.Add(path);
        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>
    /// Sends the message; refused in demo mode, since the callers do not check it themselves.
    /// </summary>
    public static async Task<EmailDeliveryResult> SendAsync(AppSettingItem settings, string password, MimeMessage message)
    {
        DemoModeService.EnsureExternalActionAllowed();
        using var client = await ConnectAsync(settings, password);
        await client.SendAsync(message);
        await client.DisconnectAsync(true);
        return new EmailDeliveryResult(
            message.MessageId,
            string.Join(", ", message.To.Mailboxes.Select(mailbox => mailbox.Address)),
            DateTime.UtcNow,
            message.Attachments.Count());
    }

    /// <summary>
    /// Connects and authenticates without sending. An IMAP port (143/993) is refused with
    /// SMTP_PORT_IS_IMAP before any connection is made.
    /// </summary>
    public static async Task TestConnectionAsync(AppSettingItem settings, string password)
    {
        if (settings.SmtpPort is 143 or 993) throw new InvalidOperationException("SMTP_PORT_IS_IMAP");
        using var client = await ConnectAsync(settings, password);
        await client.DisconnectAsync(true);
    }

    /// <summary>
    /// Maps a failure of TestConnectionAsync/SendAsync onto the categories the settings screen shows.
    /// </summary>
    public static SmtpConnectionFailure ClassifyConnectionFailure(Exception exception) => exception switch
    {
        MailKit.Security.AuthenticationException => SmtpConnectionFailure.Authentication,
        SmtpCommandException { StatusCode: SmtpStatusCode.AuthenticationRequired or SmtpStatusCode.AuthenticationMechanismTooWeak } => SmtpConnectionFailure.Authentication,
        SslHandshakeException or System.Security.Authentication.AuthenticationException or NotSupportedException => SmtpConnectionFailure.Encryption,
        TimeoutException or OperationCanceledException => SmtpConnectionFailure.TimeoutOrPortBlocked,
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData } => SmtpConnectionFailure.Configuration,
        SocketException => SmtpConnectionFailure.TimeoutOrPortBlocked,
        ArgumentException => SmtpConnectionFailure.Configuration,
        CommandException or ProtocolException => SmtpConnectionFailure.Server,
        _ => SmtpConnectionFailure.Unknown
    };

    private static async Task<SmtpClient> ConnectAsync(AppSettingItem settings, string password)
    {
        var client = new SmtpClient();
        try
        {
            var security = settings.SmtpSecurity == "SslOnConnect" ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
            await client.ConnectAsync(settings.SmtpHost, settings.SmtpPort, security);
            // Authentication only when a user name is set; some relays accept mail without it.
            if (!string.IsNullOrWhiteSpace(settings.SmtpUserName)) await client.AuthenticateAsync(settings.SmtpUserName, password);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
