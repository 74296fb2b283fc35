using System.Text.Json.Serialization;

namespace FuneralCRM.Domain.Outbox;

/// <summary>
/// One typed field of a queued order upload. The kind travels with the value in the stored JSON,
/// so a whole number is sent back as an integer and not as a double.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Text), "text")]
[JsonDerivedType(typeof(Integer), "integer")]
[JsonDerivedType(typeof(Number), "number")]
[JsonDerivedType(typeof(Flag), "flag")]
[JsonDerivedType(typeof(Null), "null")]
public abstract record OutboxFieldValue
{
    public sealed record Text(string Value) : OutboxFieldValue;

    public sealed record Integer(long Value) : OutboxFieldValue;

    public sealed record Number(double Value) : OutboxFieldValue;

    public sealed record Flag(bool Value) : OutboxFieldValue;

    /// <summary>A cleared value, written as null.</summary>
    public sealed record Null : OutboxFieldValue;
}
