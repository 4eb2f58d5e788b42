/*
 * Copies a project's fields into a ProjectSettingsViewModel that the form binds to. Save hands the
 * same view model to the OnSave handler, which reads the edited values; nothing is written back to
 * the project here.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MakersApp.ViewModels;

namespace MakersApp;

/// <summary>Projekteinstellungen: Kunde, Adresse, Notizen, Prototyp und eigener Stundenlohn.</summary>
public partial class DialogProjectSettings : UserControl
{
    public ProjectSettingsViewModel ViewModel { get; } = new ProjectSettingsViewModel();

    public event EventHandler<ProjectSettingsViewModel>? OnSave;
    public event EventHandler? OnCancel;

    public DialogProjectSettings()
    {
        InitializeComponent();
        DataContext = ViewModel;
    }

    public void Setup(ProjectData project)
    {
        // Runs before the fields are copied, so no values are left over from a previous project.
        ViewModel.SoftReset();
        ViewModel.ProjectName = project.ProjectName;
        ViewModel.CreatedAt = project.CreatedAt;
        ViewModel.Status = project.Status;
        // The customer field is filled from OrderNumber and the address field from
        // DetailedAddress, with null turned into an empty string.
        ViewModel.CustomerName = project.OrderNumber ?? "";
        ViewModel.CustomerAddress = project.DetailedAddress ?? "";
        ViewModel.Notes = project.Notes ?? "";
        ViewModel.IsPrototype = project.IsPrototype;
        ViewModel.UseCustomHourlyWage = project.UseCustomHourlyWage;
        // The wage becomes editable text in the current culture with at most two decimals, e.g.
        // 42.5 shows as "42,5" under German settings and 42 as "42".
        ViewModel.CustomHourlyWage = project.CustomHourlyWage.ToString("0.##", CultureInfo.CurrentCulture);
    }

    private void BtnSave_Click(object? sender, RoutedEventArgs e) => OnSave?.Invoke(this, ViewModel);
    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => OnCancel?.Invoke(this, EventArgs.Empty);
}
