/*
 * Form fields for a directory save, with a projection that removes phone data when phone editing
 * is not allowed.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed record CoreDirectoryForm(
    Dictionary<string, string> Fields,
    CorePhoneWriteKind PhoneMode = CorePhoneWriteKind.Unchanged,
    bool Archive = false)
{
    /// <summary>Strips the phone key pre-save unless phone editing is allowed.</summary>
    public CoreDirectoryForm Project(bool canPhone) => this with
    {
        Fields = Fields.Where(p => canPhone || p.Key != "phone")
            .ToDictionary(p => p.Key, p => p.Value),
        PhoneMode = canPhone ? PhoneMode : CorePhoneWriteKind.Unchanged
    };
}
