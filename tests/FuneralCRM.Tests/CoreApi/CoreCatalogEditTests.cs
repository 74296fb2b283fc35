/*
 * Checks the catalog editor across draft, save, freeze and execute, and checks how it refuses bad
 * input. BuildAsync signs in, then gives the controller and the executor one journal and one wire,
 * so a command frozen by the editor can be found and sent by the executor. Values reach the editor
 * as raw strings through Form. A missing or invalid field is refused when freezing, not when
 * saving. A sign-in without the catalog permission is refused as soon as the editor opens.
 */
using System.Collections.Immutable;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.CoreApi;
using FuneralCRM.Tests.Support;

namespace FuneralCRM.Tests.CoreApi;

public class CoreCatalogEditTests
{
    /// <summary>
    /// Turns key/value pairs into the raw form the editor accepts. Each value is wrapped as a raw
    /// string. ToImmutableDictionary throws if the same key is given twice.
    /// </summary>
    private static CoreCatalogRawForm Form(params (CoreCatalogKey Key, string Value)[] fields) =>
        new(fields.ToImmutableDictionary(p => p.Key, p => CoreCheckoutRawValue.Value(p.Value)));

    /// <summary>
    /// perms is passed straight to sign-in; null keeps the fixture's default permissions.
    /// </summary>
    private static async Task<(CoreCatalogController Editor, CoreCatalogExecutor Commands, CoreSnapshot Session)> BuildAsync(CoreFixture f, string[]? perms = null)
    {
        await f.SignInAsync(perms: perms);
        var journal = new CoreCatalogJournal(f.Folder["catalog-commands"], f.Protector);
        var wire = new CoreCatalogWriteWire(f.Api);
        return (new CoreCatalogController(f.Api.Session, journal, wire), new CoreCatalogExecutor(f.Api.Session, journal, wire), await f.Api.Session.SnapshotAsync());
    }

    [Fact]
    public async Task A_new_category_is_saved_frozen_and_applied_from_the_write_reply()
    {
        using var f = new CoreFixture();
        var (editor, commands, s) = await BuildAsync(f);
        // A null id opens a new draft. Its generated id comes from Original.Id and is reused for
        // saving, freezing and the stubbed POST path.
        var draft = await editor.OpenAsync(s, CoreCatalogFamily.Categories, null);
        var id = draft.Original.Id;
        draft = await editor.SaveAsync(s, CoreCatalogFamily.Categories, id, draft.Revision,
            Form((CoreCatalogKey.Name, "Венки"), (CoreCatalogKey.ItemType, "PRODUCT"), (CoreCatalogKey.SortOrder, "3")));
        var frozen = await editor.FreezeAsync(s, CoreCatalogFamily.Categories, id, draft.Revision, Guid.NewGuid().ToString(), CoreCatalogOperation.Save);
        f.Server.On("POST", $"/api/v1/tenants/{CoreFixture.TenantId}/catalog/categories/{id}", new { id, version = 1, archived = false });

        var done = await commands.ExecuteAsync(s, frozen.Command.CommandId);

        Assert.Equal(CoreCatalogStoredState.Applied, done.State);
        var data = Assert.Single(f.Server.To("POST", "/catalog/categories/")).Json.GetProperty("data");
        Assert.Equal("Венки", data.GetProperty("name").GetString());
        Assert.Equal(3, data.GetProperty("sortOrder").GetInt32());
    }

    [Fact]
    public async Task Without_the_catalog_permission_a_category_cannot_be_saved_and_bad_values_are_refused()
    {
        using var f = new CoreFixture();
        var (editor, _, s) = await BuildAsync(f);
        var draft = await editor.OpenAsync(s, CoreCatalogFamily.Categories, null);
        // Freezing an untouched new draft fails with missing_catalog_field, so required fields are
        // checked at freeze time.
        var bad = await Assert.ThrowsAsync<CoreApiException>(() => editor.FreezeAsync(s, CoreCatalogFamily.Categories, draft.Original.Id, draft.Revision, Guid.NewGuid().ToString(), CoreCatalogOperation.Save));
        Assert.Equal("missing_catalog_field", bad.Code);
        var saved = await editor.SaveAsync(s, CoreCatalogFamily.Categories, draft.Original.Id, draft.Revision,
            Form((CoreCatalogKey.Name, "Венки"), (CoreCatalogKey.ItemType, "FLOWERS")));
        var type = await Assert.ThrowsAsync<CoreApiException>(() => editor.FreezeAsync(s, CoreCatalogFamily.Categories, saved.Original.Id, saved.Revision, Guid.NewGuid().ToString(), CoreCatalogOperation.Save));
        Assert.Equal("invalid_catalog_field:itemType", type.Code);

        using var g = new CoreFixture();
        // A second fixture signs in with only canSeeFinancials. With that sign-in, even opening a
        // draft is forbidden.
        var (viewer, _, vs) = await BuildAsync(g, perms: ["canSeeFinancials"]);
        var denied = await Assert.ThrowsAsync<CoreApiException>(() => viewer.OpenAsync(vs, CoreCatalogFamily.Categories, null));
        Assert.Equal("forbidden", denied.Code);
    }
}
