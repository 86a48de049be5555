/*
 * Declares per-output mirror modes: set one by output number, read all by number.
 */
using SolbeZo.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    public interface IOutputsMirror
    {
        Task SetMirror(int number, eMirrorModes rotation);
        IReadOnlyDictionary<int, eMirrorModes> MirrorState { get; }
    }
}
