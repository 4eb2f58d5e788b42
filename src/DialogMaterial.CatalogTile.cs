/*
 * Builds, in code, the control tree for one catalog tile and returns it as a plain object. A root
 * Panel holds three overlapping layers: the material tile, an "add" tile, and an edit-mode
 * overlay. Bindings on IsAddButton and on the edit-mode toggle decide which layers show. Data
 * comes from the item's DataContext through reflection bindings. Commands are resolved on the
 * enclosing UserControl's DataContext and, except the add command, get the item itself as
 * parameter. Colours and strings come from dynamic resources, and tag rendering is handed to
 * BuildTagPanel and BuildTag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MakersApp
{
    public partial class DialogMaterial : UserControl
    {
        private partial class CatalogTileTemplate
        {
            public static object BuildTile(IServiceProvider serviceProvider)
            {
                // Creates the binding through ReflectionBindingExtension.ProvideValue with the
                // template's service provider, so paths such as "$parent[...]", "#name" and "!"
                // work as they would in XAML; a null converter lets the value pass through
                // unchanged.
                ReflectionBinding Reflect(string path, IValueConverter converter = null)
                {
                    var extension = new ReflectionBindingExtension(path);
                    extension.Converter = converter;
                    return extension.ProvideValue(serviceProvider);
                }

                // A DynamicResource binding is re-resolved whenever the resource under that key
                // changes, unlike the one-time StaticResource lookup used for the gradient
                // converter.
                BindingBase Resource(string key) => new DynamicResourceExtension(key).ProvideValue(serviceProvider);

                // Panel children share the same space and draw in insertion order, so the three
                // layers overlap: the material tile shows when IsAddButton is false, the add tile
                // when it is true, and the overlay while edit mode is checked.
                var root = new Panel();

                // Material tile
                var tile = new Button();
                root.Children.Add(tile);
                tile.Classes.Add("GoldenTile");
                // Looked up once when the tile is built; the cast throws InvalidCastException if
                // the resource is not an IValueConverter.
                var gradientConverter = (IValueConverter)new StaticResourceExtension("GradientConverter").ProvideValue(serviceProvider);
                // The tile's background is computed from Name by the converter rather than taken
                // from a stored brush.
                tile.Bind(TemplatedControl.BackgroundProperty, Reflect("Name", gradientConverter));
                // $parent[UserControl] walks up to the nearest UserControl ancestor, so the
                // command comes from the dialog's view model rather than from the item.
                tile.Bind(Button.CommandProperty, Reflect("$parent[UserControl].DataContext.OpenTileCommand"));
                // An empty path binds to the DataContext itself, so the command receives the whole
                // item, not one of its properties.
                tile.Bind(Button.CommandParameterProperty, Reflect(""));
                tile.Bind(ToolTip.TipProperty, Reflect("Name"));
                // The "!" prefix negates the boolean, which keeps this tile and the add tile
                // (bound to IsAddButton) mutually exclusive.
                tile.Bind(Visual.IsVisibleProperty, Reflect("!IsAddButton"));
                // Hidden items get an opacity derived from IsHidden instead of IsVisible, so they
                // stay in the layout and remain clickable.
                tile.Bind(Visual.OpacityProperty, Reflect("IsHidden", BoolToOpacityConverter.Instance));

                var tileGrid = new Grid();
                tile.Content = tileGrid;

                // A large decorative icon in the top-right corner; the negative top and right
                // margins of 20 push it 20 units past the grid's edge.
                var backgroundIcon = new MaterialIcon();
                tileGrid.Children.Add(backgroundIcon);
                backgroundIcon.Bind(MaterialIcon.KindProperty, Reflect("Icon"));
                backgroundIcon.Width = 110;
                backgroundIcon.Height = 110;
                backgroundIcon.HorizontalAlignment = HorizontalAlignment.Right;
                backgroundIcon.VerticalAlignment = VerticalAlignment.Top;
                backgroundIcon.Margin = new Thickness(0, -20, -20, 0);
                backgroundIcon.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
                // A white foreground at 0.15 opacity keeps the icon faint behind the text.
                backgroundIcon.Opacity = 0.15;

                var favoriteButton = new Button();
                tileGrid.Children.Add(favoriteButton);
                favoriteButton.Classes.Add("IconButton");
                favoriteButton.Bind(Button.CommandProperty, Reflect("$parent[UserControl].DataContext.ToggleFavoriteCommand"));
                favoriteButton.Bind(Button.CommandParameterProperty, Reflect(""));
                favoriteButton.HorizontalAlignment = HorizontalAlignment.Right;
                favoriteButton.VerticalAlignment = VerticalAlignment.Top;
                favoriteButton.Margin = new Thickness(8);
                // The favourite toggle appears only for items whose InputType is null or empty.
                favoriteButton.Bind(Visual.IsVisibleProperty, Reflect("InputType", StringConverters.IsNullOrEmpty));

                // Both star icons sit in one Panel; their visibilities are bound to IsFavorite and
                // !IsFavorite, so exactly one of them shows.
                var favoritePanel = new Panel();
                favoriteButton.Content = favoritePanel;

                var favoriteIcon = new MaterialIcon();
                favoritePanel.Children.Add(favoriteIcon);
                favoriteIcon.Kind = MaterialIconKind.Star;
                favoriteIcon.Foreground = new ImmutableSolidColorBrush(0xFFFDCB6E);
                favoriteIcon.Width = 24;
                favoriteIcon.Height = 24;
                favoriteIcon.Bind(Visual.IsVisibleProperty, Reflect("IsFavorite"));

                var notFavoriteIcon = new MaterialIcon();
                favoritePanel.Children.Add(notFavoriteIcon);
                notFavoriteIcon.Kind = MaterialIconKind.StarOutline;
                notFavoriteIcon.Bind(TemplatedControl.ForegroundProperty, Resource("BrushText"));
                notFavoriteIcon.Width = 24;
                notFavoriteIcon.Height = 24;
                notFavoriteIcon.Bind(Visual.IsVisibleProperty, Reflect("!IsFavorite"));
                notFavoriteIcon.Opacity = 0.5;

                // The text block stacks category, name and tags from the top down and anchors them
                // to the bottom-left, 15 units in from the edges.
                var infoPanel = new StackPanel();
                tileGrid.Children.Add(infoPanel);
                infoPanel.VerticalAlignment = VerticalAlignment.Bottom;
                infoPanel.HorizontalAlignment = HorizontalAlignment.Left;
                infoPanel.Margin = new Thickness(15);

                var categoryText = new TextBlock();
                infoPanel.Children.Add(categoryText);
                categoryText.Bind(TextBlock.TextProperty, Reflect("ParentCategoryName"));
                categoryText.FontSize = 11;
                categoryText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
                categoryText.Opacity = 0.8;
                categoryText.Margin = new Thickness(0, 0, 0, 2);
                categoryText.TextWrapping = TextWrapping.NoWrap;
                categoryText.TextTrimming = TextTrimming.CharacterEllipsis;
                // The category line is removed when ParentCategoryName is null or empty, so the
                // name moves up instead of leaving a blank line.
                categoryText.Bind(Visual.IsVisibleProperty, Reflect("ParentCategoryName", StringConverters.IsNotNullOrEmpty));

                var nameText = new TextBlock();
                infoPanel.Children.Add(nameText);
                // The tile shows ShortName with trailing ellipsis when it does not fit; the full
                // Name is available through the tooltip bound earlier.
                nameText.Bind(TextBlock.TextProperty, Reflect("ShortName"));
                nameText.FontSize = 18;
                nameText.FontWeight = FontWeight.Bold;
                nameText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
                nameText.TextWrapping = TextWrapping.NoWrap;
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;

                var tagList = new ItemsControl();
                infoPanel.Children.Add(tagList);
                tagList.Bind(ItemsControl.ItemsSourceProperty, Reflect("Tags"));
                tagList.Margin = new Thickness(0, 6, 0, 0);
                // FuncTemplate calls BuildTagPanel each time a panel is needed, so each tag list
                // gets its own panel instance.
                tagList.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildTagPanel(serviceProvider));
                // The lambda ignores its item and scope arguments, so each tag control must read
                // its tag through the DataContext that ItemsControl assigns to each item
                // container.
                tagList.ItemTemplate = new FuncDataTemplate<object>((item, scope) => (Control)BuildTag(serviceProvider));

                // A 6×6 dot at 0.3 opacity marks items whose IsCustom is true.
                var customMarker = new Ellipse();
                tileGrid.Children.Add(customMarker);
                customMarker.Width = 6;
                customMarker.Height = 6;
                customMarker.Fill = new ImmutableSolidColorBrush(0xFFFFFFFF);
                customMarker.Opacity = 0.3;
                customMarker.HorizontalAlignment = HorizontalAlignment.Right;
                customMarker.VerticalAlignment = VerticalAlignment.Top;
                customMarker.Margin = new Thickness(10);
                customMarker.Bind(Visual.IsVisibleProperty, Reflect("IsCustom"));

                // Add tile
                var addTile = new Button();
                root.Children.Add(addTile);
                addTile.Classes.Add("GoldenTile");
                // No CommandParameter is bound here, so AddTileCommand receives null.
                addTile.Bind(Button.CommandProperty, Reflect("$parent[UserControl].DataContext.AddTileCommand"));
                addTile.Bind(ToolTip.TipProperty, Resource("Str_Dialog_Mat_NewCatMat"));
                addTile.Bind(Visual.IsVisibleProperty, Reflect("IsAddButton"));
                // The background is fully transparent, so only the 2-unit BorderBrush outline and
                // the plus icon show.
                addTile.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
                addTile.Bind(TemplatedControl.BorderBrushProperty, Resource("BrushBorder"));
                addTile.BorderThickness = new Thickness(2);

                var addGrid = new Grid();
                addTile.Content = addGrid;

                var addIcon = new MaterialIcon();
                addGrid.Children.Add(addIcon);
                addIcon.Kind = MaterialIconKind.Plus;
                addIcon.Width = 48;
                addIcon.Height = 48;
                addIcon.Bind(TemplatedControl.ForegroundProperty, Resource("BrushTextDim"));
                addIcon.HorizontalAlignment = HorizontalAlignment.Center;
                addIcon.VerticalAlignment = VerticalAlignment.Center;

                var addText = new TextBlock();
                addGrid.Children.Add(addText);
                // The add tile's caption is bound to the same Name property, shown centred 20
                // units above the bottom.
                addText.Bind(TextBlock.TextProperty, Reflect("Name"));
                addText.FontSize = 14;
                addText.FontWeight = FontWeight.Bold;
                addText.Bind(TextBlock.ForegroundProperty, Resource("BrushTextDim"));
                addText.HorizontalAlignment = HorizontalAlignment.Center;
                addText.VerticalAlignment = VerticalAlignment.Bottom;
                addText.Margin = new Thickness(0, 0, 0, 20);

                // Edit mode overlay
                var overlay = new Border();
                root.Children.Add(overlay);
                overlay.Width = 200;
                overlay.Height = 200;
                overlay.CornerRadius = new CornerRadius(12);
                overlay.Background = new ImmutableSolidColorBrush(0xD0000000);
                // "#btnEditMode" resolves a control by name in the enclosing name scope, so the
                // overlay is visible only while that toggle's IsChecked is true.
                var editModeBinding = Reflect("#btnEditMode.IsChecked");
                overlay.Bind(Visual.IsVisibleProperty, editModeBinding);
                overlay.Margin = new Thickness(10, 15, 20, 20);
                // Opacity rather than visibility carries the IsAddButton state, because IsVisible
                // already holds the edit-mode binding and a property takes only one binding.
                overlay.Bind(Visual.OpacityProperty, Reflect("IsAddButton", BoolToInverseOpacityConverter.Instance));
                // A ZIndex of 10 draws the overlay above both tile layers in the root Panel, so in
                // edit mode it receives pointer input before they do.
                overlay.ZIndex = 10;

                var actionPanel = new StackPanel();
                overlay.Child = actionPanel;
                actionPanel.Orientation = Orientation.Horizontal;
                actionPanel.HorizontalAlignment = HorizontalAlignment.Center;
                actionPanel.VerticalAlignment = VerticalAlignment.Center;
                // With 20 units of spacing, three 40-unit buttons span 3×40 + 2×20 = 160 units,
                // which fits within the 200-unit overlay.
                actionPanel.Spacing = 20;

                var visibilityButton = new Button();
                actionPanel.Children.Add(visibilityButton);
                visibilityButton.Bind(Button.CommandProperty, Reflect("$parent[UserControl].DataContext.ToggleVisibilityCommand"));
                visibilityButton.Bind(Button.CommandParameterProperty, Reflect(""));
                visibilityButton.Background = new ImmutableSolidColorBrush(0x01000000);
                visibilityButton.BorderThickness = new Thickness(0);
                // A corner radius of 20 is half the 40-unit width and height, which makes the
                // button round.
                visibilityButton.CornerRadius = new CornerRadius(20);
                visibilityButton.Width = 40;
                visibilityButton.Height = 40;
                visibilityButton.Padding = new Thickness(0);
                visibilityButton.Bind(ToolTip.TipProperty, Resource("Str_Dialog_Mat_ToggleVisibility"));

                var visibilityIcon = new MaterialIcon();
                visibilityButton.Content = visibilityIcon;
                // The icon kind is computed from IsHidden by the converter, so the same button
                // both shows and toggles the current state.
                visibilityIcon.Bind(MaterialIcon.KindProperty, Reflect("IsHidden", BoolToEyeIconConverter.Instance));
                visibilityIcon.Width = 24;
                visibilityIcon.Height = 24;
                visibilityIcon.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
                // With hit testing off, pointer input lands on the button itself rather than on
                // the icon.
                visibilityIcon.IsHitTestVisible = false;

                var editButton = new Button();
                actionPanel.Children.Add(editButton);
                editButton.Bind(Button.CommandProperty, Reflect("$parent[UserControl].DataContext.EditCustomCommand"));
                editButton.Bind(Button.CommandParameterProperty, Reflect(""));
                // Edit is shown for items with IsCustomMaterial, while delete (below) depends on
                // IsCustom; these are separate properties.
                editButton.Bind(Visual.IsVisibleProperty, Reflect("IsCustomMaterial"));
                editButton.Background = new ImmutableSolidColorBrush(0x01000000);
                editButton.BorderThickness = new Thickness(0);
                editButton.CornerRadius = new CornerRadius(20);
                editButton.Width = 40;
                editButton.Height = 40;
                editButton.Padding = new Thickness(0);
                editButton.Bind(ToolTip.TipProperty, Resource("Str_Global_EditIcon"));

                var editIcon = new MaterialIcon();
                editButton.Content = editIcon;
                editIcon.Kind = MaterialIconKind.Pencil;
                editIcon.Width = 24;
                editIcon.Height = 24;
                editIcon.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
                editIcon.IsHitTestVisible = false;

                var deleteButton = new Button();
                actionPanel.Children.Add(deleteButton);
                deleteButton.Bind(Button.CommandProperty, Reflect("$parent[UserControl].DataContext.DeleteCustomCommand"));
                deleteButton.Bind(Button.CommandParameterProperty, Reflect(""));
                deleteButton.Bind(Visual.IsVisibleProperty, Reflect("IsCustom"));
                deleteButton.Background = new ImmutableSolidColorBrush(0x01000000);
                deleteButton.BorderThickness = new Thickness(0);
                deleteButton.CornerRadius = new CornerRadius(20);
                deleteButton.Width = 40;
                deleteButton.Height = 40;
                deleteButton.Padding = new Thickness(0);
                deleteButton.Bind(ToolTip.TipProperty, Resource("Str_Global_Delete"));

                var deleteIcon = new MaterialIcon();
                deleteButton.Content = deleteIcon;
                deleteIcon.Kind = MaterialIconKind.Delete;
                deleteIcon.Width = 24;
                deleteIcon.Height = 24;
                // The delete icon alone uses its own fixed foreground colour, setting it apart
                // from the white edit and visibility icons.
                deleteIcon.Foreground = new ImmutableSolidColorBrush(0xFFFF7675);
                deleteIcon.IsHitTestVisible = false;

                // Returned as object; the caller casts it to the control type it needs.
                return root;
            }
        }
    }
}
