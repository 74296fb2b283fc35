/*
 * Builds, from one API client, one local root directory and one session data protector, the order,
 * catalog, directory, supplier, Telegram and PDF services a window works with. Each journal or
 * store gets its own subfolder under the root, and most of them take the protector. An editor and
 * its executor share one journal and one transport, so both see the same queued commands. Some
 * members are built once in the constructor; others are built anew on each access or call.
 */
using System.IO;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;

namespace FuneralCRM.WinUI;

public sealed class CoreOrderWorkspace
{
    private readonly CoreApiClient api;
    private readonly string root;

    public CoreOrderWorkspace(CoreApiClient api, string root, FuneralCRM.Persistence.Authentication.ISessionDataProtector protector)
    {
        this.api = api; this.root = root;
        // The supplier journal is given a check that validates a session snapshot through the live
        // API session.
        supplierJournal = new CoreSupplierJournal(Path.Combine(root, "supplier-applications"), protector, s => api.Session.ValidateAsync(s));
        supplierClient = new CoreSupplierApplicationsClient(api);
        // Recovery uses the same journal and client that every supplier form later receives from
        // CreateSupplierForm.
        supplierRecovery = new CoreSupplierRecovery(api.Session, supplierJournal, supplierClient);
        CatalogJournal = new CoreCatalogJournal(Path.Combine(root,"catalog-commands"), protector);
        var wire = new CoreCatalogWriteWire(api);
        CatalogEditor = new CoreCatalogController(api.Session, CatalogJournal, wire);
        CatalogCommands = new CoreCatalogExecutor(api.Session, CatalogJournal, wire);
        Ids = new CoreOpaqueIds(Path.Combine(root, "ids"));
        Journal = new CoreOrderIntentStore(Path.Combine(root, "commands"), protector);
        var orderTransport = new CoreOrderCommandTransport(api);
        // The outbox is built before the PDF relay because the relay receives it.
        Telegram = new CoreTelegramOutbox(api.Session, new CoreTelegramOutboxStore(Path.Combine(root, "telegram-outbox"), protector), new CoreTelegramTransport(api));
        PdfRelay = new CorePdfRelay(api.Session, new CorePdfRelayStore(Path.Combine(root,"pdf-relay"),protector), new CorePdfRelayWire(api), Telegram);
        TelegramConfiguration = new CoreTelegramConfigurationController(api.Session, new CoreTelegramConfigurationStore(Path.Combine(root,"telegram-configuration"),protector), new CoreTelegramConfigurationWire(api));
        // This subscription is made once per workspace, so ForgetSecrets runs whenever the API
        // session raises SessionEnded.
        api.Session.SessionEnded += TelegramConfiguration.ForgetSecrets;
        // The outbox hook passes the order journal into initialization before a send. The lambda
        // reads Journal when it runs, not when it is assigned.
        Telegram.InitializeBeforeSend = (snapshot, ct) => Telegram.InitializeAsync(snapshot, Journal, ct);
        // Cart and executor share Journal and orderTransport. The executor also gets the Telegram
        // outbox.
        Cart = new CoreCartController(api.Session, Journal, orderTransport); Commands = new CoreOrderCommandExecutor(api.Session, Journal, orderTransport, Telegram);
        DirectoryJournal = new CoreDirectoryIntentStore(Path.Combine(root, "directory-commands"), protector);
        var directoryTransport = new CoreDirectoryTransport(api);
        DirectoryEditor = new CoreDirectoryEditor(api.Session, DirectoryJournal, directoryTransport);
        DirectoryCommands = new CoreDirectoryExecutor(api.Session, DirectoryJournal, directoryTransport);
        // The directories reader and the catalog reader below both keep their snapshot stores in
        // the same cache folder.
        Directories = new CoreDirectoriesReader(api.Session, new CoreDirectoriesSource(api, Ids), new CoreSnapshotStore<CoreDirectoriesSnapshot>(Path.Combine(root, "cache"), protector));
        Catalog = new CoreCatalogDetailsReader(api.Session, new CoreCatalogDetailsSource(api, Ids), new CoreSnapshotStore<CoreCatalogDetailsSnapshot>(Path.Combine(root, "cache"), protector));
        // Amendments needs Details and Commands, so it must be built after both.
        Details = new CoreOrderDetailsSource(api, Ids); Amendments = new CoreAmendmentController(api.Session, Journal, orderTransport, Details, Commands);
        ActiveOrder = new CoreActiveOrderFileStore(Path.Combine(root, "active-order.txt"));
    }
    private readonly CoreSupplierJournal supplierJournal;
    private readonly CoreSupplierApplicationsClient supplierClient;
    private readonly CoreSupplierRecovery supplierRecovery;

    public CoreOpaqueIds Ids { get; }
    public CoreCatalogJournal CatalogJournal { get; }
    public CoreCatalogController CatalogEditor { get; }
    public CoreCatalogExecutor CatalogCommands { get; }
    public CoreOrderIntentStore Journal { get; }
    public CoreAmendmentController Amendments { get; }
    public CoreCartController Cart { get; }
    public CoreOrderCommandExecutor Commands { get; }
    public CoreTelegramOutbox Telegram { get; }
    public CoreTelegramConfigurationController TelegramConfiguration { get; }
    public CorePdfRelay PdfRelay { get; }
    public CoreCatalogDetailsReader Catalog { get; }
    public CoreDirectoryIntentStore DirectoryJournal { get; }
    public CoreDirectoryEditor DirectoryEditor { get; }
    public CoreDirectoryExecutor DirectoryCommands { get; }
    public CoreDirectoriesReader Directories { get; }
    public CoreOrderDetailsSource Details { get; }
    public ICoreActiveOrderStore ActiveOrder { get; }
    /// <summary>
    /// Each read of this property creates a new source.
    /// </summary>
    public CoreOrderAssignmentsSource Assignments => new(api, Ids);
    CoreOrderAssignmentWrites? assignmentWrites;
    /// <summary>
    /// The writer is created on first access and reused afterwards.
    /// </summary>
    public CoreOrderAssignmentWrites AssignmentWrites => assignmentWrites ??= new(api);
    /// <summary>
    /// Each call builds a new service from the given session and scope. Its file store uses the
    /// root directory itself, not a subfolder.
    /// </summary>
    public CoreClientSignatureService ClientSignature(CoreSnapshot session, CoreDataScope scope) => new(new CoreClientSignatureWire(api, session), new CoreClientSignatureFileStore(root, scope));
    public CoreOrderDocumentsSource Documents => new(api);
    public CoreOrderFilesSource Files => new(api);
    /// <summary>
    /// Each call returns a new controller, but all of them share the supplier journal, client and
    /// recovery built in the constructor.
    /// </summary>
    public CoreSupplierFormController CreateSupplierForm(PresentationContext context) => new(api.Session, supplierJournal, supplierClient, supplierRecovery, context);
}
/// <summary>
/// LocalId and ServerId default to null when not passed.
/// </summary>
public sealed record CoreOrderNavigation(FuneralCRM.Application.Presentation.PresentationContext Context, string Mode, long? LocalId = null, string? ServerId = null);
public sealed record CoreProductNavigation(FuneralCRM.Application.Presentation.PresentationContext Context, long ProductId);
