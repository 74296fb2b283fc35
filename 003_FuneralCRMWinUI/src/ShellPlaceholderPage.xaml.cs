/*
 * Shows a title chosen from the navigation parameter: a ShellTab becomes its Russian label, a
 * non-blank string is shown as it is, and anything else, including null, falls back to FuneralPro.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using FuneralCRM.Domain.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class ShellPlaceholderPage : Page
{
    public ShellPlaceholderPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        TitleText.Text = e.Parameter switch
        {
            ShellTab tab => LabelFor(tab),
            string value when !string.IsNullOrWhiteSpace(value) => value,
            _ => "FuneralPro"
        };
    }

    /// <summary>
    /// Tab values not listed here also fall back to FuneralPro.
    /// </summary>
    private static string LabelFor(ShellTab tab) => tab switch
    {
        ShellTab.Home => "Главная",
        ShellTab.Orders => "Заказы",
        ShellTab.Catalog => "Каталог",
        ShellTab.Cart => "Корзина",
        ShellTab.Outbox => "Исходящие",
        ShellTab.Settings => "Настройки",
        _ => "FuneralPro"
    };
}
