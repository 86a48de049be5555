/*
 * Exposes a settable busy flag for an object doing work.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithBusy
    {
        public bool IsBusy { get; set; }
    }
}
