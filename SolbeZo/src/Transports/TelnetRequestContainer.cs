/*
 * One queued Telnet command: text to send, the marker ending its reply, the reply, its status, and
 * a GUID Sequence pairing request and reply. As a struct it is copied, so results come back
 * through Enqueue's return value.
 */
using SolbeZo.Abstractions;
using System;

namespace SolbeZo.Transports
{
    internal struct TelnetRequestContainer : IRequestContainerBase<string, string>
    {
        public string Response { get; set; }
        public string Request { get; set; }
        public eRequestType Type { get; set; }
        public string Sequence { get; private set; }
        public requestStatus Status { get; set; }
        public string ReadUntil { get; set; }

        public TelnetRequestContainer(string Request, string ReadUntil)
        {
            Response = null;
            Type = eRequestType.Command;
            Status = requestStatus.created;
            Sequence = Guid.NewGuid().ToString();
            this.Request = Request;
            this.ReadUntil = ReadUntil;
        }

    }
}
