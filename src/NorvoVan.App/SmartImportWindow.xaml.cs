/*
 * Lets the user queue photos or documents and review them one at a time before anything is saved.
 * Files from the open dialog or a drop go into a queue, and each is read locally, then checked
 * against existing records. It is then shown either as a grid of customer rows or as a single
 * editable form. A non-null source means a document is on screen. The busy flag stops reads and
 * saves from overlapping. Confirming commits the reviewed values and rejecting discards them, and
 * either one moves on to the next queued file.
 */
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media;
using NorvoVan.Infrastructure;
using NorvoVan.Core;
using System.Globalization;
using System.Diagnostics;
namespace NorvoVan.App;
public partial class SmartImportWindow : Window
{
  private readonly SmartImportService imports;
  private readonly SmartDocumentReader reader;
  private string? source;
  private SmartImportReview? review;
  private SmartImportProposal? proposal;
  private readonly Queue<string> pending = new();
  private bool busy;
  private readonly List<BatchRow> batchRows = [];
  /// <summary>
  /// A null Id together with CreateNew or Skip means no existing customer is linked. Only
  /// UseExisting choices carry a candidate's Id.
  /// </summary>
  private sealed record MatchChoice(Guid? Id,string Label,SmartCustomerBatchAction Action=SmartCustomerBatchAction.CreateNew);
  /// <summary>
  /// Editable copy of one proposed customer record, bound to the batch grid. Values that were not
  /// found become empty strings so the grid cells can be edited.
  /// </summary>
  private sealed class BatchRow
  {
    public BatchRow(SmartCustomerRecordProposal proposal)
    {
      SourceRow=proposal.SourceRow;
      Name=proposal.Name.Value??"";
      BusinessName=proposal.BusinessName.Value??"";
      Email=proposal.Email.Value??"";
      Phone=proposal.Phone.Value??"";
      Address=proposal.Address.Value??"";
      Postcode=proposal.Postcode.Value??"";
      Choices=[];
    }
    public int SourceRow{get;}
    public string Name{get;set;}
    public string BusinessName{get;set;}
    public string Email{get;set;}
    public string Phone{get;set;}
    public string Address{get;set;}
    public string Postcode{get;set;}
    public List<MatchChoice> Choices{get;}
    public MatchChoice? Choice{get;set;}
    /// <summary>
    /// Throws when no choice was made. Rows that have suggested matches start with no choice, so
    /// the user must pick one before the list can be committed.
    /// </summary>
    public SmartCustomerBatchDecision Decision()=>new(
      SourceRow,
      (Choice??throw new InvalidOperationException($"Choose a decision for row {SourceRow}.")).Action,
      Choice.Id,
      Name,
      BusinessName,
      Email,
      Phone,
      Address,
      Postcode);
  }
  public SmartImportWindow(SmartImportService imports,IReceiptOcrEngine ocr)
  {
    InitializeComponent();
    this.imports=imports;
    reader=new(ocr);
    Kind.SelectedIndex=0;
    // Until a document is loaded, the form offers only the create-new option.
    CustomerMatch.Items.Add(new MatchChoice(null,"Create new customer"));
    CustomerMatch.SelectedIndex=0;
    AllowDrop=true;
    Drop+=OnDrop;
  }
  private async void Choose_Click(object sender,RoutedEventArgs e)
  {
    var dialog=new OpenFileDialog
    {
      Filter="Supported documents|*.jpg;*.jpeg;*.png;*.pdf;*.webp",
      Multiselect=true,
      CheckFileExists=true,
      Title="Import from photo or document — read locally"
    };
    if(dialog.ShowDialog(this)!=true){return;}
    foreach(var f in dialog.FileNames){pending.Enqueue(f);}
    // Starts reading only when no document is on screen. Otherwise the files wait until the
    // current one is confirmed or rejected.
    if(source==null)
    {
      await NextAsync();
    }
    else
    {
      Status.Text=$"{pending.Count} file(s) waiting. Confirm or reject this document first.";
    }
  }
  private async void OnDrop(object sender,DragEventArgs e)
  {
    // Drops that carry no files are ignored.
    if(!e.Data.GetDataPresent(DataFormats.FileDrop))
{
    return;
}
foreach(var f in (string[])e.Data.GetData(DataFormats.FileDrop)!){pending.Enqueue(f);}
    if(source==null)
    {
      await NextAsync();
    }
    else
    {
      Status.Text=$"{pending.Count} file(s) waiting. Confirm or reject this document first.";
    }
  }
  private async Task NextAsync()
  {
    // The busy check stops a second read from starting while one is running.
    if(busy||pending.Count==0){return;}
    busy=true;
    Confirm.IsEnabled=false;
    source=pending.Dequeue();
    // Clearing review first means that if the read fails, Confirm_Click returns early instead of
    // saving stale results.
    review=null;
    SourceName.Text=Path.GetFileName(source);
    Status.Text="Analysing locally…";
Warning.Text=""
;
    try
    {
      var read=await reader.ReadDetailedAsync(source);
      proposal=read.Single;
      review=await imports.ReviewAsync(source,proposal);
      batchRows.Clear();
      // The batch grid is used only when the reader found a clear customer list and the single
      // proposal is not a quote or invoice.
      if(read.Batch.IsClear
        && !(proposal.Kind==SmartDocumentKind.Quote || proposal.Kind==SmartDocumentKind.Invoice))
      {
        foreach(var record in read.Batch.Customers)
        {
          var row=new BatchRow(record);
          row.Choices.Add(new(null,"Create new customer",SmartCustomerBatchAction.CreateNew));
          row.Choices.Add(new(null,"Skip this row",SmartCustomerBatchAction.Skip));
          // Placeholder marked NotFound for the invoice fields, so that each row is reviewed as a
          // customer-only proposal.
          var sourceField=new SmartField(null,SuggestedFieldQuality.NotFound,null);
          var candidateProposal=new SmartImportProposal(
            SmartDocumentKind.Customer,
            record.Name,
            record.BusinessName,
            record.Email,
            record.Phone,
            record.Address,
            record.Postcode,
            sourceField,
            sourceField,
            sourceField,
            sourceField,
            sourceField,
            sourceField,
            Array.Empty<DocumentLine>(),
            null,
            Array.Empty<string>());
          // Each row is matched against existing customers on its own, using the same source file.
          var rowReview=await imports.ReviewAsync(source,candidateProposal);
          foreach(var candidate in rowReview.Customers)
          {
            row.Choices.Add(new(candidate.Id,$"Use existing: {candidate.Name} — {candidate.Reason}",SmartCustomerBatchAction.UseExisting));
          }
          // Rows with no candidates default to Create new. Rows with candidates are left unchosen
          // so that a possible duplicate is never created silently.
          row.Choice=rowReview.Customers.Count==0?row.Choices[0]:null;
          batchRows.Add(row);
        }
        // Resetting to null forces the grid to rebind, because batchRows is the same list instance
        // each time.
        BatchGrid.ItemsSource=null;
        BatchGrid.ItemsSource=batchRows;
        BatchHeading.Text=$"{batchRows.Count} customer records found";
        BatchPanel.Visibility=Visibility.Visible;
        SinglePanel.Visibility=Visibility.Collapsed;
        // An earlier import of the same document takes priority over the missing-choice reminder.
        Warning.Text=review.AlreadyImported
          ?"This exact source document was already imported."
          :batchRows.Any(x=>x.Choice==null)
            ?"Choose an existing customer or explicitly choose Create new for every suggested match."
            :"";
        Status.Text=$"Review each customer separately. {pending.Count} file(s) waiting.";
        Confirm.Content="Confirm customer list";
        Confirm.IsEnabled=!review.AlreadyImported;
      }
      else
      {
        BatchPanel.Visibility=Visibility.Collapsed;
        SinglePanel.Visibility=Visibility.Visible;
        Confirm.Content="Confirm import";
        // Index 0 is Customer, 1 is Quote and 2 is Invoice. Confirm_Click maps the indexes back
        // the same way.
        Kind.SelectedIndex=proposal.Kind switch
        {
          SmartDocumentKind.Quote=>1,
          SmartDocumentKind.Invoice=>2,
          _=>0
        };
      Put(CustomerName,proposal.CustomerName);Put(BusinessName,proposal.BusinessName);Put(Email,proposal.Email);
      Put(Phone,proposal.Phone);Put(Address,proposal.Address);Put(Postcode,proposal.Postcode);
      Put(InvoiceNumber,proposal.InvoiceNumber);Put(InvoiceDate,proposal.InvoiceDate);Put(DueDate,proposal.DueDate);
      Put(Subtotal,proposal.Subtotal);Put(Vat,proposal.Vat);Put(Total,proposal.Total);
      // Each line is written as "description | quantity | unit price | VAT code", the same
      // four-part format that ReadLines parses back.
      Lines.Text=string.Join(Environment.NewLine,proposal.Lines.Select(x=>$"{x.Description} | {x.Quantity.ToString(CultureInfo.InvariantCulture)} | {x.UnitPrice.ToString("0.00",CultureInfo.InvariantCulture)} | {x.VatCode}"));
      CustomerMatch.Items.Clear();CustomerMatch.Items.Add(new MatchChoice(null,"Create new customer"));
      foreach(var c in review.Customers){CustomerMatch.Items.Add(new MatchChoice(c.Id,$"{c.Name} — {c.Reason}"));}
      // When candidates exist, index -1 leaves nothing selected, so Confirm_Click refuses to save
      // until the user picks one.
      CustomerMatch.SelectedIndex=review.Customers.Count>0?-1:0;
      Warning.Text=string.Join(Environment.NewLine,proposal.Warnings.Concat(review.InvoiceWarnings).Concat(review.Customers.Count>0?new[]{"Choose a possible existing customer or explicitly choose Create new customer."}:[]));
      PaymentEvidence.Text=proposal.PaymentEvidence==null
        ?"No confirmed payment evidence was found. No payment will be created."
        :"The document may mention payment. Smart Import does not create a payment; check it separately in Money & Records.";
      Status.Text=$"Review every field. {pending.Count} file(s) waiting. Yellow fields need checking; pink fields were not found.";
      Confirm.IsEnabled=!review.AlreadyImported;
      }
    }
    catch(InvalidOperationException ex)
    {
      review=null;
      Warning.Text=ex.Message;
      Status.Text=$"{pending.Count} file(s) waiting.";
    }
    catch(Exception)
    {
      review=null;
      Warning.Text="We couldn't confidently read this document. Try using a clearer photo, make sure the whole document is visible, or enter the details manually.";
      Status.Text=$"{pending.Count} file(s) waiting.";
    }
    finally{busy=false;}
  }
  /// <summary>
  /// Shows a suggested value with a colour for its quality: green when it looks good, pink when not
  /// found, yellow otherwise. The tooltip shows the evidence when there is any.
  /// </summary>
  private static void Put(TextBox box,SmartField field)
  {
    box.Text=field.Value??"";
    box.ToolTip=field.Evidence??(field.Quality==SuggestedFieldQuality.NotFound?"Not found in document":"Check against the source document");
    box.Background=field.Quality switch
    {
      SuggestedFieldQuality.LooksGood=>Brushes.Honeydew,
      SuggestedFieldQuality.NotFound=>Brushes.MistyRose,
      _=>Brushes.LightYellow
    };
  }
  /// <summary>
  /// Blank or whitespace-only text becomes null. Any other text is trimmed.
  /// </summary>
  private static string? Optional(TextBox box)=>string.IsNullOrWhiteSpace(box.Text)?null:box.Text.Trim();
  /// <summary>
  /// Accepts only a four-digit year, then a two-digit month and a two-digit day, separated by
  /// hyphens. An empty box gives null and any other format throws.
  /// </summary>
  private static DateOnly? ReadDate(TextBox box)
  {
    var text=Optional(box);
    if(text==null){return null;}
    if(!DateOnly.TryParseExact(text,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var value))
    {
      throw new InvalidOperationException($"Check the date in {box.Name}; use yyyy-mm-dd.");
    }
    return value;
  }
  /// <summary>
  /// Uses UK number rules, so "1,250.50" reads as 1250.50. Negative amounts throw. An empty box
  /// gives null.
  /// </summary>
  private static decimal? ReadMoney(TextBox box)
  {
    var text=Optional(box);
    if(text==null){return null;}
    if(!decimal.TryParse(text,NumberStyles.Number,CultureInfo.GetCultureInfo("en-GB"),out var value) || value<0)
{
    throw new InvalidOperationException($"Check the amount in {box.Name}.");
}
return value;
  }
  private static IReadOnlyList<DocumentLine> ReadLines(string text)
  {
    var result=new List<DocumentLine>();
    // Blank lines are dropped. Every other line must parse, or the whole set is rejected.
    foreach(var raw in text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries))
    {
      var parts=raw.Split('|',StringSplitOptions.None).Select(x=>x.Trim()).ToArray();
      // For example, "Paint | 2 | 15.50 | X" splits into four trimmed parts. It is rejected unless
      // X names a VatCode value, matched without regard to case.
      if(parts.Length!=4
        || string.IsNullOrWhiteSpace(parts[0])
        || !decimal.TryParse(parts[1],NumberStyles.Number,CultureInfo.GetCultureInfo("en-GB"),out var quantity)
        || !decimal.TryParse(parts[2],NumberStyles.Number,CultureInfo.GetCultureInfo("en-GB"),out var price)
        || !Enum.TryParse<VatCode>(parts[3],true,out var code))
      {
        throw new InvalidOperationException("Check each invoice line: description | quantity | unit price | VAT code.");
      }
      // Every imported line gets the unit "item".
      result.Add(new(parts[0],quantity,"item",price,code));
    }
    return result;
  }
  private async void Confirm_Click(object sender,RoutedEventArgs e)
  {
    // Does nothing unless a document has been read and reviewed successfully.
    if(busy || source==null || review==null){return;}
    try
    {
      if(batchRows.Count>0)
      {
        // Commits the cell edit and then the row edit, so that text still being typed reaches its
        // BatchRow before the decisions are built.
        BatchGrid.CommitEdit(DataGridEditingUnit.Cell,true);
        BatchGrid.CommitEdit(DataGridEditingUnit.Row,true);
        // Decisions are built before busy is set, so a row with no choice throws with busy still
        // false.
        var decisions=batchRows.Select(x=>x.Decision()).ToList();
        busy=true;
        Confirm.IsEnabled=false;
        Status.Text="Saving reviewed customer list locally…";
        // The source hash taken at review time is passed with the decisions.
        var batchResult=await imports.CommitBatchAsync(source,review.SourceHash,decisions);
        Status.Text=$"Customer list imported: {batchResult.Created} created, {batchResult.Linked} linked, {batchResult.Skipped} skipped.";
        source=null;review=null;proposal=null;batchRows.Clear();
        Warning.Text="";
        busy=false;
        if(pending.Count>0){await NextAsync();}
        return;
      }
      var selectedKind=Kind.SelectedIndex switch
      {
        1=>SmartDocumentKind.Quote,
        2=>SmartDocumentKind.Invoice,
        _=>SmartDocumentKind.Customer
      };
      var chosen=CustomerMatch.SelectedItem as MatchChoice
        ?? throw new InvalidOperationException("Choose an existing customer or explicitly choose Create new customer.");
      var quoteOrInvoice=selectedKind is SmartDocumentKind.Quote or SmartDocumentKind.Invoice;
      // Asks before saving only when the review flagged a quote or invoice with the same date and
      // total. Answering No leaves the document on screen.
      if(quoteOrInvoice && review.InvoiceWarnings.Any(x=>x.Contains("same date and total",StringComparison.OrdinalIgnoreCase))
        && MessageBox.Show(this,$"A {selectedKind.ToString().ToLowerInvariant()} with the same date and total may already exist. Import this as a separate document?","Possible duplicate",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)
      {
        return;
      }
      // The date, money and line readers can throw here, before anything is saved. Invoice fields
      // are read only for quotes and invoices.
      var decision=new SmartImportDecision(
        source,review.SourceHash,selectedKind,chosen.Id,CustomerName.Text.Trim(),Optional(BusinessName),
        Optional(Email),Optional(Phone),Optional(Address),Optional(Postcode),
        quoteOrInvoice?Optional(InvoiceNumber):null,
        quoteOrInvoice?ReadDate(InvoiceDate):null,quoteOrInvoice?ReadDate(DueDate):null,
        quoteOrInvoice?ReadMoney(Subtotal):null,quoteOrInvoice?ReadMoney(Vat):null,quoteOrInvoice?ReadMoney(Total):null,
        quoteOrInvoice?ReadLines(Lines.Text):Array.Empty<DocumentLine>(),proposal!);
      busy=true;
      Confirm.IsEnabled=false;
      Status.Text="Saving reviewed information locally…";
      var outcome=await imports.CommitAsync(decision);
      // The message is chosen by which record id came back: a quote first, then an invoice,
      // otherwise customer only.
      Status.Text=outcome.QuoteId!=null?"Customer linked and editable draft quote imported.":outcome.InvoiceId!=null?"Customer and existing invoice imported.":"Customer imported.";
      source=null;review=null;proposal=null;
      Warning.Text="";
      busy=false;
      if(pending.Count>0){await NextAsync();}
    }
    catch(Exception ex)
    {
      // Validation messages are shown as they are and other failures get a general message.
      // Confirm is re-enabled so the user can correct the fields and retry.
      Warning.Text=ex is InvalidOperationException or ArgumentException ? ex.Message : "Office could not safely save this document. No import was completed.";
      Confirm.IsEnabled=review!=null && !review.AlreadyImported;
    }
    finally{busy=false;}
  }
  private async void Reject_Click(object sender,RoutedEventArgs e)
  {if(busy){return;}source=null;review=null;proposal=null;batchRows.Clear();Warning.Text="Document rejected. Nothing was saved.";Confirm.IsEnabled=false;if(pending.Count>0){await NextAsync();}}
  private void OpenSource_Click(object sender,RoutedEventArgs e)
  { if(source==null){return;} try{Process.Start(new ProcessStartInfo(source){UseShellExecute=true});}catch{Warning.Text="Could not open this source file. Check its location.";} }
  /// <summary>
  /// Closing is refused while a read or save is running.
  /// </summary>
  private void Cancel_Click(object sender,RoutedEventArgs e){if(!busy){Close();}}
}
