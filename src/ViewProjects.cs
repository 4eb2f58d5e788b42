using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MakersApp;

public partial class ViewProjects : UserControl
{
    // Aktive Sortierung (Tag der gewählten Sortier-Pille)
    private string _sortMode = "LastUsed";

    public ViewProjects()
    {
        InitializeComponent();

        var overlayNewProject = this.FindControl<DialogNewProject>("OverlayNewProject")!;
        overlayNewProject.OnCreate += (s, args) => CreateProject(args.Name);
        overlayNewProject.OnCancel += (s, e) => CloseAllOverlays();

        // Löschen oder Umbenennen an anderer Stelle baut die Liste neu auf
        AttachedToVisualTree += (s, e) => DataService.ProjectsChanged += OnProjectsChanged;
        DetachedFromVisualTree += (s, e) => DataService.ProjectsChanged -= OnProjectsChanged;

        LoadProjects();
    }

    private void OnProjectsChanged(object? sender, EventArgs e) => LoadProjects();

    /// <summary>
    /// Fills tiles and table from DataService.Projects in the chosen order; the empty state shows
    /// when there is no project.
    /// </summary>
    private void LoadProjects()
    {
        IEnumerable<ProjectData> projects = _sortMode switch
        {
            "Created" => DataService.Projects.OrderByDescending(p => p.CreatedAt),
            "LastSale" => DataService.Projects.OrderByDescending(p => p.Sales.Count > 0 ? p.Sales.Max(s => s.Date) : DateTime.MinValue),
            "AZ" => DataService.Projects.OrderBy(p => p.ProjectName, StringComparer.CurrentCultureIgnoreCase),
            _ => DataService.Projects.OrderByDescending(p => p.LastUsedAt)
        };
        var list = projects.ToList();

        this.FindControl<ItemsControl>("listProjects")!.ItemsSource = list;
        this.FindControl<ItemsControl>("listProjectsTable")!.ItemsSource = list;
        this.FindControl<StackPanel>("panelEmpty")!.IsVisible = list.Count == 0;
    }

    private void Sort_Checked(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { IsChecked: true, Tag: string mode })
        {
            _sortMode = mode;
            LoadProjects();
        }
    }

    private void ViewToggle_Click(object? sender, RoutedEventArgs e)
    {
        bool showTable = sender is Control { Name: "btnToggleList" };
        this.FindControl<ScrollViewer>("scrollGrid")!.IsVisible = !showTable;
        this.FindControl<Grid>("gridList")!.IsVisible = showTable;
    }

    // Kachel-Vorlage: das Markup in ProjectTile.axaml
    private Control CreateProjectTile() => new ProjectTile();

    private void BtnNewProject_Click(object? sender, RoutedEventArgs e)
    {
        var overlayNewProject = this.FindControl<DialogNewProject>("OverlayNewProject")!;
        overlayNewProject.Reset();
        this.FindControl<Grid>("OverlayContainer")!.IsVisible = true;
        overlayNewProject.IsVisible = true;
    }

    private void CreateProject(string name)
    {
        CloseAllOverlays();
        var project = new ProjectData { ProjectName = name };
        DataService.SaveProject(null, project);
        OpenProject(project);
    }

    internal void BtnOpenProject_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ProjectData project) OpenProject(project);
    }

    private void OpenProject(ProjectData project)
    {
        project.LastUsedAt = DateTime.Now;
        DataService.CurrentProject = project;
        if (TopLevel.GetTopLevel(this) is MainWindow mainWindow)
            mainWindow.MainContentArea.Content = new ViewEditor(project);
    }

    internal async void BtnDeleteProject_Click(object? sender, RoutedEventArgs e)
    {
        // Der Löschknopf liegt in der Kachel: der Klick darf das Projekt nicht auch öffnen
        e.Handled = true;
        if ((sender as Control)?.DataContext is not ProjectData project) return;

        var overlay = this.FindControl<DialogConfirm>("OverlayConfirm")!;
        overlay.IsVisible = true;
        this.FindControl<Grid>("OverlayContainer")!.IsVisible = true;

        string title = this.GetResString("Str_Global_DeleteQuestion", "Löschen?");
        string msg = string.Format(this.GetResString("Str_Projects_DelConfirm", "Möchtest du das Projekt '{0}' wirklich löschen?"), project.ProjectName);
        string yes = this.GetResString("Str_Global_Delete", "Löschen");
        string no = this.GetResString("Str_Global_Cancel", "Abbrechen");

        bool confirm = await overlay.ShowAsync(title, msg, yes, no, "🗑️", true);
        CloseAllOverlays();
        if (confirm) DataService.DeleteProject(project);
    }

    private void CloseAllOverlays()
    {
        this.FindControl<Grid>("OverlayContainer")!.IsVisible = false;
        this.FindControl<DialogNewProject>("OverlayNewProject")!.IsVisible = false;
        this.FindControl<DialogConfirm>("OverlayConfirm")!.IsVisible = false;
    }

    private void OverlayBackground_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Eine offene Rückfrage gilt damit als "Nein"
        var overlayConfirm = this.FindControl<DialogConfirm>("OverlayConfirm")!;
        if (overlayConfirm.IsVisible) overlayConfirm.ViewModel.CancelCommand.Execute(null);
        CloseAllOverlays();
    }

    private string GetResString(string key, string fallback)
        => Application.Current?.Resources.TryGetValue(key, out var value) == true && value is string text ? text : fallback;

    // Klicks im Dialog erreichen den Hintergrund nicht
    private void Content_PointerPressed(object? sender, PointerPressedEventArgs e) => e.Handled = true;
}
