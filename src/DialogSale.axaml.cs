/*
 * Hosts a DialogSaleViewModel as its data context, re-raises the view model's book and cancel
 * events with this control as sender, and exposes the view model's sale values as read-only
 * properties, turning null strings into empty ones.
 */
using System;
using Avalonia.Controls;
using MakersApp.ViewModels;

namespace MakersApp;

public partial class DialogSale : UserControl
{
    public DialogSaleViewModel ViewModel { get; } = new DialogSaleViewModel();

    public event EventHandler? OnBook;
    public event EventHandler? OnCancel;

    public DialogSale()
    {
        InitializeComponent();
        // Bindings in the markup resolve against the same view model instance that the properties
        // below read from.
        DataContext = ViewModel;

        // Subscribers receive this control as sender rather than the view model.
        ViewModel.OnBook += (s, e) => OnBook?.Invoke(this, EventArgs.Empty);
        ViewModel.OnCancel += (s, e) => OnCancel?.Invoke(this, EventArgs.Empty);
    }

    public void Setup(SaleEntry? editSale, decimal singleCost, ProjectData? project, string activeVariantName)
    {
        ViewModel.Setup(editSale, singleCost, project, activeVariantName);
        // Ticked again on every Setup, so a reused dialog does not carry over the previous choice.
        ChkKeepInDesigner.IsChecked = true;
    }

    public SaleEntry? EditingSale => ViewModel.EditingSale;
    public int FinalQuantity => ViewModel.FinalQuantity;
    public decimal FinalSinglePrice => ViewModel.FinalSinglePrice;
    public decimal FinalProfit => ViewModel.FinalProfit;
    public decimal ShipIn => ViewModel.ShipIn;
    public decimal ShipOut => ViewModel.ShipOut;
    public decimal PackagingCost => ViewModel.PackagingCost;
    public DateTime SaleDate => ViewModel.SaleDate;
    /// <summary>
    /// With these fallbacks, none of the string properties returns null.
    /// </summary>
    public string Note => ViewModel.Note ?? "";
    public string CustomerAddress => ViewModel.CustomerAddress ?? "";
    public string ShippingAddress => ViewModel.ShippingAddress ?? "";
    public string InvoiceNotes => ViewModel.InvoiceNotes ?? "";
    public string SelectedPlatform => ViewModel.SelectedPlatformName ?? "";
    public string SelectedVariantName => ViewModel.SelectedVariantName ?? "";
    /// <summary>
    /// The sale filled in by the last Book (the edited entry itself when editing).
    /// </summary>
    public SaleEntry? SaleData => ViewModel.SaleData;
}
