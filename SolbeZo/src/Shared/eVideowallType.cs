/*
 * Video-wall arrangement kind: Rectang 0, Mozaic 1, or None 2.
 */
namespace SolbeZo.Shared;

public enum eVideowallType
{
    Rectang = 0,
    Mozaic = 1,
    None = 2,
}
