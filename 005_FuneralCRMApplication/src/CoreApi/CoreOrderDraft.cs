/*
 * Builds and checks a client order draft (scope, lines, optional checkout form and dispatch link)
 * and turns it into UTF-8 JSON command bodies for checkout or conversion. Validate enforces the
 * draft's limits, and Bytes runs it before writing anything, so neither byte method can emit an
 * invalid draft. EffectiveForm supplies the checkout fields, falling back to ClientName and
 * ClientPhone when no Form is set. Project and LinkRequest never mutate the record; they return
 * copies made with `with`.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreOrderDraft(
    CoreDataScope Scope,
    string OrderId,
    long Revision,
    string ClientName,
    IReadOnlyList<CoreDraftLine> Lines,
    string? FrozenCommandId = null,
    string? ClientPhone = null,
    CoreCheckoutRawForm? Form = null,
    CoreDraftDispatchLink? Dispatch = null)
{
    /// <summary>
    /// Throws CoreApiException on the first broken rule. The subtotal is summed here only to
    /// enforce the amount cap and is not returned.
    /// </summary>
    public void Validate()
    {
        CoreOrderIntent.Id(OrderId);
        Form?.ValidateStorage();
        Dispatch?.Validate();
        // Revision starts at 1, so 0 or a negative value is rejected, as is a draft with more than
        // 200 lines.
        if (Revision < 1 || ClientName.Length > 64000 || Lines.Count > 200)
        {
            throw new CoreApiException("invalid_draft");
        }
        if (ClientPhone?.Length > 64000) throw new CoreApiException("invalid_phone");
        // Tracks line Ids so that a repeated Id fails through HashSet.Add returning false.
        var ids = new HashSet<string>();
        decimal subtotal = 0m;
        foreach (var line in Lines)
        {
            CoreOrderIntent.Id(line.Id);
            CoreOrderIntent.Id(line.ProductId);
            // A quantity passes only if CoreQuantity.Normalize (zero not allowed, maximum
            // 1,000,000) returns it unchanged, so any value that normalization would alter is
            // rejected rather than fixed.
            if (!ids.Add(line.Id) || line.ProductVersion < 1 || line.Quantity <= 0 ||
                CoreQuantity.Normalize(line.Quantity, allowZero: false, maximum: 1_000_000m) != line.Quantity ||
                line.UnitPriceCents is < 0 or > 100_000_000_000L || line.Note?.Length > 4000 ||
                !Enum.IsDefined(line.SizeChange.Kind))
            {
                throw new CoreApiException("invalid_draft");
            }
            // Each line is rounded half away from zero before it is added, e.g. 1999 cents × 1.5 =
            // 2998.5 becomes 2999.
            subtotal += Math.Round(line.UnitPriceCents * line.Quantity, MidpointRounding.AwayFromZero);
            // The cap is checked after every line, so an oversized cart fails as soon as the
            // running total passes 100,000,000,000 cents.
            if (subtotal > 100_000_000_000m) throw new CoreApiException("amount_too_large");
            // Only Select may carry an option and a positive version; every other kind must leave
            // both null.
            if (line.SizeChange.Kind == CoreSizeChangeKind.Select)
            {
                CoreOrderIntent.Id(line.SizeChange.OptionId);
                if (line.SizeChange.Version is null or <= 0) throw new CoreApiException("invalid_size_selection");
            }
            else if (line.SizeChange.OptionId is not null || line.SizeChange.Version is not null)
            {
                throw new CoreApiException("invalid_size_selection");
            }
        }
        if (FrozenCommandId is not null) CoreOrderIntent.Id(FrozenCommandId);
    }

    /// <summary>
    /// Without a Form, a phone of null is recorded as Omitted rather than as an empty value.
    /// </summary>
    public CoreCheckoutRawForm EffectiveForm() => Form ?? new CoreCheckoutRawForm(new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>
    {
        [CoreCheckoutKey.ClientName] = CoreCheckoutRawValue.Value(ClientName),
        [CoreCheckoutKey.ClientPhone] = ClientPhone is null
            ? new(CoreCheckoutPresence.Omitted, null, null)
            : CoreCheckoutRawValue.Value(ClientPhone)
    });

    /// <summary>
    /// When allowed is false, the copy drops the phone and asks the form for its own restricted
    /// projection.
    /// </summary>
    public CoreOrderDraft Project(bool allowed) => allowed ? this : this with { ClientPhone = null, Form = Form?.Project(false) };

    public byte[] CheckoutBytes(string commandId, bool includePhone = false) => Bytes(commandId, includePhone, null);
    /// <summary>
    /// Conversion needs a dispatch link, and its RequestVersion becomes the body's "version".
    /// </summary>
    public byte[] ConvertBytes(string commandId, bool includePhone = false) => Bytes(commandId, includePhone,
        Dispatch ?? throw new CoreApiException("dispatch_link_missing"));

    public CoreOrderDraft LinkRequest(CoreDraftDispatchLink link, string? clientName, string? address,
        string? apartment, string? note)
    {
        link.Validate();
        var fields = new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>(EffectiveForm().Fields);
        Set(CoreCheckoutKey.ClientName, clientName);
        Set(CoreCheckoutKey.Address, address);
        Set(CoreCheckoutKey.Apartment, apartment);
        Set(CoreCheckoutKey.Comment, note);
        // A blank clientName keeps the existing ClientName; otherwise the trimmed value replaces
        // it.
        return this with { Dispatch = link, ClientName = string.IsNullOrWhiteSpace(clientName) ? ClientName : clientName.Trim(),
            Form = new CoreCheckoutRawForm(fields) };

        // Only non-blank values overwrite, so passing null or whitespace keeps the field already
        // in the form.
        void Set(CoreCheckoutKey key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) fields[key] = CoreCheckoutRawValue.Value(value.Trim());
        }
    }

    private byte[] Bytes(string commandId, bool includePhone, CoreDraftDispatchLink? convert)
    {
        Validate();
        // Validate allows zero lines, but a command body needs at least one item.
        if (Lines.Count == 0) throw new CoreApiException("empty_cart");
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("commandId", commandId);
            // Checkout bodies always carry version 0 and no orderId; conversion bodies carry both.
            w.WriteNumber("version", convert?.RequestVersion ?? 0);
            if (convert is not null) w.WriteString("orderId", OrderId);
            w.WriteStartObject("order");
            // The form is prepared with a fixed time zone name and writes its fields inside
            // "order".
            EffectiveForm().Prepare(includePhone, "Europe/Minsk").Write(w);
            w.WriteEndObject();
            w.WriteStartArray("items");
            foreach (var line in Lines)
            {
                w.WriteStartObject();
                w.WriteString("id", line.Id);
                w.WriteString("productId", line.ProductId);
                w.WriteNumber("productVersion", line.ProductVersion);
                w.WriteNumber("qty", line.Quantity);
                if (line.Note is not null) w.WriteString("note", line.Note);
                // Clear writes an explicit null, Select writes an object, and any other kind omits
                // sizeSelection entirely.
                if (line.SizeChange.Kind == CoreSizeChangeKind.Clear) w.WriteNull("sizeSelection");
                else if (line.SizeChange.Kind == CoreSizeChangeKind.Select)
                {
                    w.WriteStartObject("sizeSelection");
                    w.WriteString("optionId", line.SizeChange.OptionId!);
                    w.WriteNumber("version", line.SizeChange.Version!.Value);
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // The size limit of 262144 bytes (256 KiB) is checked only after the whole body has been
        // written.
        if (stream.Length > 262144) throw new CoreApiException("invalid_draft");
        return stream.ToArray();
    }
}
