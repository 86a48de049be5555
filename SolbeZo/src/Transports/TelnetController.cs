using SolbeZo.Shared;
using System;

namespace SolbeZo.Transports;

/// <summary>
/// Receives exceptions raised by a transport.
/// </summary>
internal delegate void TransportExceptionHandler(Exception ex);

/// <summary>
/// Telnet command bytes; each verb follows an IAC byte of 255.
/// </summary>
internal enum TelnetVerbs
{
        /// <summary>
        /// Values run from 240 to 255 so they fit in one byte.
        /// </summary>
        SubnegotiationEnd = 240, // End of subnegotiation parameters.
        NoOperation = 241, // No operation.
        Data = 242, // The data stream portion of a Synch. Indicates that the stream it appears in should be read as data.
        Break = 243, // NVT character BRK
        InterruptProcess = 244, // The function IP.
        AbortOutput = 245, // The function AO.
        AreYouThere = 246, // The function AYT.
        EraseCharacter = 247, // The function EC.
        EraseLine = 248, // The function EL.
        GoAhead = 249, // The GA signal.
        Subnegotiation = 250, // Indicates that what follows is subnegotiation of the indicated option.
        /// <summary>
        /// WILL, WONT, DO and DONT are each followed by one option byte.
        /// </summary>
        WILL = 251, // Indicates the desire to begin performing, or confirmation that you are now performing, the indicated option.
        WONT = 252, // Indicates the refusal to perform, or continue performing, the indicated option.
        DO = 253, // Indicates the request that the other party perform, or confirmation that you are expecting the other party to perform, the indicated option.
        DONT = 254, // Indicates the demand that the other party stop performing, or confirmation that you are no longer expecting the other party to perform, the indicated option.
        /// <summary>
        /// A data byte equal to 255 is sent doubled so it is not read as a command.
        /// </summary>
        IAC = 255 // Interpret as command.
}

/// <summary>
/// Telnet options used in negotiation.
/// </summary>
internal enum TelnetOptions
{
        /// <summary>
        /// Turns off Go Ahead signals.
        /// </summary>
        SGA = 3 // Supress go ahead
}
