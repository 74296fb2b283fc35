/*
 * Shows one catalogue product as a page: it loads the product's details, renders its name, photo
 * gallery, size choice and price, and lets a permitted user add a chosen quantity with a note to
 * the current cart draft. The page is built in code rather than XAML. A shared generation counter
 * and the active flag mark every async load, image fetch and cart add. Navigating away, unloading
 * or session end clears the page and bumps the counter, so late results from an earlier render are
 * dropped instead of touching controls. Guard is awaited around each network step to re-check that
 * generation and validate the route's context against a fresh session snapshot.
 */
namespace FuneralCRM.WinUI;

using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

public sealed class CoreProductCardPage : Page {
	private readonly StackPanel rows;
	private readonly TextBlock status;
	/// <summary>
	/// Raw image bytes keyed by photo path; imageOrder tracks use order so at most four entries
	/// stay cached.
	/// </summary>
	private readonly Dictionary<string, byte[]> images = new(StringComparer.Ordinal);
	private readonly LinkedList<string> imageOrder = new();
	private CoreProductNavigation? route;
	private CancellationTokenSource? stop;
	/// <summary>
	/// Incremented by Clear and by each Load; captured values are compared against it to detect
	/// stale async continuations.
	/// </summary>
	private long generation;
	private bool active;
	/// <summary>
	/// Set while a cart add is in flight so repeated clicks are ignored.
	/// </summary>
	private bool busy;
	/// <summary>
	/// Remembers the photo being shown so a re-render after a retry reopens the same photo.
	/// </summary>
	private string? selectedPhotoPath;
	private readonly Microsoft.UI.Dispatching.DispatcherQueue uiQueue;
	private App App => (App)Microsoft.UI.Xaml.Application.Current;
	public event EventHandler? BackRequested;
	public event EventHandler? CartRequested;
	private bool CanWrite => route?.Context is { } c && CanWriteCart(c);
	public CoreProductCardPage() {
		rows = new() { Spacing = 14, Padding = new(24), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Center };
		status = new() { TextWrapping = TextWrapping.Wrap };
		uiQueue = DispatcherQueue;
		var scroll = new ScrollViewer();
		scroll.Content = rows;
		Content = scroll;
		Unloaded += (_, _) => Clear();
	}
	protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) {
		base.OnNavigatedTo(e);
		Clear();
		route = e.Parameter as CoreProductNavigation;
		active = true;
		// Clear ran first and unsubscribed, so this subscription is never doubled across
		// navigations.
		App.CoreClient.Session.SessionEnded += OnSessionEnded;
		if (route is not null)
			_ = Load();
	}
	protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) {
		Clear();
		base.OnNavigatedFrom(e);
	}
	private void OnSessionEnded() {
		// Session end may be raised off the UI thread, so the counter is read with Volatile and
		// Clear is queued onto the UI queue.
		var version = Volatile.Read(ref generation);
		try { stop?.Cancel(); } catch (ObjectDisposedException) { }
		// Clears only if no newer load or clear happened since the event, so a page that was
		// already reloaded is left alone.
		uiQueue.TryEnqueue(() => { if (version == generation) Clear(); });
	}
	private void Clear() {
		// Clear is also the teardown for Unloaded and OnNavigatedFrom; unsubscribing here stops a
		// page no longer shown from reacting to session end.
		App.CoreClient.Session.SessionEnded -= OnSessionEnded;
		active = false;
		generation++;
		stop?.Cancel();
		stop?.Dispose();
		stop = null;
		rows.Children.Clear();
		images.Clear();
		imageOrder.Clear();
		status.Text = "";
		route = null;
		busy = false;
		selectedPhotoPath = null;
	}
	/// <summary>
	/// Throws OperationCanceledException when the token is cancelled, the page is inactive, a newer
	/// generation exists or the route is gone. It then awaits a session snapshot and re-checks,
	/// because Clear can run during that await. Finally it has the route's context validate itself
	/// against the snapshot.
	/// </summary>
	private async Task Guard(long version, CancellationToken ct) {
		ct.ThrowIfCancellationRequested();
		if (!active || version != generation || route is null)
			throw new OperationCanceledException();
		var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
		if (!active || version != generation)
			throw new OperationCanceledException();
		route.Context.Validate(snapshot);
	}
	private TextBlock Text(string text, double size = 16, bool bold = false) {
		var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal };
		rows.Children.Add(t);
		return t;
	}
	private async Task Load() {
		// Cancels and replaces the previous load's token so an older Load or image fetch stops
		// when Retry starts a new one.
		stop?.Cancel(); stop?.Dispose(); stop = new(); var ct = stop.Token;
		// The route is captured because Clear nulls the field; Guard fails in that case before
		// captured is used.
		var version = ++generation; var captured = route;
		rows.Children.Clear();
		var back = new Button { Content = "Назад" };
		back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
		rows.Children.Add(back); rows.Children.Add(status); status.Text = "Загрузка…";
		try {
			await Guard(version, ct);
			var catalog = await App.CoreReads.CatalogAsync(captured!.Context, ct);
			await Guard(version, ct);
			var detail = (await App.CoreOrders.Catalog.RefreshAsync(captured.Context, ct)).ProductDetails(captured.ProductId);
			await Guard(version, ct);
			// Stock is read from the catalogue list and not from the refreshed details; a product
			// missing from the list counts as in stock.
			var product = catalog.Products.SingleOrDefault(p => p.Id == captured.ProductId);
			status.Text = "";
			Render(detail, product is not null && CoreProductCard.IsOutOfStock(product), version);
		}
		catch (OperationCanceledException) { }
		catch {
			// Errors are shown only for the current generation; a cleared or reloaded page stays
			// silent.
			if (active && version == generation) {
				status.Text = "Товар больше недоступен или не удалось загрузить данные.";
				var retry = new Button { Content = "Повторить загрузку" };
				// Retry re-enters Load, which bumps the generation and discards this render.
				retry.Click += (_, _) => Load();
				rows.Children.Add(retry);
			}
		}
	}
	private void Render(CoreProductDetails details, bool outOfStock, long version) {
		Text(string.IsNullOrWhiteSpace(details.Product.Name) ? "Без названия" : details.Product.Name, 26, true);
		Text(details.Category.Name, 14).Opacity = .7;
		Gallery(CoreProductCard.Photos(details), version);
		var price = Text(CoreProductCard.Price(details, null), 22, true);
		var chips = CoreProductCard.SizeChips(details);
		CoreProductSizeChip? selected = null;
		if (chips.Count > 0) {
			Text("Размер", 14).Opacity = .7;
			var picker = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
			var buttons = new List<(Button Button, CoreProductSizeChip Chip)>();
			// The first chip starts selected, so a size is chosen before any click.
			selected = chips[0];
			void Apply() {
				foreach (var item in buttons) {
					var active = ReferenceEquals(item.Chip, selected);
					item.Button.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(active ? Argb(0xFFE3F2FD) : Microsoft.UI.Colors.White);
					item.Button.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(active ? Argb(0xFF1E88E5) : Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xCF, 0xD8, 0xE3));
				}
				// A chip without a server option is priced as if no option were chosen.
				price.Text = CoreProductCard.Price(details, selected!.OptionServerId is null ? null : selected);
			}
			foreach (var chip in chips) {
				var b = new Button { Content = chip.Label, CornerRadius = new(16), BorderThickness = new(1), Padding = new(14, 6, 14, 6) };
				AutomationProperties.SetName(b, $"Размер: {chip.Label}");
				b.Click += (_, _) => { selected = chip; Apply(); };
				buttons.Add((b, chip)); picker.Children.Add(b);
			}
			Apply(); rows.Children.Add(new ScrollViewer { Content = picker, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Disabled });
		}
		if (!string.IsNullOrWhiteSpace(details.Product.Description)) Text(details.Product.Description.Trim());
		// Out-of-stock products get a disabled button and return early, so no quantity, note or
		// add controls are built.
		if (outOfStock) {
			Text("Товар временно недоступен и скрыт из каталога.").Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xC6, 0x28, 0x28));
			rows.Children.Add(new Button { Content = "Нет в наличии", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch });
			return;
		}
		Text("Количество", 14).Opacity = .7;
		var quantity = new TextBox { Text = "1", Width = 120, MaxLength = 12, TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		AutomationProperties.SetName(quantity, "Количество");
		var minus = new Button { Content = "−", MinWidth = 48, MinHeight = 40 };
		AutomationProperties.SetName(minus, "Меньше");
		minus.Click += (_, _) => quantity.Text = CoreProductCartAdd.Step(quantity.Text, -1);
		var plus = new Button { Content = "+", MinWidth = 48, MinHeight = 40 };
		AutomationProperties.SetName(plus, "Больше");
		plus.Click += (_, _) => quantity.Text = CoreProductCartAdd.Step(quantity.Text, 1);
		rows.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { minus, quantity, plus } });
		Text("Заметка к товару", 14).Opacity = .7;
		var note = new TextBox { PlaceholderText = "Введите заметку…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, MaxLength = 4000 };
		AutomationProperties.SetName(note, "Заметка к товару");
		rows.Children.Add(note);
		var add = new Button { Content = "Добавить в корзину", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 48, IsEnabled = CanWrite, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
		var result = new TextBlock { TextWrapping = TextWrapping.Wrap };
		var go = new HyperlinkButton { Content = "Перейти в корзину", Visibility = Visibility.Collapsed };
		rows.Children.Add(add); rows.Children.Add(result); rows.Children.Add(go);
		if (!CanWrite) result.Text = "Добавление в корзину недоступно для вашей роли.";
		add.Click += async (_, _) => {
			// Ignores clicks while another add runs, after the page was cleared or reloaded, or
			// when the role may not write.
			if (busy || !active || version != generation || !CanWrite) return;
			decimal amount;
			// An unparsable quantity is reported through Message and nothing is sent.
			try { amount = CoreProductCartAdd.ParseQuantity(quantity.Text); }
			catch (Exception ex) { result.Text = CoreProductCartAdd.Message(ex); go.Visibility = Visibility.Collapsed; return; }
			busy = true; add.IsEnabled = false; add.Content = "Добавляем…"; result.Text = ""; go.Visibility = Visibility.Collapsed;
			// Quantity and note reset only after a successful add on the still-current render.
			try { await AddAsync(details, selected, amount, note.Text, version); if (active && version == generation) { result.Text = "Добавлено в корзину"; go.Visibility = Visibility.Visible; note.Text = ""; quantity.Text = "1"; } }
			catch (OperationCanceledException) { }
			catch (CoreApiException ex) when (ex.Status == 403) {
				// A 403 hides the add button for this render, since retrying with the same rights
				// cannot succeed.
				if (active && version == generation) { result.Text = CoreProductCartAdd.Message(ex); add.Visibility = Visibility.Collapsed; }
			}
			catch (Exception ex) { if (active && version == generation) result.Text = CoreProductCartAdd.Message(ex); }
			finally { if (active && version == generation) { busy = false; add.Content = "Добавить в корзину"; add.IsEnabled = CanWrite; } }
		};
		go.Click += (_, _) => { if (active && version == generation) CartRequested?.Invoke(this, EventArgs.Empty); };
	}
	private async Task AddAsync(CoreProductDetails details, CoreProductSizeChip? chip, decimal quantity, string note, long version) {
		// Without a current token the add runs uncancellable, but both Guards still stop it if the
		// page changed.
		var ct = stop?.Token ?? CancellationToken.None;
		await Guard(version, ct);
		var context = route!.Context;
		// Each add gets a fresh GUID string as its last argument.
		var line = CoreProductCartAdd.Line(details, chip, quantity, note, false, Guid.NewGuid().ToString());
		await AddLineAsync(App, context, line, ct);
		await Guard(version, ct);
	}
	internal static Task AddLineAsync(App app, PresentationContext context, CoreDraftLine line, CancellationToken ct)
		=> AddLineAsync(app.CoreOrders, context, line, ct);
	private static async Task AddLineAsync(CoreOrderWorkspace workspace, PresentationContext context, CoreDraftLine line, CancellationToken ct) {
		// Drafts are listed for the user and tenant of the context. CurrentDraftId picks the one
		// to extend, and a new GUID is used when it returns null.
		var drafts = await workspace.Journal.ListDraftsAsync(new CoreDataScope(context.UserId, context.TenantId), ct);
		ct.ThrowIfCancellationRequested();
		var draftId = CoreProductCartAdd.CurrentDraftId(drafts) ?? Guid.NewGuid().ToString();
		await workspace.Cart.UpdateAsync(context, draftId, d => CoreProductCartAdd.Apply(d, line), ct);
	}
	/// <summary>
	/// Requires both the service's write flag and one of five server roles; any other role,
	/// including null, is refused.
	/// </summary>
	internal static bool CanWriteCart(PresentationContext c) => c.Service.CanWrite && c.ServerRole is var role
		&& (role is "OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE");
	private void Gallery(IReadOnlyList<string> photos, long version) {
		if (photos.Count == 0) return;
		var selected = 0;
		// Restores the index of the previously selected photo; falls back to the first when it is
		// absent.
		for (var i = 0; i < photos.Count; i++)
			if (photos[i] == selectedPhotoPath) { selected = i; break; }
		selectedPhotoPath = photos[selected];
		// Each cover load takes a new ticket, and only the latest may set the image. Two quick
		// clicks on next take tickets 2 and 3, so ticket 2's late result is discarded.
		var coverTicket = 0;
		var galleryOpen = false;
		var counter = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		var previous = new Button { Content = "‹", MinWidth = 44, MinHeight = 44 };
		var next = new Button { Content = "›", MinWidth = 44, MinHeight = 44 };
		AutomationProperties.SetName(previous, "Предыдущее фото товара");
		AutomationProperties.SetName(next, "Следующее фото товара");
		var cover = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, MaxHeight = 360 };
		var coverStatus = new TextBlock { Text = "Загрузка…", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
		void RefreshGallery() {
			counter.Text = $"{selected + 1} / {photos.Count}";
			previous.IsEnabled = selected > 0;
			next.IsEnabled = selected < photos.Count - 1;
		}
		async Task LoadCoverAsync() {
			var ticket = ++coverTicket;
			var source = photos[selected];
			cover.Source = null; coverStatus.Text = "Загрузка…";
			try {
				var image = await Source(source, version);
				// selectedPhotoPath is also compared because the viewer or a move may have changed
				// the photo without starting a new cover load yet.
				if (active && version == generation && ticket == coverTicket && selectedPhotoPath == source) {
					cover.Source = image;
					coverStatus.Text = image is null ? "Фото недоступно" : "";
				}
			} catch (OperationCanceledException) {
			} catch {
				if (active && version == generation && ticket == coverTicket) coverStatus.Text = "Фото недоступно";
			}
		}
		async Task OpenGalleryAsync(int index) {
			// galleryOpen blocks a second viewer and also blocks MoveAsync while one is open.
			if (galleryOpen || !active || version != generation) return;
			galleryOpen = true;
			try {
				// With no current token an already-cancelled token is used, so a cleared page
				// aborts at the first Guard.
				var ct = stop?.Token ?? new CancellationToken(true);
				await Guard(version, ct);
				var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
				await Guard(version, ct);
				// Linking the snapshot's lifetime closes the viewer when the session ends as well
				// as when the page is cleared.
				using var viewerLifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, snapshot.Lifetime);
				selected = index; selectedPhotoPath = photos[selected]; RefreshGallery();
				var current = await FullScreenImageViewer.ShowSelectionAsync(XamlRoot, photos.Count, (i, token) => Source(photos[i], version, token), index, viewerLifetime.Token);
				await Guard(version, ct);
				// The viewer's returned index is clamped before use, then the inline cover is
				// reloaded to match it.
				selected = Math.Clamp(current, 0, photos.Count - 1); selectedPhotoPath = photos[selected]; RefreshGallery();
				await LoadCoverAsync();
			}
			catch (OperationCanceledException) { }
			catch (CoreApiException) { }
			catch {
				if (active && version == generation) status.Text = "Не удалось открыть фото. Попробуйте ещё раз.";
			}
			finally { galleryOpen = false; }
		}
		async Task MoveAsync(int delta) {
			if (galleryOpen || !active || version != generation) return;
			// CoreProductCard.Step computes the new index from the current one, the photo count
			// and the delta.
			selected = CoreProductCard.Step(selected, photos.Count, delta);
			selectedPhotoPath = photos[selected];
			RefreshGallery();
			await LoadCoverAsync();
		}
		var imageGrid = new Grid(); imageGrid.Children.Add(cover); imageGrid.Children.Add(coverStatus);
		var open = new Button { Padding = new Microsoft.UI.Xaml.Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, CornerRadius = new(12), Content = imageGrid, MinHeight = 200 };
		AutomationProperties.SetName(open, "Открыть фото на весь экран");
		open.Click += async (_, _) => await OpenGalleryAsync(selected);
		rows.Children.Add(open);
		// Previous and next controls are added only when there is more than one photo.
		if (photos.Count > 1) {
			previous.Click += async (_, _) => await MoveAsync(-1);
			next.Click += async (_, _) => await MoveAsync(1);
			rows.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Children = { previous, counter, next } });
		}
		RefreshGallery(); _ = LoadCoverAsync();
	}
	private async Task<ImageSource?> Source(string path, long version, CancellationToken external = default) {
		// Links the page's token with the viewer's, so either one cancels the fetch; a missing
		// page token cancels at once.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop?.Token ?? new CancellationToken(true), external);
		var ct = linked.Token;
		await Guard(version, ct);
		if (!images.TryGetValue(path, out var raw)) {
			raw = await App.CoreClient.ReadPrivateImageAsync(path, ct);
			await Guard(version, ct);
			images[path] = raw;
		}
		// Moves the path to the end of the use order. After five distinct photos the first one's
		// bytes are evicted and fetched again on its next view.
		imageOrder.Remove(path); imageOrder.AddLast(path);
		while (imageOrder.Count > 4) { var old = imageOrder.First!.Value; imageOrder.RemoveFirst(); images.Remove(old); }
		var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
		using var stream = new InMemoryRandomAccessStream();
		using (var writer = new DataWriter(stream.GetOutputStreamAt(0))) {
			// DetachStream keeps the in-memory stream open when the writer is disposed.
			writer.WriteBytes(raw); await writer.StoreAsync(); await writer.FlushAsync(); writer.DetachStream();
		}
		// Writing left the position at the end; the decoder must read from the start.
		stream.Seek(0);
		// The decoder is used only to read pixel dimensions.
		var decoder = await BitmapDecoder.CreateAsync(stream);
		await Guard(version, ct);
		// Caps the longer side at 4096 and sets only that side, so the aspect ratio is kept. A
		// 6000×4000 photo decodes 4096 wide, and 3000×5000 decodes 4096 high.
		if (decoder.PixelWidth >= decoder.PixelHeight) image.DecodePixelWidth = (int)Math.Min(4096u, decoder.PixelWidth);
		else image.DecodePixelHeight = (int)Math.Min(4096u, decoder.PixelHeight);
		// The decoder moved the position, so the stream is rewound again before the bitmap reads
		// it.
		stream.Seek(0);
		await image.SetSourceAsync(stream);
		await Guard(version, ct);
		return image;
	}
	/// <summary>
	/// Splits a packed value into alpha, red, green and blue bytes, high to low. 0x80102030 gives
	/// A=0x80, R=0x10, G=0x20, B=0x30.
	/// </summary>
	private static Windows.UI.Color Argb(uint v) => Microsoft.UI.ColorHelper.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
}
