/*
 * Declares a discovery service whose Discover run reports found IP addresses through an observable
 * stream.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal interface IDiscoveryService
    {
        IObservable<IPAddress> IpFound { get; }

        Task Discover(CancellationToken cancellationToken);
    }
}
