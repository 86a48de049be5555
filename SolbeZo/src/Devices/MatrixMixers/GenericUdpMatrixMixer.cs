/*
 * Connects a UDP-linked matrix mixer to its commander. The constructor builds a UDP transport for
 * the device's host and port that passes incoming data to the commander's ParseResponse, and
 * forwards each CommunicationSucceeded event to OnCommunicationSucceed.
 */
using SolbeZo.Abstractions;
using SolbeZo.Devices.MatrixMixers;
using SolbeZo.Transports;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace SolbeZo.Devices.MatrixMixers;

internal abstract class GenericUdpMatrixMixer : GenericMatrixMixer<GenericRequestContainer<byte[], byte[]>, byte[], byte[]>
{
	/// <summary>
	/// Casts the base commander back to the UDP interface. The constructor always passes a UDP
	/// commander, so the cast holds.
	/// </summary>
	protected IGenericUdpMatrixMixerCommander _commander { get => (IGenericUdpMatrixMixerCommander)base._commander; }

	public GenericUdpMatrixMixer(IGenericUdpMatrixMixerCommander commander, SolbeZo.Data.MatrixMixer data, IConfigProvider configProvider, ILogger logger) : base(new UdpTransport(data.Hostname, data.Port, commander.ParseResponse, logger, 500), commander, data, configProvider, logger)
	{
		commander.CommunicationSucceeded += (s, e) => OnCommunicationSucceed();
	}
}
