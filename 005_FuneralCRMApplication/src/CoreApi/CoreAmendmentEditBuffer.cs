/*
 * Coalesces edit captures into background saves. Capture stores a copy and bumps a revision, and a
 * single Pump task saves the newest pending capture until the saved revision catches up.
 * FlushAsync waits for that or rethrows the last failure. Shared state sits under one lock, and
 * the current predicate is checked before and after each save, turning a stale buffer into
 * OperationCanceledException.
 */
using System.Collections.Immutable;
namespace FuneralCRM.Application.CoreApi
{
    public sealed record CoreAmendmentEditCapture(CoreCheckoutRawForm Form, ImmutableArray<CoreAmendmentLineEdit> Lines)
    {
        /// <summary>
        /// Fields are copied into a new dictionary so later changes to the caller's form cannot
        /// alter a queued capture; Lines is an immutable array and is shared.
        /// </summary>
        public CoreAmendmentEditCapture Copy() => new(new(new Dictionary<CoreCheckoutKey, CoreCheckoutRawValue>(Form.Fields)), Lines);
    }
    public sealed class CoreAmendmentEditBuffer : ICoreEditBuffer
    {
        private Func<CoreAmendmentEditCapture, Task> save;
        private Func<bool> current;
        private Func<Task>? afterWorkerRetired;
        private readonly object gate = new();
        private CoreAmendmentEditCapture? pending;
        private Task? worker;
        private Exception? error;
        private long revision, savedRevision;
        public event Action<Exception>? Failed;
        public event Action? Saved;
        public bool IsDirty { get { lock (gate) return savedRevision < revision; } }
        public CoreAmendmentEditBuffer(Func<CoreAmendmentEditCapture, Task> save, Func<bool> current, Func<Task>? afterWorkerRetired = null) { this.save = save; this.current = current; this.afterWorkerRetired = afterWorkerRetired; }
        /// <summary>
        /// Only the latest capture is kept; Capture clears any stored error and starts a worker
        /// only when none is running.
        /// </summary>
        public void Capture(CoreAmendmentEditCapture value) { lock (gate) { if (!current()) throw new OperationCanceledException(); pending = value.Copy(); revision++; error = null; if (worker is null || worker.IsCompleted) worker = Task.Run(Pump); } }
        /// <summary>
        /// Captures that arrive during a save are merged: if revisions 2 and 3 arrive while 1
        /// saves, the next loop saves only 3. On failure savedRevision stays behind, so IsDirty
        /// stays true, and afterWorkerRetired is skipped.
        /// </summary>
        private async Task Pump()
        { while (true) { CoreAmendmentEditCapture? value; long target; lock (gate) { if (savedRevision == revision) { worker = null; value = null; } else value = pending; target = revision; } if (value is null) { if (afterWorkerRetired is not null) await afterWorkerRetired(); return; } try { if (!current()) throw new OperationCanceledException(); await save(value); if (!current()) throw new OperationCanceledException(); } catch (Exception ex) { lock (gate) { error = ex; worker = null; } if (current()) Failed?.Invoke(ex); return; } bool done; lock (gate) { savedRevision = target; done = savedRevision == revision; if (done) worker = null; } if (done) { if (current()) Saved?.Invoke(); if (afterWorkerRetired is not null) await afterWorkerRetired(); return; } } }
        /// <summary>
        /// A stored error is thrown once and cleared, so the next flush starts a new worker that
        /// retries the pending capture.
        /// </summary>
        public async Task FlushAsync()
        { while (true) { Task? active; lock (gate) { if (!current()) throw new OperationCanceledException(); if (savedRevision == revision) return; if (error is not null) { Exception value = error; error = null; throw value; } active = worker; if (active is null || active.IsCompleted) active = worker = Task.Run(Pump); } await active; } }
    }
}
