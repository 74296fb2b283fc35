/*
 * Runs the order page's server-backed actions: sending a payment or other order command, opening
 * an attached file, and saving the customer's signature. Each action captures the page's
 * generation counter and stop token when it starts and passes them to Guard after each await.
 * Before writing to page state it compares the generation again, so a result from an older load
 * does not land on the current page. Commands go through PrepareAsync and then ExecuteAsync under
 * one submission id, and the page reloads after execution whether it succeeded or failed.
 */
using FuneralCRM.Application.CoreApi;
using Microsoft.UI.Xaml.Controls;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderDetailsPage : Page
{
    private enum Tab { Plan, Items, Staff, Payments }
    /// <summary>
    /// When askTitle is null no dialog is shown; otherwise only the Primary button continues, and
    /// Cancel or closing the dialog returns before anything is sent.
    /// </summary>
    private async Task Pay(string? askTitle, string? askText, string? askPrimary, decimal? amount, string paymentType, string operation)
    {
        if (!active || details == null || orderId == null || !canAct) return;
        var generation = this.generation;
        var cancellation = stop?.Token ?? CancellationToken.None;
        if (askTitle != null && await new ContentDialog { Title = askTitle, Content = askText, PrimaryButtonText = askPrimary, CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot }.ShowAsync() != ContentDialogResult.Primary) return;
        await Guard(generation, cancellation);
        // The same submission id is the body's commandId and the key for both PrepareAsync and
        // ExecuteAsync, which ties the prepared body to its execution.
        var submission = Guid.NewGuid().ToString();
        // A payment body adds a fresh paymentId and rejects an unknown payment type before
        // anything is prepared; without an amount only the command id and order version are
        // sent.
        var bytes = amount == null ? JsonSerializer.SerializeToUtf8Bytes(new { commandId = submission, version = details.Order.Version }) : JsonSerializer.SerializeToUtf8Bytes(new { commandId = submission, version = details.Order.Version, paymentId = Guid.NewGuid().ToString(), amount = amount.GetValueOrDefault(), paymentType = CoreOrderCard.IsPaymentMethod(paymentType) ? paymentType : throw new CoreApiException("invalid_payment") });
        await Services.Commands.PrepareAsync(Context, orderId, submission, operation, bytes, cancellation);
        await Guard(generation, cancellation);
        Exception? failure = null;
        try { await Services.Commands.ExecuteAsync(Context, submission, ct: cancellation); }
        catch (Exception caught) { failure = caught; }
        if (active && generation == this.generation) await Load();
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace for the caller.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    private async Task OpenAttachment(string? id, CoreOrderFile file)
    {
        if (!active) return;
        var generation = this.generation;
        var cancellation = stop?.Token ?? CancellationToken.None;
        await Guard(generation, cancellation);
        var snapshot = await App.CoreClient.Session.SnapshotAsync(cancellation);
        Context.Validate(snapshot);
        state.Text = "Открываем файл…";
        state.Foreground = Brush("MutedBrush");
        var bytes = await Services.Files.ContentAsync(snapshot, id!, file.Id, cancellation);
        await Guard(generation, cancellation);
        // Each open gets its own folder named by a GUID in N format (32 hex digits, no hyphens),
        // so two files with the same safe name do not overwrite each other.
        var root = Path.Combine(Path.GetTempPath(), "FuneralPro", "order-files", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, CoreOrderFiles.SafeFileName(file));
        await File.WriteAllBytesAsync(path, bytes, cancellation);
        var opened = await Windows.System.Launcher.LaunchFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(path));
        // LaunchFileAsync returns false when the file could not be launched; that becomes
        // open_failed, and the status text is not cleared.
        if (!opened) throw new CoreApiException("open_failed");
        if (active && generation == this.generation) state.Text = "";
    }
    private async Task CaptureCustomerSignature(FuneralCRM.Application.CoreApi.CoreClientSignature? current)
    {
        // Copying details into a local keeps the null check valid for the rest of the method.
        var details = this.details;
        if (!active || details == null || orderId == null) return;
        var generation = this.generation;
        var cancellation = stop?.Token ?? CancellationToken.None;
        var id = orderId;
        if (current != null)
        {
            var replace = await new ContentDialog { Title = "Заменить подпись заказчика?", Content = "Старая подпись останется, пока новая не сохранится.", PrimaryButtonText = "Перерисовать", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot }.ShowAsync();
            if (replace != ContentDialogResult.Primary) return;
        }
        var png = await CoreSignaturePad.ShowAsync(XamlRoot);
        // A null result from the pad returns without saving anything.
        if (png == null) return;
        await Guard(generation, cancellation);
        var snapshot = await App.CoreClient.Session.SnapshotAsync(cancellation);
        Context.Validate(snapshot);
        try { await Services.ClientSignature(snapshot, Scope).SaveAsync(id, png, current, cancellation); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            if (active && generation == this.generation) { state.Text = CoreClientSignatureFlow.Message(exception); state.Foreground = Hex("#E53935"); }
            return;
        }
        // If the page was left or reloaded during the save, both the reload and the success
        // message are skipped.
        if (!active || generation != this.generation) return;
        await Load();
        if (active) { state.Text = "Подпись заказчика сохранена"; state.Foreground = Hex("#2E7D32"); }
    }
}
