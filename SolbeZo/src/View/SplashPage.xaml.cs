namespace SolbeZo.View;

/// <summary>
/// The logo and a running indicator while the start decides where to go ("Splash", "WindowsFix").
/// </summary>
public partial class SplashPage : ContentPage
{
    public SplashPage()
    {
        InitializeComponent();
    }
}
