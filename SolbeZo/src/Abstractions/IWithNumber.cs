/*
 * Exposes a settable integer number for the object.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithNumber
    {
        public int Number { get; set; }
    }
}
