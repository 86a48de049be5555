/*
 * Controls a 16x16 matrix over a Telnet text session whose prompt is fixed as 'Matrix-16x16>' and
 * whose end-of-line is two CRLF pairs. The commander sends 'OUT n FR m' route commands and
 * 'STATUS' polls, using one-based numbers unchanged. ParseResponse judges a reply by its first
 * line. A route echo is followed by a bracketed status line, and a STATUS echo is followed by a
 * table whose rows give each output's input. Both paths update RoutingState and raise Feedback,
 * and a first line matching neither is ignored.
 */
using System;
using System.Text.RegularExpressions;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// class <c>BLMODPROHD201616</c> is a generic control for 16x16 HDBT Matrix Mixers
/// </summary>
[SupportedDeviceAttribute(eDeviceModels.BLMODPROHD201616)]
class BLMODPROHD201616 : GenericTelnetMatrixMixer
{
    public BLMODPROHD201616(MatrixMixer data, IConfigProvider configProvider, ILoggerFactory loggerFactory) :
        base(new Commander(data), data, configProvider, loggerFactory.CreateLogger<BLMODPROHD201616>())
    {
    }

    /// <summary>
    /// The device class reads the commander's static prompt and line ending.
    /// </summary>
    protected override string EOL => Commander.EOL;
    protected override string SOL => Commander.SOL;
    protected override string LoginDelimiter => TelnetControlCharacters.Colon;
    public class Commander : IGenericMatrixMixerCommander<TelnetRequestContainer, string, string>
    {
        // Commander
        #region Generic Commander Properties
        public bool PollAvailiable => true;
        public string Id { get; private set; }
        public Dictionary<int, int> RoutingState { get => _routingState; }
        public string IP { get; private set; }
        public int Port { get; private set; }
        public int PollRate { get; private set; }
        public ushort QueueRate { get; private set; }
        public eDeviceModels Model { get; private set; }
        public int InputCount { get; private set; }
        public int OutputCount { get; private set; }
        public ushort MaxConnections { get; private set; }
        public bool RoutingWithArrayIsSupported => true;
        public bool RoutingWithDictionaryIsSupported => true;
        #endregion
        #region Generic Commander Methods
        public event EventHandler<MatrixMixerRouteEventArgs>? Feedback;
        public event SendFromCommander<TelnetRequestContainer, string, string>? SendRequestFromCommander;
        /// <summary>
        /// Copies connection details, takes the input and output counts from the model's
        /// DeviceTypeAttribute, and rebuilds RoutingState with outputs 1 to OutputCount set to 0.
        /// </summary>
        public void UpdateModel(IMatrixMixer data)
        {
            if (data is null)
            {
                ThrowHelper.ThrowArgumentNullException(nameof(data));
            }
            Model = data.DeviceModel;
            Id = data.Id;
            IP = data.Hostname;
            Port = data.Port;
            DeviceTypeAttribute devAttr = Model.GetAttributeOfType<DeviceTypeAttribute>();
            InputCount = devAttr.InputCount;
            OutputCount = devAttr.OutputCount;
            _routingState = new Dictionary<int, int>();
            for (int i = 1; i <= OutputCount; i++)
            {
                _routingState.Add(i, 0);
            }
        }
        #endregion
        /// <summary>
        /// The end-of-line passed with every request is two CRLF pairs.
        /// </summary>
        public static readonly string EOL = TelnetControlCharacters.CrLf + TelnetControlCharacters.CrLf;
        public static readonly string SOL = "Matrix-16x16>";
        private static readonly string[] responseSeparator = { TelnetControlCharacters.CrLf };

        private readonly Regex regexRoutingEcho = new Regex(@"OUT (\d*) FR (\d*)");
        /// <summary>
        /// The '.' matches any character, not only a period.
        /// </summary>
        private readonly Regex regexRoutingState = new Regex(@"Set output (\d*) connect from input (\d*).");
        /// <summary>
        /// Poll table row: an output number, a tab and five spaces, then the input number; anything
        /// after is ignored.
        /// </summary>
        private readonly Regex regexRoutingStateInPoll = new Regex(@"(\d*)\t     (\d*)(.*)");
        private readonly Regex regexResponseStatusCode = new Regex(@"\[(\w*)\](.*)");
        /// <summary>
        /// Anchored, so the first line must be exactly STATUS.
        /// </summary>
        private readonly Regex regexPollEcho = new Regex(@"^STATUS$");

        private Dictionary<int, int> _routingState;
        public Commander(MatrixMixer data)
        {
            UpdateModel(data);
            // Fixed values set after UpdateModel has run.
            PollRate = 5000;
            QueueRate = 300;
            MaxConnections = 1;
        }

        public TelnetRequestContainer Poll()
        {
            return new TelnetRequestContainer("STATUS", EOL);
        }
        public TelnetRequestContainer Route(int input, int output, eSignalType signalType)
        {
            // Example: input 5 to output 3 sends 'OUT 3 FR 5', with no zero-based adjustment.
            return new TelnetRequestContainer($"OUT {output} FR {input}", EOL);
        }

        public TelnetRequestContainer Route(int input, IEnumerable<int> outputs, eSignalType signalType)
        {
            // Multiple commands share one request, joined by LF.
            return new TelnetRequestContainer(string.Join("\n", outputs.Select(o => $"OUT {o} FR {input}")), EOL);
        }

        public TelnetRequestContainer Route(Dictionary<int, int> routes, eSignalType signalType)
        {
            return new TelnetRequestContainer(string.Join("\n", routes.Select(io => $"OUT {io.Key} FR {io.Value}")), EOL);
        }

        protected void OnFeedback(MatrixMixerRouteEventArgs args) => Feedback?.Invoke(this, args);

        public void ParseResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                ThrowHelper.ThrowArgumentNullException(nameof(response));
            }
            // Blank pieces are dropped, so Commands[0] is the first non-empty line; the guard
            // above leaves at least one.
            string[] Commands = response.Split(responseSeparator, StringSplitOptions.RemoveEmptyEntries);
            string firstLine = Commands[0];
            // The route echo is tested first and is unanchored, so 'OUT n FR m' anywhere in the
            // first line selects this path.
            if (regexRoutingEcho.IsMatch(firstLine))
            {
                // A route reply needs a second line shaped '[STATUS] text'. Commands[1] throws
                // IndexOutOfRangeException when the reply has only one line.
                Match secondLine = regexResponseStatusCode.Match(Commands[1]);
                switch (secondLine.Groups[1].Value)
                {
                    // An ERROR status leaves RoutingState unchanged and raises no feedback.
                    case "ERROR":
                        break;
                    case "SUCCESS":
                        // The text after the status carries the route. Example: '[SUCCESS] Set
                        // output 3 connect from input 5.' sets output 3 to input 5.
                        Match routeMatch = regexRoutingState.Match(secondLine.Groups[2].Value);
                        int input = int.Parse(routeMatch.Groups[2].Value);
                        int output = int.Parse(routeMatch.Groups[1].Value);
                        RoutingState[output] = input;
                        OnFeedback(new MatrixMixerRouteEventArgs(Id, input, output, eSignalType.AudioVideo));
                        break;
                    default:
                        // Any other status word throws, so an unexpected reply reaches the caller
                        // as an exception.
                        ThrowHelper.ThrowArgumentOutOfRangeException("status", secondLine.Groups[1].Value, "Status code not recognized!");
                        break;
                }
            }
            else if (regexPollEcho.IsMatch(firstLine))
            {
                // Rows are read from split line 24 on, one per output (24 to 39 for 16 outputs);
                // a shorter reply yields the rows it has.
                for (int i = 24; i < 24 + OutputCount && i < Commands.Length; i++)
                {
                    // Rows that do not match the table pattern are skipped. Example: a row of '3',
                    // a tab, five spaces and '7' sets output 3 to input 7.
                    if (regexRoutingStateInPoll.IsMatch(Commands[i]))
                    {
                        Match line = regexRoutingStateInPoll.Match(Commands[i]);

                        int input = int.Parse(line.Groups[2].Value);
                        int output = int.Parse(line.Groups[1].Value);
                        RoutingState[output] = input;
                        OnFeedback(new MatrixMixerRouteEventArgs(Id, input, output, eSignalType.AudioVideo));
                    }
                }
            }
        }
    }
}
