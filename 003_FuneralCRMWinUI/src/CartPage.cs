/*
 * Shows the cart for the session passed in a CartParameter, or an access-denied panel when the
 * session's role lacks Permission.UseCart. Cart data comes from the app-wide CartCoordinator, and
 * each load or change returns a new CartSnapshot that replaces _snapshot. Render then rebuilds
 * every item card in code. Quantity and remove buttons, and note boxes, carry the product id in
 * their Tag, so one handler per action serves every card. Handlers check the permission again
 * before calling the coordinator. Total changes, checkout and back requests go to the host through
 * events.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Cart;
using FuneralCRM.Domain.Cart;
using FuneralCRM.Domain.Security;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>Параметр навигации в корзину.</summary>
public sealed class CartParameter
{
    /// <summary>
    /// The session is required at construction and cannot be changed afterwards.
    /// </summary>
    public CartParameter(AuthSession session) => Session = session;
    public AuthSession Session { get; }
}

/// <summary>
/// Страница корзины: просмотр и правка содержимого, удаление позиций, итоговая сумма.
/// </summary>
public sealed partial class CartPage : Page
{
    private AuthSession? _session;
    /// <summary>
    /// Starts as an empty snapshot, so Render and the checkout check never meet null before the
    /// first load.
    /// </summary>
    private CartSnapshot _snapshot = new(Array.Empty<CartItem>());

    public CartPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    /// <summary>Запрошено оформление заказа.</summary>
    public event Action<long?>? CheckoutRequested;

    /// <summary>Изменилась итоговая сумма корзины.</summary>
    public event Action<long>? TotalChanged;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing parameter or one of another type gives a null session rather than an
        // exception, and that case is refused by the permission check below.
        _session = (e.Parameter as CartParameter)?.Session;

        // With no session the role falls back to Unknown, and the denial branch decides whether
        // that role may use the cart.
        var role = _session?.Role ?? UserRole.Unknown;
        if (!AccessPolicy.Allows(role, Permission.UseCart))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            BottomBar.Visibility = Visibility.Collapsed;
            UiDiagnostics.Write($"CartPage denied: role={role}");
            return;
        }

        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Without a session nothing is loaded, and the previous snapshot and cards stay as they
        // are.
        if (_session is null)
        {
            return;
        }

        _snapshot = await Cart().LoadAsync(_session);
        Render();
    }

    private void Render()
    {
        // Cards are rebuilt from scratch on every render, so old buttons and their handlers are
        // discarded with their cards.
        ItemsPanel.Children.Clear();
        var items = _snapshot.Items;
        SubtitleText.Text = $"Позиций: {items.Count}";
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var item in items)
        {
            ItemsPanel.Children.Add(CreateItemCard(item));
        }

        // The total is recomputed from the whole item list, and TotalChanged fires on every
        // render, including for an empty cart.
        var total = CartProjection.Total(items);
        TotalText.Text = "Итого: " + CartFormat.Money(total);
        // Checkout is only possible with at least one item, which matches the guard in
        // CheckoutButton_Click.
        CheckoutButton.IsEnabled = items.Count > 0;
        TotalChanged?.Invoke(total);
        UiDiagnostics.Write($"CartPage rendered: items={items.Count}, total={total}");
    }

    private Border CreateItemCard(CartItem item)
    {
        var card = new Border
        {
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
        };

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.Name) ? "Без названия" : item.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        var unit = string.IsNullOrWhiteSpace(item.Unit) ? string.Empty : " / " + item.Unit;
        stack.Children.Add(new TextBlock
        {
            Text = CartFormat.Money(item.UnitPrice) + unit + "  ×  " + CartFormat.Quantity(item.Quantity),
            FontSize = 14,
            Foreground = Brush("MutedBrush"),
        });

        // Columns 0 to 4 size to content: decrement, quantity, increment, +10 and remove. Column 5
        // takes the remaining width, so the subtotal sits at the right edge.
        var row = new Grid { ColumnSpacing = 8 };
        for (var column = 0; column < 5; column++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        AddControl(row, 0, Command(item.ProductId, "−", "Уменьшить"), DecrementButton_Click);

        var quantity = new TextBlock
        {
            Text = CartFormat.Quantity(item.Quantity),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 56,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
        };
        Grid.SetColumn(quantity, 1);
        row.Children.Add(quantity);

        AddControl(row, 2, Command(item.ProductId, "+", "Увеличить"), IncrementButton_Click);
        AddControl(row, 3, Command(item.ProductId, "+10", "Увеличить на 10"), IncrementTenButton_Click);
        AddControl(row, 4, Command(item.ProductId, "Удалить", "Удалить позицию"), RemoveButton_Click);

        var subtotal = new TextBlock
        {
            Text = CartFormat.Money(CartProjection.Subtotal(item)),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
        };
        Grid.SetColumn(subtotal, 5);
        row.Children.Add(subtotal);
        stack.Children.Add(row);

        // The Tag holds the product id as a long, which is the type NoteBox_LostFocus
        // pattern-matches on.
        var noteBox = new TextBox
        {
            Tag = item.ProductId,
            Text = item.Note ?? string.Empty,
            PlaceholderText = "Примечание",
        };
        AutomationProperties.SetName(noteBox, "Примечание: " + item.Name);
        noteBox.LostFocus += NoteBox_LostFocus;
        stack.Children.Add(noteBox);

        var layout = new Grid { ColumnSpacing = 12 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The thumbnail takes the auto-width column to the left of the text and controls.
        var thumb = ProductThumbnail.Create(item.CoverUrl, 56, XamlRoot);
        Grid.SetColumn(thumb, 0);
        layout.Children.Add(thumb);
        Grid.SetColumn(stack, 1);
        layout.Children.Add(stack);
        card.Child = layout;
        return card;
    }

    /// <summary>
    /// The caption is the short visible text, and the accessible name gives screen readers a fuller
    /// description. The Tag is read back by CanMutate.
    /// </summary>
    private static Button Command(long productId, string caption, string accessibleName)
    {
        var button = new Button { Tag = productId, Content = caption, MinWidth = 48 };
        AutomationProperties.SetName(button, accessibleName);
        return button;
    }

    private static void AddControl(Grid grid, int column, Button button, RoutedEventHandler handler)
    {
        // The handler is attached to a fresh button on each render, so no handler is subscribed
        // twice to the same button.
        button.Click += handler;
        Grid.SetColumn(button, column);
        grid.Children.Add(button);
    }

    private async void IncrementButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanMutate(sender, out var productId))
        {
            return;
        }

        // The null-forgiving operator holds because CanMutate returns true only when _session is
        // not null.
        _snapshot = await Cart().IncrementByAsync(_session!, productId, 1);
        Render();
    }

    private async void IncrementTenButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanMutate(sender, out var productId))
        {
            return;
        }

        // The +10 button reuses IncrementByAsync with a step of 10; for a quantity of 3 the
        // coordinator is asked for 13.
        _snapshot = await Cart().IncrementByAsync(_session!, productId, 10);
        Render();
    }

    private async void DecrementButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanMutate(sender, out var productId))
        {
            return;
        }

        // What decrementing does at the lowest quantity is left to the coordinator, and the page
        // only shows the snapshot it returns.
        _snapshot = await Cart().DecrementAsync(_session!, productId);
        Render();
    }

    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanMutate(sender, out var productId))
        {
            return;
        }

        _snapshot = await Cart().RemoveAsync(_session!, productId);
        Render();
    }

    /// <summary>
    /// Notes are saved when the box loses focus, not on each keystroke.
    /// </summary>
    private async void NoteBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { Tag: long productId })
        {
            return;
        }

        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.UseCart))
        {
            return;
        }

        // The snapshot is replaced but Render is not called, so the cards, including the box just
        // edited, are not rebuilt after a note change.
        _snapshot = await Cart().UpdateNoteAsync(_session, productId, ((TextBox)sender).Text);
    }

    private void CheckoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.UseCart))
        {
            return;
        }

        if (_snapshot.Items.Count == 0)
        {
            return;
        }

        // The page passes null as the argument, and the subscriber decides what to do with the
        // checkout.
        CheckoutRequested?.Invoke(null);
    }

    /// <summary>
    /// The page raises the event and leaves navigation to the subscriber.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    private bool CanMutate(object sender, out long productId)
    {
        // On every failure productId stays 0, and callers return before using it.
        productId = 0;
        // The permission is checked on every click, not only at navigation.
        if (_session is null || !AccessPolicy.Allows(_session.Role, Permission.UseCart))
        {
            return false;
        }

        // Only buttons whose Tag is a boxed long pass, which is what Command sets.
        if (sender is not Button { Tag: long id })
        {
            return false;
        }

        productId = id;
        return true;
    }

    /// <summary>
    /// Throws InvalidCastException if the running application is not App.
    /// </summary>
    private static CartCoordinator Cart() => ((App)Microsoft.UI.Xaml.Application.Current).Cart;
    /// <summary>
    /// The cast fails if the resource under this key is not a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
