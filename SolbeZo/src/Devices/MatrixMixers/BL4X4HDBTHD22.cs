/*
 * Controls a 4x4 matrix over a Telnet text session. The device class takes its line ending, login
 * delimiter and prompt from the commander, and the prompt is the configured username followed by
 * '>'. The commander formats '#video_d' commands, turning one-based inputs into the device's
 * zero-based matrix values. ParseResponse reads the poll reply line by line and turns each
 * matching output line back into a one-based input in RoutingState and a feedback event.
 */
using System.Text.RegularExpressions;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;


namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// class <c>BL4X4HDBTHD22</c> is a generic control for 4x4 HDBT Matrix Mixers
/// </summary>
[SupportedDeviceAttribute(eDeviceModels.BL4X4HDBTHD22)]
class BL4X4HDBTHD22 : GenericTelnetMatrixMixer
{
    protected override string EOL => TelnetControlCharacters.CrLf;
    /// <summary>
    /// The prompt depends on the username set in UpdateModel, so it is read from the commander
    /// rather than fixed here.
    /// </summary>
    protected override string SOL => ((Commander)_commander)!.SOL;
    protected override string LoginDelimiter => TelnetControlCharacters.Colon;

    public BL4X4HDBTHD22(MatrixMixer data, IConfigProvider configProvider, ILoggerFactory loggerFactory) :
        base(new Commander(data), data, configProvider, loggerFactory.CreateLogger<BL4X4HDBTHD22>())
    {
    }

    private class Commander : IGenericMatrixMixerCommander<TelnetRequestContainer, string, string>
    {
        // Commander
        #region Generic Commander Properties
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
        /// Copies connection details from the model and sizes the matrix from the model's
        /// DeviceTypeAttribute. RoutingState is rebuilt with outputs 1 to OutputCount all set to 0,
        /// which discards earlier feedback.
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
            username = data.Username;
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
        public bool PollAvailiable => true;
        public const string EOL = TelnetControlCharacters.CrLf;

        private string username;
        public string SOL
        {
            get => username + ">";
        }

        private readonly Regex regexRoutingState = new Regex(@"<Output(\d*) : Video matrix> \[Data=(\d*) : Input(\d*)\]");
        private Dictionary<int, int> _routingState;
        /// <summary>
        /// Arguments are output then input, so callers pass them swapped relative to the Route
        /// parameter order. The matrix value is the zero-based Data the poll reports, so callers
        /// pass the one-based input less 1.
        /// </summary>
        private const string routingPattern = "#video_d out{0} matrix={1}";
        private static readonly string[] responseSeparator = { TelnetControlCharacters.CrLf };

        public Commander(MatrixMixer data)
        {
            UpdateModel(data);
            // Fixed values for this model, set after UpdateModel has run.
            PollRate = 5000;
            QueueRate = 300;
            MaxConnections = 1;
        }

        public TelnetRequestContainer Poll()
        {
            return new TelnetRequestContainer("#video_d", EOL);
        }
        public TelnetRequestContainer Route(int input, int output, eSignalType signalType)
        {
            // Example: input 3 to output 2 sends '#video_d out2 matrix=2'.
            return new TelnetRequestContainer(string.Format(routingPattern, output, input - 1), EOL);
        }

        public TelnetRequestContainer Route(int input, IEnumerable<int> outputs, eSignalType signalType)
        {
            // Several commands are joined with a bare LF inside one request, and the CRLF
            // end-of-line is passed separately.
            return new TelnetRequestContainer(string.Join("\n", outputs.Select(o => string.Format(routingPattern, o, input - 1))), EOL);
        }

        public TelnetRequestContainer Route(Dictionary<int, int> routes, eSignalType signalType)
        {
            // Dictionary keys are outputs and values are one-based inputs, each reduced by 1 as in
            // the single route.
            return new TelnetRequestContainer(string.Join("\n", routes.Select(io => string.Format(routingPattern, io.Key, io.Value - 1))), EOL);
        }

        protected void OnFeedback(MatrixMixerRouteEventArgs args) => Feedback?.Invoke(this, args);

        public void ParseResponse(string response)
        {
            // A null, empty or whitespace reply throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(response))
            {
                ThrowHelper.ThrowArgumentNullException(nameof(response));
            }
            // The reply is split on CRLF with blank pieces dropped, and lines that do not match
            // the pattern are ignored.
            string[] Commands = response.Split(responseSeparator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in Commands)
            {
                if (regexRoutingState.IsMatch(line))
                {
                    Match match = regexRoutingState.Match(line);
                    // Group 2 is the zero-based Data value, group 1 the output, and group 3 is not
                    // used. Example: '<Output2 : Video matrix> [Data=0 : Input1]' sets output 2 to
                    // input 1. An output outside the built range is added as a new key.
                    int input = int.Parse(match.Groups[2].Value) + 1;
                    int output = int.Parse(match.Groups[1].Value);
                    RoutingState[output] = input;
                    OnFeedback(new MatrixMixerRouteEventArgs(Id, input, output, eSignalType.AudioVideo));
                }
            }
        }
    }
}
