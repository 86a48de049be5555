/*
 * Keeps a page's endpoint grid and its row and column steppers in step with an edit-videowall view
 * model. When that view model becomes the binding context, the page listens for ModifyGrid,
 * forwards stepper changes to it and seeds the steppers from its counts. ModifyGrid resizes the
 * grid, and Destroy detaches the handlers.
 */
using System;
using System.Linq;
using Prism.Navigation;
using SolbeZo.ViewModel.AST.Settings;
#nullable disable

namespace SolbeZo.View.AST.Settings
{
    public partial class EditVideowallPopup : ContentPage, IDestructible
    {
		public EditVideowallPopup()
		{
			InitializeComponent();
		}

		private AstEditVideowallPopupViewModel ViewModel => BindingContext as AstEditVideowallPopupViewModel;

		protected override void OnBindingContextChanged()
		{
			if (ViewModel != null)
			{
				ViewModel.ModifyGrid += ViewModelOnModifyGrid;
				// Handlers are attached before seeding, so a changed seed value also reaches the
				// view model.
				rows.ValueChanged += ViewModel.OnRowStepperValueChanged;
				cols.ValueChanged += ViewModel.OnColumnStepperValueChanged;
				rows.Value = ViewModel.VertCount;
				cols.Value = ViewModel.HorCount;
			}
			base.OnBindingContextChanged();
		}

		private void ViewModelOnModifyGrid(short x, short y)
		{
			// x is the column count and y the row count; with 3 columns, ModifyGrid(5, 2) adds two
			// Auto-sized columns.
			while (endpointGrid.ColumnDefinitions.Count > x)
				RemoveColumn();
			while (endpointGrid.ColumnDefinitions.Count < x)
				AddColumn();
			while (endpointGrid.RowDefinitions.Count > y)
				RemoveRow();
			while (endpointGrid.RowDefinitions.Count < y)
				AddRow();
			rows.Value = y;
			cols.Value = x;
		}

		private void AddColumn()
		{
			endpointGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Auto) });
		}

		private void RemoveColumn()
		{
			if (endpointGrid.ColumnDefinitions.Count > 0)
				endpointGrid.ColumnDefinitions.Remove(endpointGrid.ColumnDefinitions.Last());
		}

		private void AddRow()
		{
			endpointGrid.RowDefinitions.Add(new RowDefinition { Height = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Auto) });
		}

		private void RemoveRow()
		{
			if (endpointGrid.RowDefinitions.Count > 0)
				endpointGrid.RowDefinitions.Remove(endpointGrid.RowDefinitions.Last());
		}

		public void Destroy()
		{
			// The handlers are found through the binding context, so this unhooks only while it is
			// still this view model.
			if (ViewModel != null)
			{
				ViewModel.ModifyGrid -= ViewModelOnModifyGrid;
				rows.ValueChanged -= ViewModel.OnRowStepperValueChanged;
				cols.ValueChanged -= ViewModel.OnColumnStepperValueChanged;
			}
		}
	}
}
