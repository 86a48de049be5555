/*
 * Keeps a bindable MinimumSourceWidth in step with the routing list's width and the view model's
 * source count. It recalculates whenever the list resizes or the view model reports a "Sources"
 * change. The page subscribes to the current binding context and moves that subscription when the
 * context changes.
 */
using System;
using System.Linq;
using SolbeZo.Abstractions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Prism.Navigation;

namespace SolbeZo.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RoutingView : ContentPage, IDestructible
{
    public RoutingView()
    {
        InitializeComponent();
        routingList.SizeChanged += RoutingList_SizeChanged;
    }

    double _minimumSourceWidth = 100;

    public double MinimumSourceWidth
    {
        get => _minimumSourceWidth;
        // Raising only on a real change avoids extra notifications when a resize leaves the width
        // the same.
        set { if (_minimumSourceWidth != value) { _minimumSourceWidth = value; OnPropertyChanged(); } }
    }



    IMainViewModel? subscribedViewModel;

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (subscribedViewModel is not null)
            subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        // Remembering the old view model lets the handler be removed from it after BindingContext
        // has already changed.
        subscribedViewModel = ViewModel;
        if (ViewModel is not null)
        {
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
    }

    void ViewModel_PropertyChanged(object sender,System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Sources")
        {
            MinimumSourceWidth = GetMinimumSourceWidth();
        }
    }

    void RoutingList_SizeChanged(object sender,EventArgs e)
    {
        MinimumSourceWidth = GetMinimumSourceWidth();
    }

    public IMainViewModel? ViewModel => BindingContext as IMainViewModel;

    public double GetMinimumSourceWidth()
    {
        // A missing view model yields -1, so it falls back to 100 just like an empty source list.
        var sourceCount = ViewModel?.Sources.Value.Count() ?? -1;
        if (sourceCount <= 0)
        {
            return 100;
        }
        // Keeps 80 units aside and splits the rest evenly, e.g. width 480 with 4 sources gives
        // 100.
        return (routingList.Width - 80) / sourceCount;
    }

    public void Destroy()
    {
        if (ViewModel is not null)
        {
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
    }
}
