/*
 * Reads a session's knowledge base and turns raw JSON records into a typed, ordered snapshot.
 * ReadAsync checks read authority and then pulls six record kinds through paged reads. It hands
 * them to Map and checks authority again before returning. Map builds each record with small
 * helpers for required strings, optional strings, versions, sort orders and file lists. It orders
 * each list by sort order, then by name, title or question text.
 */
using System.Text.Json;
using FuneralCRM.Application.CoreApi;

namespace FuneralCRM.Infrastructure.CoreApi;
public sealed class CoreKnowledgeSource {
 private CoreApiClient api; private ICoreOpaqueIds ids;
 public CoreKnowledgeSource(CoreApiClient api, ICoreOpaqueIds ids) { this.api=api; this.ids=ids; }
 public async Task<CoreKnowledgeSnapshot> ReadAsync(CoreSnapshot session, CancellationToken ct) {
  await api.ValidateReadAuthorityAsync(session,ct); var reader=new CoreRecordsReader(api,ids);
  // Every kind goes through the same reader with the same "records" and "id" arguments, and the
  // six kinds are awaited one after another rather than in parallel.
  async Task<IEnumerable<JsonElement>> big(string kind)=> await reader.PagesAsync(session,$"knowledge/{kind}","records","id",ct);
  var categories=await big("categories"); var folders=await big("folders"); var articles=await big("articles"); var contacts=await big("contacts"); var places=await big("places"); var questions=await big("questions");
  var result=Map(categories,folders,articles,contacts,places,questions);
  // The second check runs after all reads and mapping, so the snapshot is returned only if
  // authority still validates at the end.
  await api.ValidateReadAuthorityAsync(session,ct); return result;
 }
 /// <summary>
 /// A null questions sequence is treated as empty. Any record missing a required field makes Name
 /// throw, so one bad record fails the whole snapshot.
 /// </summary>
 public static CoreKnowledgeSnapshot Map(IEnumerable<JsonElement> categories,IEnumerable<JsonElement> folders,IEnumerable<JsonElement> articles,IEnumerable<JsonElement> contacts,IEnumerable<JsonElement> places,IEnumerable<JsonElement>? questions=null) => new(
  Sort(categories.Select(r=>new CoreKbCategory(Name(r,"id"),Name(r,"name"),Optional(r,"targetRole"),Sort(r),Version(r),Optional(r,"icon"))),x=>x.SortOrder,x=>x.Name),
  Sort(folders.Select(r=>new CoreKbFolder(Name(r,"id"),Name(r,"name"),Name(r,"categoryId"),Optional(r,"parentFolderId"),Sort(r),Version(r))),x=>x.SortOrder,x=>x.Name),
  Sort(articles.Select(r=>new CoreKbArticle(Name(r,"id"),Name(r,"categoryId"),Optional(r,"folderId"),Name(r,"title"),Optional(r,"content"),Optional(r,"type")??"TEXT",Optional(r,"videoUrl"),Optional(r,"phone"),r.TryGetProperty("isTraining",out var train)&&train.ValueKind==JsonValueKind.True,Files(r),Sort(r),Version(r))),x=>x.SortOrder,x=>x.Title),
  Sort(contacts.Select(r=>new CoreKbContact(Name(r,"id"),Name(r,"name"),Optional(r,"categoryId"),Optional(r,"folderId"),Optional(r,"position"),Optional(r,"phone"),Optional(r,"note"),Sort(r),Version(r))),x=>x.SortOrder,x=>x.Name),
  Sort(places.Select(r=>new CoreKbPlace(Name(r,"id"),Name(r,"name"),Name(r,"categoryId"),Optional(r,"folderId"),Optional(r,"address"),Optional(r,"phone"),Optional(r,"cabinet"),Optional(r,"employeeName"),Optional(r,"note"),Sort(r),Version(r))),x=>x.SortOrder,x=>x.Name),
  Sort((questions??[]).Select(r=>new CoreKbQuestion(Name(r,"id"),Name(r,"articleId"),Name(r,"question"),Name(r,"type"),r.TryGetProperty("options",out var o)&&o.ValueKind==JsonValueKind.Array?o.EnumerateArray().Select(x=>x.GetString()??"").ToArray():[],r.TryGetProperty("correctIndex",out var c)&&c.ValueKind==JsonValueKind.Number?c.GetInt32():null,Optional(r,"correctText"),Sort(r),Version(r))),x=>x.SortOrder,x=>x.Question));
 internal static string? Optional(JsonElement r,string n)=>r.TryGetProperty(n,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
 /// <summary>
 /// An empty string counts as missing, so "" and an absent or non-string field both throw
 /// invalid_knowledge_record.
 /// </summary>
 internal static string Name(JsonElement r,string n)=>Optional(r,n) is {Length:>0} v?v:throw new CoreApiException("invalid_knowledge_record");
 /// <summary>
 /// Only positive whole numbers are kept. For example, 3 stays 3, while -2 or 0 become 0.
 /// </summary>
 internal static long Version(JsonElement r)=>r.TryGetProperty("version",out var v)&&v.TryGetInt64(out var n)&&n>0?n:0;
 /// <summary>
 /// A non-numeric sortOrder gives 0, and negative values are kept, so they sort before unordered
 /// records.
 /// </summary>
 internal static long Sort(JsonElement r)=>r.TryGetProperty("sortOrder",out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var n)?n:0;
 /// <summary>
 /// Entries that are not strings are dropped, not turned into empty ids.
 /// </summary>
 internal static IReadOnlyList<string> Files(JsonElement r)=>r.TryGetProperty("fileIds",out var v)&&v.ValueKind==JsonValueKind.Array?v.EnumerateArray().Where(x=>x.ValueKind==JsonValueKind.String).Select(x=>x.GetString()!).ToArray():[];
 /// <summary>
 /// Ties on sort order are broken by culture-sensitive name comparison. For example, (1,"B"),
 /// (0,"C"), (1,"A") sort as C, A, B.
 /// </summary>
 internal static IReadOnlyList<T2> Sort<T2>(IEnumerable<T2> rows,Func<T2,long> order,Func<T2,string> name)=>rows.OrderBy(order).ThenBy(name,StringComparer.CurrentCulture).ToArray();
}
