using System;
using System.Threading.Tasks;
using SolbeZo.Devices;

namespace SolbeZo.Abstractions
{
    /// <summary>
    /// A running device built from its stored data TData.
    /// </summary>
    public interface IGenericDevice<M, TData> : IGenericDeviceBase<M>, IWithName, IWithOnline, IWithAuthorization,
        IWithAsyncEnable, IErrorHandler, IUpdatable<TData>
        where M : Enum
    {
        TData Data { get; }

        Task Poll();

        event RoutingFeedback Feedback;
        event FailedToConnect FailedToConnect;
    }
}
