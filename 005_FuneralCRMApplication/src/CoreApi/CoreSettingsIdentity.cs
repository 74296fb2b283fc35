/*
 * Rejects cemetery identifiers that are blank, longer than 300 characters, or contain '/' or
 * control characters.
 */
namespace FuneralCRM.Application.CoreApi;

public static class CoreSettingsIdentity
{
    public static void Cemetery(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 300 || id.Any(c => c == '/' || c < ' '))
            throw new CoreApiException("invalid_identifier");
    }
}
