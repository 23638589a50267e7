using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using NorvoVan.Core;
using NorvoVan.Infrastructure;
using Xunit;

namespace NorvoVan.Tests;

/// <summary>Runs against the mail servers tests/mail/start-mail-servers.sh starts (NORVOVAN_TEST_MAIL_HOST, default localhost).</summary>
public class CommunicationTests
{
    static readonly string Host = Environment.GetEnvironmentVariable("NORVOVAN_TEST_MAIL_HOST") ?? "localhost";
    const string Password = "norvovan-test";

    static (CommunicationService Service, CustomerService Customers) Services(Workspace w)
    {
        var attachments = new EncryptedAttachmentService(w.Paths, w.Keys);
        var secrets = new TestSecrets();
        return (new CommunicationService(w.Database, secrets, new MailKitEmailTransport(), w.Clock, w.Keys, attachments, new SchedulingService(w.Paths, w.Keys, w.Clock), w.Paths, false), new CustomerService(w.Paths, w.Keys, w.Clock));
    }

    static MailboxSetup Office(int smtpPort = 3465) => new(MailProvider.OtherImapSmtp, MailboxMode.SendAndMonitor, "office@norvovan.test", "Test Office", Host, 3993, TransportSecurity.SslTls, Host, smtpPort, TransportSecurity.SslTls, "office@norvovan.test", Password, AdminAutomationMode.AskMe);

    static CommunicationDraft Draft(string to, Guid? customer = null, string? key = null) => new(CommunicationType.AppointmentReminder, CommunicationPurpose.AdministrativeService, CommunicationChannel.Email, to, "Your appointment on Friday", "Hi Jane,\n\nSee you on Friday at 10:00.", customer, IdempotencyKey: key);

    [Fact]
    public async Task EmailIsSentThroughTheMailboxAndTheReplyIsMatched()
    {
        using var w = await new Workspace().OpenAsync();
        var (service, customers) = Services(w);
        var tag = Guid.NewGuid().ToString("N")[..8];
        var customer = await customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Jane " + tag, null, "Jane", tag, "customer@norvovan.test"));
        await service.ConnectAsync(Office());
        var file = Path.Combine(w.Paths.TempDirectory, "Appointment details.txt");
        await File.WriteAllTextAsync(file, "Bring the parking permit.");
        var subject = "Your appointment " + tag;
        var id = await service.PrepareWithFileAsync(Draft("customer@norvovan.test", customer) with { Subject = subject }, file);
        await service.ApproveAsync(id);
        await service.SendNowAsync(id);
        Assert.Equal(OutgoingMessageState.Sent, (await service.QueryOutgoingAsync()).Single(x => x.Id == id).State);

        using var imap = new ImapClient();
        await imap.ConnectAsync(Host, 3993, MailKit.Security.SecureSocketOptions.SslOnConnect);
        await imap.AuthenticateAsync("customer@norvovan.test", Password);
        async Task<MimeMessage> Receive(MailKit.Search.SearchQuery query)
        {
            MimeMessage? received = null;
            for (var i = 0; i < 50 && received is null; i++)
            {
                await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
                foreach (var uid in await imap.Inbox.SearchAsync(query))
                    received = await imap.Inbox.GetMessageAsync(uid);
                await imap.Inbox.CloseAsync();
                if (received is null) await Task.Delay(200);
            }
            Assert.NotNull(received);
            return received!;
        }
        async Task Reply(MimeMessage received, string text)
        {
            var reply = new MimeMessage { Subject = "Re: " + received.Subject, InReplyTo = received.MessageId, Body = new TextPart("plain") { Text = text } };
            reply.From.Add(MailboxAddress.Parse("customer@norvovan.test"));
            reply.To.Add(MailboxAddress.Parse("office@norvovan.test"));
            reply.References.Add(received.MessageId);
            using var smtp = new SmtpClient();
            await smtp.ConnectAsync(Host, 3587, MailKit.Security.SecureSocketOptions.StartTls);
            await smtp.AuthenticateAsync("customer@norvovan.test", Password);
            await smtp.SendAsync(reply);
            await smtp.DisconnectAsync(true);
        }
        var received = await Receive(MailKit.Search.SearchQuery.SubjectContains(subject));
        Assert.Contains(received.Attachments, x => x is MimePart part && part.FileName == "Appointment details.txt");
        await Reply(received, "Yes, that works.");

        IncomingReply? stored = null;
        for (var i = 0; i < 50 && stored is null; i++)
        {
            await service.CheckRepliesAsync();
            stored = (await service.QueryIncomingAsync()).FirstOrDefault(x => x.Subject == "Re: " + subject);
            if (stored is null) await Task.Delay(200);
        }
        Assert.NotNull(stored);
        Assert.Equal("Matched", stored!.State);
        Assert.Contains("Yes, that works.", stored.Body);
        await service.CheckRepliesAsync();
        Assert.Single(await service.QueryIncomingAsync(), x => x.Subject == "Re: " + subject);
        w.Clock.UtcNow = DateTimeOffset.UtcNow;
        Assert.Contains(await service.GetCommunicationAttentionAsync(), x => x.LogicalKey == $"reply:{stored.Id}" && x.EntityId == stored.Id && x.SourceDepartmentId == "communications");

        // A waiting-list offer from the seeded template keeps its line breaks, and the customer's YES books the slot.
        var scheduling = new SchedulingService(w.Paths, w.Keys, w.Clock);
        var visit = (await scheduling.CreateAppointmentAsync(new AppointmentDraft(customer, null, "Boiler service", DateTime.Today.AddDays(3).AddHours(10), 60, "UTC", null))).Single();
        var slot = await scheduling.CancelAppointmentAsync(visit, "Away", CancelledBy.Customer);
        await scheduling.AddWaitingListAsync(new WaitingListDraft(customer, "Boiler service", 60, true));
        var offer = await scheduling.StartOfferSequenceAsync(slot.Id, TimeSpan.FromMinutes(30));
        await service.ProcessDueAsync();
        var offerId = (await service.QueryOutgoingAsync()).Single(x => x.OfferId == offer).Id;
        await service.ApproveAsync(offerId);
        await service.SendNowAsync(offerId);
        var offerMail = await Receive(MailKit.Search.SearchQuery.BodyContains(tag));
        Assert.StartsWith($"Hi Jane {tag},\n\nAn appointment has become available", offerMail.TextBody.ReplaceLineEndings("\n"));
        await Reply(offerMail, "YES");
        for (var i = 0; i < 50 && await scheduling.GetActiveOfferAsync(slot.Id) is not null; i++) { await service.CheckRepliesAsync(); await Task.Delay(200); }
        Assert.Contains(await scheduling.QueryDiaryAsync(new(slot.StartUtc, slot.EndUtc)), x => x.CustomerId == customer && x.Status == AppointmentStatus.Booked);

        // The mailbox cursor: a check with nothing new returns nothing; after a reset (new UID validity, empty inbox) it starts again from the first UID.
        var (mailbox, transport) = (await service.GetMailboxAsync(), new MailKitEmailTransport());
        var (cursor, _) = await transport.CheckNewAsync(mailbox, Password, new(0, 0, null));
        Assert.Empty((await transport.CheckNewAsync(mailbox, Password, cursor)).Envelopes);
        using var office = new ImapClient();
        await office.ConnectAsync(Host, 3993, MailKit.Security.SecureSocketOptions.SslOnConnect);
        await office.AuthenticateAsync("office@norvovan.test", Password);
        await office.Inbox.OpenAsync(FolderAccess.ReadWrite);
        await office.Inbox.AddFlagsAsync(UniqueIdRange.All, MessageFlags.Deleted, true);
        await office.Inbox.ExpungeAsync();
        Assert.Equal(0, (await transport.CheckNewAsync(mailbox, Password, cursor with { UidValidity = cursor.UidValidity + 1 })).Cursor.LastUid);
    }

    [Fact]
    public async Task PreparingAndDiscardingFollowTheRules()
    {
        using var w = await new Workspace().OpenAsync();
        var (service, customers) = Services(w);

        Assert.All(await service.QueryTemplatesAsync(), x => Assert.DoesNotContain("\\n", x.Body));
        var first = await service.PrepareAsync(Draft("jane@example.com", key: "reminder:42"));
        Assert.Equal(first, await service.PrepareAsync(Draft("jane@example.com", key: "reminder:42")));
        Assert.Single(await service.QueryOutgoingAsync());

        var blocked = await customers.CreateAsync(new CustomerDraft(AccountKind.Individual, "Sam Blocked", null, "Sam", "Blocked", "sam@example.com"));
        await customers.SetDoNotContactAsync(blocked, true, "Asked not to be contacted");
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.PrepareAsync(Draft("sam@example.com", blocked)));
        await Assert.ThrowsAsync<ArgumentException>(() => service.PrepareAsync(Draft("not an address")));

        await service.MarkManualSentAsync(first);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DiscardPreparedAsync(first));
        Assert.Equal("A sent message can't be discarded.", refused.Message);
        var second = await service.PrepareAsync(Draft("jane@example.com"));
        await service.DiscardPreparedAsync(second);
        Assert.Equal(OutgoingMessageState.Discarded, (await service.QueryOutgoingAsync()).Single(x => x.Id == second).State);
    }

    [Fact]
    public async Task FailedConnectKeepsNoSecretAndNoMailbox()
    {
        using var w = await new Workspace().OpenAsync();
        var secrets = new TestSecrets();
        var service = new CommunicationService(w.Database, secrets, new MailKitEmailTransport(), w.Clock, w.Keys, new EncryptedAttachmentService(w.Paths, w.Keys), new SchedulingService(w.Paths, w.Keys, w.Clock), w.Paths, false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ConnectAsync(Office(smtpPort: 1)));
        Assert.Empty(secrets.Values);
        Assert.False((await service.GetMailboxAsync()).Connected);
    }
}
