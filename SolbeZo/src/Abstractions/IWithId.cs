/*
 * Read-only string id, with a variant that re-declares it settable.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithId
    {
        public string Id { get; }
    }

    public interface IWithIdSetter : IWithId
    {
        public new string Id { get; set; }
    }
}
