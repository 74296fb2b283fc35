/*
 * Shows a dialog where the user picks a size for an order product and returns the chosen change,
 * or null if they back out. The first option clears the size at the base unit price. Each catalog
 * size option follows, priced as the base plus its extra.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace FuneralCRM.WinUI;

public sealed record CoreOrderDetailsNavigation(PresentationContext Context, long LocalId);

public sealed partial class CoreOrderPage : Page
{
    async Task<CoreDraftSizeChange?> SizeChangeAsync(CoreDetailProduct product, CoreCatalogDetailsSnapshot catalog, long version, CancellationToken ct)
    {
        var sizes = new ComboBox { Header = "Размер и цена", HorizontalAlignment = HorizontalAlignment.Stretch };
        sizes.Items.Add(new ComboBoxItem { Content = "Без размера · " + Money.Format(product.UnitPriceCents), Tag = new CoreDraftSizeChange(CoreSizeChangeKind.Clear, null, null) });
        foreach (var group in catalog.ProductDetails(product.Record.LocalId).SizeGroups)
            foreach (var size in group.Options)
                sizes.Items.Add(new ComboBoxItem { Content = group.Group.Name + " / " + size.Name + " · " + Money.Format(checked(product.UnitPriceCents + (size.ExtraPriceCents ?? 0))), Tag = new CoreDraftSizeChange(CoreSizeChangeKind.Select, size.Record.ServerId, size.Record.Version) });
        sizes.SelectedIndex = 0;
        var dialog = new ContentDialog { Title = "Использовать актуальную цену?", Content = sizes, PrimaryButtonText = "Выбрать", CloseButtonText = "Назад", DefaultButton = ContentDialogButton.Close, XamlRoot = this.XamlRoot };
        // Any result other than the primary button, including Close, returns null without calling
        // Guard.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        await Guard(version, ct);
        // The Tag holds the CoreDraftSizeChange built for whichever item is selected.
        return (CoreDraftSizeChange)((ComboBoxItem)sizes.SelectedItem).Tag;
    }
}
