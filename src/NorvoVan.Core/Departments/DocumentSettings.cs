/*
 * Holds a mutable set of values for business identity, VAT, payment terms and document prefixes.
 * The constructor stores each argument as given, without checks, and every property can be changed
 * afterwards.
 */
namespace NorvoVan.Core;

public sealed class DocumentSettings
{
    /// <summary>
    /// Only the trailing parameters have defaults: 30-day payment terms and quote validity, the
    /// prefixes INV-, Q- and CN-, and no payment instructions, footer or logo.
    /// </summary>
    public DocumentSettings(string legalName, string tradingName, BusinessStructure structure, string invoiceAddress, string registeredOffice, string companyNumber, string email, string telephone, bool vatRegistered, string vatNumber, int paymentTermsDays = 30, int quoteValidityDays = 30, string invoicePrefix = "INV-", string quotePrefix = "Q-", string creditNotePrefix = "CN-", string? paymentInstructions = null, string? footer = null, Guid? logoAttachmentId = null)
    {
        LegalName = legalName; TradingName = tradingName; Structure = structure; InvoiceAddress = invoiceAddress; RegisteredOffice = registeredOffice; CompanyNumber = companyNumber; Email = email; Telephone = telephone; VatRegistered = vatRegistered; VatNumber = vatNumber; PaymentTermsDays = paymentTermsDays; QuoteValidityDays = quoteValidityDays; InvoicePrefix = invoicePrefix; QuotePrefix = quotePrefix; CreditNotePrefix = creditNotePrefix; PaymentInstructions = paymentInstructions; Footer = footer; LogoAttachmentId = logoAttachmentId;
    }
    public string LegalName { get; set; }
    public string TradingName { get; set; }
    public BusinessStructure Structure { get; set; }
    public string InvoiceAddress { get; set; }
    public string RegisteredOffice { get; set; }
    public string CompanyNumber { get; set; }
    public string Email { get; set; }
    public string Telephone { get; set; }
    /// <summary>
    /// VatRegistered and VatNumber are set independently, so nothing here ties a number to the
    /// registered flag or clears it when the flag is false.
    /// </summary>
    public bool VatRegistered { get; set; }
    public string VatNumber { get; set; }
    public int PaymentTermsDays { get; set; }
    public int QuoteValidityDays { get; set; }
    public string InvoicePrefix { get; set; }
    public string QuotePrefix { get; set; }
    public string CreditNotePrefix { get; set; }
    public string? PaymentInstructions { get; set; }
    public string? Footer { get; set; }
    /// <summary>
    /// Null means no logo attachment is set.
    /// </summary>
    public Guid? LogoAttachmentId { get; set; }
}
