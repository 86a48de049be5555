/*
 * Exposes a read-only flag telling whether the object is authorized.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithAuthorization
    {
        public bool Authorized { get; }
    }
}
