/*
 * Builds the projects view in code: a header with a tile/list switch, sort pills, tile and table
 * lists sharing one area, and a hidden dialog overlay. Named controls are registered, then the
 * scope is attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MakersApp
{
    public partial class ViewProjects : UserControl
    {
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            var root = new Grid();
            Content = root;

            var mainContent = new Border
            {
                Name = "MainContent",
                Padding = new Thickness(40, 40, 40, 40)
            };
            nameScope.Register("MainContent", mainContent);
            root.Children.Add(mainContent);

            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*")
            };
            mainContent.Child = layout;

            // Header: title on the left, actions on the right
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 0, 0, 25)
            };
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            var titlePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 15,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titlePanel, 0);
            header.Children.Add(titlePanel);

            var titleIcon = new PathIcon
            {
                Data = FindGeometry("Icon_Projects"),
                Width = 28,
                Height = 28
            };
            BindResource(titleIcon, TemplatedControl.ForegroundProperty, "BrushTextWindow");
            titlePanel.Children.Add(titleIcon);

            var titleText = new TextBlock
            {
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(titleText, TextBlock.TextProperty, "Str_Projects_Title");
            BindResource(titleText, TextBlock.ForegroundProperty, "BrushTextWindow");
            titlePanel.Children.Add(titleText);

            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 15,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 5, 5, 5)
            };
            Grid.SetColumn(actionPanel, 2);
            header.Children.Add(actionPanel);

            var btnNewProject = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            btnNewProject.Classes.Add("BtnAddCircle");
            btnNewProject.Click += BtnNewProject_Click;
            BindResource(btnNewProject, ToolTip.TipProperty, "Str_Btn_NewProject");
            actionPanel.Children.Add(btnNewProject);

            var viewSwitch = new Border
            {
                CornerRadius = new CornerRadius(21, 21, 21, 21),
                BorderThickness = new Thickness(1, 1, 1, 1),
                Height = 42,
                MinWidth = 140,
                ClipToBounds = true
            };
            BindResource(viewSwitch, Border.BackgroundProperty, "BrushInput");
            BindResource(viewSwitch, Border.BorderBrushProperty, "BrushBorder");
            actionPanel.Children.Add(viewSwitch);

            var viewSwitchGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            viewSwitch.Child = viewSwitchGrid;

            var btnToggleTiles = new Button
            {
                Name = "btnToggleTiles",
                CornerRadius = new CornerRadius(21, 0, 0, 21),
                Focusable = false
            };
            nameScope.Register("btnToggleTiles", btnToggleTiles);
            Grid.SetColumn(btnToggleTiles, 0);
            btnToggleTiles.Click += ViewToggle_Click;
            btnToggleTiles.Classes.Add("ViewSwitchTile");
            viewSwitchGrid.Children.Add(btnToggleTiles);

            var btnToggleList = new Button
            {
                Name = "btnToggleList",
                CornerRadius = new CornerRadius(0, 21, 21, 0),
                Focusable = false
            };
            nameScope.Register("btnToggleList", btnToggleList);
            Grid.SetColumn(btnToggleList, 1);
            btnToggleList.Click += ViewToggle_Click;
            btnToggleList.Classes.Add("ViewSwitchList");
            viewSwitchGrid.Children.Add(btnToggleList);

            // Sort options
            var sortPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 0, 0, 30)
            };
            Grid.SetRow(sortPanel, 1);
            layout.Children.Add(sortPanel);

            void AddSortOption(string tag, string textKey, bool isChecked)
            {
                var option = new RadioButton
                {
                    Tag = tag,
                    GroupName = "ProjSort"
                };
                BindResource(option, ContentControl.ContentProperty, textKey);
                if (isChecked)
                    option.IsChecked = true;
                option.AddHandler(ToggleButton.IsCheckedChangedEvent, Sort_Checked);
                option.Classes.Add("FilterPill");
                sortPanel.Children.Add(option);
            }

            AddSortOption("LastUsed", "Str_Projects_Sort_LastUsed", true);
            AddSortOption("Created", "Str_Projects_Sort_Created", false);
            AddSortOption("LastSale", "Str_Projects_Sort_LastSale", false);
            AddSortOption("AZ", "Str_Projects_Sort_AZ", false);

            // Content area
            var contentArea = new Grid();
            Grid.SetRow(contentArea, 2);
            layout.Children.Add(contentArea);

            var panelEmpty = new StackPanel
            {
                Name = "panelEmpty",
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -79, 66, 0),
                IsVisible = false
            };
            nameScope.Register("panelEmpty", panelEmpty);
            contentArea.Children.Add(panelEmpty);

            var emptyIcon = new PathIcon
            {
                Data = FindGeometry("Icon_EmptyArrow"),
                Width = 150,
                Height = 150,
                Opacity = 0.2,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            BindResource(emptyIcon, TemplatedControl.ForegroundProperty, "BrushTextWindow");
            panelEmpty.Children.Add(emptyIcon);

            var emptyText = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 40, 0)
            };
            BindResource(emptyText, TextBlock.TextProperty, "Str_Projects_Empty");
            BindResource(emptyText, TextBlock.ForegroundProperty, "BrushTextDim");
            panelEmpty.Children.Add(emptyText);

            var scrollGrid = new ScrollViewer
            {
                Name = "scrollGrid",
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 20, 20)
            };
            nameScope.Register("scrollGrid", scrollGrid);
            contentArea.Children.Add(scrollGrid);

            var listProjects = new ItemsControl
            {
                Name = "listProjects",
                ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    ItemHeight = 260,
                    ItemWidth = 340
                }),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateProjectTile())
            };
            nameScope.Register("listProjects", listProjects);
            scrollGrid.Content = listProjects;

            var gridList = new Grid
            {
                Name = "gridList",
                IsVisible = false,
                RowDefinitions = new RowDefinitions("Auto,*")
            };
            nameScope.Register("gridList", gridList);
            contentArea.Children.Add(gridList);

            var tableHeader = new Border
            {
                CornerRadius = new CornerRadius(8, 8, 8, 8),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 20, 10),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            Grid.SetRow(tableHeader, 0);
            BindResource(tableHeader, Border.BackgroundProperty, "BrushInput");
            BindResource(tableHeader, Border.BorderBrushProperty, "BrushBorder");
            gridList.Children.Add(tableHeader);

            var tableHeaderGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,2.5*,*,*,1.5*,60")
            };
            tableHeader.Child = tableHeaderGrid;

            TextBlock AddColumnHeader(int column, string textKey)
            {
                var columnHeader = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(columnHeader, column);
                BindResource(columnHeader, TextBlock.TextProperty, textKey);
                BindResource(columnHeader, TextBlock.ForegroundProperty, "BrushTextDim");
                tableHeaderGrid.Children.Add(columnHeader);
                return columnHeader;
            }

            AddColumnHeader(1, "Str_Projects_Col_Name");
            AddColumnHeader(2, "Str_Projects_Col_Mat");
            AddColumnHeader(3, "Str_Projects_Col_Steps");
            AddColumnHeader(4, "Str_Projects_Col_Created");
            AddColumnHeader(5, "Str_Global_Action").TextAlignment = TextAlignment.Center;

            var scrollTable = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 20, 0)
            };
            Grid.SetRow(scrollTable, 1);
            gridList.Children.Add(scrollTable);

            var listProjectsTable = new ItemsControl
            {
                Name = "listProjectsTable",
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildProjectRow())
            };
            nameScope.Register("listProjectsTable", listProjectsTable);
            scrollTable.Content = listProjectsTable;

            // Overlay dialogs
            var overlayContainer = new Grid
            {
                Name = "OverlayContainer",
                IsVisible = false
            };
            nameScope.Register("OverlayContainer", overlayContainer);
            root.Children.Add(overlayContainer);

            var overlayBackground = new Border
            {
                Background = new ImmutableSolidColorBrush(0xCC000000)
            };
            overlayBackground.PointerPressed += OverlayBackground_PointerPressed;
            overlayContainer.Children.Add(overlayBackground);

            var overlayPanel = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            overlayContainer.Children.Add(overlayPanel);

            var overlayNewProject = new DialogNewProject
            {
                Name = "OverlayNewProject",
                IsVisible = false
            };
            nameScope.Register("OverlayNewProject", overlayNewProject);
            overlayNewProject.PointerPressed += Content_PointerPressed;
            overlayPanel.Children.Add(overlayNewProject);

            var overlayConfirm = new DialogConfirm
            {
                Name = "OverlayConfirm",
                IsVisible = false
            };
            nameScope.Register("OverlayConfirm", overlayConfirm);
            overlayConfirm.PointerPressed += Content_PointerPressed;
            overlayPanel.Children.Add(overlayConfirm);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // A dynamic resource binding follows later changes to the key's resource, such as a
            // theme or string swap.
            target.Bind(property, new DynamicResourceExtension(key));
        }

        private static Geometry? FindGeometry(string key)
        {
            // Yields null when there is no current application or the resource is not a Geometry.
            return Application.Current?.FindResource(key) as Geometry;
        }
    }
}
