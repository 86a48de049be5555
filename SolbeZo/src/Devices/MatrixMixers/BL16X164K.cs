/*
 * Drives a UDP matrix mixer whose handshake and status travel as framed binary packets, while
 * route changes go out as plain ASCII text. The constructor stores a routine that sends the
 * commander's Initialize packet. When the device replies with an initialize frame, ParseResponse
 * sends back a fixed Ack through the commander's send event. A poll reply carries one byte per
 * output naming its zero-based input, and ParseResponse turns these into one-based RoutingState
 * entries and feedback events. Packet builds and parses frames, and PacketExtensions adds the
 * checksum and serialises them.
 */
using System.Text;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Helpers;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// class <c>BL16X164K</c> is a generic control for Matrix mixers
/// </summary>
[SupportedDeviceAttribute(eDeviceModels.BL16X164K, eDeviceModels.BL16X16116GHan)]
class BL16X164K : GenericUdpMatrixMixer
{
    private Commander _commander => (Commander)base._commander;
    public BL16X164K(MatrixMixer data, IConfigProvider configProvider, ILoggerFactory loggerFactory) :
        base(new Commander(data, loggerFactory!.CreateLogger<Commander>()), data, configProvider, loggerFactory!.CreateLogger<BL16X164K>())
    {
        // Stored as a delegate rather than sent now; Initialize resets the sequence counter, so
        // each run of this routine numbers its frame 1.
        CustomEnableRoutine = () => _transport.SendRequest(_commander.Initialize());
    }

    /// <summary>
    /// Builds requests for this model and interprets its replies, keeping the packet sequence
    /// counter between calls.
    /// </summary>
    private class Commander : GenericUdpCommander
    {
        private readonly ILogger<Commander> _logger;

        public Commander(MatrixMixer data, ILogger<Commander> logger) : base(data)
        {
            _logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger<Commander>>(nameof(logger));
        }

        private short _sequence;
        public override bool PollAvailiable => true;

        /// <summary>
        /// Pre-increments on every read, so each packet built gets a new number: after
        /// ResetSequence the first read yields 1 and the next 2.
        /// </summary>
        public short Sequence => ++_sequence;
        public void ResetSequence() => _sequence = 0;

        public GenericRequestContainer<byte[], byte[]> Initialize()
        {
            ResetSequence();
            Packet packet = new Packet(MainCommands.Initialiaze, SubCommands.Initialize, Sequence, new byte[] { 0x00 });
            return new GenericRequestContainer<byte[], byte[]>
            {
                Request = PacketExtensions.GetDataToSend(packet),
                Type = eRequestType.ReceiveOnly
            };
        }

        /// <summary>
        /// Fixed three-byte reply that is not a framed Packet, so it has no sequence or checksum.
        /// </summary>
        public GenericRequestContainer<byte[], byte[]> Ack()
        {
            return new GenericRequestContainer<byte[], byte[]>
            {
                Request = new byte[] {0x00, 0x00, 0x58},
                Type = eRequestType.ReceiveOnly,
            };
        }
        /// <summary>
        /// Sets this output in the dictionary RoutingState returns and passes all of it to the
        /// dictionary overload, so the text sent covers every output in that dictionary, not only
        /// this one.
        /// </summary>
        public override GenericRequestContainer<byte[], byte[]> Route(int Input, int Output, eSignalType Type = default)
        {
            Dictionary<int, int> dict = RoutingState;
            dict[Output] = Input;
            return Route(dict, Type);
        }


        /// <summary>
        /// Each listed output is set to the same input, repeated outputs just overwrite, and the
        /// whole dictionary is sent.
        /// </summary>
        public override GenericRequestContainer<byte[], byte[]> Route(int Input, IEnumerable<int> Output, eSignalType Type = default)
        {
            Dictionary<int, int> dict = RoutingState;
            foreach (int item in Output)
            {
                dict[item] = Input;
            }
            return Route(dict, Type);
        }

        public override bool RoutingWithArrayIsSupported => true;

        public override bool RoutingWithDictionaryIsSupported => true;
        public override GenericRequestContainer<byte[], byte[]> Route(Dictionary<int, int> Output, eSignalType Type = default)
        {
            // Each entry becomes input*output%, with the value first and the key second;
            // SelectMany yields each piece's characters and Join concatenates them. Example: {1:3,
            // 2:5} gives "3*1%5*2%". An empty dictionary gives an empty payload.
            string strOut = string.Join("", Output.SelectMany(x => $"{x.Value}*{x.Key}%"));

            // The route text is raw ASCII, not a Packet, so it has no header, sequence or
            // checksum; the signal type is not used.
            var request = new GenericRequestContainer<byte[], byte[]>
            {
                Request = Encoding.ASCII.GetBytes(strOut),
                Type = eRequestType.Composite,
                RepeatCount = 0,
            };

            return request;
        }
        public override GenericRequestContainer<byte[], byte[]> Poll()
        {
            Packet packet = new Packet(MainCommands.Poll, SubCommands.Poll, Sequence, new byte[] { 0xFF });
            return new GenericRequestContainer<byte[], byte[]>
            {
                Request = PacketExtensions.GetDataToSend(packet),
                Type = eRequestType.SendAndReceive
            };
        }

        public override void ParseResponse(byte[] ReceivedData)
        {
            // The Packet constructor throws ArgumentException for a bad length, header or tail, so
            // such data leaves here before CommunicationSucceeded is raised.
            Packet packet = new Packet(ReceivedData);

            switch (packet.MainCommand)
            {
                case (byte)MainCommands.Poll:
                case 0x11:
                    // A status reply must carry exactly one byte per output; any other length
                    // throws before RoutingState is touched.
                    if (packet.DataLength != OutputCount)
                    {
                        ThrowHelper.ThrowArgumentOutOfRangeException("DataLength", packet.DataLength, $"Received data {ReceivedData.ToHex()}");
                    }
                    for (int i = 1; i <= OutputCount; i++)
                    {
                        // Data bytes are zero-based inputs in output order. Example: Data[0] =
                        // 0x02 sets output 1 to input 3.
                        int input = packet.Data[i - 1] + 1;
                        RoutingState[i] = input;
                        OnFeedback(new MatrixMixerRouteEventArgs(Id, input, i, eSignalType.AudioVideo));
                    }

                    break;
                case (byte)MainCommands.Initialiaze:
                    OnSendRequestFromCommander(Ack());
                    break;
                default:
                    _logger.LogError("Unrecognized response from BL16X164K " + ReceivedData.ToHex());
                    break;
            }
            // Raised after any frame that parses, including unrecognized commands that were only
            // logged. The sender is the commander and the event args are null.
            CommunicationSucceeded?.Invoke(this, null);
        }
        public override event EventHandler? CommunicationSucceeded;

        /// <summary>
        /// Frame layout: header 23 40, type, address, main command, sub command, sequence, data
        /// length, data, checksum, then tail 21 24 25, so a frame is 12 bytes plus its data.
        /// </summary>
        private class Packet
        {
            public readonly byte Type = 0xff;
            public readonly byte Address = 0xff;
            public readonly byte MainCommand;
            public readonly byte SubCommand;
            public readonly byte Sequence;
            public readonly byte DataLength;
            public readonly byte[] Data;
            public readonly byte Checksum;
            public readonly byte[] Header = { 0x23, 0x40 };
            public readonly byte[] Tail = { 0x21, 0x24, 0x25 };
            /// <summary>
            /// Fields are set before GetChecksum because the checksum is computed from them; Header
            /// and Tail already hold their initializer values. Convert.ToByte throws
            /// OverflowException above 255 data bytes, and the short sequence keeps only its low
            /// byte (300 becomes 44).
            /// </summary>
            public Packet(MainCommands MainCommand, SubCommands SubCommand, short Sequence, byte[] Data)
            {
                this.MainCommand = (byte)MainCommand;
                this.SubCommand = (byte)SubCommand;
                this.Sequence = (byte)Sequence;
                this.Data = Data;
                this.DataLength = Convert.ToByte(Data.Length);
                Checksum = PacketExtensions.GetChecksum(this);
            }
            public Packet(byte[] data)
            {
                if (data.Length < 12)
                {
                    throw new ArgumentException($"Unrecognized data {data.ToHex()}");
                }
                if (!data.SubArray(0, 2).SequenceEqual(this.Header))
                {
                    throw new ArgumentException($"Unrecognized data {data.ToHex()}");
                }
                // Byte 7 is the data length, so a frame with 3 data bytes must be 15 bytes long.
                if (data.Length != data[7] + 12)
                {
                    throw new ArgumentException($"Unrecognized data {data.ToHex()}");
                }
                // The tail follows the header (2), six fields, the data and the checksum byte, so
                // it starts at 9 + length.
                if (!data.SubArray(9 + data[7], 3).SequenceEqual(this.Tail))
                {
                    throw new ArgumentException($"Unrecognized data {data.ToHex()}");
                }
                Type = data[2];
                Address = data[3];
                MainCommand = data[4];
                SubCommand = data[5];
                Sequence = data[6];
                DataLength = data[7];
                Data = data.SubArray(8, DataLength);

                Checksum = data[8 + Data.Length];
            }
        }
        private static class PacketExtensions
        {
            public static byte GetChecksum(Packet packet)
            {
                // Sums header, the six fields and data into a byte, so the total wraps modulo 256
                // in the default unchecked context. The checksum and tail are not included.
                byte sum = 0x00;
                foreach (var item in GetDataWithoutCheckAndTail(packet))
                {
                    sum += item;
                }
                return sum;
            }
            private static byte[] GetDataWithoutCheckAndTail(Packet packet)
            {
                return ByteArray.Combine(packet.Header, new byte[] { packet.Type, packet.Address, packet.MainCommand, packet.SubCommand, packet.Sequence, packet.DataLength }, packet.Data);
            }
            public static byte[] GetDataToSend(Packet packet)
            {
                // Same bytes as the checksum input, followed by the stored checksum and the tail.
                return ByteArray.Combine(packet.Header, new byte[] { packet.Type, packet.Address, packet.MainCommand, packet.SubCommand, packet.Sequence, packet.DataLength }, packet.Data, new byte[] { packet.Checksum }, packet.Tail);
            }
        }

        public enum MainCommands : byte
        {
            Unknown = 0x00,
            Initialiaze = 0x23,
            Poll = 0x0d,
        }
        public enum SubCommands : byte
        {
            Unknown = 0x00,
            Initialize = 0x80,
            Poll = 0x02,
        }
    }
}
