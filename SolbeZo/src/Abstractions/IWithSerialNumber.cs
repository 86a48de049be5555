/*
 * Exposes a settable serial number as a string.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithSerialNumber
    {
        string SerialNumber { get; set; }
    }
}
