/*
 * Deletes a machine, a stock material or an investment from the current workshop once the user
 * confirms in a shared overlay dialog, and builds a left-aligned wrap panel. Each delete handler
 * takes the item from the clicked button's DataContext and shows OverlayConfirm inside
 * OverlayContainer. It then awaits the answer and, on confirm, removes the item from the matching
 * workshop collection, saves through DataService.SaveWorkshop and refreshes the view.
 * CloseAllOverlays runs afterwards whether the user confirmed or cancelled.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace MakersApp
{
    public partial class ViewWorkshop : UserControl
	{
		// --- Items-Panel: horizontaler WrapPanel, linksbündig ---
		private static Panel BuildWrapItemsPanel()
		{
			// Items run left to right and wrap onto a new row when the width runs out; the left
			// alignment pins the panel to its parent's left edge.
			return new WrapPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Left
			};
		}

		private async void DeleteMachine_Click(object? sender, RoutedEventArgs e)
		{
			// Any other sender, or a DataContext that is not a Machine, makes the click do
			// nothing.
			if (sender is Button btn && btn.DataContext is Machine m)
			{
				var overlay = this.FindControl<DialogConfirm>("OverlayConfirm");
				var overlayContainer = this.FindControl<Grid>("OverlayContainer");
				// If either named control is missing, no dialog appears and nothing is deleted.
				if (overlay != null && overlayContainer != null)
				{
					overlay.IsVisible = true;
					overlayContainer.IsVisible = true;

					string title = this.GetResString("Str_Global_DeleteQuestion", "Löschen?");
					string msg = string.Format(this.GetResString("Str_Workshop_DelMacConfirm", "Möchtest du die Maschine '{0}' wirklich löschen?"), m.Name);
					string yes = this.GetResString("Str_Global_Delete", "Löschen");
					string no = this.GetResString("Str_Global_Cancel", "Abbrechen");

					// Execution pauses here until the user answers; true means the delete button
					// was chosen.
					bool confirm = await overlay.ShowAsync(title, msg, yes, no, "🗑️", true);

					if (confirm)
					{
						if (DataService.CurrentWorkshop != null)
						{
							DataService.CurrentWorkshop.MachinePool.Remove(m);
							DataService.SaveWorkshop();
							// Reloads the view so the removed machine disappears from the list.
							this.LoadData();
						}
					}

					// Runs on both confirm and cancel, so the overlay is hidden either way.
					CloseAllOverlays();
				}
			}
		}

		private async void DeleteMaterial_Click(object? sender, RoutedEventArgs e)
		{
			if (sender is Button btn && btn.DataContext is GlobalMaterial mat)
			{
				var overlay = this.FindControl<DialogConfirm>("OverlayConfirm");
				var overlayContainer = this.FindControl<Grid>("OverlayContainer");
				if (overlay != null && overlayContainer != null)
				{
					overlay.IsVisible = true;
					overlayContainer.IsVisible = true;

					string title = this.GetResString("Str_Global_DeleteQuestion", "Löschen?");
					string msg = string.Format(this.GetResString("Str_Workshop_DelMatConfirm", "Möchtest du '{0}' wirklich aus dem Lager löschen?"), mat.Name);
					string yes = this.GetResString("Str_Global_Delete", "Löschen");
					string no = this.GetResString("Str_Global_Cancel", "Abbrechen");

					bool confirm = await overlay.ShowAsync(title, msg, yes, no, "🗑️", true);

					if (confirm)
					{
						if (DataService.CurrentWorkshop != null)
						{
							DataService.CurrentWorkshop.MaterialInventory.Remove(mat);
							DataService.SaveWorkshop();
							// Refreshes the material list through the active filter instead of a
							// full reload.
							this.ApplyCurrentFilter();
						}
					}

					CloseAllOverlays();
				}
			}
		}

		// --- EINZELNE ANLAGE LÖSCHEN ---
		private async void DeleteInvestment_Click(object? sender, RoutedEventArgs e)
		{
			if (sender is Button btn && btn.DataContext is Investment inv)
			{
				var overlay = this.FindControl<DialogConfirm>("OverlayConfirm");
				var overlayContainer = this.FindControl<Grid>("OverlayContainer");
				var mainContent = this.FindControl<Grid>("MainContent");

				if (overlay != null && overlayContainer != null && mainContent != null)
				{
					overlay.IsVisible = true;
					overlayContainer.IsVisible = true;
					// Only this handler also dims and disables MainContent while the dialog is
					// open.
					mainContent.Opacity = 0.4;
					mainContent.IsEnabled = false;

					// Decides the target list before the dialog opens: an investment found in
					// Tools is removed from Tools, anything else from GeneralInvestments.
					bool isTool = DataService.CurrentWorkshop.Tools.Contains(inv);

					string title = this.GetResString("Str_Global_DeleteQuestion", "Löschen?");
					string msg = string.Format(this.GetResString("Str_Global_DeleteConfirm", "Möchtest du '{0}' wirklich löschen?"), inv.Name);
					string yes = this.GetResString("Str_Global_Delete", "Löschen");
					string no = this.GetResString("Str_Global_Cancel", "Abbrechen");

					bool confirm = await overlay.ShowAsync(title, msg, yes, no, "🗑️", true);

					if (confirm)
					{
						if (isTool) DataService.CurrentWorkshop.Tools.Remove(inv);
						else DataService.CurrentWorkshop.GeneralInvestments.Remove(inv);

						DataService.SaveWorkshop();
						LoadData();
					}

					CloseAllOverlays();
				}
			}
		}
    }
}
