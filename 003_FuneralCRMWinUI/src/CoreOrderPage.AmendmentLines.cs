/*
 * Helper scope objects for an order page's amendment editor: each small class holds the values an
 * event handler or lambda needs, such as a row, its text boxes, a catalog snapshot or a search
 * query, so handlers can be attached as instance methods. Line edits go through UpdateLine or
 * SetLines on the shared AmendmentLines scope, and rows are rebuilt afterwards only if that scope
 * is still current. Saving sends the last known revision and records the returned one both locally
 * and in page.amendmentRevision, which a reload then reads. Button actions and reloads flush the
 * edit buffer first so pending typed changes are not lost.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.CoreApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderPage
{
    private sealed partial class AmendmentLines
    {
        /// <summary>
        /// Pending buffered edits are flushed before the confirmation, so the draft kept in saved
        /// copies includes them. The dialog defaults to the close button, and only the primary
        /// result proceeds.
        /// </summary>
        internal async Task ReloadFromOrder(object sender, RoutedEventArgs e) {
            if (buffer is not null) await buffer.FlushAsync();
            ContentDialog dialog = new() { Title = "Начать с новой версии?", Content = "Текущий черновик останется в сохранённых копиях. Новая форма будет заполнена заново из заказа; ваши изменения не будут перенесены автоматически.", PrimaryButtonText = "Загрузить", CloseButtonText = "Назад", DefaultButton = ContentDialogButton.Close, XamlRoot = page.XamlRoot };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            // Guard runs before and after the reload request, so a page whose version or token has
            // moved on stops before reloading or re-rendering.
            await page.Guard(version, ct);
            // Interlocked.Read gives an untorn 64-bit read of the revision that SaveCapture writes
            // with Interlocked.Exchange.
            await page.Services.Amendments.ReloadAsync(context, orderId, Interlocked.Read(in page.amendmentRevision), ct);
            await page.Guard(version, ct);
            await page.Load();
        }
    }

    private sealed class SaveScope
    {
        /// <summary>
        /// Revision sent with the next save; replaced by the server's revision after each save that
        /// completes while the scope is current.
        /// </summary>
        public long savedRevision;
        public AmendmentLines scope;

        internal async Task SaveCapture(CoreAmendmentEditCapture capture) {
            CoreAmendmentPresentation presented = await scope.page.Services.Amendments.SaveAsync(scope.context, scope.orderId, savedRevision, capture.Form, capture.Lines, scope.ct);
            // If IsCurrent() no longer holds after the save, the returned revision is dropped rather
            // than recorded, and the caller sees a cancellation.
            if (!scope.IsCurrent()) throw new OperationCanceledException();
            savedRevision = presented.View.Revision;
            // Mirrored into the page field so a later ReloadFromOrder sends the latest saved
            // revision.
            Interlocked.Exchange(ref scope.page.amendmentRevision, savedRevision);
        }
    }

    private sealed class RowScope
    {
        public CoreAmendmentLineEdit row;
        public AmendmentLines scope;

        internal bool MatchesOriginalLine(CoreOrderLine l) => l.Id == row.Id;
        internal bool MatchesProduct(CoreDetailProduct p) => p.Record.ServerId == row.ProductId;
    }

    private sealed class LineEditorScope
    {
        public CoreAmendmentLineEdit captured;
        public TextBox qty;
        public TextBox note;
        public StackPanel panel;
        public CoreOrderLine original;
        public RowScope rowScope;

        internal void UpdateLine(Func<CoreAmendmentLineEdit, CoreAmendmentLineEdit> change) {
            // Finds the line by Id, not by position, because lines may be removed after this
            // editor was built; for example, ids [5, 7, 9] with captured Id 7 gives index 1. If
            // the line is gone, -1 is returned and the change is dropped.
            int index = Enumerable.Range(0, rowScope.scope.page.amendmentView.Lines.Length).FirstOrDefault(i => rowScope.scope.page.amendmentView.Lines[i].Id == captured.Id, -1);
            if (index >= 0) rowScope.scope.SetLines(rowScope.scope.page.amendmentView.Lines.SetItem(index, change(rowScope.scope.page.amendmentView.Lines[index])));
        }
        /// <summary>
        /// The quantity is stored as raw text on every keystroke; no parsing happens here.
        /// </summary>
        internal void OnQuantityChanged(object sender, TextChangedEventArgs e) => UpdateLine(l => l with { Quantity = qty.Text });
        /// <summary>
        /// Typing marks the note as present even when the text is empty; ClearNote marks it Null
        /// instead.
        /// </summary>
        internal void OnNoteChanged(object sender, TextChangedEventArgs e) => UpdateLine(l => l with { Note = new CoreAmendmentNote(CoreCheckoutPresence.Value, note.Text) });
        internal void AddAction(string title, Func<Task> action) {
            Button b = new() { Content = title, IsEnabled = rowScope.scope.editable };
            // Hit-testing on the whole rows panel is switched off while the action runs, so a
            // second click cannot overlap it; failures become a status message, and the UI is
            // touched only if the scope is still current.
            b.Click += async (_, _) => { if (!rowScope.scope.IsCurrent()) return; rowScope.scope.page.rows.IsHitTestVisible = false; try { await rowScope.scope.buffer.FlushAsync(); await action(); } catch (Exception failure) { if (rowScope.scope.IsCurrent()) rowScope.scope.page.status.Text = Message(failure); } finally { if (rowScope.scope.IsCurrent()) rowScope.scope.page.rows.IsHitTestVisible = true; } };
            panel.Children.Add(b);
        }
        internal Task ClearNote() { UpdateLine(l => l with { Note = new(CoreCheckoutPresence.Null, null) }); rowScope.scope.RebuildIfCurrent(); return Task.CompletedTask; }
        internal Task RemoveLine() { rowScope.scope.SetLines(rowScope.scope.page.amendmentView.Lines.Where(l => l.Id != captured.Id).ToImmutableArray()); rowScope.scope.RebuildIfCurrent(); return Task.CompletedTask; }
        /// <summary>
        /// Reverts to the original line's product version, clears the size and asks for repricing.
        /// </summary>
        internal Task RestoreOriginal() { UpdateLine(l => l with { ProductVersion = original.ProductVersion, Size = new(CoreSizeChangeKind.Clear, null, null), Quote = CoreAmendmentQuoteIntent.Reprice }); rowScope.scope.RebuildIfCurrent(); return Task.CompletedTask; }
        internal async Task ChooseSize() {
            SizeChoiceScope selection = new();
            // A fresh catalog snapshot is published into page.amendmentCatalog before use; a
            // missing catalog or an unmatched product raises catalog_version_conflict.
            await CoreAmendmentUiProjection.PublishReadAsync<CoreCatalogDetailsSnapshot>(rowScope.scope.RefreshCatalog, rowScope.scope.Guard, fresh => rowScope.scope.page.amendmentCatalog = fresh);
            selection.catalog = rowScope.scope.page.amendmentCatalog ?? throw new CoreApiException("catalog_version_conflict", null);
            CoreDetailProduct product = selection.catalog.Products.SingleOrDefault(MatchesProduct) ?? throw new CoreApiException("catalog_version_conflict", null);
            selection.choice = await rowScope.scope.page.SizeChangeAsync(product, selection.catalog, rowScope.scope.version, rowScope.scope.ct);
            // A null choice means nothing was picked, so the line stays unchanged.
            if (selection.choice is not null) { UpdateLine(selection.ApplyChoice); rowScope.scope.RebuildIfCurrent(); }
        }
        internal bool MatchesProduct(CoreDetailProduct p) => p.Record.ServerId == captured.ProductId;
    }

    private sealed class SizeChoiceScope
    {
        public CoreCatalogDetailsSnapshot catalog;
        public CoreDraftSizeChange choice;

        internal CoreAmendmentLineEdit ApplyChoice(CoreAmendmentLineEdit l) => CoreAmendmentUiProjection.Quote(l, catalog, choice);
    }

    private sealed class ProductSearchScope
    {
        public ComboBox options;
        public CoreCatalogDetailsSnapshot catalog;
        public TextBox query;

        internal void RefreshOptions() {
            options.Items.Clear();
            // At most 50 case-insensitive substring matches are listed, and the first one is
            // preselected; Tag carries the product for the caller.
            foreach (CoreDetailProduct p in catalog.Products.Where(Matches).Take(50)) options.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p });
            if (options.Items.Count > 0) options.SelectedIndex = 0;
        }
        internal bool Matches(CoreDetailProduct p) => p.Name.Contains(query.Text, StringComparison.CurrentCultureIgnoreCase);
        internal void OnQueryChanged(object sender, TextChangedEventArgs e) => RefreshOptions();
    }

    private sealed class LineLookupScope
    {
        public CoreAmendmentLineEdit line;

        internal bool MatchesOrderLine(CoreOrderLine l) => l.Id == line.Id;
        internal bool MatchesProduct(CoreDetailProduct p) => p.Record.ServerId == line.ProductId;
        /// <summary>
        /// Compares the catalog option's server id with the size option id stored on the line.
        /// </summary>
        internal bool MatchesSizeOption(CoreDetailSizeOption o) => o.Record.ServerId == line.Size.OptionId;
    }
}
