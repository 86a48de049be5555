/*
 * Read-only group id, with a variant that re-declares it settable via new.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithGroupId
    {
        public string GroupId { get; }
    }

    public interface IWithGroupIdSetter : IWithGroupId
    {
        public new string GroupId { get; set; }
    }
}
