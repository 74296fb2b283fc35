/*
 * Tests the directory, cemetery, company asset and company settings coordinators against the
 * fixture's fake Firestore and storage endpoints. Each test registers server answers, runs a
 * coordinator, and checks the requests sent and the values returned. Several then switch the
 * server offline to show the local store serving the same data. Cemetery creation is checked
 * through the outbox, whose single queued payload names the new cemetery's id. The settings test
 * chains contacts, review links and locally stored print settings.
 */
using FuneralCRM.Application.Cemeteries;
using FuneralCRM.Application.Company;
using FuneralCRM.Application.Directories;
using FuneralCRM.Application.Outbox;
using FuneralCRM.Domain.Cemeteries;
using FuneralCRM.Domain.Company;
using FuneralCRM.Domain.Directories;
using FuneralCRM.Domain.Documents;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Infrastructure.Cemeteries;
using FuneralCRM.Infrastructure.Company;
using FuneralCRM.Infrastructure.Directories;
using FuneralCRM.Persistence.Cemeteries;
using FuneralCRM.Persistence.Company;
using FuneralCRM.Persistence.Directories;
using FuneralCRM.Persistence.Outbox;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.Directories;

public class DirectoriesTests
{
    private const string Tenant = FirebaseFixture.TenantDocuments;

    /// <summary>
    /// Turns key-value pairs into the field map that FirebaseFixture.Doc wraps as a document.
    /// </summary>
    private static Dictionary<string, object?> F(params (string Key, object? Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    [Fact]
    public async Task Clients_and_deceased_are_listed_searched_and_kept_for_offline_use()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        // Two clients, only the first with a phone, plus one deceased linked to client 1.
        f.Server.On("GET", Tenant + "/clients", new
        {
            documents = new[]
            {
                FirebaseFixture.Doc("clients/1", F(("id", 1L), ("fullName", "Иванова Мария"), ("phone", "+375291112233"))),
                FirebaseFixture.Doc("clients/2", F(("id", 2L), ("fullName", "Петров Олег"))),
            },
        });
        f.Server.On("GET", Tenant + "/deceased", new { documents = new[] { FirebaseFixture.Doc("deceased/9", F(("id", 9L), ("fullName", "Иванов Пётр"), ("clientId", 1L))) } });
        var directory = new DirectoryCoordinator(new FirestoreDirectorySource(f.Http, f.Options), new JsonDirectoryStore(f.Folder["directory"]));

        var view = await directory.LoadAsync(session);
        // The first request carries a field mask in its query, so only listed fields are read.
        Assert.Contains("mask.fieldPaths=", f.Server.Requests[0].Query);
        // A lower-case query still finds the client by full name, and only one client matches.
        Assert.Equal(["Иванова Мария"], DirectorySearch.Clients(view.Snapshot.Clients, "иванова").Select(client => client.FullName));
        Assert.Equal(1L, Assert.Single(view.Snapshot.Deceased).ClientId);

        f.Server.Offline = true;
        // Offline, both clients come back from the local cache.
        var offline = await directory.LoadAsync(session);
        Assert.Equal(DirectoryDataSource.LocalCache, offline.Source);
        Assert.Equal(2, offline.Snapshot.Clients.Count);
    }

    /// <summary>
    /// Each call builds a new coordinator over the same folders and outbox, so later calls see what
    /// earlier ones stored or queued.
    /// </summary>
    private static CemeteriesCoordinator Cemeteries(FirebaseFixture f) => new(
        new FirestoreCemeteriesSource(f.Http, f.Options), new JsonCemeteriesStore(f.Folder["cemeteries"]), f.Outbox,
        new MonotonicIdFactory(new JsonIdWatermarkStore(f.Folder["outbox/id-watermark.txt"])));

    [Fact]
    public async Task Cemeteries_are_listed_and_a_new_one_is_queued_and_shown_at_once()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn(UserRole.Manager);
        f.Server.On("GET", Tenant + "/cemeteries", new { documents = new[] { FirebaseFixture.Doc("cemeteries/3", F(("id", 3L), ("name", "Северное"), ("district", "Минский"))) } });

        var loaded = await Cemeteries(f).LoadAsync(session);
        // WithDistrict appends the district in parentheses, followed by the word for district.
        Assert.Equal("Северное (Минский район)", CemeteryRules.WithDistrict(Assert.Single(loaded.Cemeteries)));
        // A blank name is refused with a message.
        Assert.Equal("Укажите название кладбища.", (await Cemeteries(f).CreateAsync(session, " ", null, null)).ErrorMessage);
        // An employee session cannot create a cemetery.
        Assert.False((await Cemeteries(f).CreateAsync(f.SignedIn(UserRole.Employee), "Южное", null, null)).Success);

        // The name is trimmed, the district is kept, and an empty address becomes null.
        var created = await Cemeteries(f).CreateAsync(session, " Южное ", "Минский", "");
        Assert.Equal(("Южное", null), (created.Cemetery!.Name, created.Cemetery.Address));
        // Exactly one outbox operation is queued, and its payload names the created cemetery's id.
        var payload = OutboxPayloadJson.TryDeserialize<CemeteryUploadPayload>(Assert.Single((await f.Outbox.LoadAsync(session)).Operations).PayloadJson)!;
        Assert.Equal(created.Cemetery.Id, payload.CemeteryId);
        f.Server.Offline = true;
        var offline = await Cemeteries(f).LoadAsync(session);
        // Offline, the list shows the server's cemetery first, then the queued one, which is
        // marked as pending upload.
        Assert.Equal(["Северное", "Южное"], offline.Cemeteries.Select(cemetery => cemetery.Name));
        Assert.True(offline.Cemeteries[1].PendingUpload);
    }

    /// <summary>
    /// Png is the image accepted below. The three-byte array is the one refused.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    [Fact]
    public async Task Company_assets_are_uploaded_kept_and_synced_from_the_server()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        // Storage posts, document patches and storage deletes all succeed.
        f.Server.On("POST", "/v0/b/*", new { name = "ok" });
        f.Server.On("PATCH", Tenant + "/*", new { });
        f.Server.On("DELETE", "/v0/b/*", new { });
        var assets = new CompanyAssetsCoordinator(new FirebaseCompanyAssetsSource(f.Http, f.Options, FirebaseStorageOptions.ForProject(FirebaseFixture.ProjectId)),
            new FileCompanyAssetsStore(f.Folder["company_assets"]));

        // The three-byte array is refused with an error message.
        Assert.NotNull((await assets.ReplaceAsync(CompanyAsset.Stamp, [1, 2, 3], session)).ErrorMessage);
        var replaced = await assets.ReplaceAsync(CompanyAsset.Stamp, Png, session);
        Assert.Null(replaced.ErrorMessage);
        // An accepted stamp is kept as a local file with exactly the given bytes.
        Assert.Equal(Png, File.ReadAllBytes(replaced.StampPath!));
        // The stamp is also uploaded through a storage POST.
        Assert.Contains(f.Server.Requests, request => request.Method == HttpMethod.Post && request.Path.StartsWith("/v0/b/"));

        // The server no longer has a stamp: a sync drops the kept one.
        f.Server.On("GET", Tenant + "/settings/company_assets", new { error = new { status = "NOT_FOUND" } }, 404);
        // A 404 for the assets document makes the sync drop the kept stamp path.
        Assert.Null((await assets.SyncAsync(session)).StampPath);
        // A manager session is refused removal with an error message.
        Assert.NotNull((await assets.RemoveAsync(CompanyAsset.Stamp, f.SignedIn(UserRole.Manager))).ErrorMessage);
    }

    [Fact]
    public async Task Company_contacts_review_links_and_print_settings_are_saved()
    {
        using var f = new FirebaseFixture();
        var session = f.SignedIn();
        f.Server.On("PATCH", Tenant + "/*", new { });
        f.Server.On("GET", Tenant + "/settings/company_contacts", FirebaseFixture.Doc("tenants/tenant-1/settings/company_contacts", F(("companyName", "Ритуал"), ("phones", new[] { "+375291112233" }))));
        f.Server.On("GET", Tenant + "/cemeteries", new { documents = new[] { FirebaseFixture.Doc("cemeteries/3", F(("id", 3L), ("name", "Северное"), ("district", "Минский"))) } });
        // The review request config is missing, so the default template applies.
        f.Server.On("GET", FirebaseFixture.Documents + "/app_config/reviewRequest", new { error = new { status = "NOT_FOUND" } }, 404);
        f.Server.On("GET", Tenant + "/review_links", new { documents = new[] { FirebaseFixture.Doc("review_links/Минский", F(("district", "Минский"), ("yandex", "https://ya.example/1"))) } });
        var source = new FirestoreCompanySettingsSource(f.Http, f.Options);

        var contacts = new CompanyContactsCoordinator(source);
        Assert.Equal("Ритуал", (await contacts.LoadAsync(session)).Contacts.CompanyName);
        // A phone list holding only blanks is refused with a message.
        Assert.Equal("Укажите хотя бы один телефон.", (await contacts.SaveAsync(session, new CompanyContacts("Ритуал", [" "]))).ErrorMessage);
        // Blank phones are dropped and the name is trimmed, so the patch carries a single phone.
        Assert.True((await contacts.SaveAsync(session, new CompanyContacts(" Ритуал ", ["+375291112233", " "]))).Success);
        var saved = Assert.Single(f.Server.To("PATCH", "/settings/company_contacts")).Json.GetProperty("fields");
        Assert.Equal(1, saved.GetProperty("phones").GetProperty("arrayValue").GetProperty("values").GetArrayLength());

        // Review links get the cemeteries coordinator alongside the settings source.
        var reviews = new ReviewLinksCoordinator(source, Cemeteries(f));
        var view = await reviews.LoadAsync(session);
        // With no config document, the default message template is used.
        Assert.Equal(ReviewRules.DefaultTemplate, view.Config.MessageTemplate);
        var district = Assert.Single(view.Districts);
        Assert.Equal("https://ya.example/1", district.Yandex);
        Assert.Equal("Ссылка должна начинаться с http:// или https://.", (await reviews.SaveLinksAsync(session, district with { Google = "ftp://x" })).ErrorMessage);
        Assert.True((await reviews.SaveLinksAsync(session, district with { Google = "https://g.example" })).Success);
        // The district name is escaped in the patched document path.
        Assert.Single(f.Server.To("PATCH", Tenant + "/review_links/" + Uri.EscapeDataString("Минский")));
        // This template text is refused by SaveConfigAsync.
        Assert.False((await reviews.SaveConfigAsync(session, view.Config with { MessageTemplate = "без ссылок" })).Success);

        // Print settings live in a local JSON file. With nothing saved, Current returns the
        // default.
        var printing = new DocumentSettingsCoordinator(new FileDocumentSettingsStore(f.Folder["document-settings.json"]));
        Assert.Equal(DocumentPrintSettings.Default, printing.Current());
        Assert.True(printing.Save(new DocumentPrintSettings(Stamp: false, DirectorSignature: false)).IsBlank);
        // Turning off stamp and signature makes the settings blank, and a new store over the same
        // file reads them back blank.
        Assert.True(new DocumentSettingsCoordinator(new FileDocumentSettingsStore(f.Folder["document-settings.json"])).Current().IsBlank);
    }
}
