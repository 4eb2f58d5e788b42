using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace MakersApp.Tests;

/// <summary>Project editor: layout, variants, materials, work steps, drag and drop, cost and price.</summary>
public class EditorTests
{
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static (Window window, ViewEditor view) Open(ProjectData project)
    {
        var view = new ViewEditor(project);
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, view);
    }

    private static ProjectData NewProject(string name, params string[] variants)
    {
        var project = new ProjectData { ProjectName = name };
        foreach (var v in variants.DefaultIfEmpty("Original")) project.Variants.Add(new ProjectVariant { Name = v });
        return project;
    }

    /// <summary>What the editor's cost card shows beside the label of that text key.</summary>
    private static string Shown(ViewEditor view, string labelKey)
    {
        var label = view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == (string)Application.Current!.Resources[labelKey]!);
        return ((Grid)label.Parent!).Children.OfType<TextBlock>().Last().Text!;
    }

    private static string UnitCost(ViewEditor view) => Shown(view, "Str_Editor_TotalCost");

    private static Button ButtonWith(Control root, string styleClass, object dataContext)
        => root.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains(styleClass) && b.DataContext == dataContext);

    [AvaloniaFact]
    public void Open_MigratesLegacyProjectIntoOriginal_AndShowsItsParts()
    {
        // Eine Projektdatei im alten Format: Listen direkt im Projekt
        string id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.Combine(DataService.DataFolder, "Projects"));
        File.WriteAllText(Path.Combine(DataService.DataFolder, "Projects", id + ".xml"), $"""
            <ProjectData><Id>{id}</Id><ProjectName>Alt</ProjectName><DesiredPrice>40</DesiredPrice>
              <Materials><MaterialPosition><Name>Schrauben</Name><Quantity>10</Quantity><BasePriceFromInventory>0.1</BasePriceFromInventory><ContentInput>1</ContentInput></MaterialPosition></Materials>
              <WorkSteps><WorkStep><Description>Sägen</Description><Minutes>30</Minutes><ManualCostPerHour>30</ManualCostPerHour></WorkStep></WorkSteps>
            </ProjectData>
            """);
        DataService.Load();
        var project = DataService.Projects.Single(p => p.Id == id);

        var (_, view) = Open(project);

        var original = Assert.Single(project.Variants);
        Assert.Equal("Original", original.Name);
        Assert.Equal("40", original.DesiredPrice);
        Assert.Single(original.Materials);
        Assert.Single(original.WorkSteps);
        Assert.Empty(project.LegacyMaterials);
        Assert.Empty(project.LegacyWorkSteps);
        Assert.Equal("Alt", view.FindControl<TextBox>("txtProjectName")!.Text);
        Assert.Equal("Original", view.FindControl<TextBlock>("lblActiveVariantName")!.Text);
        var texts = view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Schrauben", texts);
        Assert.Contains("Sägen", texts);
        Assert.Equal(16.00m.ToString("C"), UnitCost(view)); // 1,00 Material + 30 Min. zu 30 €/h
        Assert.Equal(24.00m.ToString("C"), Shown(view, "Str_Editor_ProfitAtPrice"));
    }

    [AvaloniaFact]
    public void Rename_HighlightsUntilSaved_AndSavesUnderNewName()
    {
        var project = NewProject("Lampe");
        var (_, view) = Open(project);
        var box = view.FindControl<TextBox>("txtProjectName")!;

        box.Text = "Stehlampe";
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Rename_Highlight", box.Classes);

        view.SaveData();

        Assert.Equal("Stehlampe", project.ProjectName);
        Assert.DoesNotContain("Rename_Highlight", box.Classes);
        Assert.Contains("<ProjectName>Stehlampe</ProjectName>", File.ReadAllText(Path.Combine(DataService.DataFolder, "Projects", project.Id + ".xml")));
    }

    [AvaloniaFact]
    public void ProjectSettings_SaveCustomerAddressNotesAndWage_AndCloseOverlay()
    {
        var project = NewProject("Regal");
        var (_, view) = Open(project);
        Click(view.FindControl<Button>("btnProjectSettings")!);
        var dialog = view.FindControl<DialogProjectSettings>("OverlayProjectSettings")!;
        Assert.True(dialog.IsVisible);

        dialog.FindControl<TextBox>("txtCustomer")!.Text = "Frau Meier";
        dialog.FindControl<TextBox>("txtAddress")!.Text = "Hauptstr. 5";
        dialog.FindControl<TextBox>("txtNotes")!.Text = "blau";
        dialog.FindControl<CheckBox>("chkCustomWage")!.IsChecked = true;
        dialog.FindControl<TextBox>("txtCustomWage")!.Text = "45";
        Click(dialog.FindControl<Button>("btnSave")!);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Frau Meier", project.OrderNumber);
        Assert.Equal("Hauptstr. 5", project.DetailedAddress);
        Assert.Equal("blau", project.Notes);
        Assert.True(project.UseCustomHourlyWage);
        Assert.Equal(45m, project.CustomHourlyWage);
        Assert.False(view.FindControl<Grid>("OverlayContainer")!.IsVisible);
        Assert.True(view.FindControl<Grid>("MainContent")!.IsEnabled);
    }

    [AvaloniaFact]
    public void Variants_SwitchAndRename_KeepPriceAndLaborPerVariant()
    {
        var project = NewProject("Tisch", "Eiche", "Buche");
        var (_, view) = Open(project);
        var price = view.FindControl<TextBox>("txtDesiredPrice")!;
        var labor = view.FindControl<CheckBox>("cbIncludeLabor")!;
        Assert.True(view.FindControl<StackPanel>("sectionVariants")!.IsVisible);

        price.Text = "120";
        labor.IsChecked = false;
        Dispatcher.UIThread.RunJobs();
        Click(ButtonWith(view.FindControl<ItemsControl>("listVariantsTiles")!, "ProjectTile", project.Variants[1]));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Buche", view.FindControl<TextBlock>("lblActiveVariantName")!.Text);
        Assert.Equal("0", price.Text);
        Assert.True(labor.IsChecked);

        Click(ButtonWith(view.FindControl<ItemsControl>("listVariantsTiles")!, "ProjectTile", project.Variants[0]));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("120", price.Text);
        Assert.False(labor.IsChecked);

        // Umbenennen: derselbe Dialog, aber keine Kopie
        Click(ButtonWith(view.FindControl<ItemsControl>("listVariantsTiles")!, "IconEdit", project.Variants[1]));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Eiche", view.FindControl<TextBlock>("lblActiveVariantName")!.Text);
        var dialog = view.FindControl<DialogProjectVariant>("OverlayProjectVariant")!;
        dialog.FindControl<TextBox>("txtVariantName")!.Text = "Kirsche";
        Click(dialog.FindControl<Button>("btnOk")!);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { "Eiche", "Kirsche" }, project.Variants.Select(v => v.Name));
    }

    [AvaloniaFact]
    public void DeleteVariant_AfterConfirm_AndNeverTheLast()
    {
        var project = NewProject("Vase", "Klein", "Groß");
        var (_, view) = Open(project);
        var confirm = view.FindControl<DialogConfirm>("OverlayConfirm")!;

        Click(ButtonWith(view.FindControl<ItemsControl>("listVariantsTiles")!, "IconDelete", project.Variants[0]));
        Assert.True(confirm.IsVisible);
        confirm.ViewModel.ConfirmCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Groß", Assert.Single(project.Variants).Name);
        Assert.Equal("Groß", view.FindControl<TextBlock>("lblActiveVariantName")!.Text);
        Assert.False(view.FindControl<Grid>("OverlayContainer")!.IsVisible);

        Click(ButtonWith(view.FindControl<ItemsControl>("listVariantsTiles")!, "IconDelete", project.Variants[0]));
        Assert.Single(project.Variants);
        Assert.False(confirm.IsVisible);
    }

    [AvaloniaFact]
    public void AddVariant_InFreeVersion_OpensLicenceWindowAndAddsNothing()
    {
        var project = NewProject("Hocker");
        var (window, view) = Open(project);
        Assert.False(DataService.IsProVersion);

        Click(view.FindControl<Button>("btnAddVariant")!);
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(window.OwnedWindows, w => w is LizenzFenster);
        Assert.Single(project.Variants);
        Assert.False(view.FindControl<DialogProjectVariant>("OverlayProjectVariant")!.IsVisible);
        foreach (var w in window.OwnedWindows.ToList()) w.Close();
    }

    [AvaloniaFact]
    public void Costs_MachineEnergyLaborAndYield()
    {
        DataService.CurrentWorkshop.MachinePool.Add(new Machine { Name = "Test-Laser 600", PowerWatts = 600, ElectricityPrice = 0.40m });
        var project = NewProject("Schild");
        var variant = project.Variants[0];
        variant.Materials.Add(new MaterialPosition { Name = "Pappel", Quantity = 2, BasePriceFromInventory = 1.5m, ContentInput = 1 });
        var laser = new WorkStep { Description = "Lasern", Minutes = 60, Yield = 2, ManualCostPerHour = 0m };
        laser.MachineNames.Add("Test-Laser 600");
        variant.WorkSteps.Add(laser);
        variant.WorkSteps.Add(new WorkStep { Description = "Schleifen", Minutes = 30, Yield = 3, ManualCostPerHour = 30m });

        var (_, view) = Open(project);

        Assert.Equal(0.12m, laser.CachedCost);               // 0,6 kW × 1 h × 0,40 € / 2 Stück
        Assert.Equal(5.00m, variant.WorkSteps[1].CachedCost); // 0,5 h × 30 € / 3 Stück
        Assert.Equal(8.12m.ToString("C"), UnitCost(view));     // + 3,00 € Material
    }

    [AvaloniaFact]
    public void Costs_LaborSwitchesAndCustomWage()
    {
        var project = NewProject("Kiste");
        var variant = project.Variants[0];
        var step = new WorkStep { Description = "Montieren", Minutes = 60, ManualCostPerHour = 30m };
        variant.WorkSteps.Add(step);
        var (_, view) = Open(project);
        Assert.Equal(30m.ToString("C"), UnitCost(view));

        Click(view.FindControl<Button>("btnProjectSettings")!);
        var settings = view.FindControl<DialogProjectSettings>("OverlayProjectSettings")!;
        settings.FindControl<CheckBox>("chkCustomWage")!.IsChecked = true;
        settings.FindControl<TextBox>("txtCustomWage")!.Text = "50";
        Click(settings.FindControl<Button>("btnSave")!);
        Assert.Equal(50m.ToString("C"), UnitCost(view));

        var labor = view.FindControl<CheckBox>("cbIncludeLabor")!;
        labor.IsChecked = false;
        Assert.Equal(0m.ToString("C"), UnitCost(view));
        Assert.False(variant.IncludeLaborCosts);
        labor.IsChecked = true;
        Assert.Equal(50m.ToString("C"), UnitCost(view));

        Click(ButtonWith(view, "ProjectTile", step));
        var dialog = view.FindControl<DialogWorkStep>("OverlayWorkStep")!;
        dialog.FindControl<CheckBox>("chkIncludeLabor")!.IsChecked = false;
        dialog.ViewModel.SaveCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(0m.ToString("C"), UnitCost(view));
    }

    [AvaloniaFact]
    public void Materials_DeleteInPrototype_RefundsStock()
    {
        var gm = new GlobalMaterial { Name = "Test-Sperrholz", UsableContent = 1m, InStock = 5m };
        DataService.CurrentWorkshop.MaterialInventory.Add(gm);
        var project = NewProject("Prototyp");
        var pos = new MaterialPosition { Name = "Test-Sperrholz", LinkedGlobalMaterialName = "Test-Sperrholz", Quantity = 2, ContentInput = 1, IsDeductedAsPrototype = true };
        project.Variants[0].Materials.Add(pos);
        var (_, view) = Open(project);
        Click(view.FindControl<Button>("btnProjectSettings")!);
        var settings = view.FindControl<DialogProjectSettings>("OverlayProjectSettings")!;
        settings.FindControl<CheckBox>("chkPrototype")!.IsChecked = true;
        Click(settings.FindControl<Button>("btnSave")!);
        Assert.True(project.IsPrototype);

        Click(ButtonWith(view, "IconDelete", pos));

        Assert.Empty(project.Variants[0].Materials);
        Assert.Equal(7m, gm.InStock);
        Assert.Equal(1, view.FindControl<Border>("NotificationToast")!.GetBaseValue(Visual.OpacityProperty).Value);
    }

    [AvaloniaFact]
    public void WorkSteps_AddEditDelete_AndLearnActivity()
    {
        var project = NewProject("Bank");
        var (_, view) = Open(project);
        var steps = project.Variants[0].WorkSteps;

        Click(view.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("Accent")));
        var dialog = view.FindControl<DialogWorkStep>("OverlayWorkStep")!;
        Assert.True(dialog.IsVisible);
        dialog.ViewModel.Description = "Test-Ölen";
        dialog.ViewModel.Minutes = "15";
        dialog.ViewModel.SaveCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        var step = Assert.Single(steps);
        Assert.Equal(15, step.Minutes);
        Assert.Equal(7.50m, step.CachedCost);
        Assert.Contains(DataService.CurrentSettings.LearnedActivities, a => a.Name == "Test-Ölen");
        Assert.False(view.FindControl<Grid>("OverlayContainer")!.IsVisible);

        Click(ButtonWith(view, "ProjectTile", step));
        Assert.True(dialog.ViewModel.IsDeleteVisible);
        dialog.ViewModel.Minutes = "20";
        dialog.ViewModel.SaveCommand.Execute(null);
        Assert.Equal(20, Assert.Single(steps).Minutes);

        Click(ButtonWith(view, "ProjectTile", step));
        dialog.ViewModel.DeleteCommand.Execute(null);
        Assert.Empty(steps);
    }

    [AvaloniaFact]
    public void WorkSteps_NewMachineFromSelection_LandsInPoolAndStep()
    {
        var project = NewProject("Rahmen");
        var step = new WorkStep { Description = "Sägen", Minutes = 10 };
        project.Variants[0].WorkSteps.Add(step);
        var (_, view) = Open(project);
        Click(ButtonWith(view, "ProjectTile", step));
        var dialog = view.FindControl<DialogWorkStep>("OverlayWorkStep")!;

        dialog.ViewModel.SelectMachinesCommand.Execute(null);
        var selection = view.FindControl<DialogMachineSelection>("OverlayMachineSelection")!;
        Assert.True(selection.IsVisible);
        selection.FindControl<TextBox>("txtNewMachineName")!.Text = "Test-Bandsäge";
        Click(selection.FindControl<Button>("btnNewMachine")!);
        var machineDialog = view.FindControl<DialogMachine>("OverlayMachine")!;
        Assert.True(machineDialog.IsVisible);
        machineDialog.ViewModel.SaveCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(DataService.CurrentWorkshop.MachinePool, m => m.Name == "Test-Bandsäge");
        Assert.True(selection.IsVisible);
        Assert.Contains("Test-Bandsäge", dialog.ViewModel.SelectedMachines);
    }

    [AvaloniaFact]
    public void PauseAndMoveToNorm()
    {
        var project = NewProject("Schale");
        var paint = new WorkStep { Description = "Lackieren", Minutes = 20, ManualCostPerHour = 30m };
        project.Variants[0].WorkSteps.Add(paint);
        var (_, view) = Open(project);
        var editor = view.GetVisualDescendants().OfType<WorkStepLinkEditor>().Single();
        var buttons = editor.GetVisualDescendants().OfType<Button>().Where(b => b.Height == 90).ToList();

        Click(buttons[0]);
        Dispatcher.UIThread.RunJobs();
        var pause = project.Variants[0].WorkSteps[1];
        Assert.Equal(paint.Id, pause.ParentId);
        Assert.Equal(30, paint.TotalCalculatedMinutes);
        Assert.Equal(0m, pause.CachedCost);
        Assert.True(buttons[1].FindAncestorOfType<Border>()!.IsVisible);

        Click(buttons[1]);
        Assert.Null(pause.ParentId);
        Assert.Equal(20, paint.TotalCalculatedMinutes);
        Assert.Equal(5.00m, pause.CachedCost);
    }

    [AvaloniaFact]
    public void DropOnAnotherStep_ReordersAndSaves()
    {
        var project = NewProject("Kerze");
        var a = new WorkStep { Description = "A" };
        var b = new WorkStep { Description = "B" };
        var c = new WorkStep { Description = "C" };
        foreach (var s in new[] { a, b, c }) project.Variants[0].WorkSteps.Add(s);
        var (_, view) = Open(project);

        void Drop(WorkStep dragged, WorkStep onto)
        {
            var link = new object[] { ButtonWith(view, "ProjectTile", dragged), null! };
            typeof(ViewEditor).GetMethod("GetDragLink", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(view, link);
            typeof(ViewEditor).GetField("draggedItem", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(view, link[1]);
            var target = ButtonWith(view, "ProjectTile", onto).GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == onto.Description);
            target.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, new DataTransfer(), target, new Point(5, 5), KeyModifiers.None));
            Dispatcher.UIThread.RunJobs();
        }

        Drop(c, a);
        Assert.Equal(new[] { "C", "A", "B" }, project.Variants[0].WorkSteps.Select(s => s.Description));
        Assert.Contains("<Description>C</Description>", File.ReadAllText(Path.Combine(DataService.DataFolder, "Projects", project.Id + ".xml")));

        Drop(a, a);
        Assert.Equal(new[] { "C", "A", "B" }, project.Variants[0].WorkSteps.Select(s => s.Description));
    }

    [AvaloniaFact]
    public void ListView_FollowsSetting()
    {
        var project = NewProject("Tasse", "A", "B");
        project.Variants[0].WorkSteps.Add(new WorkStep { Description = "Drehen" });
        DataService.CurrentSettings.EditorUseListView = true;
        try
        {
            var (_, view) = Open(project);
            Assert.True(view.FindControl<ItemsControl>("listVariantsTable")!.IsVisible);
            Assert.False(view.FindControl<ItemsControl>("listVariantsTiles")!.IsVisible);
            Assert.Contains(view.GetVisualDescendants().OfType<Button>(), b => b.Classes.Contains("ListRowBtn") && b.DataContext is WorkStep);
            Assert.DoesNotContain(view.GetVisualDescendants().OfType<Button>(), b => b.Classes.Contains("ProjectTile") && b.DataContext is WorkStep);
        }
        finally { DataService.CurrentSettings.EditorUseListView = false; }
    }

    [AvaloniaFact]
    public void Toast_ClickDismisses()
    {
        var project = NewProject("Uhr");
        var step = new WorkStep { Description = "Löten" };
        project.Variants[0].WorkSteps.Add(step);
        var (window, view) = Open(project);
        Click(ButtonWith(view, "IconDelete", step));
        var toast = view.FindControl<Border>("NotificationToast")!;
        Assert.Equal(1, toast.GetBaseValue(Visual.OpacityProperty).Value);
        Assert.Equal(Application.Current!.Resources["Str_Editor_Notif_WorkStepDeleted"], view.FindControl<TextBlock>("txtNotificationMessage")!.Text);

        // the toast slides in over 300 ms before it can be clicked
        for (int i = 0; i < 100 && toast.Margin.Top < 24; i++)
        {
            System.Threading.Thread.Sleep(10);
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }
        var middle = toast.TranslatePoint(new Point(toast.Bounds.Width / 2, toast.Bounds.Height / 2), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);

        Assert.Equal(0, toast.GetBaseValue(Visual.OpacityProperty).Value);
    }
}
