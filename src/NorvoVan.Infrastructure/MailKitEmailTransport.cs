/*
 * Carries mail over MailKit, using SMTP to test and send and IMAP to test, list new inbox messages
 * and read one body. Each method opens its own client, connects with the configured security mode,
 * authenticates with the given secret and disconnects, so calls share no connection state.
 * CheckNewAsync takes a sync cursor and returns an updated one for the next check, and the UIDs in
 * its envelopes are what GetBodyAsync accepts.
 */
using NorvoVan.Core;
using MailKit;
using MailKit.Net.Imap; using MailKit.Net.Smtp;
using MailKit.Search; using MimeKit; using MimeKit.Utils;
namespace NorvoVan.Infrastructure;
public sealed class MailKitEmailTransport : IEmailTransport {
 /// <summary>
 /// Any value other than SslTls maps to StartTls, so no mode connects without encryption.
 /// </summary>
 static MailKit.Security.SecureSocketOptions Security(TransportSecurity value)=>value==TransportSecurity.SslTls?MailKit.Security.SecureSocketOptions.SslOnConnect:MailKit.Security.SecureSocketOptions.StartTls;
 public async Task TestAsync(MailboxConfiguration c,string secret,bool includeIncoming,CancellationToken ct=default){
  using(var smtp=new SmtpClient()){await smtp.ConnectAsync(c.OutgoingServer,c.OutgoingPort,Security(c.OutgoingSecurity),ct); await smtp.AuthenticateAsync(c.Username,secret,ct); await smtp.DisconnectAsync(true,ct);}
  // The IMAP check runs only after the SMTP check passed, since an SMTP failure throws before this
  // line.
  if(includeIncoming){using var imap=new ImapClient(); await imap.ConnectAsync(c.IncomingServer,c.IncomingPort,Security(c.IncomingSecurity),ct); await imap.AuthenticateAsync(c.Username,secret,ct); await imap.DisconnectAsync(true,ct);}
 }
 public async Task<SendResult> SendAsync(MailboxConfiguration c,string secret,OutgoingMessage message,IReadOnlyList<EmailAttachmentPayload> attachments,CancellationToken ct=default){
  using var smtp=new SmtpClient(); bool accepted=false;
  try{await smtp.ConnectAsync(c.OutgoingServer,c.OutgoingPort,Security(c.OutgoingSecurity),ct); await smtp.AuthenticateAsync(c.Username,secret,ct);
   var mime=new MimeMessage(); mime.From.Add(new MailboxAddress(c.DisplayName,c.EmailAddress)); mime.To.Add(MailboxAddress.Parse(message.To)); mime.Subject=message.Subject; mime.MessageId=MimeUtils.GenerateMessageId(); var b=new BodyBuilder{TextBody=message.Body}; foreach(var a in attachments)b.Attachments.Add(a.FileName,a.Content,ContentType.Parse(a.ContentType)); mime.Body=b.ToMessageBody();
   // The flag is set just before SendAsync because a failure from here on may come after the
   // server took the message; a cancellation then reports a lost connection instead of a plain
   // error.
   accepted=true; await smtp.SendAsync(mime,ct); await smtp.DisconnectAsync(true,ct);
   return new(true,true,mime.MessageId,null);
  }catch(OperationCanceledException) when(accepted){return new(false,false,null,"CONNECTION_LOST_AFTER_SEND_STARTED");}
  catch(Exception ex){return new(false,!accepted,null,ex.GetType().Name.ToUpperInvariant());}
 }
 public async Task<(MailboxSyncCursor Cursor,IReadOnlyList<IncomingEnvelope> Envelopes)> CheckNewAsync(MailboxConfiguration c,string secret,MailboxSyncCursor cursor,CancellationToken ct=default){
  using var imap=new ImapClient(); await imap.ConnectAsync(c.IncomingServer,c.IncomingPort,Security(c.IncomingSecurity),ct); await imap.AuthenticateAsync(c.Username,secret,ct); await imap.Inbox.OpenAsync(FolderAccess.ReadOnly,ct);
  // A changed UIDVALIDITY means earlier UIDs no longer name the same messages, so the scan
  // restarts at UID 1.
  var uidValidity=imap.Inbox.UidValidity; var from=uidValidity==cursor.UidValidity?cursor.LastUid+1:1; var values=new List<IncomingEnvelope>();
  if(imap.Inbox.Count>0 && from<=uint.MaxValue)
  {
   // An IMAP range n:* can still match the highest existing UID when it is below n, so results are
   // filtered by from again.
   UniqueIdRange range=new(new UniqueId((uint)from),UniqueId.MaxValue); var ids=(await imap.Inbox.SearchAsync(SearchQuery.Uids(range),ct)).Where(x=>x.Id>=from).ToList();
   if(ids.Count>0){var fetched=await imap.Inbox.FetchAsync(ids,MessageSummaryItems.Envelope|MessageSummaryItems.References|MessageSummaryItems.UniqueId,ct); foreach(var summary in fetched){
    var env=summary.Envelope; if(string.IsNullOrWhiteSpace(env?.MessageId))continue;
    values.Add(new(env.MessageId,env.InReplyTo,summary.References?.ToList()??[],env.From?.Mailboxes.FirstOrDefault()?.Address??"",env.To?.Mailboxes.FirstOrDefault()?.Address??"",env.Subject??"",env.Date??DateTimeOffset.MinValue,null,summary.UniqueId.Id));}}}
  await imap.DisconnectAsync(true,ct);
  // With nothing new, lastUid stays at from-1, e.g. LastUid 40 with unchanged validity gives from
  // 41 and keeps 40.
  var lastUid=values.Count==0?from-1:values.Max(x=>x.Uid??0); return (new((long)uidValidity,lastUid,DateTimeOffset.UtcNow),values);
 }
 /// <summary>
 /// Fetches the whole message by UID in read-only mode and returns its text part, or an empty
 /// string when it has none.
 /// </summary>
 public async Task<string> GetBodyAsync(MailboxConfiguration c,string secret,long uid,CancellationToken ct=default){using var imap=new ImapClient(); await imap.ConnectAsync(c.IncomingServer,c.IncomingPort,Security(c.IncomingSecurity),ct); await imap.AuthenticateAsync(c.Username,secret,ct); await imap.Inbox.OpenAsync(FolderAccess.ReadOnly,ct); var message=await imap.Inbox.GetMessageAsync(new UniqueId((uint)uid),ct); await imap.DisconnectAsync(true,ct); return message.TextBody??string.Empty;}
}
