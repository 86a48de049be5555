/*
 * Runs an action or async function through the current thread's dispatcher when that dispatcher
 * says dispatch is required, otherwise directly on the caller. The safe variants catch every
 * exception and pass it to an optional error handler.
 */
using SolbeZo.Abstractions;
using Microsoft.Maui.Dispatching;

namespace SolbeZo.Extensions;

internal static class DispatcherProviderExtensions
{
    public static void BeginInvokeOnMainThreadSafely(this IDispatcherProvider _dispatcherProvider, Action func, IErrorHandler errorHandler = null)
    {
        // A null dispatcher means there is none for this thread, so the call runs inline.
        var dispatcher = _dispatcherProvider.GetForCurrentThread();
        
        // Dispatch only queues the work, so this returns before func runs when dispatch is
        // required.
        if (dispatcher != null && dispatcher.IsDispatchRequired) dispatcher.Dispatch(() => InvokeSafely(func, errorHandler));
        else InvokeSafely(func, errorHandler);
    }

    /// <summary>
    /// No exception handling here: an error reaches the caller when run inline, or the dispatcher
    /// when queued.
    /// </summary>
    public static void BeginInvokeOnMainThread(this IDispatcherProvider _dispatcherProvider, Action func)
    {
        var dispatcher = _dispatcherProvider.GetForCurrentThread();

        if (dispatcher != null && dispatcher.IsDispatchRequired) dispatcher.Dispatch(func);
        else func.Invoke();
    }

    public static async Task InvokeOnMainThreadSafely(this IDispatcherProvider _dispatcherProvider, Func<Task> func, IErrorHandler errorHandler = null)
    {
        var dispatcher = _dispatcherProvider.GetForCurrentThread();
        
        // The returned task completes once func's task has completed, on whichever path.
        if (dispatcher != null && dispatcher.IsDispatchRequired) await dispatcher.DispatchAsync(() => InvokeSafelyAsync(func, errorHandler));
        else await InvokeSafelyAsync(func, errorHandler);
    }


    private static void InvokeSafely(Action func, IErrorHandler errorHandler = null)
    {
        try
        {
            func.Invoke();
        }
        catch(Exception ex)
        {
            // Without a handler the exception is swallowed.
            if(errorHandler is not null) errorHandler.HandleError(ex);
        }
    }

    private static async Task InvokeSafelyAsync(Func<Task> func, IErrorHandler errorHandler = null)
    {
        try
        {
            await func.Invoke();
        }
        catch(Exception ex)
        {
            errorHandler?.HandleError(ex);
        }
    }
}
