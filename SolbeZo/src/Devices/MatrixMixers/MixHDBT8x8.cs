/*
 * Drives an HTTP-controlled matrix switch through a nested commander, which the constructor builds
 * and hands to the generic HTTP mixer base. The commander keeps a cached map from output number to
 * input number, sized from the model's attribute. It builds each request together with the closure
 * that handles its reply. Polls send a GET whose reply is split into tokens and turned into
 * feedback. Route requests POST the whole cached map merged with the requested changes.
 * SendFeedback raises an event for each output whose input differs from the cache, then writes the
 * new value into the cache.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SolbeZo.Devices.MatrixMixers
{
    [SupportedDevice(eDeviceModels.ZCSE_808)]
    internal class MixHDBT8x8 : GenericHttpMatrixMixer
    {
        /// <summary>
        /// The same device record feeds both the commander and the base, so address and counts come
        /// from one source.
        /// </summary>
        public MixHDBT8x8(IHttpServiceBuilder httpServiceBuilder, MatrixMixer Data, IConfigProvider configProvider, ILoggerFactory loggerFactory) :
            base(httpServiceBuilder, new Commander(Data, loggerFactory.CreateLogger<Commander>()), Data, configProvider, loggerFactory.CreateLogger<MixHDBT8x8>()) { }

        private class Commander : IGenericMatrixMixerCommander<GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>, HttpRequestMessage, HttpResponseMessage>, IGenericMatrixMixerCommander, ICommanderBase<GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>, HttpRequestMessage, HttpResponseMessage>
        {
            private readonly ILogger _logger;

            public Commander(MatrixMixer data, ILogger logger)
            {
                // A null logger raises ArgumentException here rather than failing later inside a
                // reply handler.
                _logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger>(nameof(logger));
                // UpdateModel has to run before the rates are set, because it fills the counts and
                // the routing cache that routing and parsing read.
                this.UpdateModel(data);
                PollRate = 5000;
                QueueRate = 300;
                MaxConnections = 1;
            }

            public void UpdateModel(IMatrixMixer data)
            {
                this.Model = data.DeviceModel;
                this.Id = data.Id;
                this.IP = data.Hostname;
                this.Port = data.Port;
                this.UriBase = new Uri($"http://{IP}:{Port}/");

                // The input and output counts come from the DeviceTypeAttribute on the model enum
                // value, not from the device record.
                var modelAttribute = Model.GetAttributeOfType<DeviceTypeAttribute>();
                InputCount = modelAttribute.InputCount;
                OutputCount = modelAttribute.OutputCount;
                routingState = new Dictionary<int, int>();
                for (int i = 1; i <= OutputCount; i++)
                {
                    routingState.Add(i, 0);
                }
            }

            public event EventHandler<MatrixMixerRouteEventArgs> Feedback;

            /// <summary>
            /// Keys are outputs and values are inputs. For example, with cache {1:0, 2:4} and
            /// newRoutes {1:3, 2:4}, one event fires (output 1, input 3) and the cache becomes
            /// {1:3, 2:4}.
            /// </summary>
            private void SendFeedback(Dictionary<int, int> newRoutes)
            {
                foreach (var route in newRoutes)
                {
                    if ((route.Key > 0 && !routingState.ContainsKey(route.Key)) || routingState[route.Key] != route.Value)
                    {
                        Feedback?.Invoke(this, new MatrixMixerRouteEventArgs(Id, route.Value, route.Key, eSignalType.Audio | eSignalType.Video));
                        routingState[route.Key] = route.Value;
                    }
                }
            }

            public string Id { get; private set; }

            private Dictionary<int, int> routingState;
            /// <summary>
            /// Returns the cache dictionary itself, so anything written through it, including by
            /// Route, changes the cached state directly.
            /// </summary>
            public Dictionary<int, int> RoutingState => routingState;
            public string IP { get; private set; }
            public int Port { get; private set; }

            public int PollRate { get; private set; }

            public ushort QueueRate { get; private set; }

            public Uri UriBase { get; private set; }

            public event SendFromCommander<GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>, HttpRequestMessage, HttpResponseMessage> SendRequestFromCommander;

            public eDeviceModels Model { get; private set; }
            public int InputCount { get; private set; }
            public int OutputCount { get; private set; }

            public ushort MaxConnections { get; private set; }

            public bool PollAvailiable => true;

            /// <summary>
            /// Replies are handled by the ParseResponseAction closures built in Poll and Route, not
            /// by this method.
            /// </summary>
            public void ParseResponse(HttpResponseMessage response)
            {
                throw new NotSupportedException();
            }

            public GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> Poll()
            {
                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Get,
                };
                // Asks the server to close the connection after each response.
                request.Headers.ConnectionClose = true;
                // The path is "all_dat.get" followed by the local time, in the form weekday,
                // month, day, year and time with a trailing space, then a fixed time zone text.
                var date = DateTime.Now.ToString("ddd MMM dd yyyy HH:mm:ss ");
                var tz = "GMT+0000 (Coordinated Universal Time)";
                var target = $"all_dat.get{date}{tz}";
                request.RequestUri = new Uri(UriBase, target);

                return new GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>
                {
                    Request = request,
                    Type = eRequestType.Poll,
                    Arg = null,

                    ParseResponseAction = async (response, reqArgs) =>
                    {
                        // A non-success status throws HttpRequestException, so such replies are
                        // never parsed.
                        response.EnsureSuccessStatusCode();
                        string responseText = await response.Content.ReadAsStringAsync();
                        if (!string.IsNullOrEmpty(responseText))
                        {
                            // A body of "none" counts as success and leaves the cache and feedback
                            // untouched.
                            if (responseText == "none")
                                return true;
                            ParseResponse(responseText);
                            return true;
                        }
                        // An empty body reports the poll as failed.
                        return false;
                    }
                };
            }

            public GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> Route(int In, IEnumerable<int> Outs, eSignalType Type = eSignalType.All)
            {
                // An empty Outs makes Max throw InvalidOperationException before any range check.
                if (Outs.Max() > OutputCount || Outs.Min() < 1)
                    ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Outs));
                if (In < 1 || In > InputCount)
                    ThrowHelper.ThrowArgumentOutOfRangeException(nameof(In));

                // Each output maps to the same input, and duplicate outputs make ToDictionary
                // throw ArgumentException.
                return Route(Outs.ToDictionary(x => x, y => In), Type);
            }

            public GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> Route(int In, int Out, eSignalType Type = eSignalType.All)
            {
                if (Out > OutputCount || Out < 1)
                    ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Out));
                if (In < 1 || In > InputCount)
                    ThrowHelper.ThrowArgumentOutOfRangeException(nameof(In));

                return Route(new Dictionary<int, int>() { { Out, In } }, eSignalType.All);
            }

            public bool RoutingWithArrayIsSupported => true;

            public bool RoutingWithDictionaryIsSupported => true;

            /// <summary>
            /// Keys are outputs and values are inputs. This overload does no range checking of its
            /// own.
            /// </summary>
            public GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> Route(Dictionary<int, int> newRoutes, eSignalType Type = eSignalType.All)
            {
                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(UriBase, "video_out_sel.set"),
                    Content = new StringContent(""),
                };
                request.Headers.ConnectionClose = true;

                //Include the other outputs as the gear resets the routing state fully on every request
                var routesToSend = RoutingState;
                // routesToSend is the cache dictionary, so the requested routes are written into
                // the cached state when the request is built, before any reply arrives.
                newRoutes.ToList().ForEach(x => routesToSend[x.Key] = x.Value);

                // For example, cache {1:0, 2:3} with request {1:5} gives "v_o1=5&v_o2=3". With no
                // request for output 1 it gives "v_o1=1&v_o2=3".
                var postString = string.Join("&", routesToSend.Select(x => $"v_o{x.Key}={(x.Value == 0 ? 1 : x.Value)}")); //Convert route 0 to 1
                var content = new StringContent(postString);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/x-www-form-urlencoded");
                request.Content = content;

                var repeatCount = 0;

                // Arg carries the posted map so the reply handler can compare it against the
                // cache.
                return new GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>()
                {
                    Request = request,
                    Type = eRequestType.Route,
                    Arg = routesToSend,

                    ParseResponseAction = async (resp, req) =>
                    {
                        resp.EnsureSuccessStatusCode();
                        // If Arg is not a Dictionary<int,int>, the route is reported as failed and
                        // no feedback is sent.
                        if (!(req.Arg is Dictionary<int, int> sentRoutes))
                            return false;
                        SendFeedback(sentRoutes);
                        return true;
                    },

                    RepeatCount = repeatCount,
                };
            }

            /// <summary>
            /// For example, with OutputCount 3, "v_sw&amp;2&amp;1&amp;4" becomes {1:2, 2:1, 3:4}.
            /// Any other first token yields an empty map, so no feedback fires.
            /// </summary>
            private void ParseResponse(string response)
            {
                var routing = new Dictionary<int, int>(OutputCount);
                try
                {
                    var resp = splitResponse(response);
                    // A reply with no non-empty tokens makes resp[0] throw, which the catch below
                    // logs.
                    if (resp[0] == "v_sw")
                    {
                        var currentRoutes = resp.SubArray(1, OutputCount).Select(x => int.Parse(x));
                        for (int i = 0; i < OutputCount; i++)
                        {
                            // Parsing is lazy, so a bad number or too few tokens throws here, and
                            // the entries already added are kept.
                            routing.Add(i + 1, currentRoutes.ElementAt(i));
                        }
                    }
                }
                catch (Exception e)
                {
                    // After logging, execution still reaches SendFeedback with whatever entries
                    // were collected, possibly none.
                    _logger.LogError(e, "Coudn't parse response", response);
                }
                SendFeedback(routing);
            }

            private string[] splitResponse(string response)
            {
                try
                {
                    // Both separators split the text and empty pieces are dropped, so "v_sw&2&&3@"
                    // gives ["v_sw", "2", "3"].
                    return response.Split(new string[] { "&", "@" }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Coudn't parse response", response);
                    return new string[0];
                }
            }
        }
    }
}
