/*
 * Flushes pending edits first, then reloads only if current() still returns true afterward.
 */
namespace FuneralCRM.Application.CoreApi;

public static class CoreCheckoutPageTransitions
{
    public static async Task ReloadAsync(ICoreEditBuffer? buffer,
        Func<bool> current, Func<Task> reload)
    {
        if (buffer is not null) await buffer.FlushAsync();
        if (current()) await reload();
    }
}
