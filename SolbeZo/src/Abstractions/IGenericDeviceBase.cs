/*
 * Base device contract: an id, change notification, and a value of the model enum M.
 */
using System;
using System.ComponentModel;

namespace SolbeZo.Abstractions
{
    public interface IGenericDeviceBase<M> : INotifyPropertyChanged, IWithId
        where M : Enum
    {
        M Model { get; }
    }
}
