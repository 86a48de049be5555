/*
 * Exposes a settable button color held as a string.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithColor
    {
        public string ButtonColor { get; set; }
    }
}
