/*
 * Starts tasks without awaiting them at the call site. Each async void method awaits the task and
 * passes any exception to the optional handler; with no handler the exception is dropped.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.Extensions
{
    internal static class TaskExtension
    {
        public static async void FireAndForgetSafeAsync(
            this Task task,
            IErrorHandler? handler = null
        )
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                handler?.HandleError(ex);
            }
        }

        public static async void FireAndForgetOnNewThreadSafeAsync(
            this Task task,
            IErrorHandler? handler = null
        )
        {
            try
            {
                // The Func<Task> overload of Task.Run unwraps the returned task, so its faults
                // reach the catch below.
                await Task.Run(() => task);
            }
            catch (Exception ex)
            {
                handler?.HandleError(ex);
            }
        }

        public static async void FireAndForgetSafeAsync<T>(
            this Task<T> task,
            Action<T> resultHandler,
            IErrorHandler? handler = null
        )
        {
            try
            {
                // An exception thrown by resultHandler is caught and reported the same way.
                resultHandler(await task);
            }
            catch (Exception ex)
            {
                handler?.HandleError(ex);
            }
        }
    }
}
