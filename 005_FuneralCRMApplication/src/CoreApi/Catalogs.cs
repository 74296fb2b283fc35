/*
 * Holds the catalog records: a typed value with two renderings (a wire object and a checkout raw
 * string), plus records for draft views, stored commands, read floors and draft copies. Numeric
 * values are stored as scaled integers, with quantities in thousandths and money in hundredths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCatalogValue(
    CoreCatalogValueKind Kind,
    bool IsNull = false,
    string? Text = null,
    long? Number = null,
    bool? Flag = null)
{
    /// <summary>
    /// A null-marked value yields null for every kind; numeric kinds require Number to be set, e.g.
    /// Money 12345 gives 123.45m and Quantity 1500 gives 1.5m.
    /// </summary>
    public object? WireValue() => IsNull ? null : Kind switch
    {
        CoreCatalogValueKind.Quantity => Number!.Value / 1000m,
        CoreCatalogValueKind.Money => Number!.Value / 100m,
        CoreCatalogValueKind.Integer => Number,
        CoreCatalogValueKind.Boolean => Flag,
        _ => Text
    };
    /// <summary>
    /// Invariant culture keeps a dot separator; Quantity 1500 renders "1.5" through "0.###", Money
    /// 1500 renders "15.00", and a missing Flag renders "false".
    /// </summary>
    public CoreCheckoutRawValue Raw() => IsNull
        ? CoreCheckoutRawValue.Null
        : CoreCheckoutRawValue.Value(Kind switch
        {
            CoreCatalogValueKind.Quantity => (Number!.Value / 1000m).ToString("0.###", CultureInfo.InvariantCulture),
            CoreCatalogValueKind.Money => (Number!.Value / 100m).ToString("0.00", CultureInfo.InvariantCulture),
            CoreCatalogValueKind.Integer => Number!.Value.ToString(CultureInfo.InvariantCulture),
            CoreCatalogValueKind.Boolean => Flag.GetValueOrDefault() ? "true" : "false",
            _ => Text
        });
}
public sealed record CoreCatalogDraftView(
    CoreCatalogBasis Original,
    long Revision,
    CoreCatalogRawForm Form,
    CoreCatalogArchiveOrigin? RestoreFromArchive,
    string? FrozenCommandId);
public sealed record CoreCatalogStoredCommand(
    CoreCatalogCommand Command,
    CoreCatalogStoredState State,
    int Attempts,
    long Revision,
    DateTimeOffset CreatedAt,
    string? RecoveryBase64 = null,
    CoreCatalogProof? Proof = null,
    string? LastError = null)
{
    /// <summary>
    /// Prepared, Unknown and CancelRequested count as unresolved; any other state is settled.
    /// </summary>
    public bool Unresolved => State is CoreCatalogStoredState.Prepared or CoreCatalogStoredState.Unknown or CoreCatalogStoredState.CancelRequested;
    /// <summary>
    /// Joins the family name and entity id with a slash, so commands for the same entity in one
    /// family share a slot key.
    /// </summary>
    public string Slot => $"{CoreCatalogCommand.FamilyName(Command.Family)}/{Command.EntityId}";
}
public sealed record CoreCatalogReadFloor(
    long Version,
    bool? Archived);
public sealed record CoreCatalogDraftCopy(
    string Id,
    CoreCatalogStoredDraft Draft,
    string Reason,
    DateTimeOffset CreatedAt,
    string? CommandId = null);
