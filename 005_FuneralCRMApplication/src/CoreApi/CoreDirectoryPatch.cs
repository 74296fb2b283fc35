using System.Text.RegularExpressions;

namespace FuneralCRM.Application.CoreApi;

/// <summary>A create/update field whose absence (unset) is distinct from an
/// explicit clear.</summary>
public readonly record struct CoreDirectoryField<T>(bool IsSet, T? Value)
{
    public static CoreDirectoryField<T> Set(T? value) => new(true, value);
}

/// <summary>Phone intent of a client patch: <see cref="CorePhoneWriteKind.Unchanged" />
/// (field unset), <see cref="CorePhoneWriteKind.Clear" /> (explicit remove) or
/// <see cref="CorePhoneWriteKind.Replace" /> (canonical E.164 value).</summary>
public sealed record CorePhoneWrite(CorePhoneWriteKind Kind, string? Value = null);

/// <summary>Client update/create patch. <paramref name="Deleted" /> is the
/// wire field <c>deleted</c> used for the soft-delete.</summary>
public sealed record CoreClientPatch(
    CoreDirectoryField<string?> FullName = default,
    CorePhoneWrite? Phone = null,
    CoreDirectoryField<string?> Address = default,
    CoreDirectoryField<string?> Note = default,
    CoreDirectoryField<bool> Deleted = default)
{
    /// <summary>Builds the concrete <c>data</c> object for create and update.
    /// Create requires <c>fullName</c>; address and note follow
    /// <c>CoreDirectoryField.IsSet</c>. Phone is the two-state intent and
    /// requires the caller's phone capability.</summary>
    public Dictionary<string, object?> Data(bool create, bool canPhone)
    {
        var data = new Dictionary<string, object?>();
        if (create)
        {
            // On create, fullName must at least be present. The shared Text call below applies the
            // same required rule to both create and update.
            if (!FullName.IsSet) throw new CoreApiException("full_name_required");
        }
        CoreDirectoryWriteFields.Text(data, "fullName", FullName, 256, required: true);
        CoreDirectoryWriteFields.Text(data, "address", Address, 4000, required: false);
        CoreDirectoryWriteFields.Text(data, "note", Note, 4000, required: false);
        CoreDirectoryWriteFields.Add(data, "deleted", Deleted);
        // A null Phone and Unchanged both leave the key out of the data, so the stored phone stays
        // untouched.
        if (Phone is { Kind: not CorePhoneWriteKind.Unchanged } phone)
        {
            // The permission check runs before the value is validated, so a caller without phone
            // rights gets a permission error even for a malformed number.
            if (!canPhone) throw new CoreApiException("phone_permission_required");
            if (phone.Kind == CorePhoneWriteKind.Clear)
            {
                // Clear must not carry a value, so a clear with a leftover number is rejected
                // instead of being silently dropped.
                if (phone.Value != null) throw new CoreApiException("invalid_phone");
                data["phone"] = null;
            }
            else
            {
                // The regex accepts only canonical E.164 with no spaces: '+', a non-zero digit,
                // then 7 to 14 digits, giving 8 to 15 digits in all. For example, "+79161234567"
                // passes and "89161234567" fails. The \z anchor rejects a trailing newline that $
                // would allow.
                if (phone.Kind != CorePhoneWriteKind.Replace || phone.Value is not { } value || !Regex.IsMatch(value, @"^\+[1-9][0-9]{7,14}\z"))
                    throw new CoreApiException("invalid_phone");
                data["phone"] = value;
            }
        }
        else if (Phone?.Value != null) throw new CoreApiException("invalid_phone");
        return data;
    }
}
