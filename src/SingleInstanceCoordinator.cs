/*
 * Lets one process at a time own a machine-wide named mutex and a named auto-reset event.
 * TryAcquire returns a coordinator holding both, or, when another process already owns the mutex,
 * signals that process's event and returns null. The owner calls Attach on its main form so a
 * background task brings the form forward on each signal, and Dispose stops that task before
 * releasing both handles.
 */
using System.Threading;

namespace PVZScannerBridge;

/// <summary>
/// Общемашинный lock и event активации. Mutex создаётся отдельно от instance-локального
/// WWW-каталога, чтобы запуск из другой папки или под другим пользователем не обходил защиту.
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
    internal static SingleInstanceCoordinator? TryAcquire(bool activateExisting = true)
    {
        const string mutexName = @"Global\FendaNiaScanner.PrimaryApplication.2026";
        const string activationName = @"Global\FendaNiaScanner.ActivatePrimary.2026";
        Mutex mutex;
        bool ownsMutex;
        try { mutex = new Mutex(true, mutexName, out ownsMutex); }
        catch (UnauthorizedAccessException)
        {
            // Another user's copy holds the mutex with rights this user lacks, so this is a second
            // copy too.
            if (activateExisting)
                NotifyPrimary();
            return null;
        }
        if (!ownsMutex)
        {
            mutex.Dispose();
            if (activateExisting)
                NotifyPrimary();
            return null;
        }

        try
        {
            var activation = new EventWaitHandle(false, EventResetMode.AutoReset, activationName);
            return new SingleInstanceCoordinator(mutex, activation);
        }
        catch
        {
            // If creating the event fails, the mutex that was just acquired is released before the
            // exception is rethrown, so a failed start leaves nothing owned.
            mutex.ReleaseMutex();
            mutex.Dispose();
            throw;
        }
    }

    private static void NotifyPrimary()
    {
        // Первый экземпляр может захватить mutex и чуть позже завершить создание event.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                using var activation = EventWaitHandle.OpenExisting(@"Global\FendaNiaScanner.ActivatePrimary.2026");
                activation.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Each missing-event error waits 30 ms and retries; after 20 tries, about 600 ms,
                // the second copy gives up without activating anything.
                Thread.Sleep(TimeSpan.FromMilliseconds(30));
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
        }
    }

    internal void Attach(Form primary)
    {
        // The worker starts when the form is first shown. WaitAny returns 0 for the activation
        // event and 1 once shutdown is cancelled, and 1 ends the loop.
        primary.Shown += (_, _) => activationWorker = Task.Run(() =>
        {
            var handles = new WaitHandle[] { activation, shutdown.Token.WaitHandle };
            while (WaitHandle.WaitAny(handles) == 0)
            {
                try
                {
                    // Signals that arrive before the handle exists or after disposal are dropped,
                    // not queued.
                    if (primary.IsDisposed || !primary.IsHandleCreated)
                        continue;
                    // BeginInvoke runs the window work on the UI thread without blocking the
                    // waiter, and throws InvalidOperationException if the handle is destroyed in
                    // the meantime.
                    primary.BeginInvoke(new Action(() =>
                    {
                        if (primary.IsDisposed || primary.Disposing)
                            return;
                        if (primary is AuroraWindow aurora)
                        {
                            aurora.ShowApplicationWindow();
                            return;
                        }
                        if (!primary.Visible) primary.Show();
                        if (primary.WindowState == FormWindowState.Minimized) primary.WindowState = FormWindowState.Normal;
                        if (!primary.ShowInTaskbar) primary.ShowInTaskbar = true;
                        primary.BringToFront();
                        primary.Activate();
                    }));
                }
                catch (InvalidOperationException)
                {
                    // Окно завершает работу; основной поток сам освободит ресурсы.
                }
            }
        });
    }

    private readonly Mutex mutex;
    private readonly EventWaitHandle activation;
    private readonly CancellationTokenSource shutdown = new();
    private Task? activationWorker;
    private bool disposed;

    private SingleInstanceCoordinator(Mutex mutex, EventWaitHandle activation)
    {
        this.mutex = mutex;
        this.activation = activation;
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        // Cancelling first lets WaitAny return, so waiting on the worker ends; the handles are
        // released in finally even if the worker faulted.
        shutdown.Cancel();
        try { activationWorker?.GetAwaiter().GetResult(); }
        finally
        {
            shutdown.Dispose();
            activation.Dispose();
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
