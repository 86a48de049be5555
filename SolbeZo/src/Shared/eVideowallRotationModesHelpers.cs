/*
 * Lists one picker option per eVideowallRotationModes member, in Enum.GetValues order, each
 * labelled with its DisplayAttribute Name or, lacking that, the member name.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Shared
{
    public static class eVideowallRotationModesHelpers
    {
        public static IList<PickerOption<eVideowallRotationModes>> GetModes()
        {
            return
                Enum.GetValues(typeof(eVideowallRotationModes))
                .Cast<eVideowallRotationModes>()
                .Select(x =>
                    new PickerOption<eVideowallRotationModes>(
                        x,
                        x.GetAttributeOfType<DisplayAttribute>()?.Name ?? x.ToString()
                    )
                )
                .ToList();
        }

        /// <summary>
        /// Built on the first Value and shared afterwards, whereas each GetModes call returns a
        /// fresh list that callers may change without affecting others.
        /// </summary>
        public static readonly Lazy<IList<PickerOption<eVideowallRotationModes>>> VideowallRotationModes =
            new(() => GetModes());
    }
}
