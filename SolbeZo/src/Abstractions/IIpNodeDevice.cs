/*
 * Declares a networked node device combining identity, naming, color, online and busy state,
 * network details, restart, on-screen messages and per-signal routing state, with async enable and
 * disable.
 */
using SolbeZo.Shared;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    public interface IIpNodeDevice : INotifyPropertyChanged, IConnectorBase,
        IWithId, IWithGroupId, IWithColor, IWithEnable,
        IWithName, IWithNumber, IWithOnline, IWithMessage,
        IWithBusy, IWithIdSetter, IWithNetworkDetails,
        IRestart, IOSD, IMultipleSignalRoutingState,
        IWithNodeType, IWithAsyncEnable, IEquatable<IIpNodeDevice>
    {
        string StreamIp { get; }

        bool UpdateViewController(
            string name,
            string buttonColor,
            int order);

        /// <summary>
        /// Takes the new hostname, port and login as separate values and reports the outcome as a
        /// bool.
        /// </summary>
        Task<bool> UpdateController(
            string hostname,
            ushort port,
            string username,
            string password,
            CancellationToken cts = default);
    }
}
