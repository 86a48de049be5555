/*
 * Lists every eRotationState value as a picker option labelled with its name, and keeps one lazily
 * built shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeZo.Abstractions
{
    public static class eRotationModesHelpers
    {
        /// <summary>
        /// The list is built by GetModes on first Value access and reused after that, while each
        /// direct GetModes call builds a new list.
        /// </summary>
        public static readonly Lazy<IList<Shared.PickerOption<eRotationState>>> RotationModes =  new Lazy<IList<Shared.PickerOption<eRotationState>>>(() =>  GetModes());

        public static IList<Shared.PickerOption<eRotationState>> GetModes()
        {
            return Enum.GetValues(typeof(eRotationState)).Cast<eRotationState>().Select(x => new Shared.PickerOption<eRotationState>(x, x.ToString())).ToList();
        }
    }
}
