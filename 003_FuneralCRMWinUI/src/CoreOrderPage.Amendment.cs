/*
 * This part of CoreOrderPage holds the state objects that the amendment editor's helpers share,
 * and it builds the checkout inputs. AmendmentLines carries the page, the buffer, the panel, the
 * load version and the token of one draft load. It redraws the line editors from
 * page.amendmentView, and on each edit it writes the new lines into that view and passes form and
 * lines to the buffer through CaptureAmendment. RenderCheckoutInputs builds one control per shown
 * field. Every change replaces checkoutForm with a copy holding the new value and passes that copy
 * to checkoutCapture. Command prepares an order command and then executes it, guarding after each
 * step, and reloads the order. Each callback first checks active, generation and its token, so
 * edits belonging to an earlier load are dropped.
 */
using System.Collections.Immutable;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

/// <summary>
/// The state the amendment editor's helpers share (one load of one order's draft), the line list
/// they render, and the checkout inputs the cart and the amendment draft both edit.
/// </summary>
public sealed partial class CoreOrderPage
{
    /// <summary>The lines of the draft being amended; every edit goes to the draft's buffer.</summary>
    private sealed partial class AmendmentLines
    {
        /// <summary>
        /// Public fields set by whoever creates the object; the null! ones must be assigned before
        /// any method runs.
        /// </summary>
        public CoreOrderPage page = null!;
        public CoreAmendmentEditBuffer? buffer;
        public StackPanel panel = null!;
        public PresentationContext context = null!;
        public string orderId = "";
        public bool editable;
        /// <summary>
        /// The page's generation at creation; IsCurrent compares it with the page's current value.
        /// </summary>
        public long version;
        public CancellationToken ct;

        /// <summary>True while the load these helpers belong to is the page's current one.</summary>
        internal bool IsCurrent() => page.active && page.generation == version && !ct.IsCancellationRequested;

        /// <summary>Redraws the lines from the view after an edit that changes their shape.</summary>
        internal void RebuildIfCurrent() { if (IsCurrent()) Rebuild(); }

        /// <summary>Puts new lines into the view and hands form and lines to the draft's buffer.</summary>
        internal void SetLines(ImmutableArray<CoreAmendmentLineEdit> lines)
        {
            // A read-only draft or a stale load leaves both the view and the buffer unchanged.
            if (!editable || !IsCurrent()) return;
            // The record copy replaces only Lines; the rest of the amendment view is kept.
            page.amendmentView = page.amendmentView! with { Lines = lines };
            page.CaptureAmendment(buffer);
        }

        internal Task<CoreCatalogDetailsSnapshot> RefreshCatalog() => page.Services.Catalog.RefreshAsync(context, ct);

        /// <summary>
        /// Uses this load's version and token, so the page's check rejects work from a superseded
        /// load.
        /// </summary>
        internal Task Guard() => page.Guard(version, ct);

        internal void Rebuild()
        {
            // A full rebuild: every row is drawn again from the current view.
            panel.Children.Clear();
            var view = page.amendmentView!;
            foreach (var row in view.Lines)
            {
                var rowScope = new RowScope { row = row, scope = this };
                var summary = CoreAmendmentUiProjection.Line(view, row);
                // The matching original line is found with SingleOrDefault. It is null when the
                // row has no original, and then the restore action below is left out.
                var editor = new LineEditorScope
                {
                    captured = row,
                    original = view.Original.Lines.SingleOrDefault(rowScope.MatchesOriginalLine)!,
                    rowScope = rowScope,
                    panel = new StackPanel { Spacing = 6 },
                };
                panel.Children.Add(editor.panel);
                editor.panel.Children.Add(new TextBlock { Text = summary.Name, FontSize = 20, TextWrapping = TextWrapping.Wrap });
                // The historical price line appears only when the summary has one; a missing size
                // reads "Без размера".
                if (summary.HistoricalPriceCents is { } price)
                    editor.panel.Children.Add(new TextBlock { Text = "В заказе: " + Money.Format(price) + " · " + (summary.HistoricalSize ?? "Без размера"), TextWrapping = TextWrapping.Wrap });
                editor.panel.Children.Add(new TextBlock { Text = summary.Selection + (summary.Reprice ? " · Запрошена актуальная цена" : " · Сохранить прежнюю цену"), TextWrapping = TextWrapping.Wrap });
                // The inputs are disabled when the draft is not editable; their changes go through
                // the editor's handlers.
                editor.qty = new TextBox { Header = "Количество", Text = row.Quantity, IsEnabled = editable };
                editor.qty.TextChanged += editor.OnQuantityChanged;
                editor.note = new TextBox { Header = "Примечание", Text = summary.Note ?? "", IsEnabled = editable };
                editor.note.TextChanged += editor.OnNoteChanged;
                editor.panel.Children.Add(editor.qty);
                editor.panel.Children.Add(editor.note);
                editor.AddAction("Очистить примечание", editor.ClearNote);
                editor.AddAction("Удалить позицию", editor.RemoveLine);
                if (editor.original is not null) editor.AddAction("Вернуть товар как в заказе", editor.RestoreOriginal);
                editor.AddAction("Выбрать размер и актуальную цену", editor.ChooseSize);
            }
        }
    }

    private sealed partial class AmendmentSession
    {
        /// <summary>
        /// The state of one amendment session: the page, its buffer, the presentation entry and the
        /// load version and token it belongs to.
        /// </summary>
        public CoreOrderPage page = null!;
        public CoreAmendmentEditBuffer buffer = null!;
        public CoreAmendmentPresentation entry = null!;
        public PresentationContext context = null!;
        public string orderId = "";
        public long version;
        public CancellationToken ct;
    }

    private sealed partial class AmendmentPickerController
    {
        public CoreOrderPage page = null!;
        public AmendmentLines lines = null!;
        public CoreAmendmentEditBuffer buffer = null!;
        public CoreAmendmentPresentation entry = null!;
        public StackPanel linesPanel = null!;
        public PresentationContext context = null!;
        public string orderId = "";
        public string? frozen;
        public bool editable;
        public long version;
        public CancellationToken ct;

        private void Action(string title, Func<Task> action)
        {
            // Every button is added to the last child of linesPanel, which is cast to StackPanel,
            // so it lands in the most recently added row.
            var button = new Button { Content = title, IsEnabled = editable };
            button.Click += async (_, _) =>
            {
                // A failure is shown in the page status only while the load is still current.
                try { await action(); }
                catch (Exception failure) { if (lines.IsCurrent()) page.status.Text = Message(failure); }
            };
            ((StackPanel)linesPanel.Children[^1]).Children.Add(button);
        }

        private void ReplaceLines(ImmutableArray<CoreAmendmentLineEdit> edited) => lines.SetLines(edited);
    }

    /// <summary>Hands the draft's current form and lines to its buffer, which saves them in the background.</summary>
    private void CaptureAmendment(CoreAmendmentEditBuffer? buffer)
    {
        // Nothing is captured until the buffer, the amendment view and the checkout form all
        // exist.
        if (buffer is not null && amendmentView is { } view && checkoutForm is { } form)
            buffer.Capture(new CoreAmendmentEditCapture(form, view.Lines));
    }

    /// <summary>Protected fields (phones, passport) are shown only to those allowed to see them.</summary>
    private static bool ShowsCheckoutField(CoreCheckoutKey key, bool allowed, bool amendment) =>
        allowed || !CoreCheckoutSchema.Protected(key);

    /// <summary>
    /// One input per shown field, in its group's expander; every change goes into the form and to
    /// the buffer that saves it (the cart's or the amendment draft's).
    /// </summary>
    private void RenderCheckoutInputs(Dictionary<string, StackPanel> containers, PresentationContext context, bool allowed,
        bool editable, bool amendment, long version, CancellationToken ct)
    {
        // Groups are walked in CoreCheckoutPresentation order, and a group without a container is
        // skipped.
        foreach (var group in CoreCheckoutPresentation.Groups)
        {
            if (!containers.TryGetValue(group.Title, out var container)) continue;
            foreach (var key in group.Fields.Where(key => ShowsCheckoutField(key, allowed, amendment)))
            {
                var current = checkoutForm?.Fields.GetValueOrDefault(key);
                // Only a field present as a value gives starting text; every other state starts
                // blank.
                var text = current?.Presence == CoreCheckoutPresence.Value ? current.Text ?? "" : "";
                var label = CoreCheckoutPresentation.Label(key);
                void Set(CoreCheckoutRawValue value)
                {
                    // Changes from a superseded load, a cancelled token or an absent form are
                    // ignored.
                    if (!active || version != generation || ct.IsCancellationRequested || checkoutForm is null) return;
                    // The dictionary is copied with the one key replaced, so any form handed out
                    // earlier keeps its old values.
                    checkoutForm = new CoreCheckoutRawForm(new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>(checkoutForm.Fields) { [key] = value });
                    checkoutCapture?.Invoke(checkoutForm);
                }
                switch (CoreCheckoutSchema.Kind(key))
                {
                    case CoreCheckoutKind.Boolean:
                        // A boolean field is stored as the text "true" or "false"; any other
                        // stored text shows as off.
                        var toggle = new ToggleSwitch { Header = label, IsOn = text == "true", IsEnabled = editable };
                        toggle.Toggled += (_, _) => Set(CoreCheckoutRawValue.Value(toggle.IsOn ? "true" : "false"));
                        container.Children.Add(toggle);
                        break;
                    case CoreCheckoutKind.Choice:
                        var choice = new ComboBox { Header = label, IsEnabled = editable, MinWidth = 260 };
                        // The empty-tag first item stands for not set and is stored as Null.
                        choice.Items.Add(new ComboBoxItem { Content = "Не указано", Tag = "" });
                        foreach (var (code, title) in CoreCheckoutPresentation.Choices(key))
                            choice.Items.Add(new ComboBoxItem { Content = title, Tag = code });
                        // A stored code that matches no choice falls back to the not-set item.
                        choice.SelectedItem = choice.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == text) ?? choice.Items[0];
                        choice.SelectionChanged += (_, _) =>
                        {
                            var code = (choice.SelectedItem as ComboBoxItem)?.Tag as string;
                            Set(string.IsNullOrEmpty(code) ? CoreCheckoutRawValue.Null : CoreCheckoutRawValue.Value(code));
                        };
                        container.Children.Add(choice);
                        break;
                    default:
                        var box = new TextBox { Header = label, Text = text, IsEnabled = editable, TextWrapping = TextWrapping.Wrap, AcceptsReturn = CoreCheckoutForm.IsMultiline(key) };
                        // Blank or whitespace-only text is stored as Null, not as an empty value.
                        box.TextChanged += (_, _) => Set(string.IsNullOrWhiteSpace(box.Text) ? CoreCheckoutRawValue.Null : CoreCheckoutRawValue.Value(box.Text));
                        container.Children.Add(box);
                        break;
                }
            }
        }
    }

    /// <summary>Prepares and sends one order command (confirm, complete, a cash payment), then reloads.</summary>
    private async Task Command(string orderId, string operation, int orderVersion, decimal? amount, long version, CancellationToken ct)
    {
        // One new id serves as the command's commandId and identifies it for both prepare and
        // execute.
        var submission = Guid.NewGuid().ToString();
        // With an amount, the body is a cash payment that carries its own new payment id; without
        // one, it holds only the command id and the order version.
        var body = amount is { } money
            ? System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { commandId = submission, version = orderVersion, paymentId = Guid.NewGuid().ToString(), amount = money, paymentType = "CASH" })
            : System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { commandId = submission, version = orderVersion });
        // Prepare comes first and execute second, with a guard after each, so a page left in
        // between stops before the next step.
        await Services.Commands.PrepareAsync(Context, orderId, submission, operation, body, ct);
        await Guard(version, ct);
        await Services.Commands.ExecuteAsync(Context, submission, false, ct);
        await Guard(version, ct);
        // The reload shows the order as the server now has it after the command.
        await Load();
    }
}
