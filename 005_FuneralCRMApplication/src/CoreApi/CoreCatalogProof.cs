/*
 * Checks a catalog write's outcome against its command and reduces it to a state with optional
 * version and archived flag. FromWriteReply rebuilds a server reply as an applied proof and passes
 * it through Read, so replies and stored proofs get the same checks.
 */
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreCatalogProof(CoreCatalogProofState State, long? Version = null, bool? Archived = null) {
    public static CoreCatalogProof FromWriteReply(CoreCatalogCommand command, JsonElement reply) {
        // Only the presence of version is checked here; Read checks its type and range.
        if (reply.ValueKind != JsonValueKind.Object || !reply.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || id.GetString() != command.EntityId || !reply.TryGetProperty("version", out var version)) throw new CoreApiException("invalid_catalog_proof");
        // Clone detaches the element from the reply's document so it outlives that document.
        var body = new Dictionary<string, object?> { ["state"] = "applied", ["family"] = CoreCatalogCommand.FamilyName(command.Family), ["entityId"] = command.EntityId, ["operation"] = CoreCatalogCommand.OperationName(command.Operation), ["version"] = version.Clone() };
        if (CoreCatalogWriteSchema.IsRecord(command.Family)) { if (!reply.TryGetProperty("archived", out var archived)) throw new CoreApiException("invalid_catalog_proof"); body["archived"] = archived.Clone(); }
        return Read(command, JsonSerializer.SerializeToElement(body));
    }
    public static CoreCatalogProof Read(CoreCatalogCommand command, JsonElement proof) {
        void Fail() => throw new CoreApiException("invalid_catalog_proof");
        // A corrupt command fails before the proof is read.
        command.Validate();
        if (proof.ValueKind != JsonValueKind.Object) { Fail(); return null!; }
        var names = proof.EnumerateObject().Select(p => p.Name).ToArray();
        string Text(string key) => proof.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : throw new CoreApiException("invalid_catalog_proof");
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length || !proof.TryGetProperty("state", out var state) || state.ValueKind != JsonValueKind.String) { Fail(); return null!; }
        var marker = state.GetString();
        // An unknown proof must contain state alone.
        if (marker == "unknown") { if (names.Length != 1) Fail(); return new(CoreCatalogProofState.Unknown); }
        if (Text("family") != CoreCatalogCommand.FamilyName(command.Family) || Text("entityId") != command.EntityId || Text("operation") != CoreCatalogCommand.OperationName(command.Operation)) Fail();
        // Four names: state, family, entityId and operation.
        if (marker == "cancelled") { if (names.Length != 4) Fail(); return new(CoreCatalogProofState.Cancelled); }
        // Applied proofs carry exactly those plus version, and archived for record families; with
        // BaseVersion 3, version 3 fails and 4 passes. Other markers fail.
        if (marker != "applied" || names.Length != (CoreCatalogWriteSchema.IsRecord(command.Family) ? 6 : 5) || !proof.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt64(out var value) || value <= command.BaseVersion || value > CoreCatalogCommand.MaxSafeVersion) { Fail(); return null!; }
        bool? archived = null;
        // The flag must equal whether this was an archive, so a restore or save proof must say
        // false.
        if (CoreCatalogWriteSchema.IsRecord(command.Family)) { if (!proof.TryGetProperty("archived", out var element) || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || element.GetBoolean() != (command.Operation == CoreCatalogOperation.Archive)) { Fail(); return null!; } archived = element.GetBoolean(); }
        return new(CoreCatalogProofState.Applied, value, archived);
    }
}
