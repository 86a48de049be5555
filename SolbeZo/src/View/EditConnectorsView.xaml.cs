namespace SolbeZo.View;

/// <summary>
/// Names, enable flags and colours of a device's inputs or outputs ("MatrixConnectorsSettings",
/// "VwConnectorsSettings"); each row's editor is picked by connectorViewSelector.
/// </summary>
public partial class EditConnectorsView : ContentPage
{
    public EditConnectorsView()
    {
        InitializeComponent();
    }
}
