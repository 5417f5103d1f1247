namespace Veldetix.Core;

// The ONE place the UI-thread marshal discipline lives (best-practices: "Never let the UI
// thread hang waiting on itself"): bounded wait, re-throw,
// fail-fast detection (UI_TIMEOUT).

using System.Threading;

/// <summary>
/// Marshals builder/ref operations onto Rhino's UI thread with a bounded wait. Every
/// mutation runs through Invoke&lt;T&gt;/Invoke here.
/// </summary>
public static class RhinoUi
{
    /// <summary>Bounded per-op UI marshal timeout (10 s).</summary>
    public const int DefaultTimeoutMs = 10000;

    /// <summary>
    /// Managed thread ids are positive, so until Warmup runs the fast path never matches and every
    /// call is marshalled.
    /// </summary>
    private static int _uiThreadId = -1;

    /// <summary>
    /// Called on the UI thread; pins the UI thread identity so Invoke can avoid the
    /// InvokeOnUiThread round-trip when already there.
    /// </summary>
    public static void Warmup()
    {
        // Warmup must run on the UI thread. Recording any other thread would make Invoke run func
        // directly on that thread.
        _uiThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() => { }));
    }

    /// <summary>
    /// Installs an AppDomain unhandled-exception guard that logs every CLR UnhandledException
    /// event to Rhino's command line for diagnostics.
    /// </summary>
    public static void InstallUnhandledGuard()
    {
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject need not be an Exception. In that case ex is null and the logged
            // message is empty.
            var ex = e.ExceptionObject as System.Exception;
            Rhino.RhinoApp.WriteLine(
                $"[Obvomex] UNHANDLED (terminating={e.IsTerminating}): {ex?.Message}");
        };
    }

    /// <summary>
    /// Invoke a delegate on the UI thread with a bounded wait (never blocks indefinitely).
    /// Re-throws the exception captured from the UI-thread call on the calling thread.
    /// </summary>
    /// <typeparam name="T">Return type of the delegate.</typeparam>
    /// <param name="func">The operation to execute on the UI thread.</param>
    /// <param name="timeoutMs">Bounded wait in milliseconds (default 10s).</param>
    /// <returns>The return value of `func`.</returns>
    public static T Invoke<T>(System.Func<T> func, int timeoutMs = DefaultTimeoutMs)
    {
        // Fast path: already on UI thread. Skips the round-trip.
        if (System.Threading.Thread.CurrentThread.ManagedThreadId == _uiThreadId)
            return func();

        // Past here the caller is off the UI thread. On the fast path above, func's exceptions
        // propagate directly and no timeout applies.
        T result = default;
        System.Exception captured = null;
        using (var done = new ManualResetEventSlim(false))
        {
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
            {
                // Catching here keeps the failure off Rhino's UI loop and hands it back to the
                // waiting caller.
                try { result = func(); }
                catch (System.Exception e) { captured = e; }
                finally { done.Set(); }
            }));
            // A timeout only stops the wait. func is not cancelled and may still run on the UI
            // thread afterwards.
            if (done.Wait(timeoutMs) == false)
                throw new System.TimeoutException(
                    $"UI-thread op exceeded {timeoutMs}ms (cold-start hang?)");
            // ExceptionDispatchInfo rethrows the original exception type with its stack trace, so
            // ErrorModel.Translate sees the real type rather than a wrapper.
            if (captured != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(captured).Throw();
            return result!;
        }
    }

    /// <summary>Void version of <see cref="Invoke{T}(System.Func{T}, int)"/>.</summary>
    /// <param name="action">Operation with no return value.</param>
    /// <param name="timeoutMs">Bounded wait in milliseconds.</param>
    public static void Invoke(System.Action action, int timeoutMs = DefaultTimeoutMs) =>
        Invoke<object?>(() => { action(); return null; }, timeoutMs);
}
