/*
 * Bundles the signed-in session with an optional order snapshot into one read-only object; Editing
 * stays null when no snapshot is passed.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Orders;

namespace FuneralCRM.WinUI;

public sealed class CheckoutParameter
{
    public CheckoutParameter(
        AuthSession session,
        OrderDetailsSnapshot? editing = null)
    {
        Session = session;
        Editing = editing;
    }

    public AuthSession Session { get; }

    public OrderDetailsSnapshot? Editing { get; }
}
