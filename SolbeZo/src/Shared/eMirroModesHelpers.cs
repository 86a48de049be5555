/*
 * Lists one picker option per eMirrorModes member, in Enum.GetValues order, named by its
 * DisplayAttribute Name or else the member name. GetModes builds a new list on each call, while
 * MirrorModes builds one on its first Value and reuses it.
 */
using System.ComponentModel.DataAnnotations;

namespace SolbeZo.Shared
{
    public static class eMirroModesHelpers
    {
        public static IList<PickerOption<eMirrorModes>> GetModes()
        {
            return
                Enum.GetValues(typeof(eMirrorModes))
                .Cast<eMirrorModes>()
                .Select(x =>
                    new PickerOption<eMirrorModes>(
                        x,
                        x.GetAttributeOfType<DisplayAttribute>()?.Name ?? x.ToString()
                    )
                )
                .ToList();
        }

        public static readonly Lazy<IList<PickerOption<eMirrorModes>>> MirrorModes =
            new(() => GetModes());
    }
}
