using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Orders;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Telegram;

namespace FuneralCRM.Application.Telegram;

/// <summary>
/// Order notices in Telegram: a new order to the managers, the work plan to the crew and the pick
/// list to the warehouse when it is confirmed, and the completion to the admins. Nothing is queued
/// while mailing is off or there is no bot token, nor for an audience whose chat is not set.
/// </summary>
public sealed class TelegramOrderNotifier(TelegramCoordinator telegram) : IOrderNotifier
{
    public async Task OrderCreatedAsync(AuthSession session, OrderRecord order, IReadOnlyList<OrderContactRecord> contacts,
        IReadOnlyList<OrderItemRecord> items, CancellationToken cancellationToken)
    {
        if (await SettingsAsync(session, cancellationToken).ConfigureAwait(false) is not { } settings) return;
        await EnqueueAsync(session, settings, TelegramAudience.Managers, TelegramRules.OrderCreated(order, contacts), cancellationToken).ConfigureAwait(false);
    }

    public async Task OrderConfirmedAsync(AuthSession session, OrderRecord order, IReadOnlyList<OrderContactRecord> contacts,
        IReadOnlyList<OrderItemRecord> items, CancellationToken cancellationToken)
    {
        if (await SettingsAsync(session, cancellationToken).ConfigureAwait(false) is not { } settings) return;
        await EnqueueAsync(session, settings, TelegramAudience.Crew, TelegramRules.CrewPlan(order, contacts, settings.CrewPhonesEnabled), cancellationToken).ConfigureAwait(false);
        if (items.Count > 0)
            await EnqueueAsync(session, settings, TelegramAudience.Warehouse, TelegramRules.CrewPickList(items), cancellationToken).ConfigureAwait(false);
    }

    public async Task OrderCompletedAsync(AuthSession session, OrderRecord order, CancellationToken cancellationToken)
    {
        if (await SettingsAsync(session, cancellationToken).ConfigureAwait(false) is not { } settings) return;
        await EnqueueAsync(session, settings, TelegramAudience.Admins, TelegramRules.OrderCompleted(order), cancellationToken).ConfigureAwait(false);
    }

    private Task EnqueueAsync(AuthSession session, TelegramSettings settings, string audience, string text, CancellationToken cancellationToken) =>
        TelegramRules.ChatOf(audience, settings).Length == 0 ? Task.CompletedTask : telegram.EnqueueAsync(session, audience, text, cancellationToken);

    private async Task<TelegramSettings?> SettingsAsync(AuthSession session, CancellationToken cancellationToken)
    {
        var settings = (await telegram.LoadAsync(session, cancellationToken).ConfigureAwait(false)).Settings;
        return TelegramRules.CanSend(settings) ? settings : null;
    }
}
