using System.Globalization;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Time;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

/// <summary>
/// Кнопка «Выбрать дату» рядом с полем даты: позволяет не печатать
/// «дд.мм.гггг», а выбрать день (и время) в календаре. Выбранное значение
/// пишется в это же поле в том же формате, какой <c>CheckoutDateRules</c>
/// разбирает при сохранении; текущее значение поля тем же разбором
/// подставляется в календарь при открытии.
/// </summary>
internal static class DateFieldPicker
{
    const string Format = "dd.MM.yyyy";
    const string FormatWithTime = "dd.MM.yyyy HH:mm";

    /// <param name="withTime">Кроме дня выбирается и время.</param>
    public static void Attach(Button button, TextBox field, bool withTime, string title)
    {
        ArgumentNullException.ThrowIfNull(button);
        ArgumentNullException.ThrowIfNull(field);
        // Доступное имя кнопки для экранного диктора.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, title + ": выбрать");
        button.Click += async (_, _) => await ShowAsync(button.XamlRoot, field, withTime, title);
    }

    static async Task ShowAsync(XamlRoot root, TextBox field, bool withTime, string title)
    {
        // Without a XamlRoot the ContentDialog cannot be shown, so the click does nothing.
        if (root is null)
            return;
        var current = Parse(field.Text, withTime);
        var calendar = new CalendarView { SelectionMode = CalendarViewSelectionMode.Single, IsTodayHighlighted = true };
        if (current is not null)
            calendar.SelectedDates.Add(current.Value);

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(calendar);

        TimePicker? time = null;
        if (withTime)
        {
            // 24-часовой формат задан явно: иначе TimePicker следует
            // системному региону и может показать время как «2:30 PM».
            time = new TimePicker
            {
                ClockIdentifier = "24HourClock",
                MinuteIncrement = 5,
                Time = current?.TimeOfDay ?? new TimeSpan(10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            content.Children.Add(time);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = content,
            PrimaryButtonText = "Выбрать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Closing the dialog, or confirming with no day selected, leaves the field text untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary
            || calendar.SelectedDates.Count == 0)
            return;

        // Only the calendar date is taken; with a time picker its time of day is added, for
        // example 05.03.2024 plus 14:30 gives "05.03.2024 14:30".
        var date = calendar.SelectedDates[0].DateTime.Date;
        var value = time is null ? date : date + time.Time;
        // Invariant culture keeps the dots and 24-hour digits fixed regardless of the system
        // region, so the written text parses back the same way.
        field.Text = value.ToString(withTime ? FormatWithTime : Format, CultureInfo.InvariantCulture);
    }

    static DateTime? Parse(string text, bool withTime)
    {
        // Parsing goes through the same CheckoutDateRules used on save, so text the calendar
        // accepts as the starting value matches what saving will accept; unparseable text yields
        // null and the calendar opens with no selection.
        var millis = (withTime
            ? CheckoutDateRules.ParseDateTime(text, Milliseconds)
            : CheckoutDateRules.ParseDate(text, Milliseconds)).Value;
        // The stored value is milliseconds in UTC; converting back through BusinessTime shows the
        // day and time in business time rather than the machine's local zone.
        return millis is null
            ? null
            : BusinessTime.ToBusiness(DateTimeOffset.FromUnixTimeMilliseconds(millis.Value)).DateTime;
    }

    /// <summary>
    /// Calendar values are read as business time and turned into Unix milliseconds, the unit
    /// CheckoutDateRules works in.
    /// </summary>
    static long Milliseconds(DateTime value) => BusinessTime.FromBusiness(value).ToUnixTimeMilliseconds();
}
