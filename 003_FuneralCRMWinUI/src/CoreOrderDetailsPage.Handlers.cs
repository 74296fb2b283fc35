/*
 * Builds the click handlers and deferred delegates that the order details page attaches to its
 * buttons and menu items. Most button handlers hand their button and an async action to Run. The
 * intent and PDF upload paths call Guard with a version captured when the delegate was built. The
 * intent path then reloads the page after its command runs.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Domain.Documents;
using FuneralCRM.Infrastructure.CoreApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderDetailsPage : Page
{
    RoutedEventHandler IntentHandler(Button check, CoreOrderIntent intent, long version, CancellationToken ct) =>
        async (_, _) => await Run(check, async () =>
        {
            await Services.Commands.ExecuteAsync(Context, intent.CommandId, true, ct);
            // Guard is called after the command and before Load, with the version captured when
            // this handler was created.
            await Guard(version, ct);
            await Load();
        });

    RoutedEventHandler SignDocumentHandler(Button open, CoreClientSignature current, bool person) =>
        async (_, _) => await Run(open, () => SignDocumentAsync(person, current));

    RoutedEventHandler SignHandler(Button open, CoreClientSignature current) =>
        async (_, _) => await Run(open, () => CaptureCustomerSignature(current));

    RoutedEventHandler DocumentsHandler(Button open, CoreClientSignature current, DocumentKind kind) =>
        async (_, _) => await Run(open, () => DocumentsAsync([kind], current, null, null));

    Func<Task<byte[]>> ClientSignatureImage(CoreSnapshot snapshot, string id, CancellationToken ct) =>
        () => Services.ClientSignature(snapshot, Scope).ImageAsync(id, ct);

    static Func<Task<byte[]>> SourceImage(CoreOrderDocumentsSource source, CoreSnapshot snapshot, string kind, CancellationToken ct) =>
        () => source.ImageAsync(snapshot, kind, ct);

    static Func<CoreCheckoutKey, string?> CheckoutField(CoreCheckoutFields? fields) =>
        key => fields is null || !fields.Fields.TryGetValue(key, out var value) || value.IsNull ? null : value.Text;

    Func<byte[], Task> PdfUpload(string id, long version, byte[]? signedPng, (DocumentKind Kind, string Name) page, string filename, CancellationToken ct) =>
        async bytes =>
        {
            // Guard is checked here, before the snapshot is taken, and again after the relay
            // starts, both times with the same version.
            await Guard(version, ct);
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            Context.Validate(snapshot);
            // Contract maps to "contract" and Invoice to "invoice"; every other kind falls back to
            // "act".
            var kind = page.Kind switch { DocumentKind.Contract => "contract", DocumentKind.Invoice => "invoice", _ => "act" };
            // Only the presence of signedPng matters here. A signed invoice is sent as
            // "invoice_signed", an unsigned one as "invoice".
            await Services.PdfRelay.StartAsync(snapshot, id, kind + (signedPng != null ? "_signed" : ""), filename, bytes, ct);
            await Guard(version, ct);
        };

    RoutedEventHandler MenuHandler(CoreOrderMenuItem item, string status, string serverId) =>
        async (_, _) =>
        {
            // Menu clicks do nothing while active is false.
            if (!active) return;
            switch (item)
            {
                case CoreOrderMenuItem.Complete:
                    await Run(more, () => Pay("Завершить заказ?", "Заказ перейдёт в «Завершён».", "Завершить", null, "CASH", "complete"));
                    break;
                case CoreOrderMenuItem.Tasks:
                    TasksRequested?.Invoke(serverId);
                    break;
                case CoreOrderMenuItem.MakeActive:
                case CoreOrderMenuItem.ClearActive:
                    CoreActiveOrder.Toggle(activeStore, serverId);
                    // Toggle serves both MakeActive and ClearActive, and the menu is then rebuilt
                    // with the same status and server id.
                    BuildMenu(status, serverId);
                    break;
            }
        };
}
