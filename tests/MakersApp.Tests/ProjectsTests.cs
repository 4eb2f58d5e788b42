/*
 * Covers the projects screen and project storage against the static DataService. SaveNew writes a
 * project with a chosen number of variants to disk. The screen is then shown either alone in a
 * plain window, for list, sort and overlay checks, or inside MainWindow's content area, where
 * opening a project visibly swaps in the editor. Helpers find tiles, rows and buttons by style
 * class and DataContext, and read the list from the ItemsControl's ItemsSource. Assertions also
 * check DataService.Projects, DataService.CurrentProject and the project files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace MakersApp.Tests;

/// <summary>Projects screen (list, switch, sort, new, open, delete, overlays) and project storage.</summary>
public class ProjectsTests
{
    /// <summary>
    /// Location of a project's stored file, named by its Id; tests check that the file exists after
    /// create and is gone after delete.
    /// </summary>
    private static string ProjectFile(ProjectData p) => Path.Combine(DataService.DataFolder, "Projects", p.Id + ".xml");

    /// <summary>
    /// Each variant gets one material and one work step. The first variant is named Original and
    /// later ones V1, V2 and so on.
    /// </summary>
    private static ProjectData SaveNew(string name, int variants = 1)
    {
        var project = new ProjectData { ProjectName = name };
        for (int i = 0; i < variants; i++)
        {
            var variant = new ProjectVariant { Name = i == 0 ? "Original" : "V" + i };
            variant.Materials.Add(new MaterialPosition { Name = "Holz", Quantity = 2, Unit = "Stk" });
            variant.WorkSteps.Add(new WorkStep { Description = "Sägen", Minutes = 15 });
            project.Variants.Add(variant);
        }
        DataService.SaveProject(null, project);
        return project;
    }

    /// <summary>The projects screen as the main window shows it (no splash wait: nothing is awaited).</summary>
    private static (Window window, ContentControl content, ViewProjects view) ShowInMainWindow()
    {
        // The screen is put into MainContentArea by hand rather than through navigation, and
        // RunJobs runs pending dispatcher work before controls are searched.
        var window = new MainWindow();
        window.Show();
        var content = window.FindControl<ContentControl>("MainContentArea")!;
        var view = new ViewProjects();
        content.Content = view;
        Dispatcher.UIThread.RunJobs();
        return (window, content, view);
    }

    private static (Window window, ViewProjects view) ShowAlone()
    {
        var view = new ViewProjects();
        var window = new Window { Width = 1280, Height = 800, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, view);
    }

    /// <summary>
    /// Reads ItemsSource afresh on each call, so it reflects re-sorting and removals made since the
    /// last read.
    /// </summary>
    private static List<ProjectData> Listed(ViewProjects view) =>
        ((IEnumerable<ProjectData>)view.FindControl<ItemsControl>("listProjects")!.ItemsSource!).ToList();

    /// <summary>
    /// Matching on style class and on the project as DataContext singles out one project's tile or
    /// row among many; First throws if none is rendered.
    /// </summary>
    private static T Find<T>(Control root, ProjectData project, string cssClass) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(c => c.Classes.Contains(cssClass) && c.DataContext == project);

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void List_ShowsTilesWithCounts_AndEmptyStateWithoutProjects()
    {
        // Projects is emptied only long enough to see the empty-state panel, then the kept list is
        // put back so other tests find their projects.
        var kept = DataService.Projects.ToList();
        DataService.Projects.Clear();
        var (emptyWindow, emptyView) = ShowAlone();
        Assert.True(emptyView.FindControl<StackPanel>("panelEmpty")!.IsVisible);
        emptyWindow.Close();
        foreach (var p in kept) DataService.Projects.Add(p);

        var project = SaveNew("Kachelprojekt", variants: 3);
        // The sale is added in memory after saving, so the tile shows one material, one step and
        // one sale.
        project.Sales.Add(new SaleEntry());
        var (window, view) = ShowAlone();
        Assert.False(view.FindControl<StackPanel>("panelEmpty")!.IsVisible);
        var tile = view.GetVisualDescendants().OfType<ProjectTile>().Single(t => t.DataContext == project);
        var texts = tile.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Kachelprojekt", texts);
        Assert.Contains("Idee", texts);
        // Three variants show as the first one plus a note about the other 3 - 1 = 2.
        Assert.Contains("+ 2 weitere Varianten", texts);
        Assert.Contains(project.CreatedAt.ToString("dd.MM.yyyy"), texts);
        Assert.Equal(3, texts.Count(t => t == "1")); // Material, Schritte, Verkäufe
        window.Close();
    }

    [AvaloniaFact]
    public void ViewToggle_SwitchesBetweenTilesAndTableRows()
    {
        var project = SaveNew("Tabellenprojekt");
        var (window, view) = ShowAlone();
        // RunJobs after the toggle lets the row templates be built before a row button is looked
        // up.
        Click(view.FindControl<Button>("btnToggleList")!);
        Dispatcher.UIThread.RunJobs();
        Assert.True(view.FindControl<Grid>("gridList")!.IsVisible);
        Assert.False(view.FindControl<ScrollViewer>("scrollGrid")!.IsVisible);
        Find<Button>(view, project, "ListRowBtn");

        Click(view.FindControl<Button>("btnToggleTiles")!);
        Assert.False(view.FindControl<Grid>("gridList")!.IsVisible);
        Assert.True(view.FindControl<ScrollViewer>("scrollGrid")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Sort_LastUsedAtStart_ThenByChosenPill()
    {
        var b = SaveNew("Sort B");
        var c = SaveNew("Sort C");
        var a = SaveNew("Sort A");
        // LastUsedAt sets the default order, newest first: B (1 day ago), C (2), A (3) gives BCA.
        // Creation and sale dates are set so that each pill yields a different order.
        a.LastUsedAt = DateTime.Now.AddDays(-3); c.LastUsedAt = DateTime.Now.AddDays(-2); b.LastUsedAt = DateTime.Now.AddDays(-1);
        c.CreatedAt = new DateTime(2020, 1, 1); a.CreatedAt = new DateTime(2021, 1, 1); b.CreatedAt = new DateTime(2022, 1, 1);
        a.Sales.Add(new SaleEntry { Date = new DateTime(2024, 1, 1) });
        c.Sales.Add(new SaleEntry { Date = new DateTime(2023, 1, 1) });
        c.Sales.Add(new SaleEntry { Date = new DateTime(2025, 1, 1) });
        var ours = new[] { a, b, c };
        var (window, view) = ShowAlone();
        // Keeps only these three projects from the shared list, in listed order, and joins the
        // last letter of each name.
        string Order() => string.Concat(Listed(view).Where(ours.Contains).Select(p => p.ProjectName[^1]));

        Assert.Equal("BCA", Order());
        var pills = view.GetVisualDescendants().OfType<RadioButton>().ToDictionary(r => (string)r.Tag!);
        // Checking a pill re-sorts at once. A to Z gives ABC; by last sale, C's 2025 sale ranks
        // before A's 2024; by creation, newest first, B 2022, A 2021, C 2020.
        pills["AZ"].IsChecked = true;
        Assert.Equal("ABC", Order());
        pills["LastSale"].IsChecked = true;
        Assert.Equal("CAB", Order()); // newest sale first, no sale last
        pills["Created"].IsChecked = true;
        Assert.Equal("BAC", Order());
        window.Close();
    }

    [AvaloniaFact]
    public void NewProject_TypedNameIsStoredAndOpened_CancelAndEmptyNameCreateNothing()
    {
        var (window, content, view) = ShowInMainWindow();
        var dialog = view.FindControl<DialogNewProject>("OverlayNewProject")!;
        var addButton = view.GetVisualDescendants().OfType<Button>().First(x => x.Classes.Contains("BtnAddCircle"));

        // The add button shows the overlay container with the new-project dialog, and cancelling
        // hides it again.
        Click(addButton);
        Assert.True(view.FindControl<Grid>("OverlayContainer")!.IsVisible && dialog.IsVisible);
        dialog.ViewModel.CancelCommand.Execute(null);
        Assert.False(view.FindControl<Grid>("OverlayContainer")!.IsVisible);

        Click(addButton);
        var nameBox = dialog.FindControl<TextBox>("txtName")!;
        // The view model keeps the name as typed, spaces included. The project is created with the
        // name trimmed, stored on disk, made current and opened in the editor.
        nameBox.Text = "  Neues Regal ";
        Assert.Equal("  Neues Regal ", dialog.ViewModel.Name);
        dialog.ViewModel.CreateCommand.Execute(null);
        var created = DataService.Projects.Single(p => p.ProjectName == "Neues Regal");
        Assert.True(File.Exists(ProjectFile(created)));
        Assert.IsType<ViewEditor>(content.Content);
        Assert.Same(created, DataService.CurrentProject);

        // The same dialog instance is reused. A name of only spaces is refused: the watermark
        // becomes the required-field text and no project is added.
        int count = DataService.Projects.Count;
        nameBox.Text = " ";
        dialog.ViewModel.CreateCommand.Execute(null);
        Assert.Equal(Application.Current!.Resources["Str_Global_FieldRequired"], dialog.ViewModel.Watermark);
        Assert.Equal(count, DataService.Projects.Count);
        window.Close();
    }

    [AvaloniaFact]
    public void Open_FromTileOrRow_PutsEditorIntoMainWindow()
    {
        var project = SaveNew("Öffnen");
        // LastUsedAt is pushed back ten days so the update on opening can be seen; afterwards it
        // lies within the last minute.
        project.LastUsedAt = DateTime.Now.AddDays(-10);
        var (window, content, view) = ShowInMainWindow();
        Click(Find<Button>(view, project, "ProjectTile"));
        Assert.IsType<ViewEditor>(content.Content);
        Assert.Same(project, DataService.CurrentProject);
        Assert.True(project.LastUsedAt > DateTime.Now.AddMinutes(-1));

        // The first open replaced the content with the editor, so a fresh screen is put back and
        // the same project is opened from its table row.
        view = new ViewProjects();
        content.Content = view;
        Click(view.FindControl<Button>("btnToggleList")!);
        Dispatcher.UIThread.RunJobs();
        Click(Find<Button>(view, project, "ListRowBtn"));
        Assert.IsType<ViewEditor>(content.Content);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Delete_AsksFirst_NoKeeps_YesRemovesProjectAndFile_TileDoesNotOpen()
    {
        var project = SaveNew("Löschen");
        var (window, content, view) = ShowInMainWindow();
        var confirm = view.FindControl<DialogConfirm>("OverlayConfirm")!;

        // The delete icon sits inside the tile's button, yet its click must only raise the
        // confirmation and leave the projects screen in place.
        Click(Find<Button>(view, project, "IconDelete"));
        Assert.Same(view, content.Content); // the tile around the button did not open
        Assert.True(confirm.IsVisible);
        confirm.ViewModel.CancelCommand.Execute(null);
        // Yielding gives the dialog's answer a turn to be handled before the outcome is checked.
        await Task.Yield();
        Assert.Contains(project, DataService.Projects);
        Assert.True(File.Exists(ProjectFile(project)));
        Assert.False(view.FindControl<Grid>("OverlayContainer")!.IsVisible);

        Click(Find<Button>(view, project, "IconDelete"));
        // Confirming removes the project from DataService.Projects, deletes its file and drops it
        // from the list the view shows.
        confirm.ViewModel.ConfirmCommand.Execute(null);
        await Task.Yield();
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(project, DataService.Projects);
        Assert.False(File.Exists(ProjectFile(project)));
        Assert.DoesNotContain(project, Listed(view));
        window.Close();
    }

    [AvaloniaFact]
    public void Backdrop_ClosesOverlay_ClickInsideDialogDoesNot()
    {
        var (window, view) = ShowAlone();
        var overlay = view.FindControl<Grid>("OverlayContainer")!;
        Click(view.GetVisualDescendants().OfType<Button>().First(x => x.Classes.Contains("BtnAddCircle")));
        Dispatcher.UIThread.RunJobs();

        // MouseDown and MouseUp are Avalonia.Headless input helpers that take window coordinates.
        // 640, 400 is the centre of the 1280 × 800 window, inside the dialog; 10, 10 falls on the
        // backdrop.
        window.MouseDown(new Point(640, 400), MouseButton.Left); // middle of the dialog
        window.MouseUp(new Point(640, 400), MouseButton.Left);
        Assert.True(overlay.IsVisible);
        window.MouseDown(new Point(10, 10), MouseButton.Left);
        window.MouseUp(new Point(10, 10), MouseButton.Left);
        Assert.False(overlay.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Storage_ProjectComesBackWhole_AfterReload()
    {
        var project = SaveNew("Rundreise", variants: 2);
        // The second variant gets a second material with a fractional quantity and a machine name,
        // so the reload checks nested lists and decimal values.
        project.Variants[1].Materials.Add(new MaterialPosition { Name = "Leim", Quantity = 0.5m, Unit = "l" });
        project.Variants[1].WorkSteps[0].MachineNames.Add("Säge");
        // Saving again with a sale stores that sale with the project; the reload expects it as the
        // only sale.
        DataService.SaveProject(new SaleEntry { VariantName = "V1", SoldPrice = 49.9m }, project);

        // Load rereads DataService's stored data before the project is looked up by Id.
        DataService.Load();
        var loaded = DataService.Projects.Single(p => p.Id == project.Id);
        Assert.Equal("Rundreise", loaded.ProjectName);
        Assert.Equal(new[] { "Original", "V1" }, loaded.Variants.Select(v => v.Name));
        Assert.Equal(new[] { "Holz", "Leim" }, loaded.Variants[1].Materials.Select(m => m.Name));
        Assert.Equal(0.5m, loaded.Variants[1].Materials[1].Quantity);
        Assert.Equal("Sägen", loaded.Variants[1].WorkSteps[0].Description);
        Assert.Equal(new[] { "Säge" }, loaded.Variants[1].WorkSteps[0].MachineNames);
        Assert.Equal(49.9m, loaded.Sales.Single().SoldPrice);
        // A project saved with variants is expected to come back with no LegacyMaterials.
        Assert.Empty(loaded.LegacyMaterials);
    }
}
