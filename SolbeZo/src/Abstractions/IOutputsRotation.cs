/*
 * Declares rotation on or off per numbered output, with current states readable by number.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    public enum eRotationState
    {
        /// <summary>
        /// Zero value, so a default eRotationState reads as Unknown.
        /// </summary>
        Unknown = 0,
        On,
        Off,
    }

    internal interface IOutputsRotations
    {
        Task SetRotation(int number, eRotationState rotation);
        IReadOnlyDictionary<int, eRotationState> RotationState { get; }
    }
}
