namespace SolbeZo.View;

/// <summary>
/// Sign-in: the view model tries a silent sign-in when the page appears; the button signs in
/// interactively.
/// </summary>
public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
    }
}
