namespace FuneralCRM.Domain.Knowledge;

/// <summary>A user's answer to one question — one of three forms, as the question demands.</summary>
public sealed record KbAnswer(IReadOnlyList<int> SelectedIndexes, string? Text = null, IReadOnlyList<string>? Order = null)
{
    /// <summary>Answer for a <see cref="KbQuestionTypes.SingleChoice"/> question — one answer index.</summary>
    public static KbAnswer Single(int index) => new([index]);

    /// <summary>Answer for a <see cref="KbQuestionTypes.MultiChoice"/> question — several answer indexes.</summary>
    public static KbAnswer Multi(IEnumerable<int> indexes) => new([.. indexes]);

    /// <summary>Answer for a <see cref="KbQuestionTypes.TextInput"/> question — the typed text.</summary>
    public static KbAnswer Typed(string text) => new([], text);

    /// <summary>Answer for a <see cref="KbQuestionTypes.Ordering"/> question — the options, reordered.</summary>
    public static KbAnswer Ordered(IEnumerable<string> order) => new([], null, [.. order]);
}
