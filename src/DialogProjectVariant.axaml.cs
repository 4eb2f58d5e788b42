/*
 * Asks for a variant name in one of two modes. The same OnCreateVariant event fires for both, and
 * IsRenameMode tells the handler whether to rename or to copy. Setup sets the mode, title and
 * starting name, and focuses the box. Enter and Escape in the box act like the two buttons.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MakersApp;

/// <summary>
/// Name einer Variante: im Kopier-Modus der Name der neuen Kopie, im Umbenennen-Modus der neue Name.
/// </summary>
public partial class DialogProjectVariant : UserControl
{
    public event EventHandler<string>? OnCreateVariant;
    public event EventHandler? OnCancel;

    /// <summary>True beim Umbenennen; sonst legt "Speichern" eine Kopie der aktiven Variante an.</summary>
    public bool IsRenameMode { get; private set; }

    public DialogProjectVariant()
    {
        InitializeComponent();
    }

    public void Setup(string name, bool isRenameMode = false)
    {
        // Kept so that the OnCreateVariant handler, which gets only the name, can tell the two
        // modes apart.
        IsRenameMode = isRenameMode;
        txtTitle.Text = GetRes(isRenameMode ? "Str_Dialog_Variant_RenameTitle" : "Str_Dialog_Variant_CloneTitle", isRenameMode ? "Variante umbenennen" : "Neue Variante");
        txtVariantName.Text = name;
        txtVariantName.Focus();
    }

    private void BtnOk_Click(object? sender, RoutedEventArgs e)
    {
        var name = txtVariantName.Text?.Trim();
        // An empty or whitespace-only name does nothing, and the dialog stays open without a
        // message.
        if (string.IsNullOrEmpty(name)) return;
        OnCreateVariant?.Invoke(this, name);
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => OnCancel?.Invoke(this, EventArgs.Empty);

    private void TxtVariantName_KeyDown(object? sender, KeyEventArgs e)
    {
        // Reuses the button handlers, so Enter with a blank name is ignored in the same way.
        if (e.Key == Key.Enter) BtnOk_Click(sender, e);
        else if (e.Key == Key.Escape) BtnCancel_Click(sender, e);
    }

    private static string GetRes(string key, string fallback)
        => Avalonia.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is string s ? s : fallback;
}
