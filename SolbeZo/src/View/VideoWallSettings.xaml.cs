/*
 * Code-behind for a compiled XAML view that loads its markup and exposes its binding context as a
 * typed view model.
 */
using System.Diagnostics.CodeAnalysis;
using SolbeZo.CustomUI;
using SolbeZo.Shared;
using SolbeZo.ViewModel.VideoWall;
using SolbeZo.ViewModel.VideoWall.Settings;
using CommunityToolkit.Diagnostics;
using Microsoft.Maui.Controls.Xaml;

namespace SolbeZo.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class VideoWallSettings
{
    /// <summary>
    /// Casts on each read: a null BindingContext gives null, and a context of any other type throws
    /// InvalidCastException.
    /// </summary>
    public IVwConnectionViewModel ViewModel => (IVwConnectionViewModel)BindingContext;

    public VideoWallSettings()
    {
        InitializeComponent();
    }
}
