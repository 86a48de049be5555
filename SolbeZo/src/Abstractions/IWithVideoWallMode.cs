/*
 * Exposes whether the implementer is currently in video wall mode.
 */
namespace SolbeZo.Abstractions;

public interface IWithVideoWallMode
{
    bool InVideoWallMode { get; }
}
