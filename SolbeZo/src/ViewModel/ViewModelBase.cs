/*
 * Provides the shared view-model plumbing: navigation, dialogs and main-thread dispatch on Prism
 * and MAUI, plus empty lifecycle hooks for subclasses to override. Services come from lazily
 * resolved holders that can be set, and using one before it is set throws InitializationException.
 * The dispatcher is the exception, since it falls back to the MAUI current provider. Every
 * Navigate and alert call goes through DispatchAsync, which logs exceptions and swallows them
 * instead of passing them to the caller. Destroy clears the holders.
 */
using SolbeZo.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Prism.AppModel;
using Prism.Navigation;
using Prism.Services;
using System.Runtime.CompilerServices;

namespace SolbeZo.ViewModel;

/// <summary>
/// Adds a strongly typed Model to the non-generic base.
/// </summary>
public abstract class ViewModelBase<T> : ViewModelBase, IViewModelBase<T>
{
    public abstract T Model { get; }
}

public abstract partial class ViewModelBase : ObservableObject, IViewModelBase, IErrorHandler, IInitializeAsync, INavigatedAware, IPageLifecycleAware, IDestructible
{
    public abstract string Id { get; }

    /// <summary>
    /// Internal setters let code in this assembly supply the services, and Lazy delays resolving
    /// each one until its first use.
    /// </summary>
    internal Lazy<INavigationService>? ScopedNavigation { get; set; } = null;
    internal Lazy<IPageDialogService>? ScopedDialog { get; set; } = null;
    internal Lazy<IDispatcherProvider>? ScopedDispatcherProvider { get; set; } = null;

    internal INavigationService Navigation =>
        ScopedNavigation?.Value ?? throw new InitializationException($"Navigation of {GetType().Name} was not initialized");

    internal IPageDialogService Dialog =>
        ScopedDialog?.Value ?? throw new InitializationException($"Dialog of {GetType().Name} was not initialized");

    /// <summary>
    /// Tries the injected provider first, then MAUI's global DispatcherProvider.Current, and throws
    /// only if both are null.
    /// </summary>
    internal IDispatcherProvider DispatcherProvider =>
        ScopedDispatcherProvider?.Value ?? Microsoft.Maui.Dispatching.DispatcherProvider.Current ?? throw new InitializationException($"Dispatcher of {GetType().Name} was not initialized");

    [RelayCommand]
    protected Task Navigate(string route)
        => DispatchAsync(() => Navigation.NavigateAsync(route));

    protected Task Navigate(string route, params (string Key, object? Value)[] args)
        => DispatchAsync(() => Navigation.NavigateAsync(route, args));

    protected Task DisplayAlertAsync(string header, string message, string action)
        => DispatchAsync(() => Dialog.DisplayAlertAsync(header, message, action));

    protected void Dispatch(Action work)
    {
        try
        {
            var dispatcher = DispatcherProvider.GetForCurrentThread();
            // No dispatcher for this thread, so the work is handed to MAUI's main-thread helper
            // without waiting for it.
            if (dispatcher is null)
            {
                MainThread.BeginInvokeOnMainThread(work);
            }
            else if (dispatcher is { IsDispatchRequired: true })
            {
                // The dispatcher needs marshalling, so the work is queued on it, and a refusal is
                // only logged.
                if (!dispatcher.Dispatch(work))
                {
                    Logger.LogError("Couldn't dispatch an action");
                }
            }
            else
            {
                // Already on the dispatcher's thread, so the work runs inline.
                work();
            }
        }
        catch (Exception x)
        {
            // Exceptions raised while this method runs, including from inline work, are logged
            // rather than rethrown.
            Logger.LogError(x, "Couldn't dispatch a task");
        }
    }

    /// <summary>
    /// Makes the same three-way choice as Dispatch but awaits the work, so the returned task
    /// completes after the work ends.
    /// </summary>
    protected async Task DispatchAsync(Func<Task> work)
    {
        try
        {
            var dispatcher = DispatcherProvider.GetForCurrentThread();
            if (dispatcher is null)
            {
                await MainThread.InvokeOnMainThreadAsync(work);
            }
            else if (dispatcher is { IsDispatchRequired: true })
            {
                await dispatcher.DispatchAsync(work);
            }
            else
            {
                await work();
            }
        }
        catch (Exception x)
        {
            // Any failure, including navigation or dialog errors, is logged and the task still
            // completes normally, so callers never see the exception.
            Logger.LogError(x, "Couldn't dispatch a task");
        }
    }

    protected async Task DisplayAlertAsync(string header, string message, string action, string dismiss, Func<Task> onAccept)
    {
        await DispatchAsync(async () =>
        {
            // onAccept runs only when the dialog returns true, meaning the user chose action, and
            // its exceptions are logged by DispatchAsync too.
            if (await Dialog.DisplayAlertAsync(header, message, action, dismiss))
            {
                await onAccept();
            }
        });
    }

    /// <summary>
    /// Subclasses override this to supply the logger used by Dispatch, DispatchAsync and
    /// HandleError, and the base value is null.
    /// </summary>
    protected virtual Microsoft.Extensions.Logging.ILogger Logger { get; } = null!;

    public virtual void HandleError(Exception ex)
    {
        // Logs with an empty message template, so the exception carries all the detail.
        Logger.LogError(ex, "");
    }

    public virtual void OnAppearing() { }
    public virtual void OnDisappearing() { }

    public virtual Task InitializeAsync(INavigationParameters parameters) => Task.CompletedTask;

    public virtual void OnNavigatedFrom(INavigationParameters parameters) { }

    public virtual void OnNavigatedTo(INavigationParameters parameters) { }

    /// <summary>
    /// After this Navigation and Dialog throw InitializationException, and dispatch falls back to
    /// the global provider.
    /// </summary>
    public virtual void Destroy()
    {
        ScopedDialog = null;
        ScopedNavigation = null;
        ScopedDispatcherProvider = null;
    }
}
