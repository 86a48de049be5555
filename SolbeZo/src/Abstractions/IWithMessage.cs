/*
 * Exposes a settable message text and a read-only flag for showing it.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithMessage
    {
        public string Message { get; set; }
        public bool MessageShow { get; }
    }
}
