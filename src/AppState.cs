using System;
using System.IO;
using System.Linq;
using InvoicePrintHost;

namespace MakersApp;

/// <summary>
/// Laufzeitzustand rund um den Rechnungsdruck: der Renderer/Druck-Host der Anwendung und der
/// temporäre Ordner des laufenden Live-Drucks.
/// </summary>
public static class AppState
{
    public static RendererHost Renderer { get; } = new RendererHost();

    /// <summary>Ordner des zuletzt gestarteten Live-Drucks ("app_print_live_{uid}").</summary>
    public static string ActiveTempPrintDir { get; private set; }

    /// <summary>
    /// Rendert die Rechnung des Verkaufs saleId aus dem Projekt designerId als PDF und gibt den Pfad
    /// zurück. Mit isTempPrint landet sie in einem temporären Ordner und geht an den Druck-Host.
    /// </summary>
    public static string RenderInvoicePreviewAsString(string designerId, string saleId, bool withLogo, bool isTempPrint = false, string liveUid = null)
    {
        var project = DataService.Projects.FirstOrDefault(p => p.Id == designerId)
                      ?? (DataService.CurrentProject?.Id == designerId ? DataService.CurrentProject : null);
        var sale = project?.Sales.FirstOrDefault(s => s.Id == saleId)
                   ?? throw new InvalidOperationException($"Verkauf {saleId} nicht gefunden.");

        string folder = isTempPrint
            ? Path.Combine(Path.GetTempPath(), "app_print_live_" + (liveUid ?? Guid.NewGuid().ToString("N")))
            : Path.Combine(DataService.DataFolder, "Invoices");
        string pdfPath = Path.Combine(folder, $"Rechnung_{sale.Id}.pdf");

        var settings = DataService.CurrentSettings;
        PdfExportService.GenerateProjectPdf(project, settings, pdfPath, true, sale, sale.CustomerAddress, sale.ShippingAddress,
            sale.InvoiceNotes, withLogo ? settings?.CompanyProfile?.LogoPath : "", true);

        if (isTempPrint)
        {
            ActiveTempPrintDir = folder;
            Renderer.PrintWithOwnHost(pdfPath);
        }
        return pdfPath;
    }
}
