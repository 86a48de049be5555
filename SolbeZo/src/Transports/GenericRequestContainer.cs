/*
 * Mutable record holding one request and its response, with the metadata and parser used to handle
 * them.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.Transports;

    public record GenericRequestContainer<TReq, TResp> : IRequestContainerBase<TReq, TResp>
{
    public TResp? Response { get; set; }
    public TReq? Request { get; set; }
    public eRequestType Type { get; set; }
    public int Sequence { get; set; }
    public object Arg { get; set; }
    /// <summary>
    /// The parser is given the response and this container, and its task returns a bool.
    /// </summary>
    public Func<TResp?, GenericRequestContainer<TReq, TResp>, Task<bool>> ParseResponseAction { get; set; }
    public int RepeatCount { get; set; }
}
