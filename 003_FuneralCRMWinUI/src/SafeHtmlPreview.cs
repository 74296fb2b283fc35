using FuneralCRM.Application.CoreApi;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

/// <summary>
/// Показывает HTML во встроенном WebView2, а не во внешнем браузере.
///
/// HTML пишется во временный файл, и WebView2 открывает его по file:-адресу;
/// в главном окне разрешена навигация только на этот адрес, во фреймах —
/// только data: и about:blank, новые окна не открываются. Скрипты, диалоги,
/// инструменты разработчика и контекстное меню выключены в движке до первой
/// навигации.
/// </summary>
public sealed class SafeHtmlPreview
{
    // The only address the main frame may navigate to.
    private string? _allowed;
    // The last temp file written; deleted before the next one is written.
    private string? _path;
    // The engine already hardened and subscribed, so handlers are added once.
    private CoreWebView2? _hardened;

    /// <summary>
    /// Scripting really is switched off on the engine, before the first document is
    /// parsed.
    /// </summary>
    public static void Harden(CoreWebView2 engine)
    {
        engine.Settings.IsScriptEnabled = false;
        engine.Settings.AreDefaultScriptDialogsEnabled = false;
        engine.Settings.AreDevToolsEnabled = false;
        engine.Settings.AreDefaultContextMenusEnabled = false;
        engine.Settings.IsWebMessageEnabled = false;
        engine.Settings.IsStatusBarEnabled = false;
    }

    /// <summary>
    /// Показывает HTML во встроенном просмотрщике. Исключения уходят
    /// вызывающему.
    /// </summary>
    public async Task ShowAsync(WebView2 view, string html)
    {
        await view.EnsureCoreWebView2Async();
        var engine = view.CoreWebView2;
        // Reference check: a recreated engine gets hardened and subscribed again, while the same
        // engine never gets duplicate handlers.
        if (!ReferenceEquals(_hardened, engine))
        {
            Harden(engine);
            engine.NewWindowRequested += (_, a) => { a.Handled = true; };
            engine.NavigationStarting += (_, a) =>
            {
                // Before the first ShowAsync finishes, _allowed is null, so every main-frame
                // navigation is cancelled.
                if (_allowed is null || !string.Equals(a.Uri, _allowed, StringComparison.OrdinalIgnoreCase))
                    a.Cancel = true;
            };
            engine.FrameNavigationStarting += (_, a) =>
            {
                // Ordinal and case-sensitive, so "DATA:" or "About:Blank" are cancelled.
                if (!a.Uri.StartsWith("data:", StringComparison.Ordinal)
                    && !string.Equals(a.Uri, "about:blank", StringComparison.Ordinal))
                    a.Cancel = true;
            };
            _hardened = engine;
        }

        // The old file goes before the new one is written, so at most one preview file is left per
        // instance.
        Delete();
        var path = CoreSessionTempFiles.NewPreviewPath(Path.GetTempPath());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // UTF-8 without a BOM; ConfigureAwait(true) keeps the continuation on the UI thread, which
        // Navigate needs.
        await File.WriteAllTextAsync(path, html, new UTF8Encoding(false)).ConfigureAwait(true);
        _path = path;
        // The exact-match check above compares against this AbsoluteUri form, so navigation must
        // use the same string.
        _allowed = new Uri(path).AbsoluteUri;
        engine.Navigate(_allowed);
    }

    /// <summary>Delete the temp file; call when the preview closes or is replaced.</summary>
    public void Delete()
    {
        if (_path is null) return;
        try { File.Delete(_path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An undeletable temp preview is tolerable.
        }
        // Cleared even when deletion failed, so that file is then forgotten and left on disk.
        _path = null;
    }
}
