/*
 * Validates catalog relation records coming back from the server and turns local edits into write
 * commands. CoreCatalogRelationCodec.Unwrap checks a one-record envelope and binds the record to
 * the session's user, tenant, generation and cache stamp. CoreCatalogRelationOriginal.Import turns
 * that bound record into a basis, and a draft pairs the basis with a revision and a raw form.
 * Prepare checks all of these again and merges the form over the basis fields to build the
 * command; the view and stored-draft records hold the same data for display and storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public static class CoreCatalogRelationCodec
{
    public static CoreCatalogBoundRecord Unwrap(
        CoreSnapshot session,
        CoreCatalogFamily family,
        string id,
        JsonElement envelope)
    {
        if (!CoreCatalogWriteSchema.IsRelation(family))
        {
            throw new CoreApiException("invalid_catalog_family");
        }

        CoreAmendmentBase.RequireSession(session);
        CoreOrderIntent.Id(id);
        // The envelope must have exactly two distinct property names, with nextCursor null and
        // records an array of exactly one element. Any other shape is rejected, including extra
        // keys, a repeated key or a non-null cursor.
        if (envelope.ValueKind != JsonValueKind.Object ||
            envelope.EnumerateObject().Count() != 2 ||
            envelope.EnumerateObject().Select(p => p.Name).Distinct().Count() !=
            envelope.EnumerateObject().Count() ||
            !envelope.TryGetProperty("nextCursor", out var cursor) ||
            cursor.ValueKind != JsonValueKind.Null ||
            !envelope.TryGetProperty("records", out var records) ||
            records.ValueKind != JsonValueKind.Array ||
            records.GetArrayLength() != 1)
        {
            throw new CoreApiException("invalid_catalog_record");
        }

        var record = records[0];
        // The returned id must be a string equal to the requested id, so a response for another
        // record is never bound to this one.
        if (record.ValueKind != JsonValueKind.Object ||
            !record.TryGetProperty("id", out var returned) ||
            returned.ValueKind != JsonValueKind.String ||
            returned.GetString() != id)
        {
            throw new CoreApiException("invalid_catalog_record");
        }

        // Clone gives an element that stays usable after the document behind the envelope is
        // disposed.
        return new CoreCatalogBoundRecord(
            new CoreDataScope(session.Credentials.User.Id, session.TenantId),
            session.Generation,
            session.CacheStamp,
            record.Clone());
    }
}

public sealed record CoreCatalogRelationOriginal(CoreCatalogBasis Basis)
{
    public void Validate()
    {
        if (!CoreCatalogWriteSchema.IsRelation(Basis.Family))
        {
            throw new CoreApiException("invalid_catalog_family");
        }

        Basis.Validate();
    }

    public static CoreCatalogRelationOriginal Import(
        CoreSnapshot session,
        CoreCatalogFamily family,
        CoreCatalogBoundRecord record
    ) =>
        !CoreCatalogWriteSchema.IsRelation(family)
            ? throw new CoreApiException("invalid_catalog_family")
            : new CoreCatalogRelationOriginal(
                CoreCatalogWriteSchema.Import(session, record, family)
            );
}

public sealed record CoreCatalogRelationDraft(
    CoreCatalogRelationOriginal Original,
    long Revision,
    CoreCatalogRawForm Form
)
{
    public CoreCatalogRelationView Project() =>
        new(Original.Basis, Revision, Form);

    public CoreCatalogCommand Prepare(
        CoreSnapshot session,
        string commandId,
        CoreCatalogOperation operation = CoreCatalogOperation.Save
    )
    {
        Original.Validate();
        var basis = Original.Basis;
        if (Revision < 1)
        {
            throw new CoreApiException("invalid_catalog_draft");
        }

        CoreCatalogWritePlan.ValidateAuthority(session, basis);
        Form.ValidateStorage(basis.Family);
        // Casting to uint turns negative values into large ones, so one comparison rejects both
        // negative and too-large operations. Any operation other than Save needs a nonzero
        // Version. Save and Archive need a basis that is not archived, and Restore needs one that
        // is archived.
        if ((uint)operation > (uint)CoreCatalogOperation.Restore ||
            (operation != CoreCatalogOperation.Save &&
                basis.Version == 0) ||
            (operation == CoreCatalogOperation.Save &&
                basis.Archived) ||
            (operation == CoreCatalogOperation.Archive &&
                basis.Archived) ||
            (operation == CoreCatalogOperation.Restore &&
                !basis.Archived))
        {
            throw new CoreApiException("invalid_catalog_operation");
        }

        // For operations other than Save, values stays null and Build receives no field values.
        Dictionary<CoreCatalogKey, CoreCatalogValue>? values = null;
        if (operation == CoreCatalogOperation.Save)
        {
            values = basis.Fields.ToDictionary();
            // Form fields overlay the basis. An Omitted field removes its key, and any other field
            // is parsed for this family and tenant and replaces the stored value. For example,
            // basis {a, b} with a omitted and c set gives {b, c}.
            foreach (var (key, raw) in Form.Fields)
            {
                if (raw.Presence == CoreCheckoutPresence.Omitted)
                {
                    values.Remove(key);
                }
                else
                {
                    values[key] = CoreCatalogWriteSchema.Parse(
                        basis.Family,
                        key,
                        raw,
                        basis.Scope.TenantId
                    );
                }
            }
            // Required checks the merged result, so a required field kept from the basis counts
            // even when the form leaves it untouched.
            CoreCatalogWriteSchema.Required(basis.Family, values, true);
        }

        return CoreCatalogWritePlan.Build(
            basis,
            commandId,
            operation,
            values
        );
    }
}

public sealed record CoreCatalogRelationView(
    CoreCatalogBasis Original,
    long Revision,
    CoreCatalogRawForm Form
);

public sealed record CoreCatalogBinding(
    long Generation,
    string AuthorityStamp
);

public sealed record CoreCatalogArchiveOrigin(
    string CommandId,
    long Version
);

public sealed record CoreCatalogStoredDraft(
    CoreCatalogBasis Original,
    long Revision,
    CoreCatalogRawForm Form,
    CoreCatalogBinding Binding,
    CoreCatalogArchiveOrigin? RestoreFromArchive = null,
    string? FrozenCommandId = null,
    long? FrozenRevision = null
)
{
    /// <summary>
    /// Family name plus record id, so drafts of the same record map to the same slot.
    /// </summary>
    public string Slot =>
        $"{CoreCatalogCommand.FamilyName(Original.Family)}/{Original.Id}";

    /// <summary>
    /// The financial flag filters both the basis fields and the form. RestoreFromArchive and
    /// FrozenCommandId are passed on, but Binding and FrozenRevision are not.
    /// </summary>
    public CoreCatalogDraftView Project(
        bool financial
    ) =>
        new(
            Original with { Fields = Original.Project(financial) },
            Revision,
            Form.Project(financial),
            RestoreFromArchive,
            FrozenCommandId
        );
}
