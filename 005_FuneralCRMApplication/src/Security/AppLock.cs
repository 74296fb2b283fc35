using FuneralCRM.Domain.Security;

namespace FuneralCRM.Application.Security;

/// <summary>The device's PIN as kept: its hash, salt and iteration count, and the tries left.</summary>
public sealed record StoredPin(byte[] Hash, byte[] Salt, int Iterations, int Attempts);

/// <summary>What a PIN action did, with the lock's state after it.</summary>
public sealed record PinResult(bool Success, PinState State, string? ErrorMessage = null);

/// <summary>
/// The app PIN: locks at start and after 15 idle minutes while a PIN is set. Every wrong entry
/// costs one of the five tries; when none is left the PIN is dropped and the user is signed out.
/// </summary>
public sealed class AppLockCoordinator(IPinStore store, IPinHasher hasher, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    private readonly SemaphoreSlim gate = new(1, 1);
    private bool locked;
    private long lastActivityTicks = (timeProvider ?? TimeProvider.System).GetUtcNow().UtcTicks;

    /// <summary>Raised when the last try is used up; the shell signs the user out.</summary>
    public event EventHandler? ForcedLogout;

    public async Task<PinState> StateAsync(CancellationToken cancellationToken = default)
        => State(await store.LoadAsync(cancellationToken).ConfigureAwait(false));

    /// <summary>At start the app is locked whenever a PIN is set.</summary>
    public async Task<PinState> StartAsync(CancellationToken cancellationToken = default)
    {
        var pin = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        locked = pin is not null;
        Touch();
        return State(pin);
    }

    /// <summary>Notes user activity; idle time counts from here.</summary>
    public void Touch() => Interlocked.Exchange(ref lastActivityTicks, clock.GetUtcNow().UtcTicks);

    /// <summary>Locks when a PIN is set and the user has been idle long enough; true when it locked now.</summary>
    public async Task<bool> LockIfIdleAsync(CancellationToken cancellationToken = default)
    {
        if (locked) return false;
        var lastActivity = new DateTimeOffset(Interlocked.Read(ref lastActivityTicks), TimeSpan.Zero);
        if (!PinRules.ShouldLock(lastActivity, clock.GetUtcNow())) return false;
        if (await store.LoadAsync(cancellationToken).ConfigureAwait(false) is null) return false;
        locked = true;
        return true;
    }

    public async Task<PinResult> VerifyAsync(string pin, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await CheckAsync(pin, cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                locked = false;
                Touch();
                result = result with { State = result.State with { Locked = false } };
            }
            return result;
        }
        finally { gate.Release(); }
    }

    /// <summary>Sets a new PIN (or replaces the one set), entered twice.</summary>
    public async Task<PinResult> SetAsync(string pin, string confirmation, CancellationToken cancellationToken = default)
    {
        var error = PinRules.Validate(pin, confirmation);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (error is not null) return new PinResult(false, State(await store.LoadAsync(cancellationToken).ConfigureAwait(false)), error);
            var salt = hasher.NewSalt();
            var stored = new StoredPin(hasher.Hash(pin.Trim(), salt, hasher.Iterations), salt, hasher.Iterations, PinRules.MaxAttempts);
            await store.SaveAsync(stored, cancellationToken).ConfigureAwait(false);
            return new PinResult(true, State(stored));
        }
        finally { gate.Release(); }
    }

    /// <summary>Removes the PIN once the current one is confirmed.</summary>
    public async Task<PinResult> RemoveAsync(string pin, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await CheckAsync(pin, cancellationToken).ConfigureAwait(false);
            if (!result.Success) return result;
            await store.ClearAsync(cancellationToken).ConfigureAwait(false);
            locked = false;
            return new PinResult(true, State(null));
        }
        finally { gate.Release(); }
    }

    private async Task<PinResult> CheckAsync(string pin, CancellationToken cancellationToken)
    {
        var stored = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (stored is null) return new PinResult(false, State(null), "PIN не задан.");
        if (hasher.Equal(hasher.Hash((pin ?? string.Empty).Trim(), stored.Salt, stored.Iterations), stored.Hash))
        {
            if (stored.Attempts != PinRules.MaxAttempts)
            {
                stored = stored with { Attempts = PinRules.MaxAttempts };
                await store.SaveAsync(stored, cancellationToken).ConfigureAwait(false);
            }
            return new PinResult(true, State(stored));
        }

        var left = stored.Attempts - 1;
        if (PinRules.IsExhausted(left))
        {
            await store.ClearAsync(cancellationToken).ConfigureAwait(false);
            locked = false;
            ForcedLogout?.Invoke(this, EventArgs.Empty);
            return new PinResult(false, State(null), "Попытки исчерпаны. Войдите в аккаунт заново.");
        }
        stored = stored with { Attempts = left };
        await store.SaveAsync(stored, cancellationToken).ConfigureAwait(false);
        return new PinResult(false, State(stored), $"Неверный PIN. Осталось попыток: {left}.");
    }

    private PinState State(StoredPin? pin)
        => pin is null ? new PinState(false, false, PinRules.MaxAttempts) : new PinState(true, locked, pin.Attempts);
}
