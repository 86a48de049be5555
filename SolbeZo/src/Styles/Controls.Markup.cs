/*
 * Builds the app's shared styles in code. The color and icon dictionaries are merged first, so
 * that this["..."] lookups can find their keys. Implicit and keyed styles are then gathered into a
 * separate dictionary, which is merged last. ThemeSetter wraps light and dark values in an
 * app-theme binding, and PlatformWidth picks a width for the device platform.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;

namespace SolbeZo.Styles
{
    public sealed partial class Controls : ResourceDictionary
    {
        /// <summary>
        /// Colors and Icons must be merged before any this[...] lookup below, or those keys are not
        /// found.
        /// </summary>
        private void InitializeComponent()
        {
            MergedDictionaries.Add(new Colors());
            MergedDictionaries.Add(new Icons());

            var white = Microsoft.Maui.Graphics.Colors.White;
            var black = Microsoft.Maui.Graphics.Colors.Black;
            var styles = new ResourceDictionary();

            styles.Add(new Style(typeof(global::Prism.Controls.PrismNavigationPage))
            {
                Setters =
                {
                    new Setter { Property = NavigationPage.BarBackgroundColorProperty, Value = this["baseColor"] },
                    ThemeSetter(NavigationPage.BarTextColorProperty, white, white),
                    new Setter { Property = Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.NavigationPage.IsNavigationBarTranslucentProperty, Value = true }
                }
            });

            var pageStyle = new Style(typeof(Page))
            {
                Setters =
                {
                    ThemeSetter(VisualElement.BackgroundColorProperty, white, black)
                }
            };
            styles.Add("Page", pageStyle);
            styles.Add(new Style(typeof(Page)) { BasedOn = pageStyle });
            styles.Add(new Style(typeof(ContentPage)) { BasedOn = pageStyle });
            styles.Add("LoginOnStart", new Style(typeof(ContentPage)) { BasedOn = pageStyle });
            styles.Add("State", new Style(typeof(ContentPage))
            {
                BasedOn = pageStyle,
                Setters = { new Setter { Property = Page.IconImageSourceProperty, Value = this["statusIcon"] } }
            });
            styles.Add("Routing", new Style(typeof(ContentPage))
            {
                BasedOn = pageStyle,
                Setters = { new Setter { Property = Page.IconImageSourceProperty, Value = this["routingIcon"] } }
            });
            styles.Add("Presets", new Style(typeof(ContentPage))
            {
                BasedOn = pageStyle,
                Setters = { new Setter { Property = Page.IconImageSourceProperty, Value = this["presetIcon"] } }
            });
            styles.Add("MultiRouting", new Style(typeof(ContentPage))
            {
                BasedOn = pageStyle,
                Setters = { new Setter { Property = Page.IconImageSourceProperty, Value = this["multiRoutingIcon"] } }
            });
            styles.Add(new Style(typeof(SolbeZo.View.AddPreset)) { BasedOn = pageStyle });

            styles.Add("PopupPage", new Style(typeof(ContentPage))
            {
                Setters =
                {
                    ThemeSetter(VisualElement.BackgroundColorProperty, this["bgTransparentLight"], this["bgTransparentDark"])
                }
            });

            styles.Add("ContentView", new Style(typeof(ContentView))
            {
                Setters =
                {
                    ThemeSetter(VisualElement.BackgroundColorProperty, white, black)
                }
            });

            styles.Add("Logo", new Style(typeof(Image))
            {
                Setters =
                {
                    new Setter { Property = Image.SourceProperty, Value = this["logoIcon"] },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = VisualElement.MaximumWidthRequestProperty, Value = 600d },
                    new Setter { Property = VisualElement.WidthRequestProperty, Value = PlatformWidth() },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(50d, 10d, 50d, 20d) }
                }
            });

            var activityIndicatorStyle = new Style(typeof(ActivityIndicator))
            {
                Setters =
                {
                    new Setter { Property = ActivityIndicator.ColorProperty, Value = this["baseColor"] },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.CenterAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.EndAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(10d, 10d, 10d, 10d) },
                    new Setter { Property = VisualElement.WidthRequestProperty, Value = 50d },
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 50d }
                }
            };
            styles.Add("ActivityIndicator", activityIndicatorStyle);
            styles.Add(new Style(typeof(ActivityIndicator)) { BasedOn = activityIndicatorStyle });
            styles.Add("RunningIndicator", new Style(typeof(ActivityIndicator))
            {
                BasedOn = activityIndicatorStyle,
                Setters = { new Setter { Property = ActivityIndicator.IsRunningProperty, Value = true } }
            });

            styles.Add("Flyout", new Style(typeof(Frame))
            {
                Setters =
                {
                    new Setter { Property = Frame.CornerRadiusProperty, Value = 0f },
                    new Setter { Property = Frame.BorderColorProperty, Value = Microsoft.Maui.Graphics.Colors.Transparent },
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(0d) },
                    new Setter { Property = Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, Value = new Thickness(0d) },
                    new Setter { Property = VisualElement.BackgroundProperty, Value = this["flyoutBackground"] }
                }
            });

            var baseListStyle = new Style(typeof(CollectionView))
            {
                Setters =
                {
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.Fill },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.Fill },
                    new Setter { Property = SelectableItemsView.SelectionModeProperty, Value = SelectionMode.None },
                    ThemeSetter(VisualElement.BackgroundColorProperty, white, black),
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(0d) }
                }
            };
            styles.Add("BaseList", baseListStyle);
            styles.Add(new Style(typeof(CollectionView)) { BasedOn = baseListStyle });

            styles.Add("SubMenuList", new Style(typeof(VerticalStackLayout))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.WidthRequestProperty, Value = 200d },
                    new Setter { Property = VisualElement.BackgroundProperty, Value = this["flyoutBackground"] }
                }
            });

            var baseFrameStyle = new Style(typeof(Frame))
            {
                Setters =
                {
                    new Setter { Property = Frame.CornerRadiusProperty, Value = 10f },
                    new Setter { Property = Frame.HasShadowProperty, Value = true },
                    new Setter { Property = Frame.BorderColorProperty, Value = Microsoft.Maui.Graphics.Colors.LightGray },
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(5d, 5d, 5d, 5d) },
                    new Setter { Property = Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, Value = new Thickness(5d, 5d, 5d, 5d) },
                    ThemeSetter(VisualElement.BackgroundColorProperty, white, black)
                }
            };
            styles.Add("BaseFrame", baseFrameStyle);
            styles.Add(new Style(typeof(Frame)) { BasedOn = baseFrameStyle });
            styles.Add("PopupFrame", new Style(typeof(Frame))
            {
                BasedOn = baseFrameStyle,
                Setters =
                {
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.End },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(5d, 5d, 5d, 25d) }
                }
            });

            styles.Add("Header", new Style(typeof(Label))
            {
                Setters =
                {
                    ThemeSetter(Label.TextColorProperty, black, white),
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Large, typeof(Setter)) }
                }
            });

            styles.Add("SettingsToolbarItem", new Style(typeof(ToolbarItem))
            {
                Setters =
                {
                    new Setter { Property = MenuItem.TextProperty, Value = "Settings" },
                    new Setter { Property = Element.AutomationIdProperty, Value = "Settings" },
                    new Setter { Property = MenuItem.IconImageSourceProperty, Value = this["settingsIcon"] }
                }
            });

            styles.Add("NextToolbarItem", new Style(typeof(ToolbarItem))
            {
                Setters =
                {
                    new Setter { Property = MenuItem.TextProperty, Value = "Next" },
                    new Setter { Property = Element.AutomationIdProperty, Value = "Next" },
                    new Setter { Property = MenuItem.IconImageSourceProperty, Value = this["nextIcon"] }
                }
            });

            styles.Add("pinButton", new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = this["darkBaseColor"] },
                    new Setter { Property = Button.BorderColorProperty, Value = Microsoft.Maui.Graphics.Colors.White },
                    new Setter { Property = Button.BorderWidthProperty, Value = 1d },
                    new Setter { Property = Button.TextColorProperty, Value = Microsoft.Maui.Graphics.Colors.White },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 52 },
                    new Setter { Property = VisualElement.HeightRequestProperty, Value = 104d },
                    new Setter { Property = VisualElement.WidthRequestProperty, Value = 104d },
                    new Setter { Property = Button.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Title, typeof(Setter)) },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.Center }
                }
            });

            styles.Add("LoginButton", new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = this["darkBaseColor"] },
                    new Setter { Property = VisualElement.WidthRequestProperty, Value = PlatformWidth() },
                    new Setter { Property = Button.BorderColorProperty, Value = Microsoft.Maui.Graphics.Colors.Transparent },
                    new Setter { Property = Button.BorderWidthProperty, Value = 1d },
                    new Setter { Property = Button.TextColorProperty, Value = Microsoft.Maui.Graphics.Colors.White },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 10 },
                    new Setter { Property = Button.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Title, typeof(Setter)) },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(50d, 10d, 50d, 20d) },
                    new Setter { Property = VisualElement.MaximumWidthRequestProperty, Value = 600d },
                    new Setter { Property = Button.TextProperty, Value = "Login" }
                }
            });

            var baseButtonStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = this["darkBaseColor"] },
                    new Setter { Property = Button.BorderColorProperty, Value = Microsoft.Maui.Graphics.Colors.Transparent },
                    new Setter { Property = Button.BorderWidthProperty, Value = 1d },
                    new Setter { Property = Button.TextColorProperty, Value = Microsoft.Maui.Graphics.Colors.White },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 10 },
                    new Setter { Property = Button.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Medium, typeof(Setter)) },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(5d, 5d, 5d, 5d) }
                }
            };
            styles.Add("BaseButton", baseButtonStyle);
            styles.Add(new Style(typeof(Button)) { BasedOn = baseButtonStyle });
            styles.Add("Destructive", new Style(typeof(Button))
            {
                BasedOn = baseButtonStyle,
                Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = this["darkDestructiveColor"] } }
            });

            styles.Add("ColorSelectorButton", new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.BorderColorProperty, Value = Microsoft.Maui.Graphics.Colors.Transparent },
                    new Setter { Property = Button.BorderWidthProperty, Value = 1d },
                    new Setter { Property = Button.TextColorProperty, Value = Microsoft.Maui.Graphics.Colors.White },
                    new Setter { Property = Button.CornerRadiusProperty, Value = 10 },
                    new Setter { Property = Button.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Title, typeof(Setter)) },
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(10d, 10d, 10d, 0d) },
                    new Setter { Property = Button.TextProperty, Value = "Button Color" }
                }
            });

            var labelStyle = new Style(typeof(Label))
            {
                Setters =
                {
                    ThemeSetter(Label.TextColorProperty, black, white),
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(10d, 10d, 10d, 0d) }
                }
            };
            styles.Add("Label", labelStyle);
            styles.Add(new Style(typeof(Label)) { BasedOn = labelStyle });
            styles.Add(new Style(typeof(global::SolbeZo.CustomUI.DescriptionLabel)) { BasedOn = labelStyle });

            var entryStyle = new Style(typeof(Entry))
            {
                Setters =
                {
                    ThemeSetter(VisualElement.BackgroundColorProperty, white, black),
                    ThemeSetter(Entry.TextColorProperty, black, white),
                    new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 40d },
                    new Setter { Property = Microsoft.Maui.Controls.View.MarginProperty, Value = new Thickness(10d, 10d, 10d, 0d) }
                }
            };
            styles.Add("Entry", entryStyle);
            styles.Add(new Style(typeof(Entry)) { BasedOn = entryStyle });
            styles.Add(new Style(typeof(global::SolbeZo.CustomUI.CustomEntry)) { BasedOn = entryStyle });

            var baseSwitchStyle = new Style(typeof(Switch))
            {
                Setters =
                {
                    new Setter { Property = Microsoft.Maui.Controls.View.HorizontalOptionsProperty, Value = LayoutOptions.End },
                    new Setter { Property = Switch.OnColorProperty, Value = this["darkBaseColor"] }
                }
            };
            styles.Add("BaseSwitch", baseSwitchStyle);
            styles.Add(new Style(typeof(Switch)) { BasedOn = baseSwitchStyle });

            MergedDictionaries.Add(styles);
        }

        private static Setter ThemeSetter(BindableProperty property, object light, object dark)
        {
            var setter = new Setter { Property = property };
            var theme = new AppThemeBindingExtension { Light = light, Dark = dark, Default = light };
            // ProvideValue receives a target exposing this setter and its property. Default equals
            // light, so an unspecified theme falls back to the light value.
            setter.Value = ((IMarkupExtension<BindingBase>)theme).ProvideValue(new SetterValueTarget(setter));
            return setter;
        }

        private static double PlatformWidth()
        {
            var platform = DeviceInfo.Platform;
            if (platform == DevicePlatform.WinUI || platform == DevicePlatform.MacCatalyst)
                return 600d;
            if (platform == DevicePlatform.Android || platform == DevicePlatform.iOS)
                return 300d;
            // Platforms other than these four use the width request property's own default value.
            return (double)VisualElement.WidthRequestProperty.DefaultValue;
        }

        private sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget
        {
            private readonly Setter setter;

            public SetterValueTarget(Setter setter)
            {
                this.setter = setter;
            }

            public object TargetObject => setter;

            public object TargetProperty => setter.Property;

            public object GetService(Type serviceType) =>
                serviceType == typeof(IProvideValueTarget) ? this : null;
        }
    }
}
