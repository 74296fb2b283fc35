/*
 * Reads a tenant collection page by page through a cursor and turns the rows into records with
 * local ids. PagesAsync follows nextCursor until it is null, validating each page, rejecting
 * duplicate ids and capping the total. RecordsAsync then maps every row id to a local id through
 * ICoreOpaqueIds. RequiredId and Version are static validators that other sources reuse.
 */
namespace FuneralCRM.Infrastructure.CoreApi;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

public sealed class CoreRecordsReader(CoreApiClient api, ICoreOpaqueIds ids)
{
  /// <summary>
  /// A page may hold at most 200 rows and a whole read at most 100000. The total is checked after
  /// each page is added, so going past it throws collection_too_large.
  /// </summary>
  const int MaxPage=200,MaxRecords=100000;
  public async Task<IReadOnlyList<JsonElement>> PagesAsync(CoreSnapshot session,string suffix,string arrayName="records",string idField="id",CancellationToken ct=default,IReadOnlyDictionary<string,string>? extraQuery=null)
  { var tenant=session.TenantId??throw new CoreApiException("service_unavailable");var all=new List<JsonElement>();var seen=new HashSet<string>(StringComparer.Ordinal);var cursors=new HashSet<string>(StringComparer.Ordinal);string? cursor=null;
    // A non-null cursor must equal the id of its page's last row and must not repeat. An empty
    // page carrying a cursor, or a looping cursor, throws invalid_cursor. Example: for rows a, b,
    // c with nextCursor "c", the next request sends after=c, and a null nextCursor ends the loop.
    // The session is validated once after all pages are read.
    do{var root=await api.RequestAsync<JsonElement>($"/v1/tenants/{tenant}/{suffix}",session:session,ct:ct,query:Query(cursor,extraQuery));if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty(arrayName,out var rows)||rows.ValueKind!=JsonValueKind.Array||!root.TryGetProperty("nextCursor",out var n))throw new CoreApiException("invalid_page");var parsed=rows.EnumerateArray().ToArray();if(parsed.Length>MaxPage)throw new CoreApiException("invalid_page");foreach(var row in parsed){var id=RequiredId(row,idField);if(!seen.Add(id))throw new CoreApiException("duplicate_record");all.Add(row.Clone());}if(all.Count>MaxRecords)throw new CoreApiException("collection_too_large");cursor=n.ValueKind==JsonValueKind.Null?null:n.ValueKind==JsonValueKind.String?n.GetString():throw new CoreApiException("invalid_cursor");if(cursor is not null&&(parsed.Length==0||cursor!=RequiredId(parsed[^1],idField)||!cursors.Add(cursor)))throw new CoreApiException("invalid_cursor");}while(cursor is not null);await api.Session.ValidateAsync(session,ct);return all;}
 /// <summary>
 /// Returns null when there is neither a cursor nor extra parameters. Otherwise it copies the
 /// extras and sets after, replacing any "after" key they held.
 /// </summary>
 static Dictionary<string,string>? Query(string? after,IReadOnlyDictionary<string,string>? extra){if(after is null&&extra is null)return null;var query=extra is null?new Dictionary<string,string>():new Dictionary<string,string>(extra);if(after is not null)query["after"]=after;return query;}
 public async Task<IReadOnlyList<CoreRecord>> RecordsAsync(CoreSnapshot session,string suffix,string kind,CancellationToken ct){var rows=await PagesAsync(session,suffix,ct:ct);var scope=new CoreDataScope(session.Credentials.User.Id,session.TenantId??throw new CoreApiException("service_unavailable"));var map=await ids.MapAsync(scope,kind,rows.Select(r=>RequiredId(r,"id")),ct);return rows.Select(r=>new CoreRecord(map[RequiredId(r,"id")],RequiredId(r,"id"),Version(r),r)).ToArray();}
 /// <summary>
 /// The version must be a positive Int32.
 /// </summary>
 public static int Version(JsonElement row){if(!row.TryGetProperty("version",out var v)||v.ValueKind!=JsonValueKind.Number||!v.TryGetInt32(out var n)||n<=0)throw new CoreApiException("invalid_version");return n;}
 /// <summary>
 /// An id must be 1 to 128 characters of ASCII letters, digits, underscore or hyphen. A non-object
 /// row, a missing key or a non-string value throws invalid_identifier.
 /// </summary>
 public static string RequiredId(JsonElement row,string key){var value=row.ValueKind==JsonValueKind.Object&&row.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;if(string.IsNullOrEmpty(value)||value.Length>128||value.Any(x=>!char.IsAsciiLetterOrDigit(x)&&x!='_'&&x!='-'))throw new CoreApiException("invalid_identifier");return value;}
}
