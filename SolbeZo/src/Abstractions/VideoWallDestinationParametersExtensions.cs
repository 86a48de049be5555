/*
 * Tells whether a videowall parameter entry has a destination node assigned.
 */
using SolbeZo.Data.VideoWall;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace SolbeZo.Abstractions
{
    internal static class VideoWallDestinationParametersExtensions
    {
        public static bool IsNodeAssigned<T>(this T p) where T : IVideoWallDestinationParameters
        {
            // Null, empty and whitespace-only ids all count as unassigned.
            return !string.IsNullOrWhiteSpace(p.DestinationId);
        }
    }
}
