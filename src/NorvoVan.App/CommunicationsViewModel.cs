using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using NorvoVan.Core;

namespace NorvoVan.App;

/// <summary>Communications: messages (tab 0), replies (1), templates (2) and the business mailbox (3).</summary>
public sealed class CommunicationsViewModel : ViewModelBase
{
    private readonly ICommunicationService service;
    private int selectedTab;
    private string message = "";
    private OutgoingMessage? selectedMessage;
    private IncomingReply? selectedReply;
    private CommunicationTemplate? selectedTemplate;
    private MailboxConfiguration? mailbox;

    public CommunicationsViewModel(ICommunicationService service) => this.service = service;

    public int SelectedTab { get => selectedTab; set => Set(ref selectedTab, value); }
    public string Message { get => message; private set => Set(ref message, value); }
    public ObservableCollection<OutgoingMessage> Messages { get; } = [];
    public ObservableCollection<IncomingReply> Replies { get; } = [];
    public ObservableCollection<CommunicationTemplate> Templates { get; } = [];
    public OutgoingMessage? SelectedMessage { get => selectedMessage; set => Set(ref selectedMessage, value); }
    public IncomingReply? SelectedReply { get => selectedReply; set => Set(ref selectedReply, value); }
    public CommunicationTemplate? SelectedTemplate
    {
        get => selectedTemplate;
        // A null selection leaves the editor fields unchanged; NewTemplateCommand clears them
        // itself.
        set { if (Set(ref selectedTemplate, value) && value is not null) { TemplateName = value.Name; TemplateType = value.Type; TemplateSubject = value.Subject; TemplateBody = value.Body; TemplateEnabled = value.Enabled; } }
    }

    // Template editor
    public CommunicationType[] TemplateTypes => Enum.GetValues<CommunicationType>();
    public string TemplateName { get; set => Set(ref field, value); } = "";
    public CommunicationType TemplateType { get; set => Set(ref field, value); }
    public string TemplateSubject { get; set => Set(ref field, value); } = "";
    public string TemplateBody { get; set => Set(ref field, value); } = "";
    public bool TemplateEnabled { get; set => Set(ref field, value); } = true;

    // Mailbox
    public MailboxConfiguration? Mailbox { get => mailbox; private set { if (Set(ref mailbox, value)) Changed(nameof(MailboxStatus)); } }
    public string MailboxStatus => Mailbox is { Connected: true } m ? $"{m.EmailAddress} — {m.ConnectionStatus}" : "No mailbox connected.";
    public MailProvider[] Providers => Enum.GetValues<MailProvider>();
    public MailboxMode[] Modes => Enum.GetValues<MailboxMode>();
    public TransportSecurity[] Securities => Enum.GetValues<TransportSecurity>();
    public AdminAutomationMode[] AutomationModes => Enum.GetValues<AdminAutomationMode>();
    public EmailDeliveryMode[] DeliveryModes => Enum.GetValues<EmailDeliveryMode>();
    public MailProvider Provider { get; set => Set(ref field, value); } = MailProvider.OtherImapSmtp;
    public MailboxMode Mode { get; set => Set(ref field, value); } = MailboxMode.SendAndMonitor;
    public string EmailAddress { get; set => Set(ref field, value); } = "";
    public string DisplayName { get; set => Set(ref field, value); } = "";
    public string IncomingServer { get; set => Set(ref field, value); } = "";
    public int IncomingPort { get; set => Set(ref field, value); } = 993;
    public TransportSecurity IncomingSecurity { get; set => Set(ref field, value); }
    public string OutgoingServer { get; set => Set(ref field, value); } = "";
    public int OutgoingPort { get; set => Set(ref field, value); } = 465;
    public TransportSecurity OutgoingSecurity { get; set => Set(ref field, value); }
    public string Username { get; set => Set(ref field, value); } = "";
    public string Password { get; set => Set(ref field, value); } = "";
    public AdminAutomationMode AutomationMode { get; set => Set(ref field, value); } = AdminAutomationMode.AskMe;
    public EmailDeliveryMode DeliveryMode { get; set => Set(ref field, value); } = EmailDeliveryMode.NormalEmail;

    public ICommand RefreshCommand => new RelayCommand(async _ => await Run(RefreshAsync));
    public ICommand ConnectCommand => new RelayCommand(async _ => await Run(async () =>
    {
        await service.ConnectAsync(new MailboxSetup(Provider, Mode, EmailAddress, DisplayName, IncomingServer, IncomingPort, IncomingSecurity, OutgoingServer, OutgoingPort, OutgoingSecurity, Username, Password, AutomationMode));
        // Resetting Password to empty also clears the PasswordBox through the view's handler.
        Password = ""; await RefreshAsync(); Message = "Mailbox connected. Your password is kept protected on this PC.";
    }));
    /// <summary>
    /// Refreshes even on failure so the shown connection status stays current.
    /// </summary>
    public ICommand TestConnectionCommand => new RelayCommand(async _ => await Run(async () => { try { await service.TestConnectionAsync(); Message = "Your mailbox is answering."; } finally { await RefreshAsync(); } }));
    public ICommand DisconnectCommand => new RelayCommand(async _ => await Run(async () =>
    {
        if (MessageBox.Show("Disconnect this mailbox? Office will stop sending and checking replies.", "Mailbox", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await service.DisconnectAsync(); await RefreshAsync(); Message = "Mailbox disconnected and its password removed.";
    }));
    public ICommand SaveDeliveryModeCommand => new RelayCommand(async _ => await Run(async () => { await service.SetDeliveryModeAsync(DeliveryMode); Message = "Delivery setting saved."; }));
    public ICommand ApproveCommand => new RelayCommand(async _ => await OnMessage(id => service.ApproveAsync(id), "Approved. It will be sent when you send it now, or automatically if direct sending is on."));
    public ICommand SendNowCommand => new RelayCommand(async _ => await OnMessage(id => service.SendNowAsync(id), "Email sent."));
    public ICommand OpenInMailCommand => new RelayCommand(async _ => await OnMessage(async id =>
    {
        var prepared = await service.GetPreparedEmailAsync(id, true);
        if (prepared.MailtoUri is null) throw new InvalidOperationException("This message isn't an email. Copy it and send it yourself.");
        Process.Start(new ProcessStartInfo(prepared.MailtoUri) { UseShellExecute = true });
        // Opens the folder of the first materialised attachment so the user can attach the files
        // by hand.
        if (prepared.MaterialisedPaths.Count > 0) Process.Start(new ProcessStartInfo(Path.GetDirectoryName(prepared.MaterialisedPaths[0])!) { UseShellExecute = true });
        await service.MarkOpenedForSendingAsync(id);
    }, "Opened in your email program. Attach the files from the folder shown, send it, then mark it as sent."));
    public ICommand MarkSentCommand => new RelayCommand(async _ => await OnMessage(id => service.MarkManualSentAsync(id), "Marked as sent by you."));
    public ICommand MarkWhatsAppSentCommand => new RelayCommand(async _ => await OnMessage(id => service.MarkWhatsAppSentAsync(id), "Marked as sent on WhatsApp."));
    public ICommand CopyTextCommand => new RelayCommand(_ => { if (SelectedMessage is { } m) { Clipboard.SetText(m.Body); Message = "Message text copied."; } });
    public ICommand DiscardCommand => new RelayCommand(async _ =>
    {
        // With nothing selected the confirmation is skipped and OnMessage reports "Choose a
        // message first."
        if (SelectedMessage is null || MessageBox.Show("Discard this prepared message?", "Discard", MessageBoxButton.YesNo) == MessageBoxResult.Yes) await OnMessage(id => service.DiscardPreparedAsync(id), "Message discarded.");
    });
    public ICommand CheckRepliesCommand => new RelayCommand(async _ => await Run(async () => { await service.CheckRepliesAsync(); await RefreshAsync(); SelectedTab = 1; Message = "Replies checked."; }));
    public ICommand ProcessDueCommand => new RelayCommand(async _ => await Run(async () => { await service.ProcessDueAsync(); await RefreshAsync(); Message = "Due messages prepared and approved email sent."; }));
    public ICommand NewTemplateCommand => new RelayCommand(_ => { SelectedTemplate = null; TemplateName = TemplateSubject = TemplateBody = ""; TemplateEnabled = true; });
    public ICommand SaveTemplateCommand => new RelayCommand(async _ => await Run(async () => { await service.SaveTemplateAsync(TemplateName, TemplateType, TemplateSubject, TemplateBody, TemplateEnabled); await RefreshAsync(); Message = "Template saved as a new version."; }));

    public Task InitializeAsync() => Run(RefreshAsync);

    private async Task RefreshAsync()
    {
        // Fill replaces the items, so the selections are restored by Id afterwards.
        var selectedMessageId = SelectedMessage?.Id; var selectedReplyId = SelectedReply?.Id;
        Fill(Messages, await service.QueryOutgoingAsync());
        Fill(Replies, await service.QueryIncomingAsync());
        Fill(Templates, await service.QueryTemplatesAsync());
        SelectedMessage = Messages.FirstOrDefault(x => x.Id == selectedMessageId);
        SelectedReply = Replies.FirstOrDefault(x => x.Id == selectedReplyId);
        Mailbox = await service.GetMailboxAsync();
        // The editor is filled from the saved mailbox only when it is connected; Password is never
        // loaded back.
        if (Mailbox.Connected)
        {
            Provider = Mailbox.Provider; Mode = Mailbox.Mode; EmailAddress = Mailbox.EmailAddress; DisplayName = Mailbox.DisplayName; Username = Mailbox.Username;
            IncomingServer = Mailbox.IncomingServer; IncomingPort = Mailbox.IncomingPort; IncomingSecurity = Mailbox.IncomingSecurity;
            OutgoingServer = Mailbox.OutgoingServer; OutgoingPort = Mailbox.OutgoingPort; OutgoingSecurity = Mailbox.OutgoingSecurity; AutomationMode = Mailbox.AutomationMode;
        }
        DeliveryMode = await service.GetDeliveryModeAsync();
    }

    /// <summary>
    /// Refreshes in finally and reselects by Id, so the list reflects the outcome even when the
    /// action throws.
    /// </summary>
    private Task OnMessage(Func<Guid, Task> action, string done) => Run(async () =>
    {
        var id = SelectedMessage?.Id ?? throw new InvalidOperationException("Choose a message first.");
        try { await action(id); Message = done; }
        finally { await RefreshAsync(); SelectedMessage = Messages.FirstOrDefault(x => x.Id == id); }
    });

    /// <summary>
    /// Turns any exception into the Message text instead of letting it reach the dispatcher.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { Message = ex.Message; }
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> rows) { target.Clear(); foreach (var row in rows) target.Add(row); }
}
