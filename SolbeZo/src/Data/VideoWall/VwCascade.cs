using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.Data.VideoWall
{
    /// <summary>
    /// A video-wall cascade: the stored device that its VwDevice rows belong to.
    /// </summary>
    public class VwCascade : AlbetixDevice<eDeviceModels>, IAlbetixGroupDevice<eDeviceModels, VwDevice>
    {
    }
}
