/*
 * Builds and drives the editor for an order amendment draft inside CoreOrderPage. Rebuild turns
 * each line of page.amendmentView into a panel with quantity and note boxes and actions that swap
 * in an edited copy of the line and redraw. PublishChanges refreshes the catalog, lets the user
 * pick a product in a searchable dialog and appends it as a new repriced line. SaveDraft, Reopen
 * and OnIntentResolved flush the buffer or call the amendment service, then call page.Guard with
 * the captured version and token and reload or navigate. Every edit replaces immutable line
 * records rather than mutating them.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderPage : Page
{
    private sealed partial class AmendmentPickerController
    {
        /// <summary>
        /// Пересобирает редактор активного черновика после локальной или серверной правки.
        /// </summary>
        /// <exception cref="InvalidOperationException">Структура модификации разрушена предметной моделью.</exception>
        internal void Rebuild()
        {
            // Clearing first means a rebuild redraws every row from the current Lines instead of
            // adding duplicates after earlier panels.
            linesPanel.Children.Clear();
            foreach (var row in page.amendmentView.Lines)
            {
                // Each row gets its own copy, which the handlers below update after every edit so
                // Replace and Remove can find the record as it currently stands.
                var captured = row;
                // SingleOrDefault returns null for lines added in this draft; two original lines
                // with the same Id make it throw, which is the InvalidOperationException
                // documented above.
                var original = entry.View.Original.Lines.SingleOrDefault(line => line.Id == captured.Id);
                var panel = new StackPanel { Spacing = 6 };
                linesPanel.Children.Add(panel);
                // The title falls back from the original line's name to the catalog product with
                // the matching ServerId, then to a fixed label if neither is found.
                panel.Children.Add(new TextBlock
                {
                    Text = original?.Name
                        ?? page.amendmentCatalog?.Products.SingleOrDefault(product => product.Record.ServerId == captured.ProductId)?.Name
                        ?? "Добавленная позиция",
                    FontSize = 20,
                    TextWrapping = TextWrapping.Wrap
                });
                // Only lines that came from the order show the price they had there.
                if (original is not null)
                    panel.Children.Add(new TextBlock
                    {
                        Text = "Цена в заказе: " + Money.Format(original.UnitPriceCents) + " · " + (original.SizeSelection?.Name ?? "Без размера"),
                        TextWrapping = TextWrapping.Wrap
                    });
                // Any intent other than Reprice is shown as keeping the order's price.
                panel.Children.Add(new TextBlock
                {
                    Text = row.Quote == CoreAmendmentQuoteIntent.Reprice
                        ? "Запрошена актуальная цена. Сервер проверит выбранный вариант."
                        : "Сохранить цену из заказа",
                    TextWrapping = TextWrapping.Wrap
                });
                var qty = new TextBox { Header = "Количество", Text = row.Quantity, IsEnabled = editable };
                qty.TextChanged += async (_, _) =>
                {
                    // The quantity is kept as the raw text of the box; the record is copied with
                    // the new text rather than changed in place.
                    var updated = captured with { Quantity = qty.Text };
                    ReplaceLines(page.amendmentView.Lines.Replace(captured, updated));
                    // Without this reassignment the next keystroke would pass Replace the previous
                    // record, which is no longer in the list.
                    captured = updated;
                    // The draft is flushed on every change; Guard then runs against the captured
                    // version and token before the status reports the save.
                    await buffer.FlushAsync();
                    await page.Guard(version, ct);
                    page.status.Text = "Черновик сохранён. Он ещё не отправлен в заказ.";
                    return;
                };
                panel.Children.Add(qty);
                // An Omitted note shows the original line's note, or an empty box if there is
                // none.
                var note = new TextBox
                {
                    Header = "Примечание",
                    Text = row.Note.Presence == CoreCheckoutPresence.Omitted ? original?.Note ?? "" : row.Note.Text ?? "",
                    IsEnabled = editable
                };
                note.TextChanged += async (_, _) =>
                {
                    // Any typing turns the note into an explicit Value, so from then on it no
                    // longer falls back to the original note.
                    var updated = captured with { Note = new CoreAmendmentNote(CoreCheckoutPresence.Value, note.Text) };
                    ReplaceLines(page.amendmentView.Lines.Replace(captured, updated));
                    captured = updated;
                    await buffer.FlushAsync();
                    await page.Guard(version, ct);
                    page.status.Text = "Черновик сохранён. Он ещё не отправлен в заказ.";
                    return;
                };
                panel.Children.Add(note);
                Action(
                    "Очистить примечание",
                    () =>
                    {
                        // A value of "" records an explicit clear, which is different from
                        // Omitted, which keeps the original note.
                        page.amendmentView = page.amendmentView with { Lines = page.amendmentView.Lines.Replace(captured, captured with { Note = new CoreAmendmentNote(CoreCheckoutPresence.Value, "") }) };
                        Rebuild();
                        return Task.CompletedTask;
                    });
                Action(
                    "Удалить позицию",
                    () =>
                    {
                        // Removal matches on the captured record, so it removes the row as last
                        // edited through this panel.
                        page.amendmentView = page.amendmentView with { Lines = page.amendmentView.Lines.Remove(captured) };
                        Rebuild();
                        return Task.CompletedTask;
                    });
                if (original is not null)
                    Action(
                        "Сохранить прежнюю цену и размер",
                        () =>
                        {
                            // Preserving resets the size change to Preserve with no target,
                            // undoing any size picked for repricing.
                            page.amendmentView = page.amendmentView with { Lines = page.amendmentView.Lines.Replace(captured, captured with { Quote = CoreAmendmentQuoteIntent.Preserve, Size = new CoreDraftSizeChange(CoreSizeChangeKind.Preserve, null, null) }) };
                            Rebuild();
                            return Task.CompletedTask;
                        });
                Action(
                    "Выбрать размер и актуальную цену",
                    () =>
                    {
                        // Repricing also starts from a Preserve size change; the printed text says
                        // the server checks the chosen variant.
                        page.amendmentView = page.amendmentView with { Lines = page.amendmentView.Lines.Replace(captured, captured with { Quote = CoreAmendmentQuoteIntent.Reprice, Size = new CoreDraftSizeChange(CoreSizeChangeKind.Preserve, null, null) }) };
                        Rebuild();
                        return Task.CompletedTask;
                    });
            }
        }

        /// <exception cref="CoreApiException">Каталог не загрузился.</exception>
        internal async Task PublishChanges()
        {
            // Pending edits are flushed before the catalog read so they are saved before the
            // dialog opens.
            await this.buffer.FlushAsync();
            await CoreAmendmentUiProjection.PublishReadAsync(
                () => this.page.Services.Catalog.RefreshAsync(this.context, this.ct),
                () => this.page.Guard(this.version, this.ct),
                sale => this.page.amendmentCatalog = sale);
            // If the catalog is still null after the read, the picker cannot run and a
            // CoreApiException is thrown.
            var loaded = this.page.amendmentCatalog
                ?? throw new CoreApiException("catalog_version_conflict");
            var query = new TextBox { Header = "Поиск товара" };
            var options = new ComboBox
            {
                Header = "Товар",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            void Refill()
            {
                options.Items.Clear();
                // Trimmed, normalized and upper-cased text gives a case-insensitive match. An
                // empty pattern lists every product.
                var pattern = query.Text.Trim().Normalize().ToUpperInvariant();
                // At most 500 matches are listed; for example a blank query lists the first 500
                // products.
                foreach (var item in loaded.Products
                             .Where(item =>
                                 pattern.Length == 0
                                 || item.Name.Normalize().ToUpperInvariant().Contains(pattern))
                             .Take(500))
                    options.Items.Add(new ComboBoxItem
                    {
                        Content = item.Name,
                        Tag = item
                    });
                // Selecting the first match means pressing the primary button right away picks it.
                if (options.Items.Count > 0) options.SelectedIndex = 0;
            }
            query.TextChanged += delegate
            {
                Refill();
            };
            Refill();
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(query);
            panel.Children.Add(options);
            var pick = new ContentDialog
            {
                Title = "Добавить позицию",
                Content = panel,
                PrimaryButtonText = "Выбрать",
                CloseButtonText = "Назад",
                XamlRoot = this.page.XamlRoot
            };
            // The branch runs only when the dialog closes with the primary button and the
            // selection carries a CoreDetailProduct tag.
            if (await pick.ShowAsync() == ContentDialogResult.Primary
                && options.SelectedItem is ComboBoxItem { Tag: CoreDetailProduct selected })
            {
                // Guard runs again because the dialog may have stayed open while the page changed.
                await this.page.Guard(this.version, this.ct);
                var product = selected;
                var draft = await this.page.SizeChangeAsync(product, loaded, this.version, this.ct);
                // A null result from SizeChangeAsync ends the flow without adding a line.
                if (draft is null) return;
                var capturedDraft = draft;
                {
                    var lines = this.page.amendmentView.Lines;
                    // A new line gets a fresh Guid id, quantity "1", a note with null text
                    // and a repriced quote.
                    this.ReplaceLines(lines.Add(new CoreAmendmentLineEdit(Guid.NewGuid().ToString(), product.Record.ServerId, product.Record.Version, "1", new CoreAmendmentNote(CoreCheckoutPresence.Value, null), capturedDraft, CoreAmendmentQuoteIntent.Reprice)));
                    this.lines.Rebuild();
                }
            }
        }

        /// <summary>
        /// Flushes the buffer and runs Guard before showing the saved-draft status, as the
        /// per-field handlers do.
        /// </summary>
        internal async Task SaveDraft()
        {
            await buffer.FlushAsync();
            await page.Guard(version, ct);
            page.status.Text = "Черновик сохранён. Он ещё не отправлен в заказ.";
        }

        internal async Task OnIntentResolved(CoreOrderIntent result)
        {
            // A Confirmed intent opens the order by orderId and skips the reload; any other state
            // reloads the page.
            if (result.State == CoreIntentState.Confirmed)
            {
                page.Open("order", orderId);
                return;
            }
            await page.Load();
        }

        internal async Task Reopen()
        {
            // The reopen call passes the revision from the entry's current view, then Guard runs
            // and the page reloads.
            await page.Services.Amendments.ReopenAsync(context, orderId, entry.View.Revision, frozen!, ct);
            await page.Guard(version, ct);
            await page.Load();
        }
    }
}
