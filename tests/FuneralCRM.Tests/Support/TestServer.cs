/*
 * Serves as the HTTP back end for every test. The fixtures hand TestServer to HttpClient, tests
 * register answers per method and path, and assertions read the recorded requests. Routes are
 * searched newest first, so registering the same route again replaces an earlier answer.
 * TempFolder gives each fixture its own directory under the system temp path and removes it on
 * dispose.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace FuneralCRM.Tests.Support;

/// <summary>One request as the test server saw it.</summary>
public sealed record SeenRequest(HttpMethod Method, string Path, string Query, string? Body, string? Authorization)
{
    /// <summary>
    /// Parses the body anew on each access, so it expects a request that carried a JSON body.
    /// </summary>
    public JsonElement Json => JsonDocument.Parse(Body!).RootElement;
}

/// <summary>
/// An HTTP message handler that answers like the real server: each route is a method and path
/// (with optional trailing "*" wildcard) and a responder; every request is recorded. An unrouted
/// request fails the test with a 599 answer.
/// </summary>
public sealed class TestServer : HttpMessageHandler
{
    private readonly List<(string Method, string Path, Func<SeenRequest, (int Status, object? Body)> Answer)> routes = new();
    public List<SeenRequest> Requests { get; } = new();
    public bool Offline { get; set; }

    public TestServer On(string method, string path, Func<SeenRequest, (int, object?)> answer)
    {
        // Inserting at the front makes the latest registration win. Tests use this to override a
        // default answer, such as the tenant login.
        routes.Insert(0, (method, path, answer));
        return this;
    }

    public TestServer On(string method, string path, object? body, int status = 200) => On(method, path, _ => (status, body));

    /// <summary>
    /// The method must match exactly, while the path only needs to contain pathPart, compared
    /// ordinally.
    /// </summary>
    public IEnumerable<SeenRequest> To(string method, string pathPart) =>
        Requests.Where(r => r.Method.Method == method && r.Path.Contains(pathPart, StringComparison.Ordinal));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Offline throws before the request is recorded, so offline calls never appear in
        // Requests.
        if (Offline) throw new HttpRequestException("offline");
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        var seen = new SeenRequest(request.Method, request.RequestUri!.AbsolutePath, request.RequestUri.Query, body,
            request.Headers.Authorization?.ToString());
        Requests.Add(seen);
        foreach (var (method, path, answer) in routes)
        {
            var match = path.EndsWith('*') ? seen.Path.StartsWith(path[..^1], StringComparison.Ordinal) : seen.Path == path;
            if (method != seen.Method.Method || !match) continue;
            var (status, payload) = answer(seen);
            // A string payload is sent as is, while anything else is serialized with the web
            // defaults in Json.
            return new HttpResponseMessage((HttpStatusCode)status)
            {
                RequestMessage = request,
                Content = new StringContent(payload is string s ? s : JsonSerializer.Serialize(payload, Json), Encoding.UTF8, "application/json"),
            };
        }
        return new HttpResponseMessage((HttpStatusCode)599) { RequestMessage = request, Content = new StringContent("{\"error\":\"unrouted " + seen.Method + " " + seen.Path + "\"}") };
    }

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>A temporary folder removed when the test ends.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "funeralcrm-tests", Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    /// <summary>
    /// Only joins the name to the folder path; nothing is created on disk.
    /// </summary>
    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // A folder that cannot be removed because of an IOException is left behind rather than
        // failing the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
