/*
 * Builds in code the templates for the fee platform list and handles its button clicks. Each row
 * holds a full-width edit button showing the platform name, with a smaller delete button on top of
 * it. Both click handlers read the row's item from the clicked button's DataContext and pass it to
 * ViewModel to select or delete that profile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace MakersApp
{
    public partial class ViewSettings : UserControl
    {
        // Row of the fee platform list: the name opens the profile, the icon deletes the platform.
        private IDataTemplate CreatePlatformRowTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                // A Grid with no row or column definitions puts both buttons in the same cell, so
                // the right-aligned delete button sits over the right end of the edit button.
                var root = new Grid();

                var editButton = new Button();
                editButton.Classes.Add("ListRowBtn");
                editButton.Click += BtnEditPlatform_Click;
                // Binding to a resource observable keeps the tooltip in step if the resource
                // changes, instead of copying the text once.
                editButton.Bind(ToolTip.TipProperty, editButton.GetResourceObservable("Str_Settings_Fees_EditProfile"));

                var content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(20, 15, 20, 15)
                };

                var nameText = new TextBlock
                {
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(nameText, 0);
                // The binding resolves against the row's item, so an item without a PlatformName
                // property shows no text.
                nameText.Bind(TextBlock.TextProperty, new Binding("PlatformName"));
                nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("BrushTextWindow"));
                content.Children.Add(nameText);

                editButton.Content = content;
                root.Children.Add(editButton);

                var deleteButton = new Button
                {
                    Content = "🗑\uFE0F",
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 15, 0),
                    Width = 36,
                    Height = 36,
                    Opacity = 0.5
                };
                deleteButton.Classes.Add("IconDelete");
                deleteButton.Click += BtnDeletePlatform_Click;
                deleteButton.Bind(ToolTip.TipProperty, deleteButton.GetResourceObservable("Str_Settings_Fees_Tooltip_DeletePlatform"));
                root.Children.Add(deleteButton);

                return root;
            });
        }

        private static ITemplate<Panel?> CreatePlatformListPanel()
        {
            // Each call returns a fresh StackPanel that lays the rows out vertically, 10 units
            // apart.
            return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 10 });
        }

        private void BtnAddPlatform_Click(object? sender, RoutedEventArgs e) => ViewModel.AddPlatform();

        private void BtnEditPlatform_Click(object? sender, RoutedEventArgs e)
        {
            // The button takes the row's item as its DataContext, so a null sender or an item that
            // is not a FeeProfile does nothing.
            if ((sender as Control)?.DataContext is FeeProfile profile) ViewModel.SelectedProfile = profile;
        }

        private void BtnDeletePlatform_Click(object? sender, RoutedEventArgs e)
        {
            // Uses the same DataContext check as the edit handler, then leaves the removal to
            // ViewModel.DeletePlatform.
            if ((sender as Control)?.DataContext is FeeProfile profile) ViewModel.DeletePlatform(profile);
        }
    }
}
