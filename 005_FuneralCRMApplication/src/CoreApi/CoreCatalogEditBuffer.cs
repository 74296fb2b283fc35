/*
 * Queues catalog form edits and saves them in the background, one save at a time, keeping only the
 * newest captured form. Capture raises a revision counter and starts a Pump task if none is
 * running. Pump saves the pending form and records the revision it saved, looping until the saved
 * revision catches up. FlushAsync waits for that point or rethrows the last save error. Shared
 * fields change only under gate, while save and the callbacks run outside it.
 */
namespace FuneralCRM.Application.CoreApi;

public sealed class CoreCatalogEditBuffer
  : ICoreEditBuffer
{
  private readonly object gate = new();
  private Func<
    CoreCatalogRawForm,
    Task
  > save;
  private Func<bool> current;
  private Func<Task>? afterWorkerRetired;
  private CoreCatalogRawForm? pending;
  private Task? worker;
  private Exception? error;
  /// <summary>
  /// revision counts captures and savedRevision is the revision whose form last saved, so after
  /// three captures with two saved, IsDirty is true.
  /// </summary>
  private long revision;
  private long savedRevision;

  public CoreCatalogEditBuffer(
    Func<CoreCatalogRawForm, Task> save,
    Func<bool> current,
    Func<Task>? afterWorkerRetired = null
  )
  {
    this.save = save;
    this.current = current;
    this.afterWorkerRetired = afterWorkerRetired;
  }

  public bool IsDirty
  {
    get
    {
      lock (gate)
      {
        return savedRevision < revision;
      }
    }
  }

  public event Action<Exception>? Failed;
  public event Action? Saved;

  public void Capture(CoreCatalogRawForm value)
  {
    lock (gate)
    {
      if (!current())
      {
        throw new
        OperationCanceledException();
      }
      // Earlier unsaved forms are overwritten, and clearing error lets a later FlushAsync retry
      // instead of rethrowing.
      pending = value;
      revision++;
      error = null;
      if (worker is null
        || worker.IsCompleted)
      {
        worker = Task.Run(Pump);
      }
    }
  }

  private async Task Pump()
  {
    while (true)
    {
      CoreCatalogRawForm? value;
      long target;
      lock (gate)
      {
        if (savedRevision == revision)
        {
          worker = null;
          value = null;
          target = revision;
        }
        else
        {
          value = pending;
          // target pins the revision being saved, so a Capture arriving mid-save leaves
          // savedRevision behind revision and the loop saves again.
          target = revision;
        }
      }
      if (value is null)
      {
        if (afterWorkerRetired is not null)
        {
          await afterWorkerRetired();
        }
        return;
      }
      try
      {
        if (!current())
        {
          throw new
          OperationCanceledException();
        }
        await save(value);
        if (!current())
        {
          throw new
          OperationCanceledException();
        }
      }
      catch (Exception ex)
      {
        // The worker retires without advancing savedRevision, so the buffer stays dirty and the
        // error waits for FlushAsync.
        lock (gate)
        {
          error = ex;
          worker = null;
        }
        if (current())
        {
          Failed?.Invoke(ex);
        }
        return;
      }
      bool done;
      lock (gate)
      {
        savedRevision = target;
        done = savedRevision == revision;
        if (done)
        {
          worker = null;
        }
      }
      if (done)
      {
        break;
      }
    }
    // Saved fires once per drained run, not once per save.
    if (current())
    {
      Saved?.Invoke();
    }
    if (afterWorkerRetired is not null)
    {
      await afterWorkerRetired();
    }
  }

  public async Task FlushAsync()
  {
    while (true)
    {
      Task run;
      lock (gate)
      {
        if (!current())
        {
          throw new
          OperationCanceledException();
        }
        if (savedRevision == revision)
        {
          return;
        }
        // A stored error is rethrown once and then cleared, so the next FlushAsync starts a new
        // Pump that retries the pending form.
        if (error is not null)
        {
          var thrown = error;
          error = null;
          throw thrown;
        }
        run = worker!;
        if (run is null || run.IsCompleted)
        {
          run = (worker = Task.Run(Pump));
        }
      }
      await run;
    }
  }
}
