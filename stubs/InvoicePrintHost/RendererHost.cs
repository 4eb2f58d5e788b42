// Stand-in for the invoice renderer / print host that the editor hands its invoice PDFs to. The real
// renderer and the printer can't be had; this host takes the PDF the program made, puts a copy into
// its spool folder (the "printout") and reports "FinishedNotification" to every registered callback.
using System;
using System.Collections.Generic;
using System.IO;

namespace InvoicePrintHost
{
    /// <summary>What the host reports to its callbacks.</summary>
    public class RendererEventArgs : EventArgs
    {
        public string EventIdent { get; init; }
        public string FilePath { get; init; }
    }

    public class RendererHost
    {
        private readonly List<Action<RendererEventArgs>> _callbacks = new();

        /// <summary>Where printed PDFs end up.</summary>
        public string SpoolFolder { get; } = Path.Combine(Path.GetTempPath(), "makersapp_print_spool");

        public bool IsActive { get; private set; }

        public void AddWithCallBack(Action<RendererEventArgs> callback) => _callbacks.Add(callback);

        public void Activate() => IsActive = true;

        /// <summary>"Prints" the PDF: it must exist and be a PDF; the copy goes to the spool folder.</summary>
        public void PrintWithOwnHost(string pdfPath)
        {
            if (!IsActive) throw new InvalidOperationException("Renderer not activated.");
            using (var stream = File.OpenRead(pdfPath))
            {
                var head = new byte[5];
                if (stream.Read(head, 0, 5) < 5 || System.Text.Encoding.ASCII.GetString(head) != "%PDF-")
                    throw new InvalidDataException($"Not a PDF file: {pdfPath}");
            }
            Directory.CreateDirectory(SpoolFolder);
            string spooled = Path.Combine(SpoolFolder, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Path.GetFileName(pdfPath)}");
            File.Copy(pdfPath, spooled, true);
            Console.WriteLine($"[print host] printed {pdfPath} -> {spooled}");

            var args = new RendererEventArgs { EventIdent = "FinishedNotification", FilePath = pdfPath };
            foreach (var callback in _callbacks.ToArray()) callback(args);
        }
    }
}
