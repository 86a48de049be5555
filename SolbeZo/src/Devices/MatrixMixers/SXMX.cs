/*
 * Drives a matrix mixer through plain HTTP GET requests and keeps a local copy of its video
 * routing. UpdateFromModel, also run by the constructor, stops polling, sizes the routing array
 * from the model's device attribute, and builds a new Commander and HttpClient before starting a 5
 * second poll timer. Each poll fetches the device state, has Commander parse it into zero-based
 * inputs per output, and raises feedback for each output that changed. Routing sends one request
 * per output and polls after it until the state agrees or ten tries pass; errors are logged, not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolbeZo.Shared;
using SolbeZo.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Datasync.Client;
using SolbeZo.Helpers;
using System.Text.RegularExpressions;
using System.Net.Http;
using SolbeZo.Data;
using CommunityToolkit.Diagnostics;
using SolbeZo.Extensions;
using System.Timers;
using SolbeZo.Services;


namespace SolbeZo.Devices.MatrixMixers
{
    [SupportedDevice( eDeviceModels.SXMX0404, eDeviceModels.SXMX0808)]
    class SXMX : GenericMatrixMixer
    {
        private HttpClient _client;
        private readonly IHttpServiceBuilder _httpServiceBuilder;
        private Commander _commander;
        private System.Timers.Timer pollTimer;
        private int[] _routingState;
        private readonly object pollLock = new object();

        private ICloudTable<InputOutputPair> _inputOutputPairs;

        /// <summary>
        /// _routingState is zero-based with index = output and value = input. Example:
        /// _routingState[0]=2 maps destination 1 to source 3. A number with no stored connector is
        /// left out.
        /// </summary>
        public override IReadOnlyDictionary<Connector, Connector> RoutingState => MapRoutes(_routingState.Select((value, index) => KeyValuePair.Create(index + 1, value + 1)));

        public SXMX(MatrixMixer data, IConfigProvider configProvider,IHttpServiceBuilder httpServiceBuilder, ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<SXMX>(), configProvider)
        {

            Guard.IsNotNull(httpServiceBuilder, nameof(httpServiceBuilder));


            Guard.IsNotNull(configProvider, nameof(configProvider));

            this._httpServiceBuilder = httpServiceBuilder;

            // Preset routes are read from this table each time Route(RoutingPreset) runs.
            _inputOutputPairs = configProvider.MatrixMixersPresetInputOutputPairs();

            // Builds the commander, client and routing array and starts polling, so a newly
            // constructed mixer is already polling.
            UpdateFromModel(data);
        }

        private async Task<string> httpGet(string url)
        {
            try
            {
                // Any non-null response resets the failure count, whatever its HTTP status code.
                var response = await _client.GetAsync(url);
                if (response != null)
                {
                    failedCount = 0;
                    var content = await response.Content.ReadAsStringAsync();
                    if (content != null)
                    {
                        return content;
                    }
                    failedCount++;
                    return string.Empty;

                }
                else
                {
                    failedCount++;
                    return string.Empty;
                }

            } catch (Exception e)
            {
                // The error is logged at debug level, counted, and thrown again to the caller.
                _logger.LogDebug(e.Message);
                failedCount++;
                throw e;
            }
        }

        public override Task Enable(CancellationToken ct = default(CancellationToken))
        {
            return Task.Run(enable, ct);
        }

        private void enable()
        {
            // Does nothing when already enabled or before a client exists, so repeated calls never
            // add a second timer.
            if (!Enabled && _client != null)
            {
                failedCount = 0;
                Enabled = true;
                pollTimer = new System.Timers.Timer();
                pollTimer.Elapsed += new ElapsedEventHandler(PollOnTimer);
                // Polls every 5000 ms; each tick starts Poll without awaiting it, so a slow reply
                // can overlap the next tick.
                pollTimer.Interval = 5000;
                pollTimer.Enabled = true;
            }
        }

        public override Task Disable()
        {
            return Task.Run(disable);
        }

        private void disable()
        {
            if (Enabled && _client != null)
            {
                Enabled = false;
                pollTimer.Enabled = false;
                pollTimer.Dispose();
                // Cancels requests still in flight, so a pending poll or route ends early.
                _client.CancelPendingRequests();
            }
        }
     

        private void PollOnTimer(Object source, ElapsedEventArgs e)
        {
            Poll().FireAndForgetSafeAsync(this);
        }

        public override async Task Poll()
        {
            try
            {
                var url = _commander.PollURL;
                var response = await httpGet(url);

                // An empty reply or the literal text none leaves routing and Online untouched.
                if (!String.IsNullOrEmpty(response) && response != "none")
                {
                    var newrouting = _commander.ParseVideoRouting(response);

                    // Only entries that differ raise feedback, with the zero-based values turned
                    // into 1-based numbers. Example: newrouting[1] = 0 reports input 1 on output
                    // 2.
                    if (newrouting != null && !newrouting.Equals(_routingState))
                    {
                        for (int i = 0; i < newrouting.Length; i++)
                        {
                            if (_routingState[i] != newrouting[i])
                            {
                                _routingState[i] = newrouting[i];

                                OnFeedback(new MatrixMixerRouteEventArgs(Id, newrouting[i] + 1, i + 1, eSignalType.Video));
                            }

                        }
                    }
                    Online = true;
                }

            }
            catch (Exception e)
            {
                // Failures are counted and logged, never thrown, so a caller such as Route sees an
                // unchanged state rather than an error.
                failedCount++;
                _logger.LogDebug(e, "Poll failed");
            }
        }

        public override async Task Route(RoutingPreset Preset)
        {

       


            // Only the enabled pairs of this preset are routed, one after another, each waiting
            // for its route to finish.
            await foreach (var pair in _inputOutputPairs.GetItems(x => x.PresetId == Preset.Id && x.Enabled))
            {
                await Route(eSignalType.Video, pair.Input, pair.Output).ConfigureAwait(false);
            };


        }

        public override Task Route(eSignalType Type, Connector In, Connector Out)
        {
            return Route(Type, In.Number, Out.Number);
        }

        public override Task Route(eSignalType Type, Connector In, params Connector[] Out)
        {
            return Route(Type, In.Number, Out.Select(x => x.Number).ToArray());
        }

        public async Task Route(eSignalType Type, int In, params int[] Out)
        {
            // An empty output list throws before the try block, so unlike the errors below it
            // reaches the caller.
            Guard.IsNotEmpty(Out, nameof(Out));

            try
            {
                // Starts polling first if the mixer was disabled.
                await Enable();

                // Outputs are 1-based, and the largest must not exceed Data.OutputCount; an
                // out-of-range list throws inside the try and is only logged.
                if (Out.Max() <= Data.OutputCount)
                {
                    foreach (var Output in Out)
                    {
                        int attempts = 0;
                        // Each output is sent and polled repeatedly until the polled state shows
                        // the requested input, at most 10 times: a device that answers but does
                        // not switch is given up on like one that fails.
                        do
                        {
                            var route = _commander.Route(In, Output);
                            try
                            {
                                await httpGet(route);
                            } catch (Exception e)
                            {
                                // A failed send is written to the console and the loop polls
                                // anyway, so the try still counts as an attempt.
                                System.Console.WriteLine(e);
                            }
                            await Poll();
                        } while (_routingState[Output - 1] != In - 1 && ++attempts < 10);
                    }

                    return;
                }
                else
                {
                    ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Out));
                }
            }

            catch (Exception e)
            {
                // Out-of-range outputs and any other error end up here and are logged, so the
                // returned task completes normally.
                _logger.LogError(e, "");
            }
            return;
        }

        public override void UpdateFromModel(MatrixMixer data)
        {
            base.UpdateFromModel(data);
            // Stops the old timer before the array, commander and client are replaced; enable at
            // the end starts a new one.
            disable();

            // The output count is read from the DeviceTypeAttribute for Data.DeviceModel, not from
            // the data record.
            var deviceType = EnumHelper.GetAttributeOfType<DeviceTypeAttribute>(Data.DeviceModel);

            _routingState = new int[deviceType.OutputCount];
            _commander = new Commander(data.Hostname, Data.Port, deviceType.OutputCount, _logger);

            _client = _httpServiceBuilder.Build(1, new LoggingHandler(_logger, (string.Empty)));
            // Sends the Connection: close header, so the server closes the connection after each
            // response.
            _client.DefaultRequestHeaders.ConnectionClose = true;
            enable();
        }

        class Commander
        {
            private string _url = string.Empty;

            private int _outputCount;

            private Random random = new Random();

            private readonly ILogger _logger;

            public Commander(string IP, int port, int outputCount, ILogger logger)
            {
                // Base address for every request, ending in a slash.
                _url = $"http://{IP}:{port}/";
                _outputCount = outputCount;
                this._logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger>(nameof(logger));
            }


            public string URL => _url;

            /// <summary>
            /// Each call appends a fresh random fraction, so no two poll URLs are alike.
            /// </summary>
            public string PollURL => URL + $"AutoGetAllData={random.NextDouble():F17}";

            public string Route(int Input, int Output)
             => URL + $"@PORT{Output}={Input}.{random.NextDouble():F17}";

            /// <summary>
            /// Repeats the character whose code is Input once per output and, unlike Route, returns
            /// no base URL.
            /// </summary>
            public string RouteAll(uint Input)
            => $"@PORTAll={new String((char)Input, _outputCount)}.{random.NextDouble():F17}";

            public int[] ParseVideoRouting(string response)
            {
                int[] SourcesArray = null;

                try
                {

                    var parts = splitResponse(response);

                    // The first two characters of the first field pick the format: "0E" carries
                    // routing; "52", any other reply and one that fails to parse give null, so Poll
                    // ignores it.
                    if (parts[0].Substring(0, 2) == "0E")
                    {
                        // The routing follows 6 + outputCount header fields. Example: with 4
                        // outputs, fields 10 to 13 are parsed.
                        SourcesArray = Array.ConvertAll(parts.SubArray(6 + this._outputCount, _outputCount), int.Parse);
                    }
                    else if (parts[0].Substring(0, 2) == "52")
                    {
                        return null;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Coudn't parse response", response);

                }
                return SourcesArray;
            }

            /// <summary>
            /// Splits a response string on '&' into an array of strings
            /// </summary>
            private string[] splitResponse(string response)
            {
                try
                {
                    // A field is either a double-quoted string, where two quotes stand for one and
                    // & may appear inside, or any run of characters up to the next &. Example:
                    // 0E&a&b gives 0E, a and b.
                    var fieldRegex = new Regex(@"(?:^|&)(""(?:[^""]+|"""")*""|[^&]*)", RegexOptions.Compiled);
                    var strArray = new List<string>();
                    string val = null;

                    foreach (Match match in fieldRegex.Matches(response))
                    {
                        val = match.Value;
                        if (val.Length == 0)
                            strArray.Add("");
                        // Every match after the first still starts with its separator, which is
                        // trimmed off here.
                        strArray.Add(val.TrimStart('&'));
                    }

                    return strArray.ToArray();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "splitResponse failed", response);
                    // A failure yields an empty array, so the parts[0] access in ParseVideoRouting
                    // throws and is logged there.
                    return new string[] { };
                }
            }



        }
    }
}
