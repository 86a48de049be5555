// Stand-in for APES.UI.XF's context menus (the package is not served here): a ContentView holding
// menu items that a platform would show on a long press. There is no screen, so nothing is drawn;
// the items keep their text, icon and command, and follow the container's binding context.
using System.Collections.ObjectModel;
using System.Windows.Input;

[assembly: XmlnsDefinition("http://apes.ge", "APES.UI.XF")]

namespace APES.UI.XF;

public class ContextMenuContainer : ContentView
{
    public ObservableCollection<ContextMenuItem> MenuItems { get; } = new();

    public ContextMenuContainer()
    {
        MenuItems.CollectionChanged += (s, e) =>
        {
            foreach (ContextMenuItem item in e.NewItems ?? Array.Empty<ContextMenuItem>())
                SetInheritedBindingContext(item, BindingContext);
        };
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        foreach (var item in MenuItems)
            SetInheritedBindingContext(item, BindingContext);
    }
}

public class ContextMenuItem : BindableObject
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(ContextMenuItem));
    public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(ImageSource), typeof(ContextMenuItem));
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ContextMenuItem));
    public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ContextMenuItem));
    public static readonly BindableProperty IsDestructiveProperty = BindableProperty.Create(nameof(IsDestructive), typeof(bool), typeof(ContextMenuItem));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public ImageSource Icon { get => (ImageSource)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public bool IsDestructive { get => (bool)GetValue(IsDestructiveProperty); set => SetValue(IsDestructiveProperty, value); }

    public event Action<ContextMenuItem> ItemTapped;
}
