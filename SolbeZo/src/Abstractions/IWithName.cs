/*
 * Read-only name, with a variant that re-declares it settable.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithName
    {
        public string Name { get; }
    }

    public interface IWithNameSetter : IWithName
    {
        public new string Name { get; set; }
    }
}
