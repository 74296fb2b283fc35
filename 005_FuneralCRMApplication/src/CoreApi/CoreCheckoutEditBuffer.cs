/*
 * Coalesces checkout form edits into background saves. Capture stores a copy of the latest form,
 * raises a revision counter and starts the Pump task if none is running. Pump keeps saving the
 * newest snapshot until the saved revision catches up. FlushAsync waits for that point and
 * rethrows a stored save failure once. All shared fields are read and written under gate.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed class CoreCheckoutEditBuffer : ICoreEditBuffer
{
    private readonly Func<CoreCheckoutRawForm, Task> save;
    private readonly Func<Task>? afterWorkerRetired;
    private readonly object gate = new();
    private CoreCheckoutRawForm? pending;
    private Task? worker;
    private Exception? error;
    /// <summary>
    /// revision counts captures, and savedRevision holds the revision of the last finished save.
    /// For example, three captures during one save leave revision 3 and savedRevision 1, so Pump
    /// runs again and saves the snapshot taken at revision 3.
    /// </summary>
    private long revision, savedRevision;
    public event Action<Exception>? Failed;
    public event Action? Saved;
    public bool IsDirty { get { lock (gate) return savedRevision < revision; } }
    public CoreCheckoutEditBuffer(Func<CoreCheckoutRawForm, Task> save,
        Func<Task>? afterWorkerRetired = null)
    {
        this.save = save;
        this.afterWorkerRetired = afterWorkerRetired;
    }
    public void Capture(CoreCheckoutRawForm form)
    {
        lock (gate)
        {
            // The copy keeps later changes to the caller's Fields dictionary out of the pending
            // snapshot.
            pending = new(new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>(form.Fields));
            revision++;
            // A new capture drops any recorded failure, so FlushAsync will not throw it and the
            // next save retries.
            error = null;
            if (worker is null || worker.IsCompleted) worker = Task.Run(Pump);
        }
    }
    private async Task Pump()
    {
        bool done;
        do
        {
            CoreCheckoutRawForm? snapshot;
            long target;
            lock (gate)
            {
                if (savedRevision == revision)
                {
                    worker = null;
                    snapshot = null;
                }
                else snapshot = pending;
                // target is read under the same lock as snapshot, so the revision later marked as
                // saved matches the data that was written.
                target = revision;
            }
            if (snapshot is null)
            {
                if (afterWorkerRetired is not null) await afterWorkerRetired();
                return;
            }
            try { await save(snapshot); }
            catch (Exception ex)
            {
                // Clearing worker lets the next Capture or FlushAsync start a new pump, and the
                // kept error is what FlushAsync rethrows.
                lock (gate) { error = ex; worker = null; }
                Failed?.Invoke(ex); return;
            }
            lock (gate)
            {
                savedRevision = target;
                // A capture made during the save has moved revision past target, so the loop saves
                // again with the newer pending form.
                done = savedRevision == revision;
                if (done) worker = null;
            }
        } while (!done);
        Saved?.Invoke();
        if (afterWorkerRetired is not null) await afterWorkerRetired();
    }
    public async Task FlushAsync()
    {
        while (true)
        {
            Task? current;
            lock (gate)
            {
                if (savedRevision == revision) return;
                // The error is cleared before it is thrown, so a second flush retries instead of
                // failing again.
                if (error is not null) { var caught = error; error = null; throw caught; }
                current = worker;
                if (current is null || current.IsCompleted)
                    current = worker = Task.Run(Pump);
            }
            // After the pump ends, the loop checks again, because captures may have arrived while
            // it ran.
            await current;
        }
    }
}
