/*
 * Exposes a read-only user id string.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithUserId
    {
        public string UserId { get; }
    }
}
