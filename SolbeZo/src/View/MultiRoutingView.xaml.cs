/*
 * Shows one of two child views as the page content: the source list until the view model reports a
 * source selected, then the destination list. Both views are built lazily and share the page's
 * binding context. The page listens to the view model's PropertyChanged and, on destination or
 * source selection changes, swaps the content and shows an Apply toolbar item only while both are
 * selected.
 */
using System.ComponentModel;
using SolbeZo.Abstractions;
using SolbeZo.View;
using SolbeZo.Styles;
using Microsoft.Maui.Controls;
using Prism.Navigation;

namespace SolbeZo.View;

public partial class MultiRoutingView : ContentPage, IDestructible
{
	private ToolbarItem? _applyButton;
	/// <summary>
	/// Created on first use with the current binding context; after that, OnBindingContextChanged
	/// keeps it in sync.
	/// </summary>
	private readonly Lazy<MultiRoutingDestView> dest;

	private readonly Lazy<MultiRoutingSourceView> src;

	private IMainViewModel ViewModel => BindingContext as IMainViewModel;
	private IMainViewModel? subscribedViewModel;

	private ToolbarItem ApplyButton
	{
		get
		{
			// Built once and reused, so the reference checks in ManageToolbar always find the same
			// item.
			if (_applyButton == null)
			{
				_applyButton = new ToolbarItem
				{
					Text = "Apply",
					IconImageSource = FontIcons.CheckImageSource.Value,
				};
				_applyButton.SetBinding(MenuItem.CommandProperty, "ApplyRoutingCommand");
			}

			return _applyButton;
		}
	}

	public MultiRoutingView()
	{
		InitializeComponent();
		dest = new(() =>
		{
			return new MultiRoutingDestView
			{
				BindingContext = BindingContext
			};
		});

		src = new(() =>
		{
			return new MultiRoutingSourceView
			{
				BindingContext = BindingContext
			};
		});
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// The content is set only on the first appearance; later swaps come from
		// ViewModel_PropertyChanged.
		if (Content == null)
		{
			AnimateLists();
		}
	}
	protected override void OnBindingContextChanged()
	{
		if (dest.IsValueCreated)
		{
			dest.Value.BindingContext = BindingContext;
		}

		if (src.IsValueCreated)
		{
			src.Value.BindingContext = BindingContext;
		}

		// Detach from the previous view model first, so an old context no longer drives this page.
		if (subscribedViewModel != null)
		{
			subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
		}
		subscribedViewModel = ViewModel;
		if (ViewModel != null)
		{
			ViewModel.PropertyChanged += ViewModel_PropertyChanged;
		}
	}

	private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case nameof(ViewModel.IsDestinationSelected):
			case nameof(ViewModel.SelectedSource):
				AnimateLists();
				ManageToolbar();
				break;
		}
	}

	private void ManageToolbar()
	{
		// The Any checks keep the item from being added twice or removed when it is absent.
		if (!ToolbarItems.Any(x => x == ApplyButton) && (ViewModel?.IsSourceSelected ?? false) && ViewModel.IsDestinationSelected)
		{
			ToolbarItems.Add(ApplyButton);
		}
		else if (ToolbarItems.Any(x => x == ApplyButton) && (!(ViewModel?.IsSourceSelected ?? false) || !ViewModel.IsDestinationSelected))
		{
			ToolbarItems.Remove(ApplyButton);
		}
	}

	private void AnimateLists()
	{
		// A null view model counts as no source selected, so the source list is shown.
		if (ViewModel?.IsSourceSelected ?? false)
		{
			_setItem(dest.Value);
		}
		else
		{
			_setItem(src.Value);
		}
	}

	private void _setItem(ContentView element)
	{
		Content = element;
	}

    public void Destroy()
    {
        if (ViewModel != null)
        {
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
    }
}
