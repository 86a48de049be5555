using SolbeZo.Transports;
using System;

namespace SolbeZo.Abstractions
{
    /// <summary>
    /// Pairs one outgoing request with the response it gets, so the parser can match them.
    /// </summary>
    internal interface IRequestContainerBase<TReq, TResp>
    {
        TResp Response { get; set; }
        TReq Request { get; set; }

        /// <summary>
        /// Type of request/command. eg. Command vs Query
        /// </summary>
        eRequestType Type { get; set; }
    }

    internal delegate void SendFromCommander<T, TReq, TResp>(T args) where T : IRequestContainerBase<TReq, TResp>;

    /// <summary>
    /// Builds commands and parses replies without touching the transport; sending is left to
    /// whoever handles SendRequestFromCommander.
    /// </summary>
    internal interface ICommanderBase<T, TReq, TResp> where T : IRequestContainerBase<TReq, TResp>
    {
        /// <summary>
        /// Fires when command must be send to device
        /// </summary>
        event SendFromCommander<T, TReq, TResp> SendRequestFromCommander;

        /// <summary>
        /// Parses response back to object state
        /// </summary>
        void ParseResponse(TResp response);

        /// <summary>
        /// Generates poll command for device
        /// </summary>
        T Poll();

        /// <summary>
        /// Poll rate, in ms
        /// </summary>
        int PollRate { get; }

        /// <summary>
        /// Enable or disable periodic poll
        /// </summary>
        bool PollAvailiable { get; }
    }
}
