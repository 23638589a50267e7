namespace NorvoVan.Core;

/// <summary>
/// Orchestrates the accountant pack: authoritative totals plus CSV/XLSX
/// exports, ZIP archive and offline HTML viewer. The service performs no
/// SMTP, provider or network call.
/// </summary>
public interface IAccountantPackService
{
    /// <summary>
    /// progress defaults to null, so callers that want no status text can omit it.
    /// </summary>
    Task<AccountantPackResult> CreateAsync(
        AccountantPackRequest request,
        IProgress<string>? progress = null,
        CancellationToken ct = default);
}
