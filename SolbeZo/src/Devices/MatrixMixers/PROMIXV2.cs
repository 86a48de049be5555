/*
 * Drives a matrix mixer with a binary packet protocol through a UDP commander base; the outer
 * class only wires in a Commander and resets its packet sequence on Disable. Commander builds
 * route, poll and heartbeat packets, each taking the next sequence number, and wraps them in
 * request containers tagged as routing or online requests. Replies go through ParseResponse, which
 * decodes the frame with ResponseConverter, writes poll or route results into RoutingState, raises
 * feedback per route and then signals CommunicationSucceeded. Any decoding or validation error is
 * only logged.
 */
#nullable enable
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Helpers;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;


namespace SolbeZo.Devices.MatrixMixers
{
    [SupportedDevice(eDeviceModels.PROMIXV2studio, eDeviceModels.PROMIXV2)]
    class PROMIXV2 : GenericUdpMatrixMixer
    {
        /// <summary>
        /// The commander is built from the same data as the base, and Disable reaches it again
        /// through the base's _commander field.
        /// </summary>
        public PROMIXV2(MatrixMixer data, IConfigProvider configProvider, ILoggerFactory loggerFactory) : base(new Commander(data, loggerFactory.CreateLogger<PROMIXV2>()), data, configProvider, loggerFactory.CreateLogger<PROMIXV2>())
        {
            
        }

        public override Task Disable()
        {
            ((Commander)_commander).ResetSequence();
            return base.Disable();
        }

        class Commander : GenericUdpCommander
        {
            private readonly ILogger _logger;
            public override event EventHandler CommunicationSucceeded;

            private short _sequence;
            public override bool PollAvailiable => true;

            public Commander(MatrixMixer data, ILogger logger) : base(data)
            {
                this._logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger>(nameof(logger));
            }

            /// <summary>
            /// Every read advances the counter before returning it, so any read of Sequence
            /// consumes a number; after a reset the first packet gets 1.
            /// </summary>
            public short Sequence { get => ++_sequence; }

            public void ResetSequence()
            {
                _sequence = 0;
            }

            public override GenericRequestContainer<byte[], byte[]> Route(int Input, int Output, eSignalType Type = eSignalType.Undefined)
            {
                // Example: Route(3, 5) sends a SET packet whose body is the two bytes 3 and 5,
                // making the frame 14 bytes long.
                return new Packet(Sequence, Method.SET, Commands.Route, new byte[] { (byte)Input, (byte)Output }).GetGenericRequestContainer();
            }

            public override GenericRequestContainer<byte[], byte[]> Route(int Input, IEnumerable<int> Output, eSignalType Type = eSignalType.Undefined)
            {
                // The body is the input byte followed by one byte per output, in the order given;
                // each number must lie in 0 to 255 to survive the byte cast.
                var body =  ByteArray.Combine(new byte[][] { new byte[] { (byte)Input }, Output.Select(x => { return (byte)x; }).ToArray() });
                return new Packet(Sequence, Method.SET, Commands.Route, body).GetGenericRequestContainer();

            }

            public override GenericRequestContainer<byte[], byte[]> Route(Dictionary<int, int> RoutingState, eSignalType Type = eSignalType.Undefined)
            {
                // This matches RoutingWithDictionaryIsSupported being false, so callers must check
                // that flag or get an exception.
                throw new ApplicationException();
            }

            public override bool RoutingWithDictionaryIsSupported => false;
            public override bool RoutingWithArrayIsSupported => true;

            public override GenericRequestContainer<byte[], byte[]> Poll()
            {
                // Poll and Heartbeat send empty bodies, and GetGenericRequestContainer tags both
                // as online requests.
                return new Packet(Sequence, Method.GET, Commands.Poll).GetGenericRequestContainer();
            }

            public GenericRequestContainer<byte[], byte[]> Heartbeat()
            {
                return new Packet(Sequence, Method.GET, Commands.Heartbeat).GetGenericRequestContainer();
            }

            public Packet ResponseConverter(byte[] rx)
            {
                // The first bytes must match Packet.Identifier; a reply shorter than that makes
                // Array.Copy throw, which ParseResponse catches and logs.
                var Identifier = new byte[Packet.Identifier.Length];
                Array.Copy(rx, Identifier, Packet.Identifier.Length);
                if (Identifier.SequenceEqual(Packet.Identifier))
                {
                    Packet response = new Packet();
                    // Bytes 2-3 hold the total length big-endian, as Packet.Length writes it.
                    if (ReadBigEndian(rx, 2) != rx.Length)
                    {
                        ThrowHelper.ThrowArgumentOutOfRangeException(nameof(rx), $"Wrong length: {rx.ToHex()}");
                    }

                    // The rest of the layout mirrors Combined: sequence at bytes 4-5, method at 6,
                    // command at 7-8, body length at 9-10 high byte first, body from 11. The final
                    // trailing byte is not read.
                    Array.Copy(rx, 4, response.SequenceByte, 0, 2);
                    // The method byte is cast without checking that it names a defined Method
                    // value.
                    response.Method = (Method)rx[6];
                    response.Command = rx.SubArray(7, 2);
                    var BodyLength = ReadBigEndian(rx, 9);
                    response.Body = new byte[BodyLength];
                    // A body length larger than the frame holds makes Array.Copy throw.
                    Array.Copy(rx, 11, response.Body, 0, BodyLength);

                    return response;
                }
                else
                {

                    // The helper throws, so the default return is not reached.
                    ThrowHelper.ThrowArgumentOutOfRangeException<Packet>(nameof(rx), $"Wrong identifier: {rx.ToHex()}");
                    return default;
                }
            }

            /// <summary>
            /// The two bytes at offset, high byte first.
            /// </summary>
            private static int ReadBigEndian(byte[] rx, int offset) => (rx[offset] << 8) | rx[offset + 1];

            /// <summary>
            /// Every exception from decoding or the range checks is caught below, so a bad reply
            /// only logs an error and does not raise CommunicationSucceeded.
            /// </summary>
            public override void ParseResponse(byte[] ReceivedData)
            {
                try
                {
                    Packet packet = this.ResponseConverter(ReceivedData);

                    // Replies are told apart only by their command bytes, not by method. A
                    // heartbeat or any other command skips the routing branches but still raises
                    // CommunicationSucceeded.
                    if (packet.Command.SequenceEqual(Commands.Poll))
                    {
                        //we got a poll
                        if (packet.Body.Length  != InputCount)
                        {
                            //too many or too few numbers in the message
                            ThrowHelper.ThrowArgumentOutOfRangeException(nameof(ReceivedData), $"Body length out of range, expected {InputCount}, data {ReceivedData.ToHex()}");
                        }

                        // Byte i of a poll body is stored as the output routed from input i + 1.
                        // Example: with two inputs, body 2, 1 records input 1 on output 2 and
                        // input 2 on output 1.
                        for (int i = 0; i < this.InputCount; i++) {
                            RoutingState[packet.Body[i]] = i+1;
                            OnFeedback(new MatrixMixerRouteEventArgs(Id, i+1, packet.Body[i], eSignalType.Video));
                                    }

                    }
                    else if (packet.Command.SequenceEqual(Commands.Route))
                    {
                        //we got a route
                        if (packet.Body.Length < 2 || packet.BodyLength.Length > 1 + this.OutputCount)
                        {
                            //too few  or too many values in the message
                            ThrowHelper.ThrowArgumentOutOfRangeException(nameof(ReceivedData), $"Body length out of range, data {ReceivedData.ToHex()}");
                        }

                        // The first body byte is the source and every later byte an output
                        // switched to it. Example: body 4, 1, 2 sets outputs 1 and 2 to input 4.
                        byte Source = packet.Body[0];

                        foreach (byte output in packet.Body.SubArray(1, packet.Body.Length - 1))
                        {
                            RoutingState[output] = Source;
                            OnFeedback(new MatrixMixerRouteEventArgs(Id, Source, output, eSignalType.Video));
                        }

                    }

                    CommunicationSucceeded?.Invoke(this, null);
                }
                catch (Exception e)
                {
                    // The message text is empty; the exception carries the detail, including the
                    // hex dump from the range checks.
                    _logger.LogError(e, "");
                }
            }

            #region command sublcasses

            /// <summary>
            /// Two-byte command codes, compared with SequenceEqual, so only their contents matter.
            /// </summary>
            public static class Commands
            {
                public static readonly byte[] Heartbeat = new byte[] { 0x00, 0x0C };
                public static readonly byte[] Poll = new byte[] { 0x01, 0x03 };
                public static readonly byte[] Route = new byte[] { 0x01, 0x04 };
            }

            public enum Method : byte
            {
                Unknown = 0x00,
                GET = 0x01,
                SET = 0x02,
                RETURN_GET = 0x11,
                RETURN_SET = 0x12,
                EVENT = 0x05
            }

            public class Packet
            {


                /// <summary>
                /// The total frame size is 12 fixed bytes (identifier 2, length 2, sequence 2,
                /// method 1, command 2, body length 2, trailing byte 1) plus the body. It is
                /// written high byte first on a little-endian host.
                /// </summary>
                public byte[] Length => BitConverter.GetBytes((short)(12 + this.Body.Length)).Reverse().ToArray();

                short _sequence;
                public short Sequence { get { return _sequence; } set { _sequence = value; } }

                /// <summary>
                /// The getter builds a new big-endian array on each read; the setter reverses the
                /// array it is given in place before reading it.
                /// </summary>
                public byte[] SequenceByte
                {
                    get
                    {
                        return BitConverter.GetBytes(this.Sequence).Reverse().ToArray();
                    }

                    set
                    {
                        var temp = value;
                        Array.Reverse(temp);
                        Sequence = BitConverter.ToInt16(temp, 0);
                    }
                }
                public Method Method { get; set; }
                public byte[] Command { get; set; }

                public byte[] BodyLength => BitConverter.GetBytes((ushort)Body.Length).Reverse().ToArray();
                public byte[] Body { get; set; }

                /// <summary>
                /// Single byte that Combined appends last in every frame.
                /// </summary>
                public readonly byte[] crc = new byte[1];
                
                public Packet(short sequence, Method method, byte[] command) : this(sequence, method, command, new byte[0])
                {

                }

                public Packet(short sequence, Method method, byte[] command, byte[] body)
                {
                    this.Sequence = sequence;
                    this.Method = method;
                    this.Command = command;
                    this.Body = body;
                }

                /// <summary>
                /// Blank packet for ResponseConverter to fill; the empty command and body keep
                /// BodyLength and Combined usable on it.
                /// </summary>
                public Packet()
                {
                    this.Sequence = 0;
                    this.Command = new byte[0];
                    this.Body = new byte[0];
                }

                public byte[] Combined()
                {

                    // This field order is the wire layout that ResponseConverter reads back.
                    var combinedPacket = ByteArray.Combine(new byte[][] { Packet.Identifier, this.Length, this.SequenceByte, new byte[] { (byte)this.Method }, this.Command, this.BodyLength, this.Body, this.crc });
                    
                    return combinedPacket;
                }

                public GenericRequestContainer<byte[], byte[]> GetGenericRequestContainer()
                {
                    eRequestType requestType = default;
                    // Only the three known commands may be wrapped; any other command throws.
                    if(Command.SequenceEqual(Commands.Heartbeat) || Command.SequenceEqual(Commands.Poll))
                    {
                        requestType= eRequestType.Online;
                    } else if (Command.SequenceEqual(Commands.Route))
                    {
                        requestType = eRequestType.Routing;
                    } else
                    {
                        ThrowHelper.ThrowArgumentOutOfRangeException(nameof(Command), $"Unknown command {Command.ToHex()}");
                    }

                    // The container carries the same sequence number that was written into the
                    // frame, with no repeats requested.
                    return new GenericRequestContainer<byte[], byte[]>()
                    {
                        Request = Combined(),
                        RepeatCount = 0,
                        Type = requestType,
                        Sequence = this.Sequence
                    };
                }
                public static byte[] Identifier = new byte[] { 0x55, 0x55 };
            }
            #endregion
        }
    }

}
