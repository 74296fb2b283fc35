/*
 * Issues increasing long IDs from Unix milliseconds and saves the highest issued value to the
 * store, so numbering continues after a restart. A one-slot semaphore serializes calls, and the
 * saved watermark is loaded on first use while the value is still -1.
 */
namespace FuneralCRM.Application.Outbox;

public sealed class MonotonicIdFactory(IIdWatermarkStore store, TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private long _last = -1;

    public async Task<long> NextAsync(CancellationToken cancellationToken = default)
        => await NextBlockAsync(1, cancellationToken).ConfigureAwait(false);

    public async Task<long> NextBlockAsync(int count, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_last < 0) _last = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
            var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
            // Clock time is used unless it does not pass the last issued value. Example: last
            // 1000, now 900, count 3 gives first 1001 and a new watermark of 1003.
            var first = Math.Max(now, _last + 1);
            _last = first + count - 1;
            await store.SaveAsync(_last, cancellationToken).ConfigureAwait(false);
            return first;
        }
        finally
        {
            _gate.Release();
        }
    }
}
