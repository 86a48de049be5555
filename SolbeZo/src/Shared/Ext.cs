/*
 * Turns INotifyPropertyChanged events into Rx observables that yield the sender as T along with
 * the changed property name. Each subscription attaches its own PropertyChanged handler, and
 * disposing the subscription detaches it. Events whose sender is null or not a T are dropped.
 */
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace SolbeZo.Shared;
public static class Ext
{
    public static IObservable<WhenPropertyChangedArgs<T>> WhenPropertyChanged<T>(this INotifyPropertyChanged col)
    {
        return Observable
            .FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>
        (
                h => col.PropertyChanged += h, h => col.PropertyChanged -= h)
            .Where(x => x.Sender is T)
            .Select(x => new WhenPropertyChangedArgs<T>((T)x.Sender, x.EventArgs.PropertyName!));
    }

    /// <summary>
    /// The caller's filter sees the raw event pattern after the type check, so it can test
    /// PropertyName or the sender.
    /// </summary>
    public static IObservable<WhenPropertyChangedArgs<T>> WhenPropertyChangedWhere<T>(this INotifyPropertyChanged col, Func<System.Reactive.EventPattern<PropertyChangedEventArgs>, bool> expression)
    {
        return Observable
            .FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>
        (
                h => col.PropertyChanged += h, h => col.PropertyChanged -= h)
                .Where(x => x.Sender is T)
            .Where(expression)
            .Select(x => new WhenPropertyChangedArgs<T>((T)x.Sender, x.EventArgs.PropertyName!));
    }
}
