/*
 * Builds the settings view's fee list in code. The constructor sets the view model as data
 * context, installs templates for the platform and fee lists, and disposes the view model when the
 * view is detached from the visual tree. Each fee row is a bordered six-column grid. Its text
 * fields and check boxes bind by property name to a FeeItem, and its labels and brushes come from
 * dynamic resources, so they update when those resources change. A row's delete button reaches its
 * fee through the data context it inherits from the row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using MakersApp.ViewModels;

namespace MakersApp;

public partial class ViewSettings : UserControl
{
    /// <summary>
    /// The parameterless constructor creates its own view model.
    /// </summary>
    public ViewSettings() : this(new SettingsViewModel())
    {
    }

    public ViewSettings(SettingsViewModel viewModel)
    {
        InitializeComponent();
        // The ViewModel property casts DataContext back to SettingsViewModel, so if DataContext
        // later holds another type, the button handlers throw an InvalidCastException.
        DataContext = viewModel;
        listPlatforms.ItemTemplate = CreatePlatformRowTemplate();
        listPlatforms.ItemsPanel = CreatePlatformListPanel();
        // The template ignores the item it is given. The row's bindings resolve against the
        // FeeItem that the list assigns as the row's data context.
        listFees.ItemTemplate = new FuncDataTemplate<FeeItem>((_, _) => BuildFeeRow());
        // The view model is disposed each time this view is detached from the visual tree.
        DetachedFromVisualTree += (_, _) => viewModel.Dispose();
    }

    private SettingsViewModel ViewModel => (SettingsViewModel)DataContext;

    private void BtnAddFee_Click(object? sender, RoutedEventArgs e) => ViewModel.AddFee();

    private void BtnDeleteFee_Click(object? sender, RoutedEventArgs e)
    {
        // The sender is the row's delete button, whose DataContext comes from the row's FeeItem.
        // Any other sender or context is ignored.
        if ((sender as Control)?.DataContext is FeeItem fee) ViewModel.DeleteFee(fee);
    }

    // Row shown for each fee in the fee list.
    private Control BuildFeeRow()
    {
        // The name column takes 3 of the 5.4 star units (about 56% of the star width), and percent
        // and fixed take 1.2 each. The three Auto columns size to the check boxes and the button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,1.2*,1.2*,Auto,Auto,Auto")
        };

        grid.Children.Add(CreateFeeField(0, "Str_Settings_Fees_ColName", "Name"));
        grid.Children.Add(CreateFeeField(1, "Str_Settings_Fees_ColPercent", "Percent"));
        grid.Children.Add(CreateFeeField(2, "Str_Settings_Fees_ColFixed", "Fixed"));

        var vatPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 15, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(vatPanel, 3);
        vatPanel.Children.Add(CreateFeeCheckBox("Str_Settings_Fees_ColVat", "AddVat"));
        grid.Children.Add(vatPanel);

        var defaultPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 15, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(defaultPanel, 4);
        // The ! indexer binds the tooltip to the resource instead of copying its current value.
        defaultPanel[!ToolTip.TipProperty] = new DynamicResourceExtension("Str_Settings_Fees_Tooltip_Default");
        defaultPanel.Children.Add(CreateFeeCheckBox("Str_Settings_Fees_ColDefault", "IsDefaultSelected"));
        grid.Children.Add(defaultPanel);

        var deleteButton = new Button
        {
            Content = "🗑",
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 5)
        };
        Grid.SetColumn(deleteButton, 5);
        deleteButton.Classes.Add("IconDelete");
        deleteButton[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("BrushDanger");
        deleteButton.Click += BtnDeleteFee_Click;
        grid.Children.Add(deleteButton);

        var border = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20),
            Child = grid
        };
        border[!Border.BackgroundProperty] = new DynamicResourceExtension("BrushInput");
        border[!Border.BorderBrushProperty] = new DynamicResourceExtension("BrushBorder");
        border[!Border.CornerRadiusProperty] = new DynamicResourceExtension("RadiusInput");

        return border;
    }

    private static StackPanel CreateFeeField(int column, string labelKey, string bindingPath)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 15, 0) };
        Grid.SetColumn(panel, column);

        var label = new TextBlock();
        label[!TextBlock.TextProperty] = new DynamicResourceExtension(labelKey);
        label.Classes.Add("Label");
        panel.Children.Add(label);

        var input = new TextBox();
        // The path resolves against the row's FeeItem. TextBox.Text binds two-way by default, so
        // edits are written back to the fee.
        input[!TextBox.TextProperty] = new Binding(bindingPath);
        input.Classes.Add("Input");
        panel.Children.Add(input);

        return panel;
    }

    private static CheckBox CreateFeeCheckBox(string contentKey, string bindingPath)
    {
        var checkBox = new CheckBox { Margin = new Thickness(0, 0, 0, 10) };
        checkBox[!ContentControl.ContentProperty] = new DynamicResourceExtension(contentKey);
        // IsChecked also binds two-way by default, so toggling the box updates the named FeeItem
        // property.
        checkBox[!ToggleButton.IsCheckedProperty] = new Binding(bindingPath);
        checkBox[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("BrushText");
        return checkBox;
    }
}
