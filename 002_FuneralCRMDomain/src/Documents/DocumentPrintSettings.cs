namespace FuneralCRM.Domain.Documents;

/// <summary>Per-document print decisions the user takes in the preview.</summary>
public sealed record DocumentPrintSettings(
    bool Stamp = true,
    bool DirectorSignature = true)
{
    /// <summary>
    /// Same values as the constructor defaults: stamp and signature both printed.
    /// </summary>
    public static DocumentPrintSettings Default { get; } = new(Stamp: true, DirectorSignature: true);

    /// <summary>A blank form: no stamp, no signature — both are applied by hand.</summary>
    public bool IsBlank => !Stamp && !DirectorSignature;

    /// <summary>
    /// A blank form is the only combination left for the discard branch, so its title matches
    /// IsBlank.
    /// </summary>
    public string Title => (Stamp, DirectorSignature) switch
    {
        (true, true) => "Печать и подпись директора",
        (true, false) => "Только печать",
        (false, true) => "Только подпись директора",
        _ => "Пустой бланк — печать и подпись ставятся от руки"
    };
}
