/*
 * Code-behind for a XAML page whose constructor only loads its markup.
 */
using SolbeZo.ViewModel.VideoWall;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.View.VideoWall;

public partial class EditVideoWallPopup : ContentPage
{
    public EditVideoWallPopup()
    {
        // Builds the page's elements from its XAML markup.
        this.InitializeComponent();
    }
}
