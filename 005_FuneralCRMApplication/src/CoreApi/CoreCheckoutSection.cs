/*
 * Names a checkout section, its ordered field keys and optional caption.
 */
using System.Text.Json.Serialization;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCheckoutSection(string Id, string Title, IReadOnlyList<CoreCheckoutKey> Fields, string? Caption = null);
