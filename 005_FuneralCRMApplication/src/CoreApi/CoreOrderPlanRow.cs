using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using FuneralCRM.Domain;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// One plan row (label → value) of the order card.
/// </summary>
public sealed record CoreOrderPlanRow(string Label, string Value);
