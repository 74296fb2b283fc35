using System.Net.Http.Headers;
using System.Text.Json;
using FuneralCRM.Application.Addresses;
using FuneralCRM.Application.Authentication;

namespace FuneralCRM.Infrastructure.Addresses;

/// <summary>
/// Address suggestions from the company server: GET /api/address/suggest?q=… with the session's
/// token, answering {"suggestions": [{"address": "…"}]}. No server address set means no suggestions.
/// </summary>
public sealed class VpsAddressSuggestSource(HttpClient httpClient, Func<string?> baseUrl) : IAddressSuggestSource
{
    public async Task<IReadOnlyList<AddressSuggestion>> SuggestAsync(AuthSession session, string query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        var root = (baseUrl() ?? string.Empty).Trim().TrimEnd('/');
        if (root.Length == 0) return [];
        using var request = new HttpRequestMessage(HttpMethod.Get, root + "/api/address/suggest?q=" + Uri.EscapeDataString(query));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.IdToken);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        if (!json.RootElement.TryGetProperty("suggestions", out var items) || items.ValueKind != JsonValueKind.Array) return [];
        return items.EnumerateArray()
            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("address", out var address) ? address.GetString() : null)
            .Where(address => !string.IsNullOrWhiteSpace(address))
            .Select(address => new AddressSuggestion(address!.Trim()))
            .ToArray();
    }
}
