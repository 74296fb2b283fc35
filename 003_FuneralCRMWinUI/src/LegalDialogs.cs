/*
 * Builds the app's legal and account dialogs in code as WinUI ContentDialogs shown on the caller's
 * XamlRoot. EnsureConsentAsync asks the server whether consent is needed and, if so, hands off to
 * RequireConsentAsync, which loops over ConsentAsync and the server record call until the user
 * accepts or refuses. A static flag stops a second consent dialog from stacking on one already
 * shown. ShowLegalInfoAsync lists documents, data use, licences and company details from
 * CoreLegal, and its destructive button runs a caller-supplied delegate. DeleteAccountAsync
 * repeats a password step and a final confirmation until deletion succeeds, the session ends or
 * the user cancels; ShowPushPreferencesAsync loads, edits and saves push settings.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Infrastructure.CoreApi;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace FuneralCRM.WinUI;

/// <summary>Правовые диалоги: согласие на обработку данных, правовая информация,
/// удаление аккаунта и настройки push-уведомлений.</summary>
internal static class LegalDialogs
{
    /// <summary>
    /// Result of the consent gate for push registration; AlreadyShowing differs from Declined
    /// because the caller must leave the open UI alone rather than close it.
    /// </summary>
    public enum ConsentOutcome
    {
        NotRequired,   // consent не требуется — push зарегистрировать можно
        Accepted,      // пользователь подтвердил + запись принята — можно зарегистрировать push
        Declined,      // отказался — НЕ регистрировать push, закрыть UI
        AlreadyShowing // диалог уже открыт — НЕ регистрировать push, НЕ закрывать UI
    }

    /// <summary>
    /// Checked and set synchronously before RequireConsentAsync's first await, so a second call
    /// arriving while the dialog is open returns AlreadyShowing instead of opening another.
    /// </summary>
    private static bool _consentShowing;
    /// <summary>
    /// Brushes are created once and shared by every chip and body text built by the helpers at the
    /// end of the class.
    /// </summary>
    private static readonly SolidColorBrush ChipBackground = new(
        Windows.UI.Color.FromArgb(255, 0xD8, 0xE6, 0xF6));
    private static readonly SolidColorBrush ChipForeground = new(
        Windows.UI.Color.FromArgb(255, 0x0E, 0x2A, 0x4A));
    private static readonly SolidColorBrush Slate = new(
        Windows.UI.Color.FromArgb(255, 0x5F, 0x6C, 0x7C));

    /// <summary>Модальное согласие. В primary-результат возвращает true, иначе false.</summary>
    public static async Task<bool> ConsentAsync(XamlRoot root, string title, string closeText = "Отмена")
    {
        // Both boxes start unchecked and the primary button starts disabled, so continuing needs
        // an explicit tick on each.
        var privacy = new CheckBox { Content = "Принимаю Политику конфиденциальности", IsChecked = false };
        var age = new CheckBox { Content = "Мне исполнилось 18 лет", IsChecked = false };
        // Stable automation ids let UI automation locate the two checkboxes regardless of their
        // display text.
        AutomationProperties.SetAutomationId(privacy, "consent.privacy");
        AutomationProperties.SetAutomationId(age, "consent.age");
        var privacyLink = new HyperlinkButton
        {
            Content = "Открыть Политику конфиденциальности",
            NavigateUri = new Uri(CoreLegal.PrivacyUrl)
        };
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = "Ознакомьтесь с Политикой конфиденциальности и подтвердите возраст.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Slate
        });
        body.Children.Add(privacyLink);
        body.Children.Add(privacy);
        body.Children.Add(age);
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = title, Content = body,
            PrimaryButtonText = "Продолжить", CloseButtonText = closeText,
            DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = false
        };
        // recompute(): кнопка включена тогда и только тогда, когда оба чекбокса включены.
        void recompute(object? s, RoutedEventArgs e) =>
            dialog.IsPrimaryButtonEnabled = CoreLegal.CanContinue(
                privacy.IsChecked == true, age.IsChecked == true);
        // Unchecked is hooked as well as Checked so that unticking a box disables the button
        // again; the enable rule itself lives in CoreLegal.CanContinue.
        privacy.Checked += recompute; privacy.Unchecked += recompute;
        age.Checked += recompute; age.Unchecked += recompute;
        // The close button, Escape or any other non-primary result all give false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Гейт push-регистрации. Если сервер требует согласие — показывает обязательный
    /// consent-диалог; при ошибке проверки согласие молча пропускается.</summary>
    public static async Task<ConsentOutcome> EnsureConsentAsync(XamlRoot root, CoreApiClient core)
    {
        bool required;
        // Every exception type is caught here, not only network errors, and each one lets the
        // caller register push as if consent were not required.
        try { required = await core.ConsentRequiredAsync(); }
        catch (Exception) { return ConsentOutcome.NotRequired; } // тихий skip при ошибке сети
        return required ? await RequireConsentAsync(root, core) : ConsentOutcome.NotRequired;
    }

    /// <summary>Блокирующий consent: повторяется, пока пользователь не откажется
    /// или запись согласия на сервере не состоится.</summary>
    public static async Task<ConsentOutcome> RequireConsentAsync(XamlRoot root, CoreApiClient core)
    {
        // Because this check and the assignment below run before any await, a caller re-entering
        // on the UI thread sees the flag already set.
        if (_consentShowing) return ConsentOutcome.AlreadyShowing; // не наслаивать второй диалог
        _consentShowing = true;
        // The finally clears the flag on every exit path, including an exception thrown by a
        // dialog, so a later call can show the consent again.
        try
        {
            // Example: the user ticks both boxes and presses Continue, the record call throws, the
            // retry notice is closed, and the loop opens a fresh consent dialog with both boxes
            // unchecked again, because ConsentAsync builds new controls on each call.
            while (true)
            {
                // Любая ошибка записи согласия — НЕ акцепт: показываем ошибку с «Повторить»
                // и возвращаемся к запросу подтверждения.
                if (!await ConsentAsync(root, "Согласие на обработку данных", "Выйти"))
                    return ConsentOutcome.Declined;
                try
                {
                    // Accepted is returned only after the server has stored the consent;
                    // confirming locally is not enough.
                    await core.RecordConsentAsync();
                    return ConsentOutcome.Accepted;
                }
                catch (Exception)
                {
                    var retry = new ContentDialog
                    {
                        XamlRoot = root, Title = "Не удалось сохранить согласие",
                        Content = "Проверьте соединение и повторите.", CloseButtonText = "Повторить"
                    };
                    await retry.ShowAsync(); // любой результат → цикл заново
                }
            }
        }
        finally { _consentShowing = false; }
    }

    /// <summary>
    /// The deleteAccount delegate is awaited only after this dialog has closed, so any dialog it
    /// opens does not overlap this one.
    /// </summary>
    public static async Task ShowLegalInfoAsync(XamlRoot root, Func<Task> deleteAccount)
    {
        var p = new StackPanel { Spacing = 4, MaxWidth = 560 };
        p.Children.Add(Header("Документы"));
        // The privacy URL is passed straight to new Uri, unlike the two documents below, which may
        // be null.
        p.Children.Add(new HyperlinkButton { Content = "Политика конфиденциальности", NavigateUri = new Uri(CoreLegal.PrivacyUrl) });
        foreach (var (name, url) in new[] {
            ("Пользовательское соглашение", CoreLegal.TermsUrl),
            ("Порядок возврата", CoreLegal.RefundsUrl) })
        {
            // A null URL means the document is not yet available: its name is shown with a chip
            // and an explanatory note instead of a link.
            if (url is not null)
            {
                p.Children.Add(new HyperlinkButton { Content = name, NavigateUri = new Uri(url) });
            }
            else
            {
                // Документ ещё не опубликован: название с бейджем «Готовится».
                var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                chip.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
                chip.Children.Add(Chip("Готовится"));
                p.Children.Add(chip);
                p.Children.Add(Body("Готовится. Документ проходит проверку юристом и появится здесь после утверждения."));
            }
        }
        p.Children.Add(Header("Как мы используем данные"));
        p.Children.Add(Body("TalneNia не использует рекламные и аналитические трекеры, не показывает рекламу и не продаёт данные. Данные организации (заказы, клиенты, документы) хранятся на сервере TalneNia и доступны только сотрудникам вашей организации по их ролям."));
        // Each pair is a service name and its description, shown as a semibold heading over body
        // text.
        foreach (var (svc, desc) in CoreLegal.ThirdPartyServices)
        {
            p.Children.Add(new TextBlock { Text = svc, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
            p.Children.Add(Body(desc));
        }
        p.Children.Add(Header("Сторонние сервисы и лицензии"));
        foreach (var (name, license) in CoreLegal.Licenses)
        {
            p.Children.Add(new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2) });
            p.Children.Add(Chip(license));
        }
        p.Children.Add(Header("Реквизиты компании"));
        // Each pair is rendered as "key: value"; for example ("Name", "X") gives "Name: X".
        foreach (var (k, v) in CoreLegal.CompanyLines) p.Children.Add(Body($"{k}: {v}"));
        p.Children.Add(Header("Обращения по персональным данным"));
        // The link is a mailto URI built from the same address that is shown as its text.
        p.Children.Add(new HyperlinkButton { Content = CoreLegal.PdEmail, NavigateUri = new Uri($"mailto:{CoreLegal.PdEmail}") });
        p.Children.Add(Header("Удаление аккаунта"));
        p.Children.Add(new HyperlinkButton { Content = "Удаление аккаунта на сайте", NavigateUri = new Uri(CoreLegal.AccountDeletionUrl) });

        // The ScrollViewer's MaxHeight keeps the long list scrollable, and the default button is
        // Close so that Enter never starts account deletion.
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = "Правовая информация",
            Content = new ScrollViewer { Content = p, MaxHeight = 560 },
            PrimaryButtonText = "Удалить аккаунт…", CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close, PrimaryButtonStyle = Destructive()
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) await deleteAccount();
    }

    /// <summary>Удаление аккаунта с вводом текущего пароля и двойным подтверждением.
    /// Если сервер отклонил удаление при ещё валидной сессии — диалог повторяется с текстом ошибки.
    /// После удаления (или завершённой сессии) выполняется локальный logout и возвращается true;
    /// при отмене пользователем возвращается false.</summary>
    public static async Task<bool> DeleteAccountAsync(XamlRoot root, CoreApiClient core)
    {
        // Carries the server's message from a failed attempt into the next pass; it is null on the
        // first pass, so no error line is shown then.
        string? error = null;
        while (true)
        {
            // The controls are rebuilt on every pass, so after a failed attempt the password box
            // starts empty.
            var passwordBox = new PasswordBox { Header = "Текущий пароль", PasswordRevealMode = PasswordRevealMode.Peek };
            var body = new StackPanel { Spacing = 12 };
            body.Children.Add(new TextBlock
            {
                Text = "• Вы выйдете на всех устройствах, push-уведомления отключатся.\n" +
                    "• Email, имя, телефон и пароль будут удалены; в записях организации останется «Удалённый пользователь».\n" +
                    "• Заказы, клиенты и документы принадлежат организации и останутся у неё.\n" +
                    "• Единственному владельцу организации с сотрудниками нужно сначала передать права владельца.",
                TextWrapping = TextWrapping.Wrap
            });
            body.Children.Add(passwordBox);
            if (error is not null) body.Children.Add(new TextBlock
            {
                Text = error, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.Firebrick)
            });
            var first = new ContentDialog
            {
                XamlRoot = root, Title = "Удаление аккаунта", Content = body,
                PrimaryButtonText = "Продолжить", CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close
            };
            // An empty password counts the same as cancelling and returns false without calling
            // the server.
            if (await first.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrEmpty(passwordBox.Password))
                return false;
            var second = new ContentDialog
            {
                XamlRoot = root, Title = "Удалить аккаунт навсегда?",
                Content = new TextBlock { Text = "Это действие нельзя отменить. Вы будете выведены из приложения.", TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = "Удалить", CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close, PrimaryButtonStyle = Destructive()
            };
            if (await second.ShowAsync() != ContentDialogResult.Primary) return false;
            // The filter sends a failure to the first catch only while
            // CoreAccountDeletion.SessionEnded says the session is alive; otherwise the second
            // catch swallows it and control reaches the break, handled like a successful deletion.
            try { await core.DeleteAccountAsync(passwordBox.Password); }
            catch (Exception ex) when (!CoreAccountDeletion.SessionEnded(ex))
            {
                // Сессия ещё валидна: повторить диалог с текстом ошибки, без logout.
                error = CoreAccountDeletion.Message(ex);
                continue;
            }
            catch (Exception) { } // сессия уже завершена — выходим локально
            break;
        }
        // Local logout follows both success and an ended session; its own failure is ignored, so
        // the method still reports true.
        try { await core.LogoutAsync(); } catch (Exception) { /* ошибка выхода игнорируется */ }
        return true;
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so the URI is launched only after the consent dialog returns
    /// true; the result is also false when the launch itself fails.
    /// </summary>
    public static async Task<bool> LaunchAfterConsentAsync(XamlRoot root, string title, Uri target) =>
        await ConsentAsync(root, title) && await Launcher.LaunchUriAsync(target);

    // Задачи/назначения/звонки доступны только при включённых push-уведомлениях.
    public static async Task ShowPushPreferencesAsync(XamlRoot root, CoreApiClient core)
    {
        CorePushPreferences prefs;
        // If loading fails, a notice is shown and the editor never opens, so nothing can be saved
        // from stale values.
        try { prefs = await core.PushPreferencesAsync(); }
        catch (Exception)
        {
            await new ContentDialog { XamlRoot = root, Title = "Уведомления", Content = "Не удалось загрузить настройки уведомлений.", CloseButtonText = "Закрыть" }.ShowAsync();
            return;
        }
        var all = Toggle("Все push-уведомления", prefs.PushEnabled);
        var tasks = Toggle("Напоминания о задачах", prefs.TaskReminders);
        var assignments = Toggle("Назначения", prefs.Assignments);
        var calls = Toggle("Входящие звонки", prefs.IncomingCalls);
        // Disables the three specific toggles whenever the master switch is off; it is also called
        // once right away so the initial state matches the loaded PushEnabled.
        void enabled() { var on = all.IsOn; tasks.IsEnabled = assignments.IsEnabled = calls.IsEnabled = on; }
        all.Toggled += (_, _) => enabled(); enabled();
        var body = new StackPanel { Spacing = 8 };
        // The disabled sub-toggles keep their values and are saved as they stand, even while the
        // master switch is off.
        foreach (var t in new ToggleSwitch[] { all, tasks, assignments, calls }) body.Children.Add(t);
        body.Children.Add(Body("Настройки хранятся на сервере и действуют на всех ваших устройствах (iPhone, Android)."));
        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = "Уведомления", Content = body,
            PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Constructor argument order matches the properties read above: master switch, task
        // reminders, assignments, incoming calls.
        var chosen = new CorePushPreferences(all.IsOn, tasks.IsOn, assignments.IsOn, calls.IsOn);
        // Явное отключение всех push нельзя сохранять без подтверждения.
        if (prefs.PushEnabled && !chosen.PushEnabled)
        {
            // Only an on-to-off change of the master switch reaches this dialog; settings loaded
            // as off and left off are saved without asking, and cancelling here returns without
            // saving.
            var confirm = new ContentDialog
            {
                XamlRoot = root, Title = "Отключить все push-уведомления?",
                Content = new TextBlock { Text = "Вы перестанете получать напоминания о задачах, назначения и входящие звонки на всех устройствах.", TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = "Отключить", CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        }
        // On a save failure only a notice is shown; the editor is not reopened, so the user's
        // choices are discarded.
        try { await core.SavePushPreferencesAsync(chosen); }
        catch (Exception)
        {
            await new ContentDialog { XamlRoot = root, Title = "Уведомления", Content = "Не удалось сохранить. Проверьте соединение и повторите.", CloseButtonText = "Закрыть" }.ShowAsync();
        }
    }

    /// <summary>
    /// The top margin separates each section from the one above it in the legal information panel.
    /// </summary>
    static TextBlock Header(string t) => new TextBlock { Text = t, FontWeight = FontWeights.SemiBold, FontSize = 16, Margin = new Thickness(0, 12, 0, 2) };
    static TextBlock Body(string t) => new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = Slate, IsTextSelectionEnabled = true };
    /// <summary>
    /// Left alignment keeps the chip as wide as its text instead of stretching across the panel.
    /// </summary>
    static Border Chip(string t) => new Border { Background = ChipBackground, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = t, Foreground = ChipForeground, FontSize = 12 } };
    /// <summary>
    /// Internal rather than private, so other code in the assembly can build toggles with the same
    /// layout.
    /// </summary>
    internal static ToggleSwitch Toggle(string header, bool on) => new ToggleSwitch { Header = header, IsOn = on };
    /// <summary>
    /// The style targets Button and only changes the text colour; it is assigned as
    /// PrimaryButtonStyle on the irreversible actions.
    /// </summary>
    static Style Destructive()
    {
        var s = new Style(typeof(Button));
        s.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Firebrick)));
        return s;
    }
}
