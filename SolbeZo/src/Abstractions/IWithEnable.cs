/*
 * Read-only enabled flag, with a variant that re-declares it settable.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithEnable
    {
        public bool Enabled { get; }
    }

    public interface IWithEnableSetter : IWithEnable
    {
        public new bool Enabled { get; set; }
    }
}
