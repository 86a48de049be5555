/*
 * Drives a matrix switcher over TCP using line-based ASCII text. The nested Commander builds
 * CRLF-terminated requests for polling, routing, CEC display power, device power and reboot. It
 * also parses replies into routing, display-power and device-power state. The outer class sends
 * those requests through the transport and exposes the Commander's state through the CEC, reboot
 * and standby interfaces. Routing and CEC requests first make sure the device is on, and queue a
 * power-on request themselves when the cached power flag is false.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Devices.Displays;
using SolbeZo.Shared;
using SolbeZo.Transports;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Diagnostics;


using Microsoft.Extensions.Logging;
using SolbeZo.Extensions;

namespace SolbeZo.Devices.MatrixMixers;



[SupportedDeviceAttribute(eDeviceModels.MatrixMixerBlxHD20CEC, eDeviceModels.MatrixMixerBlxHD20EP)]
sealed class BLXHD20CEC : GenericTcpMatrixMixer, IWithCec, IWithReboot, IWithStandby
{
    /// <summary>
    /// Holds the state that parsing and request building share: the cached device power flag, one
    /// display power entry per output, and a sequence counter stamped on every request.
    /// </summary>
    class Commander : GenericTcpCommander, IErrorHandler, IDisposable 
	{
		private bool powerState;
        private readonly ILogger _logger;

		
        private IDisposable _subscription;
		int sequence;
		public override bool PollAvailiable => true;
		public bool PowerState
        {
			get => powerState;
            private set => SetProperty(ref powerState, value);
        }

        public TrulyObservableCollection<IDisplayStatus> CecPowerState { get; }
        public override bool RoutingWithArrayIsSupported => false;
        public override bool RoutingWithDictionaryIsSupported => false;
		public override int PollRate => 60000;
		public override ushort QueueRate => 500;
        public override bool SkipFeedbackIfRouteIsInQueue => false;

        /// <summary>
        /// Reply lines are tested against these patterns in the order used in ParseResponse.
        /// Matching is case-sensitive, so "Power on" and "hdmi output 2 power on" hit different
        /// patterns.
        /// </summary>
        readonly Regex regexRoutingStatus = new Regex(@"input (\d*) -> output (\d*)");
		readonly Regex regexDisplayPowerFeedback = new Regex(@"hdmi output (\d*) power (\w*)");
		readonly Regex regexPowerFeedback = new Regex(@"Power (\w*)");
		readonly Regex regexInitFeedback = new Regex(@"Initialization Finished!");
		readonly string[] lineFeed = { "\r\n" };
		public Commander(MatrixMixer data, ICloudTable<Connector> connectors, ILogger<BLXHD20CEC> logger) : base(data)
		{
			_logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger>( nameof(logger));
            CecPowerState = new TrulyObservableCollection<IDisplayStatus>();
            // Seeds one display entry per destination connector of this device, each starting as
            // off; the fill is started without being awaited.
            connectors.GetItems(x => x.GroupId == Id && x.Type == eNodeType.Destination)
                .Select(x => new DisplayStatus(x.Id, x.Number, false))
                .FillCollection(CecPowerState)
                .FireAndForgetSafeAsync(this);
            // Connectors that appear or change later get an entry only if none exists for their
            // id, so existing entries keep their state.
            _subscription = connectors.UpdatedItems().Where(x => x.GroupId == Id && x.Type == eNodeType.Destination).Subscribe(ConnectorDataOnItemUpdated);
		}

        private void ConnectorDataOnItemUpdated(Connector obj)
        {
            if (CecPowerState.FirstOrDefault(x => x.ConnectorId == obj.Id) is null)
            {
                CecPowerState.Add(new DisplayStatus(obj.Id, obj.Number, false));
            }
        }

        public override void ParseResponse(byte[] ReceivedData)
		{
			if (ReceivedData is null)
			{
				ThrowHelper.ThrowArgumentNullException(nameof(ReceivedData));
			}
			if (ReceivedData.Length == 0)
			{
				ThrowHelper.ThrowArgumentOutOfRangeException(nameof(ReceivedData));
			}

			// Splitting on CRLF and dropping empty pieces lets one buffer carry several replies,
			// and a trailing CRLF adds nothing.
			string response = System.Text.Encoding.ASCII.GetString(ReceivedData);

			_logger.LogTrace("Rx {0}", response);

			string[] messages = response.Split(lineFeed, StringSplitOptions.RemoveEmptyEntries);

			foreach (var message in messages)
			{
				//Routing status 
				if (regexRoutingStatus.IsMatch(message))
				{
					// For example "input 2 -> output 3" sets RoutingState[3] to 2 and raises video
					// route feedback for that pair.
					Match m = regexRoutingStatus.Match(message);
					int input = int.Parse(m.Groups[1].Value);
					int output = int.Parse(m.Groups[2].Value);
					RoutingState[output] = input;
					OnFeedback(new MatrixMixerRouteEventArgs(Id, input, output, eSignalType.Video));
				}
				else if (regexDisplayPowerFeedback.IsMatch(message))
				{
					Match match = regexDisplayPowerFeedback.Match(message);
					int output = int.Parse(match.Groups[1].Value);
					string state = match.Groups[2].Value;
					// Any state word other than "on" counts as off; First throws if no entry has
					// that output number.
					CecPowerState.First(x => x.ConnectorNumber == output).State = state.Equals("on");
				}
				else if (regexPowerFeedback.IsMatch(message))
				{
                    Match match = regexPowerFeedback.Match(message);
                    PowerState = match.Groups[1].Value.Equals("on");
                }
				else if (regexInitFeedback.IsMatch(message))
				{
					// The device reports a finished start-up, so a status poll is queued to
					// refresh all state.
					OnSendRequestFromCommander(Poll());
                }
                else
				{
                    _logger.LogDebug($"{Model} Commander skipped parsing of {message}");
                }
			}
		}

        /// <summary>
        /// Returns the current value and then increments it, so the first request gets sequence 0.
        /// </summary>
        int sequenceNext()
		{
			return sequence++;
		}

		public override GenericRequestContainer<byte[], byte[]> Poll()
		{
			return new()
			{
				Request = System.Text.Encoding.ASCII.GetBytes("r status!" + lineFeed[0]),
				Type = eRequestType.Poll,
				Sequence = sequenceNext()
			};
		}


		/// <summary>
		/// Checks bounds and makes sure the device is on before building "s in &lt;input&gt; av out
		/// &lt;output&gt;!"; the Type argument does not change the command.
		/// </summary>
		public override GenericRequestContainer<byte[], byte[]> Route(int Input, int Output, eSignalType Type = eSignalType.Audio_Video)
		{
			if (Input < 0 || Input > InputCount)
			{
				ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Input));
			}
			if (Output < 0 || Output > OutputCount)
			{
				ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Output));
			}

			CheckIfPoweredOn();
			return new()
			{
				Request = System.Text.Encoding.ASCII.GetBytes($"s in {Input} av out {Output}!{lineFeed[0]}"),
				Type = eRequestType.Routing,
				Sequence = sequenceNext()
			};
		}

		public override GenericRequestContainer<byte[], byte[]> Route(int Input, IEnumerable<int> Output, eSignalType Type = eSignalType.Audio_Video)
		{
			if (Input < 0 || Input > InputCount)
			{
				ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Input));
			}
			if (Output.Any(o => o < 0 || o > OutputCount))
			{
				ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Output));
			}

			CheckIfPoweredOn();
			// All outputs go into one request as consecutive commands, each ending in CRLF. For
			// example, input 1 to outputs 2 and 3 gives "s in 1 av out 2!" then "s in 1 av out
			// 3!".
			return new()
			{
				Request = System.Text.Encoding.ASCII.GetBytes(string.Join("",
					Output.Select(o => $"s in {Input} av out {o}!{lineFeed[0]}"))),
				Type = eRequestType.Routing,
				Sequence = sequenceNext()
			};
		}

        /// <summary>
        /// Whole-map routing is refused, in line with RoutingWithDictionaryIsSupported being false.
        /// </summary>
        public override GenericRequestContainer<byte[], byte[]> Route(Dictionary<int, int> RoutingState, eSignalType Type = eSignalType.Audio_Video)
        {
            throw new NotSupportedException();
        }

        public GenericRequestContainer<byte[], byte[]> CecPower(eNodeType direction, int number, bool state)
        {
			CheckIfPoweredOn();
			// The cached display entry changes before the device answers. A direction other than
			// source or destination throws while the command text is built.
			CecPowerState.First(x => x.ConnectorNumber == number).State = state;
            return new()
            {
                Request = System.Text.Encoding.ASCII.GetBytes($"s cec {(direction == eNodeType.Destination ? "hdmi out" : direction == eNodeType.Source ? "in" : ThrowHelper.ThrowArgumentOutOfRangeException<string>(nameof(direction)))} {number} {(state ? "on" : "off")}!{lineFeed[0]}"),
				
                Type = eRequestType.Routing,
                Sequence = sequenceNext()
            };
        }

		public GenericRequestContainer<byte[], byte[]> Reboot()
		{
			return new()
			{
				Request = System.Text.Encoding.ASCII.GetBytes("s reboot!" + lineFeed[0]),
				Type = eRequestType.Reboot,
				Sequence = sequenceNext()
			};
		}

		/// <summary>
		/// SetPowerState also sets PowerState to true, so the power-on request goes out once and
		/// later calls pass straight through until the flag turns false again.
		/// </summary>
		private void CheckIfPoweredOn()
		{
			if (!PowerState)
			{
				OnSendRequestFromCommander(SetPowerState(true));
			}
		}

		public GenericRequestContainer<byte[], byte[]> SetPowerState(bool state)
		{
			// The cached flag changes before any reply arrives, and its PropertyChanged reaches
			// the outer class as a State change; a later "Power" reply overwrites it.
			PowerState = state;

			return new()
			{
				Request = System.Text.Encoding.ASCII.GetBytes($"s power {(state ? '1' : '0')}!{lineFeed[0]}"),
				Type = eRequestType.Power,
				Sequence = sequenceNext()
			};
		}

        public void HandleError(Exception ex)
		{
            _logger.LogError(ex, string.Empty);
        }

        public void Dispose()
        {
            _subscription.Dispose();
        }
    }


	/// <summary>
	/// The constructor always passes a Commander to the base, so this cast holds.
	/// </summary>
	Commander commander => (Commander)_commander;
		
	public BLXHD20CEC(MatrixMixer data, IConfigProvider configProvider, ILoggerFactory loggerFactory) : base(new Commander(data, configProvider.MatrixMixerConnectors(), loggerFactory.CreateLogger<BLXHD20CEC>()), data, configProvider, loggerFactory.CreateLogger<BLXHD20CEC>())
	{
        // Relays the Commander's PowerState changes as changes of the hidden State property.
        commander.PropertyChanged += Commander_PropertyChanged;
    }

    private void Commander_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Commander.PowerState))
        {
			OnPropertyChanged(nameof(State));
        }
    }

    /// <summary>
    /// Throws if no destination has that id, and returns the requested state after sending, not a
    /// value read back from the device.
    /// </summary>
    public async Task<bool> SetCecPowerState(string connectorId, bool state)
	{
		var c = Destinations.First(x => x.Id == connectorId);
		await _transport.SendRequest(commander.CecPower(c.Type, c.Number, state));
		return state;
	}

	public TrulyObservableCollection<IDisplayStatus> DisplayPowerState => commander.CecPowerState;

    public async Task Reboot()
    {
        await _transport.SendRequest(commander.Reboot());
    }

	public new bool State => commander.PowerState;

	public Task ToggleStandby()
	{
		return Standby(!State);
	}

	public async Task Standby(bool state)
	{
		await _transport.SendRequest(commander.SetPowerState(state));
	}
}
