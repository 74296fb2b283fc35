/*
 * Holds the Firebase project id, the functions region and an optional base URL override, and
 * builds the URI of a named function from them. FromEnvironment reads the override through
 * AppSettingsFile, trims it and validates the result. Validate requires a project and a region
 * and, when an override is set, an absolute https URL. Endpoint validates again on every call, so
 * instances made through the constructor or a with-expression are checked before any URL is built.
 */
namespace FuneralCRM.Infrastructure.Security;

/// <summary>Region-specific Firebase HTTPS invocation endpoint.</summary>
public sealed record FirebaseFunctionsOptions
{
    public const string BaseUrlEnvironmentVariable = "FUNERALCRM_FIREBASE_FUNCTIONS_URL";

    /// <summary>
    /// The constructor does not validate; FromEnvironment, Endpoint and the verifier's constructor
    /// call Validate.
    /// </summary>
    public FirebaseFunctionsOptions(string ProjectId, string Region = "europe-west3", string? BaseUrl = null)
    {
        this.ProjectId = ProjectId;
        this.Region = Region;
        this.BaseUrl = BaseUrl;
    }

    /// <summary>Firebase project id, supplied by app configuration.</summary>
    public string ProjectId { get; init; }
    /// <summary>Firebase functions region, supplied by app configuration.</summary>
    public string Region { get; init; }
    /// <summary>Optional absolute https base URL override, from configuration only.</summary>
    public string? BaseUrl { get; init; }

    public static FirebaseFunctionsOptions FromEnvironment(string projectId, string region = "europe-west3")
    {
        string? value = AppSettingsFile.Read(BaseUrlEnvironmentVariable);
        // A blank or whitespace-only setting becomes null, so the default cloudfunctions.net host
        // is used.
        var options = new FirebaseFunctionsOptions(projectId, region, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
        options.Validate();
        return options;
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ProjectId))
            throw new InvalidOperationException("Firebase project ID must be supplied by app configuration.");
        if (string.IsNullOrWhiteSpace(Region))
            throw new InvalidOperationException("Firebase functions region must be supplied by app configuration.");
        // With no override, only the project and region are required.
        if (string.IsNullOrWhiteSpace(BaseUrl)) return;
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri? endpoint)
            || !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            throw new InvalidOperationException("Firebase functions base URL must be an absolute https address (" + BaseUrlEnvironmentVariable + ").");
    }

    /// <summary>The configured endpoint, or the default <c>https://{region}-{project}.cloudfunctions.net</c>.</summary>
    public Uri Endpoint(string functionName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(functionName);
        Validate();
        // Region europe-west3 and project demo give host europe-west3-demo under
        // cloudfunctions.net, with the function name as the path.
        if (string.IsNullOrWhiteSpace(BaseUrl)) return new Uri("https://" + Region + "-" + ProjectId + ".cloudfunctions.net/" + functionName);
        string baseUrl = BaseUrl.TrimEnd('/');
        // The containment test ignores case, so an override that already names the function, with
        // or without a trailing slash, is used as given instead of getting the name appended
        // twice.
        return baseUrl.Contains(functionName, StringComparison.OrdinalIgnoreCase)
            ? new Uri(baseUrl)
            : new Uri(baseUrl + "/" + functionName);
    }

    /// <summary>
    /// Mirrors the positional form, so the options can be deconstructed into project, region and
    /// base URL.
    /// </summary>
    public void Deconstruct(out string ProjectId, out string Region, out string? BaseUrl)
    {
        ProjectId = this.ProjectId;
        Region = this.Region;
        BaseUrl = this.BaseUrl;
    }
}
