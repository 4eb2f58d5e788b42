/*
 * Shows a sale's invoice for review. Setup fills the fields from the sale and the company profile,
 * the shipping checkbox recalculates the total, and the buttons only raise events; the control
 * itself writes no file.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using InvoicePrintHost;

namespace MakersApp;

/// <summary>
/// Rechnungsvorschau eines Verkaufs: zeigt Absender, Posten und Summe, lässt Adressen, Hinweis, Logo
/// und die Versandzeile anpassen; "Drucken" meldet die gespeicherte PDF (leer: Live-Druck),
/// "Als PDF speichern" überlässt Dateiwahl und Export dem Editor.
/// </summary>
public partial class DialogInvoicePreview : UserControl
{
    public event EventHandler? OnCancel;
    public event EventHandler<string>? OnSavePdfRequested;
    public event EventHandler? OnSaveAsPdf;

    private SaleEntry? _sale;

    /// <summary>
    /// Both pass through to AppState; ActiveTempPrintDir is the folder of the last live print and
    /// stays null until one has run.
    /// </summary>
    public RendererHost RendererHandle => AppState.Renderer;
    public string? ActiveTempPrintDir => AppState.ActiveTempPrintDir;

    public string CustomerAddress => txtCustomerAddress.Text ?? "";
    public string ShippingAddress => txtShippingAddress.Text ?? "";
    public string Notes => txtNotes.Text ?? "";
    public string LogoPath => txtLogoPath.Text ?? "";
    public bool ShowShipping => chkShowShipping.IsChecked == true;

    public DialogInvoicePreview()
    {
        InitializeComponent();
    }

    public void Setup(SaleEntry sale, bool isReadOnly)
    {
        _sale = sale;
        var company = DataService.CurrentSettings?.CompanyProfile ?? new CompanyProfile();
        txtSellerName.Text = company.CompanyName;
        txtSellerAddress.Text = company.CompanyAddress;
        txtInvoiceInfo.Text = $"{sale.InvoiceNumber} {sale.Date:dd.MM.yyyy}".Trim();
        // Amounts use "C" with the current culture, whose symbol App.ApplyCulture sets from the
        // chosen currency.
        txtItemLine.Text = $"{sale.VariantName}  x{sale.QuantitySold}  à {sale.SoldPrice:C}";
        txtItemTotal.Text = (sale.SoldPrice * sale.QuantitySold).ToString("C");
        txtShipping.Text = sale.ShippingRevenue.ToString("C");

        txtCustomerAddress.Text = sale.CustomerAddress;
        txtShippingAddress.Text = sale.ShippingAddress;
        txtNotes.Text = sale.InvoiceNotes;
        txtLogoPath.Text = company.LogoPath;
        // Shipping starts out shown only when the sale has non-zero shipping revenue.
        chkShowShipping.IsChecked = sale.ShippingRevenue != 0;
        // isReadOnly locks only these four boxes; the shipping checkbox stays usable.
        foreach (var box in new[] { txtCustomerAddress, txtShippingAddress, txtNotes, txtLogoPath }) box.IsReadOnly = isReadOnly;
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        if (_sale == null) return;
        rowShipping.IsVisible = ShowShipping;
        // For example, 12.50 × 3 plus 4.90 shipping gives 42.40; with shipping hidden the total is
        // 37.50.
        txtTotal.Text = (_sale.SoldPrice * _sale.QuantitySold + (ShowShipping ? _sale.ShippingRevenue : 0m)).ToString("C");
    }

    private void ChkShowShipping_Changed(object? sender, RoutedEventArgs e) => UpdateTotal();

    private void BtnClose_Click(object? sender, RoutedEventArgs e) => OnCancel?.Invoke(this, EventArgs.Empty);

    private void BtnPrint_Click(object? sender, RoutedEventArgs e)
    {
        // Der Live-Druck liest den Verkauf: die hier geänderten Angaben gelten auch für ihn
        if (_sale != null) { _sale.CustomerAddress = CustomerAddress; _sale.ShippingAddress = ShippingAddress; _sale.InvoiceNotes = Notes; }
        // Only the addresses and notes are written back to the sale, not the logo path, and
        // nothing is saved here; an empty string goes out when the sale has no stored invoice.
        OnSavePdfRequested?.Invoke(this, _sale?.InvoicePath ?? "");
    }

    private void BtnSavePdf_Click(object? sender, RoutedEventArgs e) => OnSaveAsPdf?.Invoke(this, EventArgs.Empty);
}
