/*
 * Sends licence activation, refresh and deactivation requests as JSON POSTs through one injected
 * HttpClient, each public method passing its relative route to one generic helper. The routes
 * resolve against the client's base address.
 */
using System.Net.Http.Json;
using NorvoVan.Core;

namespace NorvoVan.App;

internal sealed class HttpLicenceApi : ILicenceApi
{
    private readonly HttpClient _httpClient;

    public HttpLicenceApi(HttpClient client) => _httpClient = client;

    public Task<LicenceApiResult> ActivateAsync(LicenceActivationRequest request, CancellationToken ct = default)
    {
        return Post("api/licence/activate", request, ct);
    }

    public Task<LicenceApiResult> RefreshAsync(LicenceRefreshRequest request, CancellationToken ct = default)
    {
        return Post("api/licence/refresh", request, ct);
    }

    public Task<LicenceApiResult> DeactivateAsync(LicenceDeactivationRequest request, CancellationToken ct = default)
    {
        return Post("api/licence/deactivate", request, ct);
    }

    private async Task<LicenceApiResult> Post<T>(string route, T request, CancellationToken ct)
    {
        using var response = await _httpClient.PostAsJsonAsync(route, request, ct);

        // Any non-success status becomes a failed result with a fixed error code instead of an
        // exception, and the response body is left unread.
        if (!response.IsSuccessStatusCode)
        {
            return new LicenceApiResult(false, "LICENCE_SERVICE_ERROR", null, null);
        }

        // A success body that deserializes to null, such as the JSON literal null, gets the same
        // failure result.
        return await response.Content.ReadFromJsonAsync<LicenceApiResult>(ct)
            ?? new LicenceApiResult(false, "LICENCE_SERVICE_ERROR", null, null);
    }
}
