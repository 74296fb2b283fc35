/*
 * Turns an order amendment draft into a JSON command body, a list of price quotes per line and an
 * estimated total in cents, and returns them as a CoreAmendmentPlan. It first checks that the
 * draft still matches the current session, tenant scope, service status, role and command id. It
 * then parses again only the form fields that changed and merges them over the stored fields. Each
 * draft line is priced from its stored quote or from the catalog snapshot, checked against amount
 * limits, and written to the items array as it is priced. Every failed check throws
 * CoreApiException with a code, some with 403 or 409.
 */
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public static class CoreOrderAmendmentSerializer
{
    public static CoreAmendmentPlan Prepare(
        CoreSnapshot current,
        CoreOrderAmendmentDraft draft,
        string commandId,
        CoreCatalogDetailsSnapshot? catalog = null)
    {
        CoreAmendmentBase.RequireSession(current);
        draft.ValidateStorage();
        var original = draft.Original;
        original.Validate();
        // The draft must have been loaded under the same authority stamp and session generation as
        // the current snapshot, so a draft built before either changed is rejected.
        if (original.AuthorityStamp != current.CacheStamp || original.SessionGeneration != current.Generation)
            throw new CoreApiException("authority_changed");
        // A session with no organization fails here, before any scope can be built.
        var organization = current.Context.Organization ?? throw new CoreApiException("scope_mismatch");
        var scope = new CoreDataScope(current.Credentials.User.Id, organization.TenantId);
        // A catalog snapshot is optional, but if one is given it must share the draft's scope,
        // generation and stamp, so prices never come from another tenant or an older session.
        if (scope != original.Scope || (catalog is not null && (catalog.Scope != scope ||
            catalog.SessionGeneration != current.Generation || catalog.AuthorityStamp != current.CacheStamp)))
            throw new CoreApiException("scope_mismatch");
        // Writes need the write flag and a trial, active or grace service status.
        if (!organization.Service.CanWrite ||
            organization.Service.Status is not ("trial" or "active" or "grace"))
            throw new CoreApiException("service_read_only");
        if (organization.Role is not ("OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE"))
            throw new CoreApiException("forbidden", 403);
        // The "D" format accepts only the hyphenated 8-4-4-4-12 hex form, so braces, parentheses
        // or the bare 32-digit form are rejected.
        if (!Guid.TryParseExact(commandId, "D", out _))
            throw new CoreApiException("invalid_command");
        var editCount = draft.Lines.Length;
        // Between 1 and 200 lines are allowed, and line ids must be unique under ordinal
        // comparison.
        if (editCount is < 1 or > 200 || draft.Lines.Select(l => l.Id)
                .Distinct(StringComparer.Ordinal).Count() != draft.Lines.Length)
            throw new CoreApiException("invalid_order_lines");
        var baseline = original.Form(organization.Country.Timezone);
        // Only fields that differ from the loaded form are parsed again.
        var touched = draft.Form.Fields.Where(p => !baseline.Fields.TryGetValue(p.Key, out var b) || b != p.Value)
            .ToDictionary(p => p.Key, p => p.Value);
        var raw = new CoreCheckoutRawForm(touched);
        var edits = raw.Prepare(CoreCheckoutSchema.CanSeeProtected(organization.Role, organization.Perms),
            organization.Country.Timezone);
        // The stored fields are copied first and the parsed edits overwrite them, so untouched
        // fields keep their stored values.
        var fields = original.Fields.ToDictionary(p => p.Key, p => p.Value);
        foreach (var value in edits.Fields)
            fields[value.Key] = value.Value;
        new CoreCheckoutFields(fields).Validate(false);
        using var stream = new MemoryStream();
        var quotes = ImmutableArray.CreateBuilder<CoreAmendmentQuote>();
        long estimated = 0;
        // The relaxed encoder leaves non-ASCII and HTML-sensitive characters unescaped in the
        // body.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("commandId", commandId);
            // The order version the draft was loaded at goes with the command.
            writer.WriteNumber("version", original.Version);
            writer.WriteStartObject("order");
            edits.Write(writer);
            writer.WriteEndObject();
            writer.WriteStartArray("items");
            foreach (var edit in draft.Lines)
            {
                // A comma is swapped for a dot, so "2,5" parses as 2.5; thousands separators are
                // not allowed, so "1.000,5" becomes "1.000.5" and fails.
                if (!decimal.TryParse(edit.Quantity.Replace(',', '.'),
                        NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out var quantity))
                    throw new CoreApiException("invalid_quantity");
                quantity = CoreQuantity.Normalize(quantity, false, 1_000_000m);
                var existing = original.Lines.SingleOrDefault(l => l.Id == edit.Id);
                if (existing is not null && existing.ProductId != edit.ProductId)
                    throw new CoreApiException("line_identity_changed");
                // New lines need a canonical GUID id and an explicit size change.
                if (existing is null && (!Guid.TryParseExact(edit.Id, "D", out _) ||
                        edit.Size.Kind == CoreSizeChangeKind.Preserve))
                    throw new CoreApiException("invalid_new_line");
                // A note value must be a string of at most 4000 characters.
                if (edit.Note.Presence == CoreCheckoutPresence.Value &&
                    (edit.Note.Text is null || edit.Note.Text.Length > 4000))
                    throw new CoreApiException("invalid_note");
                if (edit.Size.Kind == CoreSizeChangeKind.Select)
                {
                    // The return value is discarded, so this call matters only for what it checks
                    // or throws on the option id.
                    CoreOrderIntent.Id(edit.Size.OptionId!);
                    if (edit.Size.Version is not > 0)
                        throw new CoreApiException("invalid_size_selection");
                }
                else if (edit.Size.OptionId is not null || edit.Size.Version is not null)
                    throw new CoreApiException("invalid_size_selection");
                // Preserve takes the option and version stored on the existing line, Select takes
                // the draft's, and Clear gives null.
                var optionId = edit.Size.Kind switch
                {
                    CoreSizeChangeKind.Preserve => existing?.SizeSelection?.OptionId,
                    CoreSizeChangeKind.Select => edit.Size.OptionId,
                    _ => null,
                };
                var expectedSizeVersion = edit.Size.Kind switch
                {
                    CoreSizeChangeKind.Preserve => existing?.SizeSelection?.Version,
                    CoreSizeChangeKind.Select => edit.Size.Version,
                    _ => null,
                };
                // Stored pricing is reused only for an existing line whose quote intent is
                // Preserve and whose option and option version are unchanged; clearing a stored
                // size, for example, makes optionId null and forces a catalog price.
                var preservesPricing = existing is not null && edit.Quote == CoreAmendmentQuoteIntent.Preserve &&
                    optionId == existing.SizeSelection?.OptionId && expectedSizeVersion == existing.SizeSelection?.Version;
                long unitPrice;
                long baseUnitPrice;
                CoreSizeSelectionQuote? sizeSelection;
                if (preservesPricing)
                {
                    // Even with stored pricing, the product version in the draft must match the
                    // stored line, or a 409 conflict is thrown.
                    if (edit.ProductVersion != existing!.ProductVersion)
                        throw new CoreApiException("quoted_version_conflict", 409);
                    unitPrice = existing.UnitPriceCents;
                    baseUnitPrice = existing.BaseUnitPriceCents;
                    sizeSelection = existing.SizeSelection;
                }
                else
                {
                    // With no catalog snapshot, product stays null, so any line that needs
                    // repricing fails as product_unavailable.
                    var product = catalog?.Products.SingleOrDefault(p => p.Record.ServerId == edit.ProductId);
                    if (product is null) throw new CoreApiException("product_unavailable");
                    if (product.Record.Version != edit.ProductVersion)
                        throw new CoreApiException("catalog_version_conflict", 409);
                    baseUnitPrice = product.UnitPriceCents;
                    sizeSelection = null;
                    if (optionId is not null)
                    {
                        // The option must exist and its group must exist and be linked to the product.
                        var option = catalog!.SizeOptions.SingleOrDefault(o => o.Record.ServerId == optionId)
                            ?? throw new CoreApiException("size_selection_unavailable");
                        if (option.Record.Version != expectedSizeVersion)
                            throw new CoreApiException("size_option_version_conflict", 409);
                        // The option is found by ServerId, but its group and the product link are
                        // matched by LocalId.
                        if (!catalog!.SizeGroups.Any(g => g.Record.LocalId == option.GroupId) ||
                            !catalog.ProductSizeGroups.Any(l => l.ProductId == product.Record.LocalId && l.GroupId == option.GroupId))
                            throw new CoreApiException("size_selection_unavailable");
                        sizeSelection = new CoreSizeSelectionQuote(option.Record.ServerId, option.Record.Version,
                            option.Name, option.ExtraPriceCents);
                    }
                    // With checked arithmetic an overflowing sum throws OverflowException instead
                    // of wrapping.
                    checked { unitPrice = baseUnitPrice + (sizeSelection?.ExtraPriceCents ?? 0); }
                }
                if (unitPrice is < 0 or > 100_000_000_000)
                    throw new CoreApiException("amount_too_large");
                // Rounds to whole cents with halves away from zero: 1255 cents times 0.5 is 627.5,
                // which gives 628.
                var lineTotal = decimal.Round(unitPrice * quantity, 0, MidpointRounding.AwayFromZero);
                // Each line total and the running total are capped at 100,000,000,000 cents; the
                // sum is computed in decimal, so it cannot overflow before the check.
                if (lineTotal > 100_000_000_000m || estimated + lineTotal > 100_000_000_000m)
                    throw new CoreApiException("amount_too_large");
                estimated += (long)lineTotal;
                // One quote is recorded per draft line, in draft order, with the id and whether
                // stored pricing was used.
                quotes.Add(new(edit.Id, preservesPricing, baseUnitPrice, unitPrice, (long)lineTotal, sizeSelection));
                writer.WriteStartObject();
                writer.WriteString("id", edit.Id);
                writer.WriteString("productId", edit.ProductId);
                writer.WriteNumber("productVersion", edit.ProductVersion);
                writer.WriteNumber("qty", quantity);
                // Repricing is sent only as a true flag.
                if (edit.Quote == CoreAmendmentQuoteIntent.Reprice)
                    writer.WriteBoolean("reprice", true);
                // A repriced existing line that keeps its note resends the stored note,
                // or null when it had none.
                var note = edit.Note;
                // A repriced line sends a complete note state, so an omitted note becomes either the
                // stored text or an explicit null.
                if (!preservesPricing && existing is not null && note.Presence == CoreCheckoutPresence.Omitted)
                    note = existing.Note is null
                        ? new(CoreCheckoutPresence.Null, null)
                        : new(CoreCheckoutPresence.Value, existing.Note);
                // An Omitted note writes no note key at all.
                if (note.Presence == CoreCheckoutPresence.Null)
                    writer.WriteNull("note");
                else if (note.Presence == CoreCheckoutPresence.Value)
                    writer.WriteString("note", note.Text);
                // Preserve writes no sizeSelection key; Clear sends an explicit null.
                if (edit.Size.Kind == CoreSizeChangeKind.Clear)
                    writer.WriteNull("sizeSelection");
                else if (edit.Size.Kind == CoreSizeChangeKind.Select)
                {
                    writer.WriteStartObject("sizeSelection");
                    writer.WriteString("optionId", edit.Size.OptionId!);
                    writer.WriteNumber("version", edit.Size.Version!.Value);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // A body longer than 262,144 bytes is rejected after it has been fully written.
        if (stream.Length is > 0 and > 262_144) throw new CoreApiException("invalid_body");
        // The estimated total may not fall below the amount already paid.
        if (original.PaidAmountCents is { } paid && estimated < paid)
            throw new CoreApiException("total_below_paid_amount", 409);
        // ToArray copies the written bytes into the plan, so the plan still holds them after the
        // stream is disposed.
        return new CoreAmendmentPlan(stream.ToArray(), estimated, quotes.ToImmutable());
    }
}
