/*
 * Decides which order statuses allow confirming or completing, and works out what completing an
 * order causes: stock write-offs from its items, and a cash payment that covers any unpaid
 * balance. The completion payment always gets the same negative id for a given order. Calling
 * completion again therefore returns that record with a recalculated amount rather than a new id.
 * The payment helpers turn typed amounts into hundredths and fall back to cash for unknown payment
 * types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FuneralCRM.Domain.Orders
{
    /// <summary>
    /// Storage operation derived from an order item.
    /// </summary>
    public sealed record OrderWriteOff(long OrderItemId, long ProductId, int Quantity);

    public static class OrderWorkflowRules
    {
        public const string AutoCompletionNote = "Авто-оплата при завершении заказа";

        public static bool CanConfirm(string? status)
        {
            var normalized = status?.Trim().ToUpperInvariant();
            // A null, empty or whitespace-only status counts as new, so an order with no status
            // set can still be confirmed.
            return string.IsNullOrEmpty(normalized) || normalized == "NEW";
        }

        public static bool CanComplete(string? status)
            => string.Equals(status?.Trim(), "CONFIRMED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Items with no product (id of zero or less) produce no write-off, and neither do items
        /// whose quantity rounds to zero.
        /// </summary>
        public static IReadOnlyList<OrderWriteOff> WriteOffs(IEnumerable<OrderItemRecord> items)
            => items
                .Where(item => item.ProductId > 0)
                .Select(item => new OrderWriteOff(item.Id, item.ProductId, RoundQuantity(item.Quantity)))
                .Where(writeOff => writeOff.Quantity > 0)
                .ToArray();

        /// <summary>
        /// Rounds halves up and turns negatives into zero: 2.5 gives 3, 2.4 gives 2 and -1.7 gives
        /// 0.
        /// </summary>
        public static int RoundQuantity(double quantity)
            => Math.Max(0, (int)Math.Floor(quantity + 0.5));

        // Stable payment IDs keep completion idempotent.
        public static long AutoCompletionPaymentId(long orderId) => -orderId;

        public static OrderPaymentRecord? CompletionPayment(
            OrderRecord order,
            IEnumerable<OrderPaymentRecord> payments,
            DateTimeOffset now)
        {
            // The payments are read twice below, so the sequence is turned into a list once here.
            var list = payments as IReadOnlyList<OrderPaymentRecord> ?? payments.ToArray();
            var remaining = order.TotalPrice - list.Sum(payment => payment.Amount);
            // If the order is already fully paid or overpaid, no payment is returned.
            if (remaining <= 0) return null;

            var id = AutoCompletionPaymentId(order.Id);
            var existing = list.FirstOrDefault(payment => payment.Id == id);
            // The amount adds up any earlier auto payment with the remainder. For a total of 1000
            // and payments of 600, 200 of which is the auto payment, the remainder is 400 and the
            // new amount is 600. The original CreatedAt is kept.
            return new OrderPaymentRecord(
                id,
                order.Id,
                (existing?.Amount ?? 0) + remaining,
                PaymentRules.Cash,
                AutoCompletionNote,
                existing?.CreatedAt ?? now);
        }
    }

    /// <summary>Shared payment validation.</summary>
    public static class PaymentRules
    {
        public const string Cash = "CASH";
        public const string Transfer = "TRANSFER";
        public const string Terminal = "TERMINAL";
        public static IReadOnlyList<string> Types => [Cash, Transfer, Terminal];

        public static string DigitsOnly(string? text)
            => new(text?.Where(char.IsDigit).ToArray() ?? []);

        public static long? ParseAmount(string? text)
        {
            // Signs, spaces and separators are dropped, so "12.50" is read as 1250.
            var digits = DigitsOnly(text);
            if (digits.Length == 0) return null;
            if (!long.TryParse(digits, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var amount))
                return null;
            // Rejects zero, and any value whose times-100 result would overflow a long.
            if (amount <= 0 || amount > long.MaxValue / 100) return null;
            return amount * 100;
        }

        public static string NormalizeType(string? type)
        {
            var normalized = (type ?? string.Empty).Trim().ToUpperInvariant();
            // An unknown or empty type falls back to cash.
            return Types.Contains(normalized) ? normalized : Cash;
        }

        public static string? NormalizeNote(string? note)
            => string.IsNullOrWhiteSpace(note) ? null : note.Trim();
    }
}
