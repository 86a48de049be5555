/*
 * Code-behind that keeps the view model's single selected device model in step with per-row
 * switches and taps, taking each row's DeviceModel from the sender's binding context.
 */
using SolbeZo.ViewModel;
using SolbeZo.Shared;
using Microsoft.Maui.Controls;

namespace SolbeZo.View;

public partial class SelectModel : ContentPage
{
   /// <summary>
   /// Null when the binding context is missing or of another type; both handlers then return early.
   /// </summary>
   private SelectModelViewModel ViewModel => BindingContext as SelectModelViewModel;
   
   public SelectModel()
   {
      InitializeComponent();
   }
   
   private void Switch_Toggled(object sender, ToggledEventArgs e)
   {
      if (ViewModel == null) return;
      if (sender is not Switch { BindingContext: DeviceModel model }) return;
      
      if (e.Value && ViewModel.SelectedModel != model.Model)
      {
         ViewModel.SelectedModel = model.Model;
      }
      else if (!e.Value && ViewModel.SelectedModel == model.Model)
      {
         ViewModel.SelectedModel = eDeviceModels.None;
      }
   }

   private void TapGestureRecognizer_OnTapped(object sender, TappedEventArgs e)
   {
      if (ViewModel == null) return;
      if (sender is not Element {BindingContext: DeviceModel model}) return;
      
      // Taps only select, never clear.
      if (ViewModel.SelectedModel != model.Model)
      {
         ViewModel.SelectedModel = model.Model;
      }
   }
}
