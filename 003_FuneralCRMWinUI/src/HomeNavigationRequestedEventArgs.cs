/*
 * Event arguments holding one read-only route string, fixed at construction.
 */
namespace FuneralCRM.WinUI;

public sealed class HomeNavigationRequestedEventArgs : System.EventArgs
{
    public HomeNavigationRequestedEventArgs(string route)
    {
        Route = route;
    }

    public string Route { get; }
}
