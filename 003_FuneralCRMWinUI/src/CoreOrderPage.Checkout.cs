/*
 * Saves the checkout form and order lines into the draft and runs checkout. Every save goes
 * through SaveSurfaceAsync, which flushes the checkout buffer, drops lines marked for deletion and
 * writes lines and form only if the draft revision still matches checkoutRevision. CheckoutAsync
 * validates, saves, freezes the draft into an intent and executes its command, then opens the
 * order on confirmation or reloads otherwise. Guard is awaited with the same version after each
 * asynchronous step.
 */
using FuneralCRM.Application.CoreApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderPage
{
    private async Task SaveCheckoutAsync(CoreOrderDraft draft, long version, CancellationToken ct)
    {
        var saved = await Services.Cart.CorrectRejectedAsync(Context, draft, ct);
        await Guard(version, ct);
        Open("cart", saved.OrderId);
    }

    /// <summary>
    /// True only when the intent carries the command id frozen into the draft and has reached
    /// Confirmed.
    /// </summary>
    private static bool IsFrozenCommandCompleted(CoreOrderIntent intent, CoreOrderDraft saved) =>
        intent.CommandId == saved.FrozenCommandId && intent.State == CoreIntentState.Confirmed;

    private Task OpenCartAsync(CoreOrderDraft saved)
    {
        Open("cart", saved.OrderId);
        return Task.CompletedTask;
    }

    /// <summary>Полное сохранение формы и состава в черновик.</summary>
    private async Task SaveAllAsync(
        CoreOrderDraft draft,
        List<(CoreDraftLine Line, TextBox Quantity, TextBox Note, CheckBox Delete)> fields,
        long version,
        CancellationToken ct)
    {
        await SaveSurfaceAsync(draft, fields, version, ct);
        await Guard(version, ct);
        status.Text = "Черновик сохранён.";
    }

    /// <summary>Черновик с перенесёнными полями.</summary>
    private async Task<CoreOrderDraft> SaveSurfaceAsync(
        CoreOrderDraft draft,
        List<(CoreDraftLine Line, TextBox Quantity, TextBox Note, CheckBox Delete)> fields,
        long version,
        CancellationToken ct)
    {
        await checkoutBuffer.FlushAsync();
        await Guard(version, ct);
        // Rows whose Delete box is checked are left out, and the others take quantity and note
        // from their text boxes.
        var lines = fields
            .Where(f => !f.Delete.IsChecked.GetValueOrDefault())
            .Select(f => f.Line with { Quantity = ParseQuantity(f.Quantity.Text), Note = f.Note.Text })
            .ToArray();
        var saved = await Services.Cart.UpdateAsync(
            Context, draft.OrderId, d =>
            {
                // If the stored draft's revision differs from the one this page last recorded, the
                // update is refused with draft_conflict instead of overwriting it.
                if (d.Revision != Interlocked.Read(ref checkoutRevision))
                {
                    throw new CoreApiException("draft_conflict", null);
                }
                return d with { Lines = lines, Form = checkoutForm };
            }, ct);
        // Keeps the new revision so the next save compares against it.
        Interlocked.Exchange(ref checkoutRevision, saved.Revision);
        return saved;
    }

    private async Task CheckoutAsync(
        CoreOrderDraft draft,
        List<(CoreDraftLine Line, TextBox Quantity, TextBox Note, CheckBox Delete)> fields,
        long version,
        CancellationToken ct)
    {
        // Any blocking error, checked in the country's time zone, stops checkout before saving,
        // and each error is shown on its own line with its field label.
        if (checkoutForm is { } snapshot &&
            CoreCheckoutValidation.BlockingErrors(snapshot, Context.Country.Timezone) is { Count: > 0 } errors)
        {
            status.Text = string.Join("\n", errors.Select(
                kv => $"«{CoreCheckoutPresentation.Label(kv.Key)}»: {kv.Value}"));
            return;
        }
        // Rows cannot be clicked during save, freeze and execute, and the finally block re-enables
        // them only while the page is active.
        rows.IsHitTestVisible = false;
        try
        {
            var saved = await SaveSurfaceAsync(draft, fields, version, ct);
            await Guard(version, ct);
            // Each attempt freezes under a new GUID as its command id.
            var intent = await Services.Cart.FreezeAsync(
                Context, saved, Guid.NewGuid().ToString(), ct);
            await Guard(version, ct);
            try
            {
                var executed = await Services.Commands.ExecuteAsync(Context, intent.CommandId, false, ct);
                await Guard(version, ct);
                if (executed.State == CoreIntentState.Confirmed)
                {
                    Open("order", draft.OrderId);
                }
                else
                {
                    await Load();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates, while any other failure reloads the draft and shows its
                // message if the page is still active.
                throw;
            }
            catch (Exception ex)
            {
                await Guard(version, ct);
                await Load();
                if (active) status.Text = Message(ex);
            }
        }
        finally
        {
            if (active) rows.IsHitTestVisible = true;
        }
    }
}
