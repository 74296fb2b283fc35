/*
 * Builds Firestore REST Write objects as anonymous types that serialize to the API's JSON: a field
 * update with an update mask, optional field transforms and preconditions, or a bare delete.
 * Update, CreateOnce and Increment can add tenantId to the written fields, and several builders
 * set a timestamp from the server's request time through an updateTransform. Tombstone is a soft
 * delete built through Update. Value turns CLR values into Firestore typed value objects, and
 * DocumentPath resolves document names through FirestoreTenantPaths.
 */
using System.Globalization;
using FuneralCRM.Infrastructure.Firestore;

namespace FuneralCRM.Infrastructure.Outbox;

internal static class FirestoreWriteBuilder
{
    public static object Update(
        string documentPath,
        IReadOnlyDictionary<string, object?> fields,
        string? tenantId = null,
        bool replayIsIdempotent = true)
    {
        var documentFields = Stamped(fields, tenantId);
        var values = documentFields.ToDictionary(pair => pair.Key, pair => Value(pair.Value));
        // The mask lists exactly the keys being sent, including a stamped tenantId, so any stored
        // field not in the dictionary keeps its value on the server.
        var paths = documentFields.Keys.ToList();

        // A replayable write gets its updatedAt from the server. With the flag off, the write
        // carries its own updatedAt (or none), and updatedAt is neither set nor masked here.
        return replayIsIdempotent
            ? new
            {
                update = new { name = documentPath, fields = values },
                updateMask = new { fieldPaths = paths },
                updateTransforms = new[]
                {
                    new { fieldPath = "updatedAt", setToServerValue = "REQUEST_TIME" }
                }
            }
            : new { update = new { name = documentPath, fields = values }, updateMask = new { fieldPaths = paths } };
    }

    // Create-only upsert for auto-seeded documents:
    // tenantId PLUS exists=false in ONE atomic write, so an offline seed cannot
    // resurrect a delete that already completed server-side.
    public static object CreateOnce(
        string documentPath,
        IReadOnlyDictionary<string, object?> fields,
        string? tenantId)
    {
        // Only a null tenantId is skipped by Stamped, so this check also rejects empty and
        // whitespace ids that Update would still stamp.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new ArgumentException("CreateOnce требует организацию: tenantId не задан.", nameof(tenantId));
        }

        var documentFields = Stamped(fields, tenantId);
        var values = documentFields.ToDictionary(pair => pair.Key, pair => Value(pair.Value));

        // With exists=false as the precondition, Firestore rejects the whole write if the document
        // already exists, so the updatedAt transform only runs on a real create.
        return new
        {
            update = new { name = documentPath, fields = values },
            updateMask = new { fieldPaths = documentFields.Keys.ToList() },
            updateTransforms = new[]
            {
                new { fieldPath = "updatedAt", setToServerValue = "REQUEST_TIME" }
            },
            currentDocument = new { exists = false }
        };
    }

    /// <summary>
    /// Only keyField and tenantId are masked, and the counter changes solely through the increment
    /// transform; for example, a delta of 1 on a stored 41 gives 42 on the server.
    /// </summary>
    public static object Increment(string documentPath, string keyField, long keyValue, string field, long delta, string tenantId)
    {
        // firestore.rules validates the target numeric document by key and
        // tenantId. Include both in the same update write; the validator
        // correctly ignores the FieldTransform, but does require the keys to
        // be present in the submitted document.
        var document = new Dictionary<string, object?>
        {
            [keyField] = Value(keyValue),
            ["tenantId"] = Value(tenantId)
        };

        return new
        {
            update = new { name = documentPath, fields = document },
            updateMask = new { fieldPaths = new List<string> { keyField, "tenantId" } },
            updateTransforms = new object[]
            {
                new { fieldPath = field, increment = Value(delta) },
                new { fieldPath = "updatedAt", setToServerValue = "REQUEST_TIME" }
            }
        };
    }

    /// <summary>
    /// Neither tenantId nor updatedAt is added here; the caller names the one field that receives
    /// the server timestamp.
    /// </summary>
    public static object UpdateWithServerTimestamp(string documentPath, IReadOnlyDictionary<string, object?> fields, string timestampField)
    {
        return new
        {
            update = new { name = documentPath, fields = fields.ToDictionary(pair => pair.Key, pair => Value(pair.Value)) },
            updateMask = new { fieldPaths = fields.Keys.ToList() },
            updateTransforms = new[]
            {
                new { fieldPath = timestampField, setToServerValue = "REQUEST_TIME" }
            }
        };
    }

    public static object Delete(string documentPath)
    {
        // A delete write carries no mask, transforms or precondition.
        return new { delete = documentPath };
    }

    /// <summary>
    /// Update runs with replayIsIdempotent left true, so only "deleted" is masked, updatedAt comes
    /// from the server, and the stored tenantId stays as it is.
    /// </summary>
    public static object Tombstone(string documentPath)
    {
        // firestore.rules validates a deleted update against the merged
        // document.
        return Update(documentPath, new Dictionary<string, object?>
        {
            ["deleted"] = true
        }, tenantId: null);
    }

    public static string DocumentPath(FirestoreTenantPaths paths, string collection, long id)
        => DocumentPath(paths, collection, id.ToString(CultureInfo.InvariantCulture));

    public static string DocumentPath(FirestoreTenantPaths paths, string collection, string id)
    {
        ArgumentNullException.ThrowIfNull(paths);

        return paths.DocumentName(collection, id);
    }

    private static IReadOnlyDictionary<string, object?> Stamped(
        IReadOnlyDictionary<string, object?> fields,
        string? tenantId)
    {
        // A null tenantId returns the caller's dictionary as is. Otherwise a copy is made, so the
        // caller's dictionary is left unchanged, and the indexer overwrites any tenantId key
        // already present.
        if (tenantId is null)
        {
            return fields;
        }

        return new Dictionary<string, object?>(fields)
        {
            ["tenantId"] = tenantId
        };
    }

    /// <summary>
    /// Integers go out as strings because Firestore's int64 integerValue is encoded as a JSON
    /// string. A string is not an IEnumerable&lt;string&gt;, so it reaches the default arm, which
    /// also uses ToString() for any other type.
    /// </summary>
    private static object Value(object? value) => value switch
    {
        null => new { nullValue = (string?)null },
        bool boolean => new { booleanValue = boolean },
        long number => new { integerValue = number.ToString(CultureInfo.InvariantCulture) },
        int number => new { integerValue = number.ToString(CultureInfo.InvariantCulture) },
        double number => new { doubleValue = number },
        IEnumerable<string> list => new { arrayValue = new { values = list.Select(StringValue).ToArray() } },
        _ => new { stringValue = value.ToString() ?? string.Empty }
    };

    private static object StringValue(string value) => new { stringValue = value };
}
