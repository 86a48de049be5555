/*
 * Controls UDP matrix switches through a nested commander that the constructor hands to the
 * generic UDP mixer base. Packet builds every outgoing frame in this order: a two-byte identifier,
 * a two-byte length, the sequence number low byte first, a command byte, a body length byte, the
 * body and a two-byte trailer. Inputs and outputs share one index space in which output numbers
 * follow the inputs. Polling sends a scene request. ParseResponse decodes a scene response into
 * per-output routes in the base's routing state and raises feedback for each output. Disable
 * resets the sequence counter so numbering restarts on the next packet.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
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
    /// <summary>
    /// Addressing is zero-indexed.
    /// </summary>
    [SupportedDevice(eDeviceModels.MX1616_TP, eDeviceModels.MX1010_TP, eDeviceModels.MX106_TP)]
    internal class MixProXX : GenericUdpMatrixMixer
    {
        public MixProXX(MatrixMixer Data, IConfigProvider configProvider, ILoggerFactory loggerFactory) :
            base(new Commander(Data, loggerFactory.CreateLogger<MixProXX>()), Data, configProvider, loggerFactory.CreateLogger<MixProXX>()) { }

        /// <summary>
        /// Resetting before the base disables means the first packet after re-enabling carries
        /// sequence 1.
        /// </summary>
        public override Task Disable()
        {
            (_commander as Commander).ResetSequence();
            return base.Disable();
        }

        private class Commander : GenericUdpCommander
        {
            private readonly ILogger _logger;

            private short _sequence;

            public override bool PollAvailiable => true;

            /// <summary>
            /// Each read increments the counter and returns the new value, so any read uses up a
            /// number. The first read after a reset gives 1, and in the default unchecked context
            /// 32767 is followed by -32768.
            /// </summary>
            public short Sequence => ++_sequence;

            public void ResetSequence() => _sequence = 0;

            /// <summary>
            /// crc16_ccitt IFD, https://crccalc.com/
            /// </summary>
            private static byte[] Crc16Ccitt(byte[] bytes)
            {
                // The 256-entry lookup table is rebuilt on every call. It uses polynomial 0x1021,
                // shifts most significant bit first, and then folds in the input from a zero seed.
                ushort[] crc16_ccitt_table = new ushort[256];
                ushort crc = 0, i = 0;
                ushort data;
                ushort crc16_seed = 0;

                for (i = 0; i < 256; i++)
                {
                    crc = 0;
                    data = (ushort)(i << 8);
                    for (int j = 0; j < 8; j++)
                    {
                        if (((crc ^ data) & 0x8000) != 0)
                        {
                            crc = (ushort)(((ushort)(crc << 1)) ^ ((ushort)0x1021));
                        }
                        else
                        {
                            crc = (ushort)(crc << 1);
                        }
                        data = (ushort)(data << 1);
                    }
                    crc16_ccitt_table[i] = crc;
                }
                crc = 0;
                crc = crc16_seed;
                for (int j = 0; j < bytes.Length; j++)
                {
                    // Each byte shifts the running value left by 8 and XORs in the table entry
                    // indexed by the old high byte XOR the data byte.
                    crc = (ushort)((((ushort)(crc << 8))) ^ crc16_ccitt_table[(ushort)((crc >> 8) ^ (0x00FF & bytes[j]))]);
                }
                // BitConverter follows the host byte order, so on little-endian hosts the low byte
                // comes first.
                return BitConverter.GetBytes(crc);
            }

            public Commander(MatrixMixer data, ILogger logger) : base(data)
            {
                _logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger>(nameof(logger));
                // Scene responses put the per-output bytes at a model-dependent position in the
                // body, read in ParseResponse.
                _sceneResponseBodyOffset = data.DeviceModel == eDeviceModels.MX106_TP ? 79 : 25;
            }

            /// <summary>
            /// Outputs are placed after the inputs. With 16 inputs, output 1 becomes 16 and output
            /// 16 becomes 31. Nothing checks the range, and the byte cast wraps values above 255.
            /// </summary>
            public byte OutToHex(int number)
            {
                return (byte)(_data.InputCount - 1 + number);
            }

            public byte[] OutToHex(IEnumerable<int> number)
            {
                return number.Select(OutToHex).ToArray();
            }

            /// <summary>
            /// Input 1 becomes 0, and input 0 would wrap to 255.
            /// </summary>
            public byte InToHex(int number)
            {
                return (byte)(number - 1);
            }

            /// <summary>
            /// For example, 0x0102 becomes { 0x02, 0x01 }.
            /// </summary>
            private static byte[] Short2LE(short data)
            {
                return new byte[] { (byte)data, (byte)((data >>> 8) & 0x0FF) };
            }

            /// <summary>
            /// The value is written as the single command byte at offset 6. Only Route,
            /// RouteExclusive and SceneRequest can be packaged for sending, and ParseResponse acts
            /// only on SceneResponse.
            /// </summary>
            public enum Commands : byte
            {
                Unknown = 0x00,
                Route = 0x0B,
                RouteExclusive = 0x0C,
                SceneRequest = 0x07,
                SceneResponse = 0x27,
            }

            /// <summary>
            /// Ex. Commander.Packet packet = new Commander.Packet(sequence, cmd, new byte[] { inputHex, outputHex });
            /// </summary>
            public class Packet
            {
                /// <summary>
                /// Little-endian length in bytes of entire packet.
                /// </summary>
                public byte[] Length => BitConverter.GetBytes((short)(Identifier.Length + 2 + this.SequenceByte.Length + 2 + this.Body.Length + 2));

                /// <summary>
                /// unsigned 16bit
                /// </summary>
                public short Sequence { get => _sequence; set => _sequence = value; }

                private short _sequence;

                /// <summary>
                /// The getter builds a new array on each read.
                /// </summary>
                public byte[] SequenceByte
                {
                    get => Short2LE(this.Sequence);
                    set
                    {
                        byte[] tmp = value;
                        Array.Reverse(tmp);
                        this.Sequence = BitConverter.ToInt16(tmp, 0);
                    }
                }

                public Commands Command { get; set; }

                /// <summary>
                /// On little-endian hosts this is the low byte of the length, so a 300-byte body is
                /// declared as 44.
                /// </summary>
                public byte[] BodyLength => new byte[] { BitConverter.GetBytes(Body.Length)[0] };

                public byte[] Body { get; set; }

                /// <summary>
                /// Covers everything Combined returns, meaning the frame without its trailer.
                /// </summary>
                public byte[] crc => Crc16Ccitt(this.Combined());

                /// <summary>
                /// Sequence is written LE order.
                /// </summary>
                public Packet(short sequence, Commands command, byte[] body)
                {
                    this.Sequence = sequence;
                    this.Command = command;
                    this.Body = body;
                }

                public Packet()
                {
                    this.Sequence = 0;
                    this.Command = Commands.Unknown;
                    this.Body = Array.Empty<byte>();
                }

                /// <summary>
                /// Shared by all packets, and compared against the first two received bytes.
                /// </summary>
                public static byte[] Identifier = new byte[] { (byte)0xeb, (byte)0x90 };

                /// <summary>
                /// The result is body length plus 8 bytes. With Full's trailer it reaches the value
                /// in Length: 2 + 2 + 2 + 2 (command and body length) + body + 2.
                /// </summary>
                public byte[] Combined()
                {
                    return ByteArray.Combine(new[] { Identifier, this.Length, this.SequenceByte, new byte[] { (byte)this.Command }, this.BodyLength, this.Body });
                }

                /// <summary>
                /// The trailer is two zero bytes. A single route therefore makes 12 bytes: eb 90,
                /// 0c 00 on a little-endian host, two sequence bytes, 0b, 02, input, output, 00 00.
                /// </summary>
                public byte[] Full()
                {
                    var packet = this.Combined();
                    var trailer = new byte[2];
                    return ByteArray.Combine(new[] { packet, trailer });
                }

                public GenericRequestContainer<byte[], byte[]> GetGenericRequestContainer()
                {
                    // All three sendable commands, including the scene request, are typed as route
                    // requests with no repeats and keep the packet's sequence. Any other command
                    // throws ApplicationException.
                    return Command switch
                    {
                        Commands.Route or Commands.RouteExclusive or Commands.SceneRequest
                        => new GenericRequestContainer<byte[], byte[]>
                        {
                            Request = this.Full(),
                            RepeatCount = 0,
                            Type = eRequestType.Route,
                            Sequence = Sequence,
                        },
                        _ => throw new ApplicationException(),
                    };
                }
            }

            /// <summary>
            /// With 16 inputs, Route(3, 1) sends body { 02, 10 }.
            /// </summary>
            public override GenericRequestContainer<byte[], byte[]> Route(int Input, int Output, eSignalType Type = default)
            {
                byte[] body = new[] { InToHex(Input), OutToHex(Output) };

                // Reading Commander.Sequence in the initializer uses up one sequence number per
                // packet.
                return new Packet
                {
                    Sequence = Sequence,
                    Command = Commands.Route,
                    Body = body,
                }.GetGenericRequestContainer();
            }

            /// <summary>
            /// One input followed by all outputs, under the plain Route command. With 16 inputs,
            /// Route(3, {1, 2}) sends body { 02, 10, 11 }.
            /// </summary>
            public override GenericRequestContainer<byte[], byte[]> Route(int Input, IEnumerable<int> Output, eSignalType Type = default)
            {
                byte[] body = ByteArray.Combine(new[] {
                    new[] { InToHex(Input) },
                    this.OutToHex(Output)
                });

                return new Packet
                {
                    Sequence = Sequence,
                    Command = Commands.Route,
                    Body = body,
                }.GetGenericRequestContainer();
            }

            /// <summary>
            /// Callers are told not to use this through RoutingWithDictionaryIsSupported returning
            /// false.
            /// </summary>
            public override GenericRequestContainer<byte[], byte[]> Route(Dictionary<int, int> RoutingState, eSignalType Type = default)
            {
                throw new ApplicationException();
            }
            public override bool RoutingWithDictionaryIsSupported => false;

            public override bool RoutingWithArrayIsSupported => true;

            public override GenericRequestContainer<byte[], byte[]> Poll()
            {


                // The body is a single zero byte, and the reply is decoded as a SceneResponse in
                // ParseResponse.
                return new Packet
                {
                    Sequence = Sequence,
                    Command = Commands.SceneRequest,
                    Body = new byte[1]
                }.GetGenericRequestContainer();
            }

            /// <summary>
            /// Reads fields at the same fixed offsets that Combined writes. Returns null when the
            /// identifier does not match, or when rx is null or too short and a copy throws, which
            /// is logged.
            /// </summary>
            public Packet ResponseConverter(byte[] rx)
            {
                try
                {
                    byte[] data = new byte[Packet.Identifier.Length];

                    Array.Copy(rx, data, Packet.Identifier.Length);

                    if (Packet.Identifier.SequenceEqual(data))
                    {
                        var packet = new Packet();
                        byte[] rxLength = new byte[2];
                        Array.Copy(rx, 2, rxLength, 0, 2);
                        Array.Copy(rx, 4, packet.SequenceByte, 0, 2);
                        packet.Command = (Commands)rx[6];
                        // The body size comes from the single byte at offset 7, so it is at most
                        // 255.
                        int length = rx[7];
                        packet.Body = new byte[length];
                        Array.Copy(rx, 8, packet.Body, 0, length);

                        return packet;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "");
                    return null;
                }
            }

            private readonly int _sceneResponseBodyOffset;

            /// <summary>
            /// Non-scene packets and undecodable data still reach CommunicationSucceeded. A body
            /// too short for the offset throws partway through, after the earlier outputs were
            /// already updated, and then CommunicationSucceeded is skipped.
            /// </summary>
            public override void ParseResponse(byte[] ReceivedData)
            {
                try
                {
                    Packet rp = ResponseConverter(ReceivedData);
                    if (rp != null)
                    {
                        if (rp.Command == Commands.SceneResponse)
                        {
                            for (int i = 1; i <= _data.OutputCount; i++)
                            {
                                // Output i is read from Body[offset + i], so output 1 comes from
                                // offset + 1. The byte is the zero-based input, as routes send it,
                                // so 1 is added.
                                RoutingState[i] = rp.Body[_sceneResponseBodyOffset + i] + 1;
                                // Feedback fires for every output on each scene response, whether
                                // or not its route changed.
                                OnFeedback(new MatrixMixerRouteEventArgs(Id, RoutingState[i], i, eSignalType.Audio | eSignalType.Video));
                            }
                        }
                    }

                    CommunicationSucceeded?.Invoke(this, null);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "");
                }
            }

            public override event EventHandler CommunicationSucceeded;
        }
    }
}
