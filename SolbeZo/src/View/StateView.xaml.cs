/*
 * Code-behind for a XAML view; constructing it only loads its markup.
 */
using SolbeZo.Shared;

namespace SolbeZo.View;

public partial class StateView
{
    public StateView()
    {
        InitializeComponent();
    }
}
