/*
 * Exposes a device model value of the enum type TModel.
 */
using System;

namespace SolbeZo.Abstractions
{
    public interface IWithModel<TModel> where TModel : Enum
    {
        TModel DeviceModel { get; }
    }
}
