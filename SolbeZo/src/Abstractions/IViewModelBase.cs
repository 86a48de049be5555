/*
 * Change-notifying view-model contracts, with a typed variant exposing its underlying model.
 */
using System.ComponentModel;

namespace SolbeZo.Abstractions
{
    public interface IViewModelBase : INotifyPropertyChanged
    {
    }

    public interface IViewModelBase<T> : IViewModelBase
    {
        T Model { get; }
    }
}
