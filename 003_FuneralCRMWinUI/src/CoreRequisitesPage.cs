/*
 * Shows an organization's document requisites and lets permitted users edit and save them.
 * Navigating in with a PresentationContext starts Load, which fetches a session snapshot,
 * validates it against the context, reads the profile and renders a read-only summary with an edit
 * button. Form rebuilds the body as input boxes and saves a command built from them. The fields
 * active, busy, epoch and stop are shared by all async work: each Load or Clear bumps epoch, and
 * continuations and click handlers compare their captured id with it so stale results are dropped.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class CoreRequisitesPage : Page
{
    /// <summary>
    /// Only body is rebuilt by Load and Form; the back button, title and status stay in root.
    /// </summary>
    private readonly StackPanel root = new() { Spacing = 12, Padding = new(24) };
    private readonly StackPanel body = new() { Spacing = 10 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private PresentationContext context;
    private CancellationTokenSource stop;
    private bool active;
    private bool busy;
    /// <summary>
    /// Generation counter captured as id by Load and Form; any mismatch means the view has since
    /// been cleared or reloaded.
    /// </summary>
    private long epoch;
    private App App => (App)Microsoft.UI.Xaml.Application.Current;
    /// <summary>
    /// Each access builds a new profile source over App.CoreClient.
    /// </summary>
    private CoreOrganizationDocumentProfileSource Source => new(App.CoreClient);
    public event EventHandler BackRequested;

    public CoreRequisitesPage()
    {
        var back = new Button { Content = "Назад" };
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        root.Children.Add(back);
        root.Children.Add(new TextBlock { Text = "Настройки · Реквизиты для документов", FontSize = 24 });
        root.Children.Add(status);
        root.Children.Add(body);
        Content = new ScrollViewer { Content = root };
        Unloaded += (_, _) => Clear();
    }

    /// <summary>
    /// Marks the page inactive and bumps epoch so in-flight loads and saves skip UI updates, then
    /// cancels their token. It also restores hit testing that a save may have turned off.
    /// </summary>
    private void Clear()
    {
        active = false; epoch++;
        stop?.Cancel(); stop?.Dispose(); stop = null;
        body.Children.Clear(); body.IsHitTestVisible = true; status.Text = ""; busy = false;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Clearing first invalidates any earlier load. A missing or wrongly typed parameter leaves
        // the page inactive and empty.
        Clear();
        context = e.Parameter as PresentationContext;
        active = context is not null;
        if (active) _ = Load();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) { Clear(); base.OnNavigatedFrom(e); }
    private void Text(string value) => body.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
    /// <summary>
    /// True only when the service can write, has an end time later than now, the role is OWNER or
    /// ADMIN, and perms include canManageStaff. For example, an ADMIN with canManageStaff whose
    /// EndsAt was yesterday gets false.
    /// </summary>
    public static bool CanEdit(CoreSnapshot snapshot)
        => snapshot.Context.Organization is { Service: { CanWrite: true, EndsAt: { } ends } and var _ } organization
            && ends > DateTimeOffset.UtcNow
            && organization.Role is "OWNER" or "ADMIN"
            && organization.Perms.Contains("canManageStaff");

    private async Task Load()
    {
        // Cancels the previous load before this one gets its own token.
        stop?.Cancel(); stop?.Dispose(); stop = new();
        var ct = stop.Token;
        // If Clear or another Load runs during the awaits below, epoch no longer equals id.
        var id = ++epoch;
        busy = true;
        body.Children.Clear();
        status.Text = "Загрузка реквизитов…";
        try
        {
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct).ConfigureAwait(true);
            context.Validate(snapshot);
            var profile = await Source.ReadAsync(snapshot, null, ct).ConfigureAwait(true);
            ct.ThrowIfCancellationRequested();
            // Cancellation and staleness are checked after both reads, before the UI is touched.
            if (!active || epoch != id) return;
            status.Text = snapshot.Context.Organization.TenantName;
            if (profile is null)
                Text("Реквизиты ещё не заполнены. Без них документы заказа не формируются.");
            else
            {
                var r = profile.Requisites;
                // Signer lines appear only when SignerName is non-empty, and the "В лице" line
                // only when the genitive form is also set. Bank lines appear only when BankName is
                // non-empty, with the IBAN grouped for display.
                Text($"Правовая форма: {r.LegalForm}\nНаименование: {r.LegalName}\nУНП: {r.Unp}\nАдрес: {r.Address}\nТелефон: {r.Phone}" +
                     (r.SignerName.Length == 0 ? "" : "\nПодписант: " + r.SignerPosition + " " + r.SignerName + (r.SignerNameGenitive.Length > 0 ? "\nВ лице: " + r.SignerNameGenitive : "")) +
                     (r.BankName.Length > 0 ? $"\nБанк: {r.BankName}\nIBAN: {CoreRequisitesRules.GroupIban(r.Iban)}\nБИК: {r.Bic}" : "") +
                     $"\nРедакция {profile.Revision} от {profile.CreatedAt.LocalDateTime:g}");
            }
            var edit = new Button { Content = profile is null ? "Заполнить реквизиты" : "Изменить реквизиты", IsEnabled = CanEdit(snapshot) };
            // The handler rechecks id, so a button left from an older render does nothing. busy
            // blocks opening the form during a load or save.
            edit.Click += (_, _) => { if (active && epoch == id && !busy) Form(snapshot, profile); };
            body.Children.Add(edit);
            if (!CanEdit(snapshot)) Text("Изменять реквизиты может владелец или администратор с правом управления сотрудниками при активной подписке.");
        }
        catch (OperationCanceledException) { }
        catch
        {
            // The error is shown only if this load is still current, and the body is cleared so no
            // partial content remains.
            if (active && epoch == id)
            {
                body.Children.Clear();
                status.Text = "Не удалось загрузить реквизиты. Проверьте подключение и права, затем откройте раздел снова.";
            }
        }
        finally { if (epoch == id) busy = false; }
    }
    private void Form(CoreSnapshot snapshot, CoreOrganizationDocumentProfile profile)
    {
        var id = epoch;
        // Fields start from the saved requisites and fall back to prefill only when there is no
        // profile. The hint below depends only on prefill being non-null.
        var prefill = CoreRequisitesRules.Prefill(profile, snapshot.Context.Organization);
        var current = profile?.Requisites ?? prefill;
        body.Children.Clear();
        if (prefill is not null) Text("УНП и название подставлены из регистрации организации. Проверьте их и заполните остальные поля.");
        TextBox TextBox(string header, string value, int max, bool multi = false)
        {
            var box = new TextBox { Header = header, Text = value ?? "", MaxLength = max, AcceptsReturn = multi, TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap };
            body.Children.Add(box);
            return box;
        }
        var form = TextBox("Правовая форма (например, ИП, ООО, ЧУП)", current?.LegalForm, 64);
        var name = TextBox("Наименование", current?.LegalName, 300);
        var unp = TextBox("УНП (9 цифр)", current?.Unp, 9);
        // Rewrites the box when the parser filters anything out, then puts the caret at the end.
        unp.TextChanging += (b, _) => { var filtered = FuneralCRM.Application.CoreApi.CoreDocumentProfileParser.FilterUnpInput(b.Text); if (filtered != b.Text) { b.Text = filtered; b.SelectionStart = filtered.Length; } };
        var address = TextBox("Адрес", current?.Address, 1000, true);
        var phone = TextBox("Телефон", current?.Phone, 64);
        body.Children.Add(new TextBlock { Text = "Подписант", Margin = new(0, 8, 0, 0) });
        var signerName = TextBox("ФИО руководителя (как под подписью, например И.И. Иванов)", current?.SignerName, 120);
        var signerPosition = TextBox(CoreRequisitesRules.SignerPositionHint(form.Text), current?.SignerPosition, 60);
        var genitive = TextBox("ФИО в родительном падеже (в лице …), например Иванова Ивана Ивановича. Необязательно", current?.SignerNameGenitive, 160);
        // Holds the name as it was before each edit. When the name goes from blank to filled and
        // the position is empty, the default position is suggested. When the name is cleared and
        // the position still equals the suggestion, the position is emptied. A position the user
        // typed is kept.
        string previousName = signerName.Text;
        void RefreshSignerHints()
        {
            // Recomputed from the current name, genitive and legal form; wired to all three boxes
            // and run once at setup.
            genitive.Visibility = CoreRequisitesRules.ShowGenitive(signerName.Text, genitive.Text) ? Visibility.Visible : Visibility.Collapsed;
            signerPosition.Header = CoreRequisitesRules.SignerPositionHint(form.Text);
        }
        signerName.TextChanged += (_, _) =>
        {
            var signer = signerName.Text;
            var suggestion = CoreRequisitesRules.DefaultSignerPosition(form.Text);
            if (string.IsNullOrWhiteSpace(previousName) && !string.IsNullOrWhiteSpace(signer) && string.IsNullOrWhiteSpace(signerPosition.Text))
                signerPosition.Text = suggestion;
            else if (string.IsNullOrWhiteSpace(signer) && signerPosition.Text.Trim() == suggestion) signerPosition.Text = "";
            previousName = signer; RefreshSignerHints();
        };
        genitive.TextChanged += (_, _) => RefreshSignerHints();
        form.TextChanged += (_, _) => RefreshSignerHints();
        RefreshSignerHints();
        body.Children.Add(new TextBlock { Text = "Банк", Margin = new(0, 8, 0, 0) });
        Text("Необязательно. Если заполнить — банк, IBAN и БИК печатаются в договоре, счёте и акте.");
        var bankName = TextBox("Банк", current?.BankName, 300);
        var iban = TextBox("IBAN (расчётный счёт): BY + 26 символов, например BY13 NBRB 3600 9000 0000 2Z00 AB00",
            string.IsNullOrEmpty(current?.Iban) ? "" : CoreRequisitesRules.GroupIban(current.Iban), 40);
        // Uppercases, keeps letters, digits and spaces, and caps at 40 characters, so the grouped
        // display form stays valid. For example, "by13 nbrb-3600" becomes "BY13 NBRB3600".
        iban.TextChanging += (b, _) => { var filtered = new string(b.Text.ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c == ' ').Take(40).ToArray()); if (filtered != b.Text) { b.Text = filtered; b.SelectionStart = filtered.Length; } };
        var bic = TextBox("БИК (BIC): 8 или 11 символов, например ALFABY2X", current?.Bic, 11);
        // Same as the IBAN filter, but spaces are dropped and the cap is 11 characters.
        bic.TextChanging += (b, _) => { var filtered = new string(b.Text.ToUpperInvariant().Where(char.IsLetterOrDigit).Take(11).ToArray()); if (filtered != b.Text) { b.Text = filtered; b.SelectionStart = filtered.Length; } };
        // No box edits the bank address; the value saved in the profile is carried through.
        var bankAddress = current?.BankAddress ?? "";
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Firebrick) };
        body.Children.Add(error);
        var save = new Button { Content = "Сохранить" };
        var cancel = new Button { Content = "Отмена" };
        // The reload task is discarded; busy prevents cancelling mid-save.
        cancel.Click += (_, _) => { if (!busy) Load(); };
        save.Click += async (_, _) =>
        {
            if (busy || !active || epoch != id) return;
            // The bank address is sent only when any bank field is non-blank; otherwise an empty
            // string is sent.
            var bankFilled = new[] { bankName.Text, iban.Text, bic.Text }.Any(s => !string.IsNullOrWhiteSpace(s));
            var bankAddr = bankFilled ? bankAddress : "";
            CoreDocumentProfileCommand c;
            // Revision 0 is used when there is no profile. A CoreApiException is mapped by its
            // code, and any other exception gets Message("").
            try { c = CoreDocumentProfileCommand.Create(snapshot, profile?.Revision ?? 0, new("contractor", form.Text, name.Text, address.Text, unp.Text, phone.Text, bankName.Text, iban.Text, bic.Text, bankAddr, signerName.Text, signerPosition.Text, genitive.Text)); }
            catch (CoreApiException e) { error.Text = CoreRequisitesRules.Message(e.Code); return; }
            catch { error.Text = CoreRequisitesRules.Message(""); return; }
            // Disabling hit testing on body locks every input and button during the save.
            busy = true; body.IsHitTestVisible = false; status.Text = "Сохранение…";
            try
            {
                // Uses the page's current token, so Clear cancels the save.
                await Source.SaveAsync(snapshot, c, stop.Token).ConfigureAwait(true);
                // Flags are reset before Load because Load increments epoch, after which the
                // finally below no longer matches id.
                if (active && epoch == id) { busy = false; body.IsHitTestVisible = true; await Load().ConfigureAwait(true); }
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            {
                if (!active || epoch != id) return;
                // Conflict reloads and then writes the message, because Load replaces the status
                // with the tenant name. Unknown clears the form, leaving only the message. Other
                // outcomes keep the form and show an inline error.
                var (outcome, message) = CoreRequisitesRules.SaveFailure(failure);
                busy = false; body.IsHitTestVisible = true;
                if (outcome == CoreRequisitesSaveOutcome.Conflict)
                { await Load().ConfigureAwait(true); status.Text = message; }
                else if (outcome == CoreRequisitesSaveOutcome.Unknown)
                { body.Children.Clear(); status.Text = message; }
                else { status.Text = ""; error.Text = message; }
            }
            finally { if (active && epoch == id) { busy = false; body.IsHitTestVisible = true; } }
        };
        // Save and Cancel go last, below the error block.
        body.Children.Add(save);
        body.Children.Add(cancel);
    }

}
