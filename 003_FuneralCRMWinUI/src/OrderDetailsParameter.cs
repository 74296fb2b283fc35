/*
 * Bundles an authenticated session and an order id into one immutable object, so both travel as a
 * single parameter.
 */
using FuneralCRM.Application.Authentication;

namespace FuneralCRM.WinUI
{
    public sealed class OrderDetailsParameter
    {
        /// <summary>
        /// Both values are stored exactly as given, without validation.
        /// </summary>
        public OrderDetailsParameter(AuthSession session, long orderId)
        {
            Session = session;
            OrderId = orderId;
        }

        public AuthSession Session { get; }
        public long OrderId { get; }
    }
}
