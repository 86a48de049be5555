/*
 * Picker over the values of an enum T that shows each value's DisplayAttribute name, or else its
 * plain name, and exposes the choice as a two-way bindable SelectedItem. Choosing a row maps the
 * shown text back to a value, and setting SelectedItem moves SelectedIndex to the matching row.
 */
using System.Linq;
using System.Reflection;

namespace SolbeZo.CustomUI
{
    public class EnumBindablePicker<T> : Picker where T : Enum
    {
        public EnumBindablePicker()
        {
            MinimumHeightRequest = 10;

            SelectedIndexChanged += OnSelectedIndexChanged;
            foreach (T enumVal in Enum.GetValues(typeof(T))) Items.Add(GetEnumName(enumVal));
        }

        public static BindableProperty SelectedItemProperty = BindableProperty.Create(
            "SelectedItem",
            typeof(T),
            typeof(EnumBindablePicker<T>),
            default(T),
            BindingMode.TwoWay,
            propertyChanged: OnSelectedItemChanged);


        public T SelectedItem
        {
            get { return (T)GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        private void OnSelectedIndexChanged(object? sender, EventArgs eventArgs)
        {
            // An index of -1, as when nothing is chosen, resets SelectedItem to default(T), the
            // enum's zero value.
            if (SelectedIndex < 0 || SelectedIndex > Items.Count - 1)
            {
                SelectedItem = default;
            }
            else
            {
                // Enum.TryParse accepts the text when it is a value's own name; otherwise the text
                // is a display name and is looked up by that.
                if (!Enum.TryParse(typeof(T), Items[SelectedIndex], out var result))
                    result = GetEnumByName(Items[SelectedIndex]);

                // result is a boxed object here, so it is parsed again by name to get a T.
                SelectedItem = (T)Enum.Parse(typeof(T), result.ToString());
            }
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (bindable is EnumBindablePicker<T> picker)
                if (newvalue is T value)
                    picker.SelectedIndex = picker.Items.IndexOf(GetEnumName(value));
        }

        private static string GetEnumName(T value)
        {
            var name = value.ToString();

            var field = typeof(T).GetRuntimeField(value.ToString());

            var displayAttribute = field?.GetCustomAttributes<System.ComponentModel.DataAnnotations.DisplayAttribute>(false).SingleOrDefault();
            if (displayAttribute != null && !string.IsNullOrEmpty(displayAttribute.Name))
                name = displayAttribute.Name;

            return name;
        }

        private T GetEnumByName(string description)
        {
            return Enum.GetValues(typeof(T)).Cast<T>().FirstOrDefault(x => string.Equals(GetEnumName(x), description));
        }
    }
}
