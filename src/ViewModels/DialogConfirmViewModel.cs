/*
 * Holds the title, message, icon and button texts of a shared confirmation overlay, and reports
 * the user's choice through a single event. The Confirm command raises OnActionRequest with
 * Confirmed true and Cancel raises it with false. Without a subscriber, both commands do nothing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MakersApp.ViewModels;

/// <summary>Antwort des Bestätigungsdialogs (Ja = bestätigt).</summary>
public class BomActionEventArgs : EventArgs
{
    public bool Confirmed { get; }
    public BomActionEventArgs(bool confirmed) => Confirmed = confirmed;
}

/// <summary>Texte und Knöpfe des gemeinsamen Bestätigungs-Overlays.</summary>
public partial class DialogConfirmViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _confirmText = "OK";
    [ObservableProperty] private string _cancelText = "";
    [ObservableProperty] private string _icon = "";
    [ObservableProperty] private bool _showCancel;

    public event EventHandler<BomActionEventArgs> OnActionRequest;

    [RelayCommand]
    private void Confirm() => OnActionRequest?.Invoke(this, new BomActionEventArgs(true));

    [RelayCommand]
    private void Cancel() => OnActionRequest?.Invoke(this, new BomActionEventArgs(false));
}
