/*
 * Callback for a video-wall mode change, typed by any enum. The AST destination interface adds a
 * settable position, wall type, X and Y offsets and rotation.
 */
using System;
using SolbeZo.Abstractions;
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Shared;

public delegate void OnVwModeChange<T>(T mode) where T : Enum;

interface IVideoWallDestinationParametersAst : IVideoWallDestinationParameters, IWithPosition
{
    new eVideowallType Type { get; set; }
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public eVideowallRotationModes Rotation { get; set; }
}
