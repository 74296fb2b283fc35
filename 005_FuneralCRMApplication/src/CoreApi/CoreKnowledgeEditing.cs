/*
 * Builds, loads and checks editable drafts of knowledge-base records of six kinds, and tracks
 * whether an editor may start or apply an upload or a save. New creates a blank draft with a fresh
 * GUID id and version 0. The From overloads turn loaded records into drafts by serializing them to
 * JSON. Validate enforces the per-kind key whitelist and the value rules, throwing
 * CoreApiException with a code at the first failure. CoreKnowledgeEditorActivity keeps one
 * revision counter shared by uploads and mutations and hands out tickets, so only the newest
 * operation on a still-open editor can be applied or ended.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// Copy clones Data deeply, so editing the copy's JSON leaves the original draft's object
/// untouched, while the with expression copies the other members.
/// </summary>
public sealed record CoreKnowledgeDraft(string Kind, string Id, long Version, JsonObject Data, bool IsNew = false)
{ public CoreKnowledgeDraft Copy() => this with { Data = (JsonObject)Data.DeepClone() }; }

public static class CoreKnowledgeEditing
{
    public static readonly string[] Kinds = ["categories", "folders", "articles", "contacts", "places", "questions"];
    public static readonly string[] ArticleTypes = ["TEXT", "VIDEO", "CONTACT", "TEST"];
    public static readonly string[] QuestionTypes = ["SINGLE_CHOICE", "MULTI_CHOICE", "TEXT_INPUT", "TRUE_FALSE", "ORDERING", "MATCHING"];
    /// <summary>
    /// Whitelist of JSON keys each kind may carry; it includes every key that New and From write
    /// for that kind, and Validate rejects a draft holding any other key.
    /// </summary>
    private static readonly Dictionary<string, string[]> Fields = new()
    { ["categories"] = ["name", "icon", "targetRole", "sortOrder"], ["folders"] = ["name", "categoryId", "parentFolderId", "sortOrder"],
        ["articles"] = ["categoryId", "folderId", "title", "content", "type", "videoUrl", "phone", "isTraining", "fileIds", "sortOrder"],
        ["contacts"] = ["name", "categoryId", "folderId", "position", "phone", "note", "sortOrder"],
        ["places"] = ["name", "categoryId", "folderId", "address", "phone", "cabinet", "employeeName", "note", "sortOrder"],
        ["questions"] = ["articleId", "question", "type", "options", "correctIndex", "correctText", "sortOrder"] };
    /// <summary>
    /// The role check ignores surrounding spaces and case, so " agent " and "Employee" both count,
    /// while null gives false.
    /// </summary>
    public static bool Agent(string? role) => role?.Trim().ToUpperInvariant() is "AGENT" or "EMPLOYEE";
    /// <summary>
    /// Editing needs write access plus either platform-operator status or an agent or employee
    /// role.
    /// </summary>
    public static bool CanEdit(string? role, bool canWrite, bool platformOperator) => canWrite && (platformOperator || Agent(role));
    /// <summary>
    /// Any kind outside the six listed throws invalid_knowledge_record, the same code New and
    /// Validate use.
    /// </summary>
    public static string Title(string kind) => kind switch { "categories" => "Раздел", "folders" => "Папка", "articles" => "Материал",
        "contacts" => "Контакт", "places" => "Организация или место", "questions" => "Вопрос", _ => throw new CoreApiException("invalid_knowledge_record") };
    public static CoreKnowledgeDraft New(string kind, string? category = null, string? folder = null, string? article = null)
    {
        if (!Kinds.Contains(kind)) throw new CoreApiException("invalid_knowledge_record");
        // The display-name key differs by kind, and Validate uses the same mapping for its name
        // check.
        var name = kind == "articles" ? "title" : kind == "questions" ? "question" : "name";
        // The name starts empty, so Validate rejects a fresh draft with knowledge_name_required
        // until the name is filled in.
        var data = new JsonObject { [name] = "", ["sortOrder"] = 0 };
        if (kind is "folders" or "articles" or "contacts" or "places") data["categoryId"] = category;
        if (kind == "folders") data["parentFolderId"] = folder;
        if (kind is "articles" or "contacts" or "places") data["folderId"] = folder;
        if (kind == "categories") { data["icon"] = null; data["targetRole"] = null; }
        if (kind == "articles") { data["type"] = "TEXT"; data["isTraining"] = false; data["fileIds"] = new JsonArray(); }
        // A new question starts as single choice with two empty options and index 0, which already
        // passes the options rule and leaves only the question text to fill.
        if (kind == "questions") { data["articleId"] = article; data["type"] = "SINGLE_CHOICE"; data["options"] = new JsonArray("", ""); data["correctIndex"] = 0; data["correctText"] = null; }
        // A new draft gets IsNew true with version 0, the only case in which Validate accepts
        // version 0.
        return new(kind, System.Guid.NewGuid().ToString(), 0, data, true);
    }
    public static CoreKnowledgeDraft From(CoreKbCategory v) => D("categories", v.Id, v.Version, new { name = v.Name, icon = v.Icon, targetRole = v.TargetRole, sortOrder = v.SortOrder });
    public static CoreKnowledgeDraft From(CoreKbFolder v) => D("folders", v.Id, v.Version, new { name = v.Name, categoryId = v.CategoryId, parentFolderId = v.ParentFolderId, sortOrder = v.SortOrder });
    public static CoreKnowledgeDraft From(CoreKbArticle v) => D("articles", v.Id, v.Version, new { categoryId = v.CategoryId, folderId = v.FolderId, title = v.Title, content = v.Content, type = v.Type, videoUrl = v.VideoUrl, phone = v.Phone, isTraining = v.IsTraining, fileIds = v.FileIds, sortOrder = v.SortOrder });
    public static CoreKnowledgeDraft From(CoreKbContact v) => D("contacts", v.Id, v.Version, new { name = v.Name, categoryId = v.CategoryId, folderId = v.FolderId, position = v.Position, phone = v.Phone, note = v.Note, sortOrder = v.SortOrder });
    public static CoreKnowledgeDraft From(CoreKbPlace v) => D("places", v.Id, v.Version, new { name = v.Name, categoryId = v.CategoryId, folderId = v.FolderId, address = v.Address, phone = v.Phone, cabinet = v.Cabinet, employeeName = v.EmployeeName, note = v.Note, sortOrder = v.SortOrder });
    public static CoreKnowledgeDraft From(CoreKbQuestion v) => D("questions", v.Id, v.Version, new { articleId = v.ArticleId, question = v.Question, type = v.Type, options = v.Options, correctIndex = v.CorrectIndex, correctText = v.CorrectText, sortOrder = v.SortOrder });
    /// <summary>
    /// Serializes with web defaults (camelCase names) and leaves IsNew false, so a loaded draft
    /// must carry a version above 0 to pass Validate.
    /// </summary>
    private static CoreKnowledgeDraft D(string kind, string id, long version, object data) => new(kind, id, version, JsonSerializer.SerializeToNode(data, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject());
    /// <summary>
    /// Returns null when the key is missing or holds JSON null; GetValue throws if the node is not
    /// a JSON string.
    /// </summary>
    public static string? Text(JsonObject d, string field) => d[field]?.GetValue<string>();
    public static void Validate(CoreKnowledgeDraft draft)
    {
        // The id must be 1 to 128 letters, digits, underscores or hyphens, so the 36-character
        // GUID from New passes; version 0 is accepted only for new drafts.
        if (!Kinds.Contains(draft.Kind) || !Regex.IsMatch(draft.Id, "^[A-Za-z0-9_-]{1,128}$") || draft.Version < 0 || (!draft.IsNew && draft.Version == 0) ||
            draft.Data.Any(p => !Fields[draft.Kind].Contains(p.Key))) throw new CoreApiException("invalid_knowledge_record");
        var d = draft.Data; var name = Text(d, draft.Kind == "articles" ? "title" : draft.Kind == "questions" ? "question" : "name");
        if (string.IsNullOrWhiteSpace(name) || name.Length > 256) throw new CoreApiException("knowledge_name_required");
        // Contacts are left out here because they need a category only when a folder is set, which
        // the next line checks.
        if ((draft.Kind is "folders" or "articles" or "places") && string.IsNullOrWhiteSpace(Text(d, "categoryId"))) throw new CoreApiException("category_required");
        if (draft.Kind == "contacts" && !string.IsNullOrEmpty(Text(d, "folderId")) && string.IsNullOrWhiteSpace(Text(d, "categoryId"))) throw new CoreApiException("category_required");
        // sortOrder is parsed from its raw JSON text, so the number 5 passes but the string "5"
        // (text with quotes) or 1.5 fails; the range is ±1,000,000, and a missing or null value is
        // skipped.
        if (d["sortOrder"] is { } order && (!long.TryParse(order.ToJsonString(), out var sort) || sort is < -1000000 or > 1000000)) throw new CoreApiException("invalid_sort_order");
        // Length caps for the optional text fields; a field that is absent or null is skipped.
        foreach (var (field, max) in new[] { ("icon",100), ("content",100000), ("videoUrl",2048), ("phone",170), ("position",500), ("address",2000), ("cabinet",500), ("employeeName",256), ("note",10000), ("correctText",2000) })
            if (d[field]?.GetValue<string>().Length > max) throw new CoreApiException("knowledge_text_too_long");
        // There may be at most 10 newline-separated lines, each a + followed by a non-zero digit
        // and 7 to 14 more digits; +375291234567 has 12 digits after the +, and a trailing newline
        // leaves an empty line that fails.
        if (Text(d, "phone") is { Length: > 0 } phone && (phone.Split('\n').Length > 10 || phone.Split('\n').Any(p => !Regex.IsMatch(p, "^\\+[1-9][0-9]{7,14}$")))) throw new CoreApiException("invalid_phone");
        // A null targetRole is allowed; any other value must exactly match one of the listed
        // roles, case included.
        if (draft.Kind == "categories" && Text(d, "targetRole") is { } targetRole && !new[] { "OWNER", "ADMIN", "MANAGER", "AGENT", "EMPLOYEE", "WORKER", "SELLER" }.Contains(targetRole)) throw new CoreApiException("invalid_knowledge_record");
        if (draft.Kind == "articles")
        {
            if (!ArticleTypes.Contains(Text(d, "type"))) throw new CoreApiException("invalid_knowledge_record");
            // A non-empty video link must be an absolute https URI with no user-info part.
            if (Text(d, "videoUrl") is { Length: > 0 } video && (!System.Uri.TryCreate(video, System.UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0)) throw new CoreApiException("invalid_video_url");
            // fileIds must be an array of at most 20 GUID strings with no exact duplicate strings.
            if (d["fileIds"] is not JsonArray files || files.Count > 20 || files.Select(x => x?.GetValue<string>()).Any(x => !System.Guid.TryParse(x, out _)) || files.Select(x => x!.GetValue<string>()).Distinct().Count() != files.Count) throw new CoreApiException("invalid_files");
        }
        if (draft.Kind == "questions")
        {
            if (string.IsNullOrEmpty(Text(d, "articleId")) || !QuestionTypes.Contains(Text(d, "type"))) throw new CoreApiException("invalid_knowledge_record");
            // Free-text questions are checked only for a non-blank correctText, and their options
            // and correctIndex are not examined.
            if (Text(d, "type") == "TEXT_INPUT") { if (string.IsNullOrWhiteSpace(Text(d, "correctText"))) throw new CoreApiException("answer_required"); }
            else if (d["options"] is not JsonArray options || options.Count is < 2 or > 30 || options.Any(x => x is null || x.GetValue<string>().Length > 2000) || d["correctIndex"] is not JsonValue answer || !answer.TryGetValue<int>(out var index) || index < 0 || index >= options.Count) throw new CoreApiException("answer_required");
        }
    }
}

/// <summary>
/// Lets only one upload or mutation run at a time; each begin bumps the revision, so a completion
/// applies only while its ticket is still the latest.
/// </summary>
public sealed class CoreKnowledgeEditorActivity
{
    private long revision;
    public bool IsOpen { get; private set; } = true;
    public bool UploadBusy { get; private set; }
    public bool MutationBusy { get; private set; }
    public bool Busy => UploadBusy || MutationBusy;
    public bool CanSave => IsOpen && !Busy;
    public bool CanClose => IsOpen && !Busy;
    /// <summary>
    /// When it returns false, ticket holds the current revision but this call set no busy flag.
    /// </summary>
    public bool TryBeginUpload(out long ticket)
    {
        ticket = revision;
        if (!CanSave) return false;
        UploadBusy = true;
        ticket = ++revision;
        return true;
    }
    public bool TryBeginMutation(out long ticket)
    {
        ticket = revision;
        if (!CanSave) return false;
        MutationBusy = true;
        ticket = ++revision;
        return true;
    }
    /// <summary>
    /// A result is applied only if the editor is open, the matching operation is running, and no
    /// later begin or Invalidate has moved the revision.
    /// </summary>
    public bool CanApplyUpload(long ticket) => IsOpen && UploadBusy && revision == ticket;
    public bool CanApplyMutation(long ticket) => IsOpen && MutationBusy && revision == ticket;
    public bool EndUpload(long ticket)
    {
        if (!CanApplyUpload(ticket)) return false;
        UploadBusy = false;
        return true;
    }
    public bool EndMutation(long ticket)
    {
        if (!CanApplyMutation(ticket)) return false;
        MutationBusy = false;
        return true;
    }
    /// <summary>
    /// Closes the editor for good, since nothing sets IsOpen back to true, and bumps the revision
    /// so outstanding tickets fail: a begin yields ticket 1, Invalidate makes the revision 2, and
    /// EndUpload(1) returns false.
    /// </summary>
    public void Invalidate()
    {
        IsOpen = false;
        UploadBusy = MutationBusy = false;
        revision++;
    }
}
