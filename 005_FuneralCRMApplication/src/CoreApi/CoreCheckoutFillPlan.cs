/*
 * Builds field values from one directory snapshot record (a client, deceased person or cemetery)
 * and applies them over a checkout form. From finds the record by family and server id, and a
 * missing record, wrong scope or unknown family raises a CoreApiException. Apply copies the form
 * and writes every planned value into the copy. It refuses with overwrite_required when existing
 * data would change and overwrite is false.
 */
using System.Globalization;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCheckoutFillPlan(
    Dictionary<CoreCheckoutKey, CoreCheckoutRawValue> Values)
{
    /// <summary>
    /// Only keys the form already holds with a presence other than Omitted and a value that
    /// compares unequal count as conflicts. Absent or omitted keys never block the fill.
    /// </summary>
    public bool RequiresOverwrite(CoreCheckoutRawForm form) =>
        Values.Any(p => form.Fields.TryGetValue(p.Key, out var current) &&
            current.Presence != CoreCheckoutPresence.Omitted && current != p.Value);

    public CoreCheckoutRawForm Apply(CoreCheckoutRawForm form, bool overwrite)
    {
        if (!overwrite && RequiresOverwrite(form))
            throw new CoreApiException("overwrite_required");
        var fields = new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>(form.Fields);
        // Keys outside the plan keep the form's values, and planned keys replace them.
        foreach (var pair in Values) fields[pair.Key] = pair.Value;
        return new CoreCheckoutRawForm(fields);
    }

    public static CoreCheckoutFillPlan From(
        CoreDataScope scope,
        CoreDirectoriesSnapshot snapshot,
        string family,
        string id,
        bool phone,
        string timezone,
        bool cemeteryCoordinates = false)
    {
        // A plan built from another scope's snapshot is rejected before any lookup.
        if (scope != snapshot.Scope)
            throw new CoreApiException("scope_mismatch");
        var result = new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>();
        // A null source text becomes the explicit Null marker rather than leaving the key out, so
        // Apply clears the field.
        void Text(CoreCheckoutKey key, string? text) => result[key] =
            text is null ? CoreCheckoutRawValue.Null : CoreCheckoutRawValue.Value(text);
        // The imported instant string is preferred over formatting value with the round-trip "O"
        // pattern. The stored value pairs the timezone-local date text from LocalDate with that
        // instant, so the exact instant survives even though only a date is shown.
        void Date(CoreCheckoutKey key, DateTimeOffset? value, string? original)
        {
            if (value is null && original is null) result[key] = CoreCheckoutRawValue.Null;
            else
            {
                var instant = original ?? value!.Value.ToString("O", CultureInfo.InvariantCulture);
                result[key] = new CoreCheckoutRawValue(CoreCheckoutPresence.Value,
                    CoreCheckoutSchema.LocalDate(instant, key, timezone), instant);
            }
        }
        if (family == "clients")
        {
            // SingleOrDefault also throws when two records share the server id. No match maps to
            // directory_base_mismatch.
            var client = snapshot.Clients.SingleOrDefault(x => x.Record.ServerId == id)
                ?? throw new CoreApiException("directory_base_mismatch");
            Text(CoreCheckoutKey.ClientName, client.FullName);
            Text(CoreCheckoutKey.Address, client.Address);
            // The phone is filled only on request. A null phone clears the field, while an invalid
            // one aborts the whole plan instead of being copied.
            if (phone)
            {
                if (client.Phone is null) Text(CoreCheckoutKey.ClientPhone, null);
                else if (!CoreCheckoutSchema.ValidPhone(client.Phone))
                    throw new CoreApiException("directory_phone_unavailable");
                else Text(CoreCheckoutKey.ClientPhone, client.Phone);
            }
        }
        else if (family == "deceased")
        {
            var value = snapshot.Deceased.SingleOrDefault(x => x.Record.ServerId == id)
                ?? throw new CoreApiException("directory_base_mismatch");
            Text(CoreCheckoutKey.DeceasedName, value.FullName);
            Date(CoreCheckoutKey.DeceasedBirth, value.BirthDate, value.BirthInstant);
            Date(CoreCheckoutKey.DeceasedDeath, value.DeathDate, value.DeathInstant);
        }
        else if (family == "cemeteries")
        {
            var value = snapshot.Cemeteries.SingleOrDefault(x => x.Record.ServerId == id)
                ?? throw new CoreApiException("directory_base_mismatch");
            Text(CoreCheckoutKey.Cemetery, value.Name);
            // Coordinates use invariant formatting, so the decimal separator is always a dot, and
            // a missing coordinate clears its field.
            if (cemeteryCoordinates)
            {
                Text(CoreCheckoutKey.GraveLat,
                    value.Latitude?.ToString(CultureInfo.InvariantCulture));
                Text(CoreCheckoutKey.GraveLon,
                    value.Longitude?.ToString(CultureInfo.InvariantCulture));
            }
        }
        else throw new CoreApiException("invalid_directory_family");
        return new CoreCheckoutFillPlan(result);
    }
}
