/*
 * Holds an editable draft of one directory entry (client, deceased person or cemetery), keyed by
 * family and id, together with the server record it was based on. Start flattens a snapshot record
 * into string form fields and validates the result. Project hides phone data from callers without
 * phone rights. BuildIntent validates again, compares the form with the base record, and
 * serialises a command body under a fresh command id. Updates to existing deceased records are
 * handed to CoreDirectoryWritePlan instead.
 */
using System.Globalization;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreDirectoryDraft(CoreDataScope Scope, string Family, string EntityId, int BaseVersion, long Revision, CoreDirectoryForm Form, CoreDirectoryClient? ClientBase = null, CoreDirectoryDeceased? DeceasedBase = null, CoreDirectoryCemetery? CemeteryBase = null, string? FrozenCommandId = null)
{
    public string Domain => Family + "/" + EntityId;

    /// <summary>
    /// Without phone rights the raw phone is cleared and a mask is built from its first four and
    /// last two characters, so "+79991234567" becomes "+799 *** ** 67"; phones shorter than six
    /// characters keep their existing mask.
    /// </summary>
    public CoreDirectoryDraft Project(bool canPhone)
    {
        if (canPhone) return this;
        return this with
        {
            Form = Form.Project(false),
            ClientBase = ClientBase is null ? null : ClientBase with { Phone = null, PhoneMasked = ClientBase.Phone == null || ClientBase.Phone.Length < 6 ? ClientBase.PhoneMasked : ClientBase.Phone[..4] + " *** ** " + ClientBase.Phone[^2..] }
        };
    }

    public void Validate()
    {
        // Cemetery ids pass CoreSettingsIdentity.Cemetery, and "." and ".." are rejected on top of
        // that; other families use the order id check.
        if (Family == "cemeteries") { CoreSettingsIdentity.Cemetery(EntityId); if (EntityId is "." or "..") throw new CoreApiException("invalid_identifier"); }
        else if (Family is "clients" or "deceased") CoreOrderIntent.Id(EntityId);
        else throw new CoreApiException("invalid_directory_family");
        var current = Family switch { "clients" => ClientBase?.Record, "deceased" => DeceasedBase?.Record, _ => CemeteryBase?.Record };
        // A BaseVersion of 0 means a new entity: its id must be a hyphenated GUID ("D" format) and
        // no base record may exist. A positive BaseVersion must match the base record's ServerId
        // and Version exactly. The form may have at most 12 fields, each at most 8000 characters,
        // and PhoneMode must be a defined enum value.
        if (Revision < 1 || BaseVersion < 0 || (BaseVersion > 0 && (current?.ServerId != EntityId || current.Version != BaseVersion)) || (BaseVersion == 0 && (!Guid.TryParseExact(EntityId, "D", out _) || current != null)) || Form.Fields.Count > 12 || Form.Fields.Values.Any(v => v?.Length > 8000) || !Enum.IsDefined(Form.PhoneMode)) throw new CoreApiException("invalid_directory_draft");
        if (FrozenCommandId != null && !Guid.TryParseExact(FrozenCommandId, "D", out _)) throw new CoreApiException("invalid_directory_draft");
    }

    public static CoreDirectoryDraft Start(CoreDataScope scope, CoreDirectoriesSnapshot snapshot, string family, string? entityId, bool canPhone, string timezone)
    {
        if (scope != snapshot.Scope) throw new CoreApiException("scope_mismatch");
        // Guid.ToString() yields the "D" format, so a generated id passes the GUID check in
        // Validate.
        var id = entityId ?? Guid.NewGuid().ToString();
        var k = entityId != null && family == "clients" ? snapshot.Clients.SingleOrDefault(x => x.Record.ServerId == id) : null;
        var d = entityId != null && family == "deceased" ? snapshot.Deceased.SingleOrDefault(x => x.Record.ServerId == id) : null;
        var c = entityId != null && family == "cemeteries" ? snapshot.Cemeteries.SingleOrDefault(x => x.Record.ServerId == id) : null;
        // An id not found in the chosen family throws, and SingleOrDefault also throws if the
        // snapshot holds two records with that id.
        if (entityId != null && k == null && d == null && c == null) throw new CoreApiException("directory_base_mismatch");
        // Dates are shown in the caller's time zone as dd.MM.yyyy; DateField in BuildIntent
        // renders them the same way so that unchanged values compare equal.
        string? Date(DateTimeOffset? date) => date is null ? null : TimeZoneInfo.ConvertTime(date.Value, TimeZoneInfo.FindSystemTimeZoneById(timezone)).ToString("dd.MM.yyyy");
        var fields = family switch
        {
            "clients" => new Dictionary<string, string?> { ["fullName"] = k?.FullName, ["phone"] = canPhone ? k?.Phone : null, ["address"] = k?.Address, ["note"] = k?.Note },
            "deceased" => new Dictionary<string, string?> { ["fullName"] = d?.FullName, ["clientId"] = d?.ClientId, ["birthDate"] = Date(d?.BirthDate), ["deathDate"] = Date(d?.DeathDate), ["religion"] = d?.Religion, ["ritualNotes"] = d?.RitualNotes, ["notes"] = d?.Notes },
            "cemeteries" => new Dictionary<string, string?> { ["name"] = c?.Name, ["district"] = c?.District, ["city"] = c?.City, ["address"] = c?.Address, ["lat"] = c?.Latitude?.ToString(CultureInfo.InvariantCulture), ["lon"] = c?.Longitude?.ToString(CultureInfo.InvariantCulture) },
            _ => throw new CoreApiException("invalid_directory_family")
        };
        // The version comes from whichever base record was found, or 0 for a new entry; Revision
        // starts at 1, the phone mode at Unchanged and archive at false.
        var draft = new CoreDirectoryDraft(scope, family, id, k?.Record.Version ?? d?.Record.Version ?? c?.Record.Version ?? 0, 1, new CoreDirectoryForm(fields, CorePhoneWriteKind.Unchanged, false), k, d, c);
        draft.Validate(); return draft;
    }

    public CoreDirectoryIntent BuildIntent(bool canPhone, string timezone)
    {
        Validate(); var creating = BaseVersion == 0; var fields = Form.Project(canPhone).Fields;
        string? Text(string key) { var v = fields.GetValueOrDefault(key); return string.IsNullOrEmpty(v) ? null : v; }
        // When creating, every field is sent. When editing, a field is sent only if its form text
        // differs from the original, with null and "" treated as equal. An empty value is sent as
        // null, and default leaves the field out.
        CoreDirectoryField<string> TextField(string key, string? original) => creating || (fields.GetValueOrDefault(key) ?? "") != (original ?? "") ? CoreDirectoryField<string>.Set(Text(key)) : default;
        CoreDirectoryField<DateTimeOffset?> DateField(string key, DateTimeOffset? original)
        {
            var raw = Text(key); var old = original is null ? null : TimeZoneInfo.ConvertTime(original.Value, TimeZoneInfo.FindSystemTimeZoneById(timezone)).ToString("dd.MM.yyyy");
            if (!creating && raw == old) return default;
            if (raw is null) return CoreDirectoryField<DateTimeOffset?>.Set(null);
            if (!DateTime.TryParseExact(raw, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) throw new CoreApiException("invalid_dates");
            // The parsed day gets the zone's offset on that date, so "01.03.2020" in a +03:00 zone
            // becomes 2020-03-01T00:00+03:00.
            return CoreDirectoryField<DateTimeOffset?>.Set(new DateTimeOffset(day, TimeZoneInfo.FindSystemTimeZoneById(timezone).GetUtcOffset(day)));
        }
        // A comma is accepted as the decimal separator, so "55,75" becomes 55.75. Thousands
        // separators and exponents fail with invalid_coordinates.
        decimal? Number(string key) { var raw = Text(key); if (raw is null) return null; if (!decimal.TryParse(raw.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)) throw new CoreApiException("invalid_coordinates"); return value; }
        // An emptied field becomes null, a clear, unless the old value was already ""; otherwise
        // the form value passes through unchanged.
        string? ClearablePlace(string key, string? old) => fields.GetValueOrDefault(key) is "" && old is not "" ? null : fields.GetValueOrDefault(key);
        var archive = Form.Archive ? CoreDirectoryField<bool>.Set(true) : default;
        // Cemeteries are sent as a full replacement rather than a diff, and the city key is
        // dropped when the form has no city field.
        Dictionary<string, object?> data;
        if (Family == "clients")
            data = new CoreClientPatch(TextField("fullName", ClientBase?.FullName), canPhone ? new CorePhoneWrite(Form.PhoneMode, Form.PhoneMode == CorePhoneWriteKind.Replace ? Text("phone") : null) : null, TextField("address", ClientBase?.Address), TextField("note", ClientBase?.Note), archive).Data(creating, canPhone);
        else if (Family == "deceased")
        {
            var patch = new CoreDeceasedPatch(TextField("fullName", DeceasedBase?.FullName), TextField("clientId", DeceasedBase?.ClientId), DateField("birthDate", DeceasedBase?.BirthDate), DateField("deathDate", DeceasedBase?.DeathDate), TextField("religion", DeceasedBase?.Religion), TextField("ritualNotes", DeceasedBase?.RitualNotes), TextField("notes", DeceasedBase?.Notes), archive);
            // Existing deceased records return here, so the no_changes check and the command id
            // below do not apply to them.
            if (!creating) return CoreDirectoryWritePlan.DeceasedUpdate(Scope, new CoreDirectoriesSnapshot(Scope, [], [DeceasedBase!], []), EntityId, BaseVersion, patch);
            data = patch.Data(true);
        }
        else
            data = new CoreCemeteryReplacement(Text("name") ?? "", ClearablePlace("district", CemeteryBase?.District), ClearablePlace("address", CemeteryBase?.Address), Number("lat"), Number("lon"), Form.Archive, ClearablePlace("city", CemeteryBase?.City)).Data().Where(p => p.Key != "city" || fields.ContainsKey("city")).ToDictionary();
        if (data.Count == 0) throw new CoreApiException("no_changes");
        var command = Guid.NewGuid().ToString();
        // Cemeteries use POST, new clients and deceased use PUT, and edited clients use PATCH; the
        // body carries the command id, base version and data.
        return CoreDirectoryIntent.Create(Scope, Family, EntityId, command, Family == "cemeteries" ? "POST" : creating ? "PUT" : "PATCH", JsonSerializer.SerializeToUtf8Bytes(new { commandId = command, version = BaseVersion, data }));
    }
}
