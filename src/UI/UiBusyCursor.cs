/*
 * Shows a wait cursor while UI work runs by setting Mouse.OverrideCursor and returning a scope
 * that puts the previous cursor back. Run restores the cursor as soon as the work returns.
 * RunUntilIdle, ShowWithWait and the window-closing hooks instead queue the restore on the
 * dispatcher at idle priority. This keeps the wait cursor up while the layout and rendering that
 * the work queued are still being processed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Valravan.Welvoria.UI;

/// <summary>
/// Väntemarkör under tunga UI-operationer. Markören återställs när arbetet är klart, eller, för
/// <see cref="RunUntilIdle"/> och <see cref="ShowWithWait"/>, när dispatchern har blivit ledig.
/// </summary>
public static class UiBusyCursor
{
    public static void Run(Action work)
    {
        using (Begin())
            work();
    }

    public static void RunUntilIdle(Action work)
    {
        var scope = Begin();
        try
        {
            work();
        }
        finally
        {
            RestoreWhenIdle(scope);
        }
    }

    /// <summary>
    /// The previous override is captured so that nested scopes unwind correctly when disposed
    /// innermost first. For example, the outer scope saves null and the inner one saves Wait; the
    /// inner Dispose restores Wait and the outer Dispose restores null.
    /// </summary>
    public static IDisposable Begin()
    {
        var previous = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        return new Scope(previous);
    }

    /// <summary>Visar väntemarkör från det att fönstret börjar stängas tills det har stängts.</summary>
    public static void AttachClosingFeedback(Window window)
    {
        IDisposable? scope = null;
        window.Closing += (_, e) =>
        {
            // A scope starts only if nothing has cancelled the close by the time this handler
            // runs, and ??= makes a repeated Closing event reuse the existing scope.
            if (!e.Cancel)
                scope ??= Begin();
        };
        window.Closed += (_, _) =>
        {
            if (scope != null)
                RestoreWhenIdle(scope);
        };
    }

    public static void ShowWithWait(Window window, Action? afterShow = null)
    {
        var scope = Begin();
        try
        {
            window.Show();
            afterShow?.Invoke();
        }
        finally
        {
            RestoreWhenIdle(scope);
        }
    }

    /// <summary>
    /// Dispose is queued at ApplicationIdle on the calling thread's dispatcher, so it runs only
    /// after the higher-priority work that is already queued.
    /// </summary>
    private static void RestoreWhenIdle(IDisposable scope)
        => Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(scope.Dispose));

    private sealed class Scope(Cursor? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // This guard makes Dispose idempotent, so a second call cannot overwrite a cursor that
            // was set after the first one.
            if (_disposed) return;
            _disposed = true;
            Mouse.OverrideCursor = previous;
        }
    }
}
