/*
 * Read-only node type, plus an internal variant that re-declares it settable.
 */
using SolbeZo.Shared;

namespace SolbeZo.Abstractions
{
    public interface IWithNodeType
    {
        public eNodeType Type { get; }
    }

    internal interface IWithNodeTypeSetter : IWithNodeType
    {
        public new eNodeType Type { get; set; }
    }
}
