/*
 * Drives a video matrix switcher over HTTP through a private commander that builds request
 * containers for the generic HTTP mixer. Poll sends a GET and splits the reply into chunks. It
 * parses them into an output-to-input table, raises that table as Feedback and stores it when
 * accepted. Route always posts the whole table, the current state with the requested changes laid
 * over it, and remembers that table with a timestamp. For a minute after a route, a poll that
 * disagrees with the remembered table causes a re-send and no feedback.
 */
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace SolbeZo.Devices.MatrixMixers;

[SupportedDevice(eDeviceModels.HDBTHD20)]
internal class HDBTHD20 : GenericHttpMatrixMixer
{
	public HDBTHD20(Abstractions.IHttpServiceBuilder httpServiceBuilder, Data.MatrixMixer Data, Abstractions.IConfigProvider configProvider, ILoggerFactory loggerFactory) : base(httpServiceBuilder, new Commander(Data, loggerFactory.CreateLogger<HDBTHD20>()), Data, configProvider, loggerFactory.CreateLogger<HDBTHD20>())
	{

	}

	private class Commander : IGenericMatrixMixerCommander<Transports.GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>, HttpRequestMessage, HttpResponseMessage>
	{
		private readonly ILogger _logger;
		/// <summary>
		/// Maps output number to input number, keyed 1..OutputCount and set to input 0 by
		/// UpdateModel. Route copies it as the base of every table it sends.
		/// </summary>
		private Dictionary<int, int> _routingState;

		public bool PollAvailiable => true;
		public event EventHandler<MatrixMixerRouteEventArgs> Feedback;

		private void SendFeedback(Dictionary<int, int> newRoutes)
		{
			// Keys of 0 or below are skipped. Each handler runs before _routingState holds the new
			// input, so reading RoutingState inside a handler still gives the old value.
			foreach (var route in newRoutes.Where(x => x.Key > 0))
			{
				Feedback?.Invoke(this, new MatrixMixerRouteEventArgs(Id, route.Value, route.Key, Shared.eSignalType.Video));
				_routingState[route.Key] = route.Value;
			}
		}


		#region ICommanderBase
		public string Id { get; private set; }
		public Dictionary<int, int> RoutingState => _routingState;
		public string IP { get; private set; }
		public int Port { get; private set; }
		public int PollRate { get; private set; }
		public ushort QueueRate { get; private set; }
		public Uri UriBase { get; private set; }
		public eDeviceModels Model { get; private set; }
		public int InputCount { get; private set; }
		public int OutputCount { get; private set; }
		public ushort MaxConnections { get; private set; }
		public bool RoutingWithArrayIsSupported => true;
		public bool RoutingWithDictionaryIsSupported => true;

		/// <summary>
		/// Re-reads identity and address, takes the input and output counts from the model's
		/// DeviceTypeAttribute and rebuilds the routing state, so any known routes are lost. Null
		/// data throws ArgumentNullException.
		/// </summary>
		public void UpdateModel(Abstractions.IMatrixMixer data)
		{
			if (data is null)
			{
				ThrowHelper.ThrowArgumentNullException(nameof(data));
			}
			Model = data.DeviceModel;
			Id = data.Id;
			IP = data.Hostname;
			Port = data.Port;
			UriBase = new Uri($"http://{IP}:{Port}/");

			var attr = EnumHelper.GetAttributeOfType<DeviceTypeAttribute>(Model);
			InputCount = attr.InputCount;
			OutputCount = attr.OutputCount;
			_routingState = new Dictionary<int, int>(OutputCount);
			for (int i = 1; i <= OutputCount; i++)
			{
				_routingState.Add(i, 0);
			}
		}
		#endregion

		public Commander(SolbeZo.Data.MatrixMixer data, ILogger logger)
		{
			// A null logger throws ArgumentException. UpdateModel runs next so the counts exist
			// before any routing call.
			_logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger>(nameof(logger));
			UpdateModel(data);
			PollRate = 5000;
			QueueRate = 300;
			MaxConnections = 1;
		}

		private static readonly Regex oRegex = new("(VO:)([\\d]+)", RegexOptions.Compiled);
		private static readonly Regex iRegex = new("(IN:)([&\\d]+)", RegexOptions.Compiled);
		/// <summary>
		/// Holds the last full table built by Route and when it was built. It starts empty, which
		/// CheckRecentRoute treats as nothing to enforce.
		/// </summary>
		private (DateTime, Dictionary<int, int>) recentRoutes = (System.DateTime.Now, new());

		public Transports.GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> Poll()
		{
			var request = new HttpRequestMessage()
			{
				Method = HttpMethod.Get
			};
			// Milliseconds since 1970, taken from local time and appended as a whole number, so
			// each poll URL differs.
			var ts = (DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds;
			var relativePath = $"all_dat.get{ts:0}";

			request.RequestUri = new Uri(UriBase, relativePath);
			return new Transports.GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>()
			{
				Request = request,
				Type = Transports.eRequestType.Poll,
				Arg = null,
				ParseResponseAction = async (response, reqArgs) =>
				{
					response.EnsureSuccessStatusCode();
					var result = await response.Content.ReadAsStringAsync();
					if (!string.IsNullOrEmpty(result) && result is not null)
					{
						var arrResponse = splitResponse(result);
						var newRoutes = ParseVideoRouting(arrResponse);
						// False means a recent route was re-sent instead, so the polled table is
						// neither fed back nor stored.
						var upToDate = CheckRecentRoute(newRoutes);
						if (upToDate)
						{
							SendFeedback(newRoutes);
						}
						return upToDate;
					}
					return false;
				}
			};
		}

		public Transports.GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> Route(int In, IEnumerable<int> Outs, Shared.eSignalType Type = Shared.eSignalType.Video)
		{
			// Outs.Max() throws on an empty sequence and ToDictionary throws on a repeated output.
			// Only upper bounds are checked.
			if (Outs.Max() <= OutputCount && In <= InputCount)
			{
				return Route(Outs.ToDictionary(x => x, y => In), Type);
			}
			else
			{
				ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Outs));
				return null;
			}
		}

		public Transports.GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> Route(int In, int Out, Shared.eSignalType Type = Shared.eSignalType.Video)
		{
			// Only the output is range-checked here.
			if (Out <= OutputCount)
			{
				return Route(new(){
					{Out, In}
				}, Shared.eSignalType.Video);
			}
			else
			{
				ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Out));
				return null;
			}
		}

		public Transports.GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> Route(Dictionary<int, int> newRoutes, Shared.eSignalType Type = Shared.eSignalType.Video)
		{
			// We use the current route as we don't want to second guess what it's supposed to be
			var updatedRouting = new Dictionary<int, int>(RoutingState);
			foreach (var route in newRoutes)
			{
				updatedRouting[route.Key] = route.Value;
			}
			// Every output is written, not just the changed ones. With state {1:2, 2:3} and
			// newRoutes {2:1}, the body is "#video_d out1 matrix=2#video_d out2 matrix=1".
			var content = new StringContent(string.Join("", updatedRouting.Select(x => $"#video_d out{x.Key} matrix={x.Value}")));
			content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/plain;charset=UTF-8");
			var request = new HttpRequestMessage()
			{
				Method = HttpMethod.Post,
				RequestUri = new Uri(UriBase, "video.set"),
				Content = content,
			};
			// Recorded as soon as the request is built, so polls answered within the next minute
			// are checked against this full table.
			AddRecentRoute(updatedRouting);
			var repeatCount = 0;
			if (DeviceInfo.Platform == DevicePlatform.iOS) repeatCount = 3;
			return new Transports.GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>()
			{
				Request = request,
				Type = Transports.eRequestType.SingleRoute,
				Arg = updatedRouting,
				ParseResponseAction = async (resp, req) =>
				{
					resp.EnsureSuccessStatusCode();
					// Arg carries the full table built above. On success it becomes the feedback
					// and the new routing state without waiting for a poll.
					if (req.Arg is not Dictionary<int, int> rtg) return false;
					SendFeedback(rtg);
					return true;
				},
				RepeatCount = repeatCount
			};
		}

		private void AddRecentRoute(Dictionary<int, int> routes)
		{
			recentRoutes = (System.DateTime.Now, routes);
		}

		private bool CheckRecentRoute(Dictionary<int, int> routes)
		{
			var (RouteDateTime, RoutingDictionary) = recentRoutes;

			// All three conditions must hold: the table is under a minute old, it is non-empty,
			// and it differs from the polled one. For example, a poll five seconds after a route
			// that still shows the old input triggers a re-send and returns false. After a minute,
			// a differing polled table is accepted.
			if (DateTime.Now.Subtract(RouteDateTime).TotalMinutes < 1 && RoutingDictionary.Any() && !CompareDictionaries.HaveSameEntries(RoutingDictionary, routes))
			{
				// The re-send goes through Route, which records the table again; the original
				// timestamp is kept, so re-sends stop a minute after the first send.
				SendRequestFromCommander(Route(RoutingDictionary));
				recentRoutes = (RouteDateTime, recentRoutes.Item2);
				return false;
			}
			return true;
		}

		public Dictionary<int, int> ParseVideoRouting(IEnumerable<string> response)
		{
			var routingDictionary = new Dictionary<int, int>(OutputCount);

			try
			{
				// Only chunks that begin with VO: are read. A later chunk for the same output
				// overwrites an earlier one.
				var router = from s in response where s.StartsWith("VO:") select s;
				foreach (var chunk in router)
				{
					var oMatch = oRegex.Match(chunk);
					var iMatch = iRegex.Match(chunk);

					if (oMatch.Success && iMatch.Success)
					{
						// For a chunk "VO:3 IN:1", the matches are "VO:3" and "IN:1", and
						// Substring(3) leaves "3" and "1". That gives output 3 routed from input
						// 1.
						var o = oMatch.Value.Substring(3);
						var i = iMatch.Value.Substring(3);
						var output = int.Parse(o);
						var input = int.Parse(i);

						routingDictionary[output] = input;
					}
				}
			}
			catch (Exception ex)
			{
				// Any parse failure is logged, and the entries gathered before it are still
				// returned.
				_logger.LogError(ex, $"{nameof(ParseResponse)} failed", response);
			}
			return routingDictionary;
		}

		private static string[] splitResponse(string response)
		{
			// Empty pieces from doubled or trailing semicolons are dropped.
			return response.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// CheckRecentRoute raises this to push a re-send outside the normal poll cycle.
		/// </summary>
		public event Abstractions.SendFromCommander<Transports.GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>, HttpRequestMessage, HttpResponseMessage> SendRequestFromCommander;

		/// <summary>
		/// HTTP replies are parsed by each container's ParseResponseAction, so this method throws
		/// if called.
		/// </summary>
		public void ParseResponse(HttpResponseMessage response)
		{
			throw new NotSupportedException();
		}
	}
}
