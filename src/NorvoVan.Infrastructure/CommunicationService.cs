/*
 * Keeps the business mailbox settings and stores outgoing customer messages in SQLite, moving each
 * through its states. A message is prepared, approved to Queued, then goes to Sending and ends as
 * Sent, FailedSafe or DeliveryUncertain, unless it is marked sent by hand, opened for sending or
 * discarded. Sends go through IEmailTransport while the sending semaphore is held, with the
 * password fetched from ISecretStore. Each state change also writes a delivery_state row and a
 * chained audit event in the same transaction. Reply checking stores new mail, links it to the
 * sent message's thread and passes yes/no answers on offers to scheduling.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorvoVan.Core;

namespace NorvoVan.Infrastructure;

/// <summary>
/// Email to customers through the business's own mailbox: prepared messages wait for approval, are sent through
/// IEmailTransport, and replies are matched back to what was sent. The mailbox password lives only in ISecretStore.
/// </summary>
public sealed class CommunicationService : ICommunicationService, ICommunicationAttentionProvider
{
    /// <summary>
    /// Key under which the mailbox password is kept in ISecretStore. The password is never written
    /// to the database.
    /// </summary>
    const string MailboxSecret = "communications.mailbox-secret";
    /// <summary>
    /// Prefix of the temp folders that hold decrypted attachment copies. Start-up cleanup,
    /// discarding and materialising all build folder names from it.
    /// </summary>
    const string PreparedFolderPrefix = "prepared-email-";
    /// <summary>
    /// States a message may leave through the manual moves: mark sent, open for sending and
    /// discard. Sending, Sent, ManuallySent, Discarded and DeliveryUncertain are absent, so an
    /// uncertain send cannot be discarded or marked sent this way.
    /// </summary>
    static readonly string[] Unsent = ["Prepared", "AwaitingApproval", "Queued", "OpenedForSending", "FailedSafe"];
    /// <summary>
    /// runDueWork decides whether building the attention list first runs due work and reply
    /// checking.
    /// </summary>
    EncryptedDatabaseEngine db; ISecretStore secrets; IEmailTransport transport; IClock clock; IEncryptedAttachmentService attachments; ISchedulingService scheduling; LocalPaths paths; bool runDueWork;
    readonly AuditIntegrityService audit;
    /// <summary>
    /// Allows one send at a time. SendNowAsync and ProcessDueAsync take it around SendLockedAsync.
    /// SemaphoreSlim is not re-entrant, so SendLockedAsync must never take it again.
    /// </summary>
    readonly SemaphoreSlim sending = new(1, 1);

    public CommunicationService(EncryptedDatabaseEngine db, ISecretStore secrets, IEmailTransport transport, IClock clock, IWorkspaceKeyProvider keys, IEncryptedAttachmentService attachments, ISchedulingService scheduling, LocalPaths paths, bool runDueWork)
    {
        this.db = db; this.secrets = secrets; this.transport = transport; this.clock = clock; this.attachments = attachments; this.scheduling = scheduling; this.paths = paths; this.runDueWork = runDueWork;
        audit = new AuditIntegrityService(keys);
    }

    /// <summary>Runs at start-up before the database is open: removes materialised attachment folders older than a day. Never throws.</summary>
    public static void CleanupStalePreparedAttachments(LocalPaths paths, DateTimeOffset utcNow)
    {
        try
        {
            if (!Directory.Exists(paths.TempDirectory)) return;
            // Only folders last written more than a day before utcNow are removed. One written 25
            // hours earlier is deleted with its files; one written 23 hours earlier stays. A
            // folder that fails on I/O or access is skipped, and the rest are still tried.
            foreach (var folder in Directory.EnumerateDirectories(paths.TempDirectory, PreparedFolderPrefix + "*"))
                try { if (utcNow - Directory.GetLastWriteTimeUtc(folder) > TimeSpan.FromDays(1)) Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        catch (Exception) { }
    }

    // Mailbox

    public async Task<MailboxConfiguration> GetMailboxAsync(CancellationToken ct = default)
    {
        using var c = await db.OpenAsync(ct);
        using var q = c.CreateCommand();
        q.CommandText = "SELECT id,provider,mode,email_address,display_name,incoming_server,incoming_port,incoming_security,outgoing_server,outgoing_port,outgoing_security,username,connected,last_successful_send,last_reply_check,connection_status,automation_mode,signature_phone,signature_website,signature_text FROM mailbox_configuration LIMIT 1";
        using var r = await q.ExecuteReaderAsync(ct);
        // With no row yet, this returns a disconnected placeholder with Guid.Empty as its id and
        // the usual secure IMAP and SMTP ports. ConnectAsync relies on Guid.Empty to mint a fresh
        // id. Only one row is read; ConnectAsync deletes before inserting, so there is at most
        // one.
        if (!await r.ReadAsync(ct)) return new(Guid.Empty, MailProvider.OtherImapSmtp, MailboxMode.SendOnly, "", "", "", 993, TransportSecurity.SslTls, "", 465, TransportSecurity.SslTls, "", false, null, null, "Not connected", AdminAutomationMode.AskMe);
        // Values are read by position, so this constructor call and the SELECT list must change
        // together. Columns 13, 14 and 17 to 19 may be NULL.
        return new(Guid.Parse(r.GetString(0)), Enum.Parse<MailProvider>(r.GetString(1)), Enum.Parse<MailboxMode>(r.GetString(2)), r.GetString(3), r.GetString(4), r.GetString(5), r.GetInt32(6), Enum.Parse<TransportSecurity>(r.GetString(7)), r.GetString(8), r.GetInt32(9), Enum.Parse<TransportSecurity>(r.GetString(10)), r.GetString(11), r.GetBoolean(12), T(r, 13), T(r, 14), r.GetString(15), Enum.Parse<AdminAutomationMode>(r.GetString(16)), N(r, 17), N(r, 18), N(r, 19));
    }

    /// <summary>Tests the servers first; only a mailbox that answered is kept, and its secret goes to the secret store alone.</summary>
    public async Task ConnectAsync(MailboxSetup setup, CancellationToken ct = default)
    {
        // Checks stop at the first problem. The incoming server and port are needed only when
        // replies are monitored. A port outside 1 to 65535, such as 0, is refused.
        if (CustomerNormalization.Email(setup.EmailAddress).Validation != ValidationState.ValidFormat) throw new ArgumentException("Enter the mailbox's email address.");
        if (string.IsNullOrWhiteSpace(setup.OutgoingServer) || setup.OutgoingPort is < 1 or > 65535) throw new ArgumentException("Enter the outgoing (SMTP) server and port.");
        if (setup.Mode == MailboxMode.SendAndMonitor && (string.IsNullOrWhiteSpace(setup.IncomingServer) || setup.IncomingPort is < 1 or > 65535)) throw new ArgumentException("Enter the incoming (IMAP) server and port.");
        if (string.IsNullOrWhiteSpace(setup.Username) || string.IsNullOrEmpty(setup.Secret)) throw new ArgumentException("Enter the mailbox username and password.");
        var existing = await GetMailboxAsync(ct);
        // An existing mailbox keeps its id. A blank display name falls back to the trimmed
        // address.
        var config = new MailboxConfiguration(existing.Id == Guid.Empty ? Guid.NewGuid() : existing.Id, setup.Provider, setup.Mode, setup.EmailAddress.Trim(), string.IsNullOrWhiteSpace(setup.DisplayName) ? setup.EmailAddress.Trim() : setup.DisplayName.Trim(), setup.IncomingServer.Trim(), setup.IncomingPort, setup.IncomingSecurity, setup.OutgoingServer.Trim(), setup.OutgoingPort, setup.OutgoingSecurity, setup.Username.Trim(), true, null, null, "Connected", setup.AutomationMode);
        // Any sign-in failure other than cancellation becomes one plain message, and the
        // transport's own error is dropped. Nothing has been written yet at this point.
        try { await transport.TestAsync(config, setup.Secret, setup.Mode == MailboxMode.SendAndMonitor, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { throw new InvalidOperationException("Office couldn't sign in to this mailbox. Check the server names, ports, security, username and password. Nothing was saved."); }
        // The password is stored before the database rows. The INSERT below has no column for it.
        await secrets.StoreAsync(MailboxSecret, setup.Secret, ct);
        using var c = await db.OpenAsync(ct);
        using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Both tables are emptied and refilled inside one transaction, so reconnecting replaces
        // the single mailbox row rather than adding a second one.
        await Exec(c, t, "DELETE FROM mailbox_sync_state", ct);
        await Exec(c, t, "DELETE FROM mailbox_configuration", ct);
        // Reconnecting writes NULL for the last send time, the last reply-check time and the three
        // signature fields, so earlier values are cleared.
        await Exec(c, t, "INSERT INTO mailbox_configuration VALUES($id,$provider,$mode,$email,$display,$in,$inPort,$inSecurity,$out,$outPort,$outSecurity,$user,1,NULL,NULL,'Connected',$automation,NULL,NULL,NULL,$utc)", ct,
            ("$id", config.Id), ("$provider", config.Provider), ("$mode", config.Mode), ("$email", config.EmailAddress), ("$display", config.DisplayName), ("$in", config.IncomingServer), ("$inPort", config.IncomingPort), ("$inSecurity", config.IncomingSecurity), ("$out", config.OutgoingServer), ("$outPort", config.OutgoingPort), ("$outSecurity", config.OutgoingSecurity), ("$user", config.Username), ("$automation", config.AutomationMode), ("$utc", clock.UtcNow));
        // The reply cursor restarts at UID validity 0 and last UID 0. CheckRepliesAsync skips mail
        // it already holds by provider message id, so rereading from the start does not duplicate
        // replies.
        await Exec(c, t, "INSERT INTO mailbox_sync_state VALUES($id,0,0,NULL)", ct, ("$id", config.Id));
        // Only the provider and mode go into the audit metadata.
        await Audit(c, t, "MAILBOX_CONNECTED", config.Id, new { Provider = config.Provider.ToString(), Mode = config.Mode.ToString() }, ct);
        await t.CommitAsync(ct);
    }

    /// <summary>
    /// Records the outcome either way. A failed test leaves Connected set but status 'Connection
    /// failed'. GetCommunicationAttentionAsync then reports a mailbox problem until a passing test
    /// or a successful send sets it back.
    /// </summary>
    public async Task TestConnectionAsync(CancellationToken ct = default)
    {
        var (config, secret) = await ConnectedMailboxAsync(ct);
        try { await transport.TestAsync(config, secret, config.Mode == MailboxMode.SendAndMonitor, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await SetConnectionStatus("Connection failed", ct);
            throw new InvalidOperationException("Office couldn't reach your mailbox. Check the connection or reconnect the mailbox.");
        }
        await SetConnectionStatus("Connected", ct);
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        // The secret is deleted first. Even if the database part then fails, ConnectedMailboxAsync
        // finds no password and refuses to send.
        await secrets.DeleteAsync(MailboxSecret, ct);
        using var c = await db.OpenAsync(ct);
        using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        await Exec(c, t, "DELETE FROM mailbox_sync_state", ct);
        await Exec(c, t, "DELETE FROM mailbox_configuration", ct);
        await Audit(c, t, "MAILBOX_DISCONNECTED", Guid.Empty, new { }, ct);
        await t.CommitAsync(ct);
    }

    public async Task<EmailDeliveryMode> GetDeliveryModeAsync(CancellationToken ct = default)
    {
        using var c = await db.OpenAsync(ct);
        // No settings row means NormalEmail. A stored name that matches no enum value makes
        // Enum.Parse throw.
        return Enum.Parse<EmailDeliveryMode>((string?)await Scalar(c, null, "SELECT mode FROM email_delivery_settings WHERE id=1", ct) ?? nameof(EmailDeliveryMode.NormalEmail));
    }

    public async Task SetDeliveryModeAsync(EmailDeliveryMode mode, CancellationToken ct = default)
    {
        using var c = await db.OpenAsync(ct);
        using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        // There is a single settings row with id 1. It is inserted the first time and updated
        // after that.
        await Exec(c, t, "INSERT INTO email_delivery_settings VALUES(1,$mode,$utc) ON CONFLICT(id) DO UPDATE SET mode=excluded.mode,updated_utc=excluded.updated_utc", ct, ("$mode", mode), ("$utc", clock.UtcNow));
        await Audit(c, t, "EMAIL_DELIVERY_MODE_CHANGED", Guid.Empty, new { Mode = mode.ToString() }, ct);
        await t.CommitAsync(ct);
    }

    // Preparing

    public Task<Guid> PrepareAsync(CommunicationDraft draft, CancellationToken ct = default) => PrepareCoreAsync(draft, null, ct);

    /// <summary>Encrypts the file (an accountant pack ZIP, for instance) and attaches it to the prepared message.</summary>
    public async Task<Guid> PrepareWithFileAsync(CommunicationDraft draft, string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath)) throw new FileNotFoundException("The file to attach could not be found.", filePath);
        Guid attachment;
        // The file is encrypted into the attachment store before the message transaction starts.
        // The message then names it by its file name without the folder.
        await using (var source = File.OpenRead(filePath)) attachment = await attachments.EncryptAsync(source, ct);
        return await PrepareCoreAsync(draft, (attachment, Path.GetFileName(filePath)), ct);
    }

    async Task<Guid> PrepareCoreAsync(CommunicationDraft d, (Guid Id, string Name)? file, CancellationToken ct)
    {
        // Subject and body are required on every channel. The recipient is checked as an email
        // address only on the Email channel; on other channels it is stored trimmed as given.
        if (string.IsNullOrWhiteSpace(d.Subject)) throw new ArgumentException("Enter a subject.");
        if (string.IsNullOrWhiteSpace(d.Body)) throw new ArgumentException("Enter the message text.");
        if (d.Channel == CommunicationChannel.Email && CustomerNormalization.Email(d.To).Validation != ValidationState.ValidFormat) throw new ArgumentException("Enter a valid email address for the recipient.");
        using var c = await db.OpenAsync(ct);
        using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        // A repeated idempotency key returns the earlier message's id without comparing content.
        // The open transaction is disposed without a commit, so nothing is written.
        if (!string.IsNullOrWhiteSpace(d.IdempotencyKey) && await Scalar(c, t, "SELECT id FROM outgoing_messages WHERE idempotency_key=$key", ct, ("$key", d.IdempotencyKey)) is string repeated) return Guid.Parse(repeated);
        if (d.CustomerId is { } customer)
        {
            // A customer with no account row reads as 0 and passes. Only a stored 1 stops the
            // message being prepared.
            if (Convert.ToInt64(await Scalar(c, t, "SELECT do_not_contact FROM customer_accounts WHERE id=$id", ct, ("$id", customer)) ?? 0L) == 1) throw new InvalidOperationException("This customer is marked Do Not Contact. No message was prepared.");
            // The email block applies only to the Email channel. A WhatsApp message to the same
            // customer can still be prepared.
            if (d.Channel == CommunicationChannel.Email && Convert.ToInt64(await Scalar(c, t, "SELECT email_blocked FROM communication_preferences WHERE customer_id=$id", ct, ("$id", customer)) ?? 0L) == 1) throw new InvalidOperationException("Email is blocked for this customer. No message was prepared.");
        }
        // Each prepared message opens its own thread. CheckRepliesAsync later reaches that thread
        // through the sent message's provider id.
        var id = Guid.NewGuid(); var thread = Guid.NewGuid(); var now = clock.UtcNow;
        await Exec(c, t, "INSERT INTO communication_threads VALUES($id,$customer,$appointment,$offer,$invoice,$quote,$utc,$utc)", ct, ("$id", thread), ("$customer", d.CustomerId), ("$appointment", d.AppointmentId), ("$offer", d.OfferId), ("$invoice", d.InvoiceId), ("$quote", d.QuoteId), ("$utc", now));
        // With no idempotency key given, 'message:' followed by the message's own id is used, so
        // the column is always filled.
        await Exec(c, t, "INSERT INTO outgoing_messages(id,thread_id,message_type,purpose,channel,to_encrypted,subject_encrypted,body_encrypted,state,idempotency_key,customer_id,appointment_id,offer_id,invoice_id,quote_id,due_utc,created_utc) VALUES($id,$thread,$type,$purpose,$channel,$to,$subject,$body,'Prepared',$key,$customer,$appointment,$offer,$invoice,$quote,$due,$utc)", ct,
            ("$id", id), ("$thread", thread), ("$type", d.Type), ("$purpose", d.Purpose), ("$channel", d.Channel), ("$to", d.To.Trim()), ("$subject", d.Subject.Trim()), ("$body", d.Body), ("$key", string.IsNullOrWhiteSpace(d.IdempotencyKey) ? "message:" + id : d.IdempotencyKey), ("$customer", d.CustomerId), ("$appointment", d.AppointmentId), ("$offer", d.OfferId), ("$invoice", d.InvoiceId), ("$quote", d.QuoteId), ("$due", d.DueUtc), ("$utc", now));
        var index = 0;
        // Attachments given by id are named in order: Attachment 1, Attachment 2 and so on. The
        // file from PrepareWithFileAsync keeps its real name and is added last.
        foreach (var attachment in d.AttachmentIds ?? [])
            await Exec(c, t, "INSERT INTO message_attachments VALUES($id,$message,$attachment,$name,'File')", ct, ("$id", Guid.NewGuid()), ("$message", id), ("$attachment", attachment), ("$name", $"Attachment {++index}"));
        if (file is { } f) await Exec(c, t, "INSERT INTO message_attachments VALUES($id,$message,$attachment,$name,'File')", ct, ("$id", Guid.NewGuid()), ("$message", id), ("$attachment", f.Id), ("$name", f.Name));
        // delivery_state mirrors the message state and is rewritten by every later move.
        await SetDeliveryState(c, t, id, OutgoingMessageState.Prepared, null, ct);
        await Audit(c, t, "EMAIL_PREPARED", id, new { Type = d.Type.ToString(), Purpose = d.Purpose.ToString(), Channel = d.Channel.ToString() }, ct);
        await t.CommitAsync(ct);
        return id;
    }

    // Sending and marking

    public Task ApproveAsync(Guid messageId, CancellationToken ct = default) => MoveAsync(messageId, ["Prepared", "AwaitingApproval"], OutgoingMessageState.Queued, "EMAIL_APPROVED", "Only a prepared message can be approved.", ct);

    public async Task SendNowAsync(Guid messageId, CancellationToken ct = default)
    {
        await sending.WaitAsync(ct);
        try { await SendLockedAsync(messageId, ct); }
        finally { sending.Release(); }
    }

    /// <summary>
    /// Callers must hold the sending semaphore. Sending is allowed from Prepared, AwaitingApproval,
    /// Queued, FailedSafe or DeliveryUncertain, so a user can retry an uncertain send here.
    /// ProcessDueAsync selects only Queued messages, so it never retries an uncertain send on its
    /// own.
    /// </summary>
    async Task SendLockedAsync(Guid messageId, CancellationToken ct)
    {
        var message = (await QueryOutgoingCoreAsync("WHERE m.id=$id", 1, ct, ("$id", messageId))).SingleOrDefault() ?? throw new KeyNotFoundException("That message could not be found.");
        if (message.Channel != CommunicationChannel.Email) throw new InvalidOperationException("Only email messages can be sent from Office. Copy this message and send it yourself.");
        if (message.State is not (OutgoingMessageState.Prepared or OutgoingMessageState.AwaitingApproval or OutgoingMessageState.Queued or OutgoingMessageState.FailedSafe or OutgoingMessageState.DeliveryUncertain)) throw new InvalidOperationException("This message has already been sent or can no longer be sent.");
        // When no mailbox password is available, this fails with the connect-first message before
        // anything is written.
        var (config, secret) = await ConnectedMailboxAsync(ct);
        var attempt = Guid.NewGuid();
        // 'Sending' and a Started attempt are committed before the transport is called. If the
        // process stops mid-send, the row stays 'Sending', and the next ProcessDueAsync marks it
        // DeliveryUncertain instead of sending it again.
        using (var c = await db.OpenAsync(ct))
        {
            using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            await Exec(c, t, "UPDATE outgoing_messages SET state='Sending',failure_reason=NULL WHERE id=$id", ct, ("$id", messageId));
            await Exec(c, t, "INSERT INTO outgoing_attempts VALUES($id,$message,$utc,NULL,'Started',NULL)", ct, ("$id", attempt), ("$message", messageId), ("$utc", clock.UtcNow));
            await SetDeliveryState(c, t, messageId, OutgoingMessageState.Sending, null, ct);
            await t.CommitAsync(ct);
        }
        SendResult result;
        // Attachment decryption runs inside the same try as the send. A failure there, like a
        // transport exception, is recorded as a certain failure, giving FailedSafe, with the
        // upper-cased exception type name as its code. Cancellation is not caught and leaves the
        // row at 'Sending'.
        try { result = await transport.SendAsync(config, secret, message, await PayloadsAsync(messageId, ct), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { result = new(false, true, null, ex.GetType().Name.ToUpperInvariant()); }
        // Accepted gives Sent. A refusal known to have sent nothing gives FailedSafe, and anything
        // else gives DeliveryUncertain.
        var state = result.Accepted ? OutgoingMessageState.Sent : result.DeliveryCertain ? OutgoingMessageState.FailedSafe : OutgoingMessageState.DeliveryUncertain;
        using (var c = await db.OpenAsync(ct))
        {
            using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            // COALESCE keeps an earlier provider message id when this attempt returns none.
            // sent_utc is stamped only for Sent. The state is compared as text because Add binds
            // enums by name.
            await Exec(c, t, "UPDATE outgoing_messages SET state=$state,provider_message_id=COALESCE($provider,provider_message_id),sent_utc=CASE WHEN $state='Sent' THEN $utc ELSE sent_utc END,failure_reason=$reason WHERE id=$id", ct, ("$state", state), ("$provider", result.ProviderMessageId), ("$utc", clock.UtcNow), ("$reason", result.Accepted ? null : result.FailureCode ?? "SEND_FAILED"), ("$id", messageId));
            await Exec(c, t, "UPDATE outgoing_attempts SET finished_utc=$utc,outcome=$outcome,reason_code=$reason WHERE id=$id", ct, ("$utc", clock.UtcNow), ("$outcome", state), ("$reason", result.FailureCode), ("$id", attempt));
            // A successful send also resets connection_status to Connected, which clears the
            // mailbox-problem attention item.
            if (result.Accepted) await Exec(c, t, "UPDATE mailbox_configuration SET last_successful_send=$utc,connection_status='Connected',updated_utc=$utc", ct, ("$utc", clock.UtcNow));
            await SetDeliveryState(c, t, messageId, state, result.FailureCode, ct);
            await Audit(c, t, result.Accepted ? "EMAIL_SENT" : "EMAIL_SEND_FAILED", messageId, new { State = state.ToString(), result.FailureCode }, ct);
            await t.CommitAsync(ct);
        }
        // The outcome is already committed when these throw. The caller sees an error while the
        // stored state already reads FailedSafe or DeliveryUncertain.
        if (state == OutgoingMessageState.FailedSafe) throw new InvalidOperationException("The email was not sent. Nothing left your mailbox; check the mailbox connection and try again.");
        if (state == OutgoingMessageState.DeliveryUncertain) throw new InvalidOperationException("Office can't tell whether this email was sent. Check your mailbox's Sent folder before sending it again.");
    }

    /// <summary>
    /// The channel filter restricts this move to WhatsAppManual messages. A message on another
    /// channel is reported as not found.
    /// </summary>
    public Task MarkWhatsAppSentAsync(Guid messageId, CancellationToken ct = default) => MoveAsync(messageId, Unsent, OutgoingMessageState.ManuallySent, "WHATSAPP_MARKED_SENT", "Only an unsent message can be marked as sent.", ct, CommunicationChannel.WhatsAppManual);
    public Task MarkOpenedForSendingAsync(Guid messageId, CancellationToken ct = default) => MoveAsync(messageId, Unsent, OutgoingMessageState.OpenedForSending, "EMAIL_OPENED_FOR_SENDING", "Only an unsent message can be opened for sending.", ct);
    public Task MarkManualSentAsync(Guid messageId, CancellationToken ct = default) => MoveAsync(messageId, Unsent, OutgoingMessageState.ManuallySent, "EMAIL_MARKED_SENT", "Only an unsent message can be marked as sent.", ct);

    /// <summary>An unsent message only; its materialised copies go with it.</summary>
    public async Task DiscardPreparedAsync(Guid messageId, CancellationToken ct = default)
    {
        // The state move runs first and throws for any message outside Unsent, leaving its files
        // untouched. Only after it succeeds are the temp folder and its record removed.
        await MoveAsync(messageId, Unsent, OutgoingMessageState.Discarded, "EMAIL_DISCARDED", "A sent message can't be discarded.", ct);
        using var c = await db.OpenAsync(ct);
        if (await Scalar(c, null, "SELECT directory_token FROM prepared_email_temp WHERE message_id=$id", ct, ("$id", messageId)) is string token)
        {
            var folder = Path.Combine(paths.TempDirectory, PreparedFolderPrefix + token);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            await Exec(c, null, "DELETE FROM prepared_email_temp WHERE message_id=$id", ct, ("$id", messageId));
        }
    }

    // Reading

    /// <summary>The message with a mailto: link; with materialise, decrypted copies of its attachments in a per-message temp folder.</summary>
    public async Task<PreparedEmail> GetPreparedEmailAsync(Guid messageId, bool materialiseAttachments = false, CancellationToken ct = default)
    {
        var message = (await QueryOutgoingCoreAsync("WHERE m.id=$id", 1, ct, ("$id", messageId))).SingleOrDefault() ?? throw new KeyNotFoundException("That message could not be found.");
        var files = await AttachmentRowsAsync(messageId, ct);
        // Each part is percent-escaped, so spaces become %20 and line breaks %0A in the link. A
        // non-email message gets no link.
        var mailto = message.Channel == CommunicationChannel.Email ? $"mailto:{Uri.EscapeDataString(message.To)}?subject={Uri.EscapeDataString(message.Subject)}&body={Uri.EscapeDataString(message.Body)}" : null;
        var materialised = new List<string>();
        // Nothing is written to disk unless copies were asked for and the message has at least one
        // file.
        if (materialiseAttachments && files.Count > 0)
        {
            using var c = await db.OpenAsync(ct);
            // An earlier token is reused so the copies land in the same folder. Otherwise 12
            // random bytes give a new 24-character lowercase hex name.
            var token = await Scalar(c, null, "SELECT directory_token FROM prepared_email_temp WHERE message_id=$id", ct, ("$id", messageId)) as string ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            var folder = Path.Combine(paths.TempDirectory, PreparedFolderPrefix + token);
            Directory.CreateDirectory(folder);
            foreach (var (attachment, name) in files)
            {
                var path = Path.Combine(folder, SafeFileName(name));
                // FileMode.Create overwrites a copy left by an earlier call, and the file is held
                // unshared while it is written.
                await using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) await attachments.DecryptAsync(attachment, output, ct);
                materialised.Add(path);
            }
            // On a repeat call, the stored token and first time are kept, and only
            // last_materialised_utc moves forward.
            await Exec(c, null, "INSERT INTO prepared_email_temp VALUES($id,$token,$utc,$utc) ON CONFLICT(message_id) DO UPDATE SET last_materialised_utc=excluded.last_materialised_utc", ct, ("$id", messageId), ("$token", token), ("$utc", clock.UtcNow));
        }
        return new(message.Id, message.To, message.Subject, message.Body, message.State, mailto, files.Select(x => x.Name).ToList(), materialised);
    }

    /// <summary>
    /// The empty filter returns all messages, newest first, up to the clamped limit.
    /// </summary>
    public Task<IReadOnlyList<OutgoingMessage>> QueryOutgoingAsync(int limit = 500, CancellationToken ct = default) => QueryOutgoingCoreAsync("", limit, ct);

    public async Task<IReadOnlyList<IncomingReply>> QueryIncomingAsync(int limit = 200, CancellationToken ct = default)
    {
        using var c = await db.OpenAsync(ct);
        using var q = c.CreateCommand();
        q.CommandText = "SELECT id,from_encrypted,subject_encrypted,body_encrypted,received_utc,state FROM incoming_messages ORDER BY received_utc DESC LIMIT $limit";
        // The limit is clamped to 1 to 1000, so 0 becomes 1 and 5000 becomes 1000.
        q.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        var rows = new List<IncomingReply>();
        using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Guid.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), N(r, 3) ?? "", DateTimeOffset.Parse(r.GetString(4), CultureInfo.InvariantCulture), r.GetString(5)));
        return rows;
    }

    public async Task<IReadOnlyList<CommunicationTemplate>> QueryTemplatesAsync(CancellationToken ct = default)
    {
        using var c = await db.OpenAsync(ct);
        using var q = c.CreateCommand();
        // Only the current version of each template is joined. Older versions stay stored but are
        // not listed.
        q.CommandText = "SELECT d.id,d.name,d.communication_type,v.subject_encrypted,v.body_encrypted,d.current_version,d.enabled FROM template_definitions d JOIN template_versions v ON v.template_id=d.id AND v.version=d.current_version ORDER BY d.name";
        var rows = new List<CommunicationTemplate>();
        using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new(Guid.Parse(r.GetString(0)), r.GetString(1), Enum.Parse<CommunicationType>(r.GetString(2)), r.GetString(3), r.GetString(4), r.GetInt32(5), r.GetBoolean(6)));
        return rows;
    }

    /// <summary>Saves a new version of the template for this type (creating it the first time) and its enabled flag.</summary>
    public async Task<Guid> SaveTemplateAsync(string name, CommunicationType type, string subject, string body, bool enabled, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(body)) throw new ArgumentException("A template needs a name, a subject and a message.");
        using var c = await db.OpenAsync(ct);
        using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        // There is one template per communication type. A later save for the same type updates
        // that template, even under a new name.
        var existing = await Scalar(c, t, "SELECT id FROM template_definitions WHERE communication_type=$type", ct, ("$type", type)) as string;
        var id = existing is null ? Guid.NewGuid() : Guid.Parse(existing);
        // The new version is one past the current one, so a template at version 3 saves version 4.
        // A new template starts at 1 in both tables.
        var version = existing is null ? 1 : Convert.ToInt32(await Scalar(c, t, "SELECT current_version FROM template_definitions WHERE id=$id", ct, ("$id", id))) + 1;
        if (existing is null) await Exec(c, t, "INSERT INTO template_definitions VALUES($id,$name,$type,$enabled,1)", ct, ("$id", id), ("$name", name.Trim()), ("$type", type), ("$enabled", enabled));
        else await Exec(c, t, "UPDATE template_definitions SET name=$name,enabled=$enabled,current_version=$version WHERE id=$id", ct, ("$name", name.Trim()), ("$enabled", enabled), ("$version", version), ("$id", id));
        // Each save adds a version row, and earlier versions are never changed.
        await Exec(c, t, "INSERT INTO template_versions VALUES($id,$template,$version,$subject,$body,$utc)", ct, ("$id", Guid.NewGuid()), ("$template", id), ("$version", version), ("$subject", subject.Trim()), ("$body", body), ("$utc", clock.UtcNow));
        await Audit(c, t, "TEMPLATE_SAVED", id, new { Type = type.ToString(), Version = version, Enabled = enabled }, ct);
        await t.CommitAsync(ct);
        return id;
    }

    // Due work

    /// <summary>
    /// Turns ready scheduling intents into prepared messages, marks a send interrupted part-way as DeliveryUncertain,
    /// and sends approved (Queued) administrative email when delivery goes direct through a connected mailbox.
    /// </summary>
    public async Task ProcessDueAsync(CancellationToken ct = default)
    {
        // Intents are turned into prepared messages before the semaphore is taken. Each one is
        // guarded by its own idempotency key.
        foreach (var intent in await scheduling.GetReadyIntentsAsync(ct)) await PrepareIntentAsync(intent, ct);
        await sending.WaitAsync(ct);
        try
        {
            // This runs while holding the semaphore, when no send in this service can be in
            // progress. Any row still at 'Sending' was therefore left by an interrupted attempt
            // and becomes DeliveryUncertain.
            using (var c = await db.OpenAsync(ct))
                await Exec(c, null, "UPDATE outgoing_messages SET state='DeliveryUncertain',failure_reason='INTERRUPTED_WHILE_SENDING' WHERE state='Sending'", ct);
            // Nothing is sent unless delivery is DirectMailbox and the mailbox is connected. The
            // interrupted-send marking above happens either way.
            if (await GetDeliveryModeAsync(ct) != EmailDeliveryMode.DirectMailbox || !(await GetMailboxAsync(ct)).Connected) return;
            // Only approved Email messages that are not SalesMarketing and are due now, or have no
            // due time, qualify. The query keeps the 100 most recently created, and these are then
            // sent oldest first.
            var due = (await QueryOutgoingCoreAsync("WHERE m.state='Queued' AND m.channel='Email' AND m.purpose<>'SalesMarketing' AND (m.due_utc IS NULL OR m.due_utc<=$now)", 100, ct, ("$now", clock.UtcNow))).OrderBy(x => x.CreatedUtc);
            foreach (var message in due)
                try { await SendLockedAsync(message.Id, ct); } catch (InvalidOperationException) { }
        }
        finally { sending.Release(); }
    }

    /// <summary>Reads new mail since the stored cursor, keeps replies to sent messages (matched by In-Reply-To/References) and moves the cursor on.</summary>
    public async Task CheckRepliesAsync(CancellationToken ct = default)
    {
        var (config, secret) = await ConnectedMailboxAsync(ct);
        // Reply checking needs a connected mailbox set to monitor replies.
        if (config.Mode != MailboxMode.SendAndMonitor) throw new InvalidOperationException("Reply checking is off for this mailbox. Reconnect it with replies monitored.");
        MailboxSyncCursor cursor;
        using (var c = await db.OpenAsync(ct))
        {
            using var q = c.CreateCommand();
            q.CommandText = "SELECT uid_validity,last_uid,last_checked_utc FROM mailbox_sync_state WHERE mailbox_id=$id";
            q.Parameters.AddWithValue("$id", config.Id);
            using var r = await q.ExecuteReaderAsync(ct);
            // With no cursor row, the check starts from UID validity 0 and last UID 0.
            cursor = await r.ReadAsync(ct) ? new(r.GetInt64(0), r.GetInt64(1), T(r, 2)) : new(0, 0, null);
        }
        // The transport returns the next cursor together with the new envelopes. The cursor is
        // saved only after every envelope is handled. If a failure happens midway, the same mail
        // is read again next time, and the duplicate check below skips what was already stored.
        var (next, envelopes) = await transport.CheckNewAsync(config, secret, cursor, ct);
        foreach (var envelope in envelopes)
        {
            using var c = await db.OpenAsync(ct);
            // Mail already stored under the same provider message id is skipped. This also stops
            // an answer to an offer from being applied twice.
            if (Convert.ToInt64(await Scalar(c, null, "SELECT COUNT(*) FROM incoming_messages WHERE provider_message_id=$id", ct, ("$id", envelope.MessageId))) > 0) continue;
            string? thread = null;
            // In-Reply-To is tried first, then References from last to first, since the last
            // reference is the nearest earlier message. Each id is looked up with and without
            // angle brackets, so either stored form matches.
            foreach (var reference in new[] { envelope.InReplyTo }.Concat(envelope.References.Reverse()).Where(x => !string.IsNullOrWhiteSpace(x)))
                if ((thread = await Scalar(c, null, "SELECT COALESCE(thread_id,'') FROM outgoing_messages WHERE provider_message_id IN ($id,$bracketed)", ct, ("$id", reference!.Trim('<', '>')), ("$bracketed", "<" + reference.Trim('<', '>') + ">")) as string) is not null) break;
            // When the envelope carries no body but has a UID, the body is fetched separately.
            // With neither, it stays null.
            var body = envelope.Body ?? (envelope.Uid is { } uid ? await transport.GetBodyAsync(config, secret, uid, ct) : null);
            using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            var id = Guid.NewGuid();
            // A missing date (DateTimeOffset.MinValue) is replaced by the current time. The
            // References list is stored space-separated.
            await Exec(c, t, "INSERT INTO incoming_messages VALUES($id,$thread,$provider,$inReplyTo,$references,$from,$subject,$body,$utc,$state,$uid)", ct,
                ("$id", id), ("$thread", string.IsNullOrEmpty(thread) ? null : thread), ("$provider", envelope.MessageId), ("$inReplyTo", envelope.InReplyTo), ("$references", string.Join(' ', envelope.References)), ("$from", envelope.From), ("$subject", envelope.Subject), ("$body", body), ("$utc", envelope.Date == DateTimeOffset.MinValue ? clock.UtcNow : envelope.Date), ("$state", thread is null ? "Unmatched" : "Matched"), ("$uid", envelope.Uid));
            await Audit(c, t, "REPLY_RECEIVED", id, new { Matched = thread is not null }, ct);
            await t.CommitAsync(ct);
            // Runs after the reply is committed, for replies on a thread tied to an offer. A yes
            // accepts the offer, a no declines it with a 30-minute span, and anything else leaves
            // it for the user.
            if (!string.IsNullOrEmpty(thread) && await Scalar(c, null, "SELECT offer_id FROM communication_threads WHERE id=$id", ct, ("$id", thread)) is string offer)
                await (ReplyParser.ParseYesNo(body ?? "") switch { ReplyDecision.Yes => scheduling.AcceptOfferAsync(Guid.Parse(offer), ct), ReplyDecision.No => scheduling.DeclineOfferAsync(Guid.Parse(offer), TimeSpan.FromMinutes(30), ct), _ => Task.CompletedTask });
        }
        using (var c = await db.OpenAsync(ct))
        {
            // The cursor and last check time move on only once every envelope has gone through.
            await Exec(c, null, "UPDATE mailbox_sync_state SET uid_validity=$validity,last_uid=$uid,last_checked_utc=$utc WHERE mailbox_id=$id", ct, ("$validity", next.UidValidity), ("$uid", next.LastUid), ("$utc", clock.UtcNow), ("$id", config.Id));
            await Exec(c, null, "UPDATE mailbox_configuration SET last_reply_check=$utc,updated_utc=$utc", ct, ("$utc", clock.UtcNow));
        }
    }

    /// <summary>Failed or uncertain sends, messages waiting for approval, replies from the last week and a mailbox that stopped answering.</summary>
    public async Task<IReadOnlyList<AttentionItem>> GetCommunicationAttentionAsync(CancellationToken ct = default)
    {
        // The mailbox is read before due work runs. The connection-problem item below therefore
        // reflects the status from before this round.
        var mailbox = await GetMailboxAsync(ct);
        if (runDueWork)
        {
            // Due work, plus reply checks for a connected monitored mailbox, run only when enabled
            // for this instance. Their errors other than cancellation are ignored so the attention
            // list still appears.
            try { await ProcessDueAsync(ct); if (mailbox is { Connected: true, Mode: MailboxMode.SendAndMonitor }) await CheckRepliesAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        var items = new List<AttentionItem>();
        // At most 40 messages are listed. Failed or uncertain sends are shown as needing the user;
        // prepared or awaiting messages are shown as work Office can handle once approved.
        foreach (var m in await QueryOutgoingCoreAsync("WHERE m.state IN ('FailedSafe','DeliveryUncertain','Prepared','AwaitingApproval')", 40, ct))
            items.Add(m.State is OutgoingMessageState.FailedSafe or OutgoingMessageState.DeliveryUncertain
                ? new(m.Id, AttentionCategory.NeedsYou, m.State == OutgoingMessageState.FailedSafe ? "Email was not sent" : "Email may not have been sent", $"{m.Subject} · to {m.To}", DepartmentIds.Communications, $"message:{m.Id}", m.Id, "Review Email", "Office never resends an email on its own when delivery is uncertain.")
                : new(m.Id, AttentionCategory.OfficeCanHandle, "Email ready for your approval", $"{m.Subject} · to {m.To}", DepartmentIds.Communications, $"message:{m.Id}", m.Id, "Review Email", "Prepared messages are sent only after you approve them."));
        // Of the 20 newest replies, only those received within the last 7 days are listed. An
        // 8-day-old reply is left out.
        foreach (var reply in (await QueryIncomingAsync(20, ct)).Where(x => clock.UtcNow - x.ReceivedUtc < TimeSpan.FromDays(7)))
            items.Add(new(reply.Id, AttentionCategory.NeedsYou, reply.State == "Matched" ? "Customer replied" : "New email received", $"{reply.From} · {reply.Subject}", DepartmentIds.Communications, $"reply:{reply.Id}", reply.Id, "Read Reply"));
        // A mailbox marked connected, whose last test or send left a status other than
        // 'Connected', is flagged.
        if (mailbox.Connected && mailbox.ConnectionStatus != "Connected")
            items.Add(new(mailbox.Id, AttentionCategory.NeedsYou, "Mailbox connection problem", $"{mailbox.EmailAddress}: {mailbox.ConnectionStatus}.", DepartmentIds.Communications, "communications:mailbox", null, "Check Mailbox"));
        return items;
    }

    // Helpers

    async Task PrepareIntentAsync(CommunicationIntent intent, CancellationToken ct)
    {
        // Everything the message needs is gathered on one connection before any text is built.
        // That covers the customer name, contact details, business name, the appointment or offer
        // start, and the enabled template for this intent kind.
        string? email = null, phone = null, customer = null, business = null, templateSubject = null, templateBody = null; DateTimeOffset? start = null;
        using (var c = await db.OpenAsync(ct))
        {
            if (intent.CustomerId is { } id)
            {
                customer = await Scalar(c, null, "SELECT display_name FROM customer_accounts WHERE id=$id", ct, ("$id", id)) as string;
                // Sorting is_primary descending puts a primary contact first. With none marked
                // primary, any saved one is taken.
                email = await Scalar(c, null, "SELECT display_value FROM customer_contact_methods WHERE account_id=$id AND kind='Email' ORDER BY is_primary DESC LIMIT 1", ct, ("$id", id)) as string;
                phone = await Scalar(c, null, "SELECT display_value FROM customer_contact_methods WHERE account_id=$id AND kind='Phone' ORDER BY is_primary DESC LIMIT 1", ct, ("$id", id)) as string;
            }
            // The trading name is used when set, otherwise the business name.
            business = await Scalar(c, null, "SELECT COALESCE(trading_name,business_name) FROM business_profile LIMIT 1", ct) as string;
            // An appointment's start takes precedence over an offer's slot start. With neither,
            // start stays null and the date and time placeholders fill with empty text.
            var when = intent.AppointmentId is { } appointment ? await Scalar(c, null, "SELECT start_utc FROM appointments WHERE id=$id", ct, ("$id", appointment)) as string
                : intent.OfferId is { } offer ? await Scalar(c, null, "SELECT s.start_utc FROM appointment_offers o JOIN refill_slots s ON s.id=o.slot_id WHERE o.id=$id", ct, ("$id", offer)) as string : null;
            if (when is not null) start = DateTimeOffset.Parse(when, CultureInfo.InvariantCulture);
            using var q = c.CreateCommand();
            q.CommandText = "SELECT v.subject_encrypted,v.body_encrypted FROM template_definitions d JOIN template_versions v ON v.template_id=d.id AND v.version=d.current_version WHERE d.communication_type=$type AND d.enabled=1";
            // The template is found by the intent kind's name. A kind with no same-named enabled
            // template falls back to the built-in text below.
            q.Parameters.AddWithValue("$type", intent.Kind.ToString());
            using var r = await q.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct)) { templateSubject = r.GetString(0); templateBody = r.GetString(1); }
        }
        var local = start?.ToLocalTime();
        // Placeholders are replaced literally, and a missing customer name becomes 'there'. A
        // backslash followed by n becomes a real line break, so templates stored with that escape
        // still break lines. Dates use British English day and month names.
        string Fill(string text) => text.Replace("{CustomerName}", customer ?? "there").Replace("{BusinessName}", business ?? "").Replace("{AppointmentDate}", local?.ToString("dddd d MMMM yyyy", CultureInfo.GetCultureInfo("en-GB")) ?? "").Replace("{AppointmentTime}", local?.ToString("HH:mm") ?? "").Replace("\\n", "\n");
        // An intent kind with no same-named CommunicationType is prepared as GeneralManualEmail.
        var type = Enum.TryParse<CommunicationType>(intent.Kind.ToString(), out var same) ? same : CommunicationType.GeneralManualEmail;
        var subject = templateSubject is null ? (start is null ? "Message from " + (business ?? "us") : $"Your appointment on {local:d MMMM} at {local:HH:mm}") : Fill(templateSubject);
        // Without a template, the body greets the customer and signs off with the business name.
        // The middle is the intent's prepared text, or a cancellation sentence for
        // AppointmentCancelled.
        var body = templateBody is null ? $"Hi {customer ?? "there"},\n\n{(intent.Kind == CommunicationIntentKind.AppointmentCancelled ? $"Your appointment on {local:d MMMM} at {local:HH:mm} has been cancelled." : intent.PreparedText)}\n\nThanks,\n{business}" : Fill(templateBody);
        // Email is used whenever the customer has an address. Otherwise the message is addressed
        // to the phone number, to be sent by hand over WhatsApp.
        var channel = email is not null ? CommunicationChannel.Email : CommunicationChannel.WhatsAppManual;
        // The intent is Consumed unless preparing is refused for no contact, Do Not Contact, an
        // email block or a bad address, which marks it Cancelled instead.
        var state = CommunicationIntentState.Consumed;
        try
        {
            if (email is null && phone is null) throw new InvalidOperationException("No email or phone number is saved for this customer.");
            // The intent id becomes the idempotency key. Preparing the same intent again returns
            // the existing message instead of a copy.
            await PrepareCoreAsync(new(type, CommunicationPurpose.AdministrativeService, channel, email ?? phone!, subject, body, intent.CustomerId, intent.AppointmentId, intent.OfferId, IdempotencyKey: "intent:" + intent.Id), null, ct);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { state = CommunicationIntentState.Cancelled; }
        using var done = await db.OpenAsync(ct);
        // The state is written only while the intent is still Ready, so an intent that has already
        // moved on is left alone.
        await Exec(done, null, "UPDATE prepared_communication_intents SET state=$state WHERE id=$id AND state='Ready'", ct, ("$state", state), ("$id", intent.Id));
    }

    /// <summary>
    /// The check and the change happen in one transaction. A null channel matches any channel; a
    /// given channel that does not match makes the message count as not found.
    /// </summary>
    async Task MoveAsync(Guid id, string[] from, OutgoingMessageState to, string auditType, string refusal, CancellationToken ct, CommunicationChannel? channel = null)
    {
        using var c = await db.OpenAsync(ct);
        using var t = (SqliteTransaction)await c.BeginTransactionAsync(ct);
        var current = await Scalar(c, t, "SELECT state FROM outgoing_messages WHERE id=$id AND ($channel IS NULL OR channel=$channel)", ct, ("$id", id), ("$channel", channel)) as string ?? throw new KeyNotFoundException("That message could not be found.");
        // from holds state names as stored text, so the check is against those exact spellings.
        if (!from.Contains(current)) throw new InvalidOperationException(refusal);
        // sent_utc is stamped only for ManuallySent. Every other move leaves it as it was.
        await Exec(c, t, "UPDATE outgoing_messages SET state=$state,sent_utc=CASE WHEN $state='ManuallySent' THEN $utc ELSE sent_utc END WHERE id=$id", ct, ("$state", to), ("$utc", clock.UtcNow), ("$id", id));
        await SetDeliveryState(c, t, id, to, null, ct);
        await Audit(c, t, auditType, id, new { From = current, To = to.ToString() }, ct);
        await t.CommitAsync(ct);
    }

    async Task<IReadOnlyList<OutgoingMessage>> QueryOutgoingCoreAsync(string where, int limit, CancellationToken ct, params (string, object?)[] args)
    {
        using var c = await db.OpenAsync(ct);
        using var q = c.CreateCommand();
        // The caller's filter is pasted into the SQL text, while its values go in as parameters.
        // The last column joins the message's attachment names with ', '.
        q.CommandText = "SELECT m.id,m.message_type,m.purpose,m.channel,m.to_encrypted,m.subject_encrypted,m.body_encrypted,m.state,m.created_utc,m.due_utc,m.sent_utc,m.idempotency_key,m.customer_id,m.appointment_id,m.offer_id,m.invoice_id,m.quote_id,m.failure_reason,(SELECT group_concat(a.file_name_encrypted,', ') FROM message_attachments a WHERE a.message_id=m.id) FROM outgoing_messages m " + where + " ORDER BY m.created_utc DESC LIMIT $limit";
        Add(q, args);
        q.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        var rows = new List<OutgoingMessage>();
        using var r = await q.ExecuteReaderAsync(ct);
        // Columns are read by position, so this constructor call and the SELECT list must change
        // together. Columns 9 to 18 may be NULL.
        while (await r.ReadAsync(ct))
            rows.Add(new(Guid.Parse(r.GetString(0)), Enum.Parse<CommunicationType>(r.GetString(1)), Enum.Parse<CommunicationPurpose>(r.GetString(2)), Enum.Parse<CommunicationChannel>(r.GetString(3)), r.GetString(4), r.GetString(5), r.GetString(6), Enum.Parse<OutgoingMessageState>(r.GetString(7)), DateTimeOffset.Parse(r.GetString(8), CultureInfo.InvariantCulture), T(r, 9), T(r, 10), N(r, 11) ?? "", G(r, 12), G(r, 13), G(r, 14), G(r, 15), G(r, 16), N(r, 17), N(r, 18)));
        return rows;
    }

    /// <summary>The message's own files, then the PDF of the quote or invoice it belongs to.</summary>
    async Task<List<(Guid Id, string Name)>> AttachmentRowsAsync(Guid messageId, CancellationToken ct)
    {
        var rows = new List<(Guid, string)>();
        using var c = await db.OpenAsync(ct);
        using (var q = c.CreateCommand())
        {
            // rowid order returns files in the order they were attached. Rows without an
            // attachment id are skipped.
            q.CommandText = "SELECT attachment_id,file_name_encrypted FROM message_attachments WHERE message_id=$id AND attachment_id IS NOT NULL ORDER BY rowid";
            q.Parameters.AddWithValue("$id", messageId);
            using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) rows.Add((Guid.Parse(r.GetString(0)), r.GetString(1)));
        }
        using (var q = c.CreateCommand())
        {
            q.CommandText = "SELECT i.pdf_attachment_id,i.number FROM outgoing_messages m JOIN invoices i ON i.id=m.invoice_id WHERE m.id=$id AND i.pdf_attachment_id IS NOT NULL UNION ALL SELECT qu.pdf_attachment_id,qu.number FROM outgoing_messages m JOIN quotes qu ON qu.id=m.quote_id WHERE m.id=$id AND qu.pdf_attachment_id IS NOT NULL";
            q.Parameters.AddWithValue("$id", messageId);
            using var r = await q.ExecuteReaderAsync(ct);
            // A quote or invoice PDF that is already attached by id is not added twice. It is
            // named by its number, such as 1042.pdf, or Document.pdf when the number is missing.
            while (await r.ReadAsync(ct)) { var pdf = Guid.Parse(r.GetString(0)); if (rows.All(x => x.Item1 != pdf)) rows.Add((pdf, (N(r, 1) ?? "Document") + ".pdf")); }
        }
        return rows;
    }

    /// <summary>
    /// Each attachment is fully decrypted into memory. The MIME type comes from the lower-cased
    /// extension, so pack.ZIP is sent as application/zip and an unknown extension as
    /// application/octet-stream.
    /// </summary>
    async Task<IReadOnlyList<EmailAttachmentPayload>> PayloadsAsync(Guid messageId, CancellationToken ct)
    {
        var payloads = new List<EmailAttachmentPayload>();
        foreach (var (id, name) in await AttachmentRowsAsync(messageId, ct))
        {
            using var buffer = new MemoryStream();
            await attachments.DecryptAsync(id, buffer, ct);
            payloads.Add(new(name, Path.GetExtension(name).ToLowerInvariant() switch { ".pdf" => "application/pdf", ".zip" => "application/zip", ".csv" => "text/csv", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => "application/octet-stream" }, buffer.ToArray()));
        }
        return payloads;
    }

    async Task<(MailboxConfiguration Config, string Secret)> ConnectedMailboxAsync(CancellationToken ct)
    {
        var config = await GetMailboxAsync(ct);
        // The secret store is asked only when the mailbox row says Connected. A disconnected
        // mailbox and a missing password both give the same connect-first error.
        var secret = config.Connected ? await secrets.RetrieveAsync(MailboxSecret, ct) : null;
        if (secret is null) throw new InvalidOperationException("Connect your business mailbox in Communications first.");
        return (config, secret);
    }

    async Task SetConnectionStatus(string status, CancellationToken ct)
    {
        using var c = await db.OpenAsync(ct);
        // There is no WHERE clause: this updates the single mailbox row and does nothing when none
        // exists.
        await Exec(c, null, "UPDATE mailbox_configuration SET connection_status=$status,updated_utc=$utc", ct, ("$status", status), ("$utc", clock.UtcNow));
    }

    /// <summary>
    /// One row per message, inserted the first time and overwritten on each later state change.
    /// </summary>
    Task SetDeliveryState(SqliteConnection c, SqliteTransaction t, Guid id, OutgoingMessageState state, string? code, CancellationToken ct) =>
        Exec(c, t, "INSERT INTO delivery_state VALUES($id,$state,$utc,$code) ON CONFLICT(message_id) DO UPDATE SET state=excluded.state,updated_utc=excluded.updated_utc,detail_code=excluded.detail_code", ct, ("$id", id), ("$state", state), ("$utc", clock.UtcNow), ("$code", code));

    /// <summary>
    /// Runs on the caller's connection and transaction, so the audit event commits or rolls back
    /// with the change it records. CreateMacAsync is given the event id, round-trip time text,
    /// event type, entity and metadata JSON. It returns the sequence, the previous MAC and the new
    /// MAC that are stored alongside them.
    /// </summary>
    async Task Audit(SqliteConnection c, SqliteTransaction t, string type, Guid entity, object metadata, CancellationToken ct)
    {
        string id = Guid.NewGuid().ToString(), utc = clock.UtcNow.ToString("O"), json = JsonSerializer.Serialize(metadata);
        var integrity = await audit.CreateMacAsync(c, t, id, utc, type, entity.ToString(), json, ct);
        await Exec(c, t, "INSERT INTO audit_events(id,occurred_utc,event_type,entity_reference,safe_metadata,sequence,integrity_version,previous_mac,event_mac) VALUES($id,$utc,$type,$entity,$json,$sequence,1,$previous,$mac)", ct, ("$id", id), ("$utc", utc), ("$type", type), ("$entity", entity.ToString()), ("$json", json), ("$sequence", integrity.Sequence), ("$previous", integrity.Previous), ("$mac", integrity.Mac));
    }

    /// <summary>
    /// Characters not allowed in file names become underscores and the result is trimmed, so 'Q1/Q2
    /// pack.zip' becomes 'Q1_Q2 pack.zip'. An empty result becomes Attachment.
    /// </summary>
    static string SafeFileName(string name) { var invalid = Path.GetInvalidFileNameChars(); var clean = new string(name.Select(x => invalid.Contains(x) ? '_' : x).ToArray()).Trim(); return clean.Length == 0 ? "Attachment" : clean; }
    static async Task<int> Exec(SqliteConnection c, SqliteTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) { using var q = c.CreateCommand(); q.Transaction = t; q.CommandText = sql; Add(q, args); return await q.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// A NULL value and no row at all both come back as null, so callers treat a missing row and a
    /// NULL column alike.
    /// </summary>
    static async Task<object?> Scalar(SqliteConnection c, SqliteTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) { using var q = c.CreateCommand(); q.Transaction = t; q.CommandText = sql; Add(q, args); var value = await q.ExecuteScalarAsync(ct); return value is DBNull ? null : value; }
    /// <summary>
    /// Dates become round-trip 'O' text, enums their names and bools 1 or 0. This is why the SQL
    /// above compares states and flags against text and 1.
    /// </summary>
    static void Add(SqliteCommand q, params (string, object?)[] args) { foreach (var (n, v) in args) q.Parameters.AddWithValue(n, v switch { null => DBNull.Value, DateTimeOffset d => d.ToString("O"), Enum e => e.ToString(), bool b => b ? 1 : 0, _ => v }); }
    static string? N(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    static Guid? G(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Guid.Parse(r.GetString(i));
    /// <summary>
    /// Timestamps are parsed with the invariant culture to match the 'O' text that Add writes.
    /// </summary>
    static DateTimeOffset? T(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : DateTimeOffset.Parse(r.GetString(i), CultureInfo.InvariantCulture);
}
