/*
 * Turns a document model into a PDF, in the temp folder or at a given path, then hands that file
 * to the operating system's print queue: the shell print verbs on Windows, the lp command
 * elsewhere. Tickets and preparation slips go to the ticket printer and other documents to the A4
 * printer, with the station settings from PrinterConfigManager used when no printer is named.
 * After a ticket job, and to open the cash drawer, ESC/POS bytes are sent raw through winspool on
 * Windows or through lp -o raw elsewhere. Public methods log exceptions and report failure as a
 * PrintResult, an empty value or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Issue d'une impression ou d'une commande envoyée à l'imprimante.</summary>
public sealed class PrintResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Only Fail sets ErrorMessage, so callers read it only when Success is false.
    /// </summary>
    public static PrintResult Ok() => new() { Success = true };
    public static PrintResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}

/// <summary>
/// Impression des documents : le PDF est généré puis confié au système (lp/CUPS hors Windows,
/// le verbe « printto » du shell sous Windows). Les tickets vont à l'imprimante ticket, les autres
/// documents à l'imprimante A4 (réglages du poste, <see cref="PrinterConfigManager"/>).
/// </summary>
public static class PrintService
{
    /// <summary>
    /// Checked on each call to choose between PowerShell, shell verbs and winspool on one side and
    /// the CUPS command-line tools on the other.
    /// </summary>
    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    // ── Imprimantes du poste ─────────────────────────────────────

    public static List<string> GetInstalledPrinters()
    {
        try
        {
            // PowerShell writes one printer name per line; Lines trims each line and drops the
            // blank ones.
            if (IsWindows)
                return Lines(Run("powershell", "-NoProfile -Command \"Get-Printer | Select-Object -ExpandProperty Name\"").Output);

            // « lpstat -e » liste les destinations CUPS, une par ligne.
            return Lines(Run("lpstat", "-e").Output);
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing powershell or lpstat executable, yields an empty
            // list.
            LoggerService.LogException(ex, "PrintService.GetInstalledPrinters");
            return new List<string>();
        }
    }

    public static string GetDefaultPrinterName()
    {
        try
        {
            // The CIM query prints the default printer's name; with no default the output is empty
            // and so is the result.
            if (IsWindows)
                return Lines(Run("powershell", "-NoProfile -Command \"(Get-CimInstance Win32_Printer -Filter 'Default=true').Name\"").Output)
                    .FirstOrDefault() ?? string.Empty;

            // « lpstat -d » : "system default destination: NOM" (localisé : on prend après le dernier « : »).
            var line = Lines(Run("lpstat", "-d").Output).FirstOrDefault() ?? string.Empty;
            // Example: "system default destination: Office" gives "Office"; "no system default
            // destination" has no ':' and gives an empty string.
            var idx = line.LastIndexOf(':');
            return idx >= 0 && line.Contains("destination", StringComparison.OrdinalIgnoreCase)
                ? line[(idx + 1)..].Trim()
                : string.Empty;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.GetDefaultPrinterName");
            return string.Empty;
        }
    }

    // ── Impression ───────────────────────────────────────────────

    /// <summary>
    /// Imprime un document. Avec <paramref name="preferDirectPrint"/>, le PDF part directement à
    /// l'imprimante ; si l'impression directe échoue (ou n'est pas demandée), le PDF est ouvert
    /// dans la visionneuse par défaut.
    /// </summary>
    public static async Task<PrintResult> PrintAsync(DocumentModel document, string? printerName = null,
        string? outputPath = null, bool preferDirectPrint = false)
    {
        string path;
        try
        {
            // A generation failure returns at once, so nothing is printed or opened.
            path = await GenerateAsync(document, outputPath);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.PrintAsync (génération)");
            return PrintResult.Fail("Génération du PDF impossible : " + ex.Message);
        }

        if (preferDirectPrint)
        {
            // The printer is resolved from the document type unless printerName is given.
            var direct = await PrintFileForDocumentAsync(document, path, printerName);
            if (direct.Success) return direct;
            // A failed direct print is only logged; the code falls through to the viewer so the
            // user still gets the PDF.
            LoggerService.LogWarning("IMPRESSION", "Impression directe impossible (" + direct.ErrorMessage + "), ouverture du PDF.");
        }

        // Ok here means the PDF was opened for the user, not that anything was printed.
        return OpenPdfInDefaultViewer(path)
            ? PrintResult.Ok()
            : PrintResult.Fail("Le PDF a été généré (" + path + ") mais n'a pas pu être ouvert.");
    }

    /// <summary>Impression directe seulement : l'échec est rendu à l'appelant, sans ouvrir le PDF.</summary>
    public static async Task<PrintResult> PrintDirectAsync(DocumentModel document, string? printerName = null)
    {
        try
        {
            // A null output path makes GenerateAsync use a new temp file.
            var path = await GenerateAsync(document, null);
            return await PrintFileForDocumentAsync(document, path, printerName);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.PrintDirectAsync");
            return PrintResult.Fail(ex.Message);
        }
    }

    private static async Task<string> GenerateAsync(DocumentModel document, string? outputPath)
    {
        // Example: type "Ticket de caisse", number "T-001" gives
        // Impression_Ticket_de_caisse_T-001_<timestamp>.pdf; the millisecond timestamp keeps
        // repeated prints of one document from sharing a file name.
        var path = outputPath ?? Path.Combine(Path.GetTempPath(),
            "Impression_" + SafeName(document.DocumentType) + "_" + SafeName(document.Numero) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".pdf");
        // The PDF generator is synchronous, so Task.Run keeps it off the caller's thread.
        await Task.Run(() => DocumentPdfGenerator.GeneratePdf(document, path));
        return path;
    }

    private static Task<PrintResult> PrintFileForDocumentAsync(DocumentModel document, string path, string? printerName)
    {
        bool isTicket = IsTicketDocument(document);
        // An explicit printer name wins over the station settings; isTicket is passed on as well
        // so the ESC/POS tail is appended for tickets.
        var printer = !string.IsNullOrWhiteSpace(printerName) ? printerName! : ResolvePrinter(isTicket);
        return PrintPdfFileAsync(path, printer, isTicket);
    }

    /// <summary>Envoie une page de test (ticket ou A4) à l'imprimante nommée.</summary>
    public static async Task<PrintResult> PrintTestPageAsync(string? printerName, bool ticket)
    {
        // Unlike the document paths, no fallback printer is resolved here, so an empty name fails
        // before any PDF is generated.
        if (string.IsNullOrWhiteSpace(printerName))
            return PrintResult.Fail("Aucune imprimante sélectionnée.");
        try
        {
            var config = PrinterConfigManager.Current;
            // The sample ticket follows the configured paper width through TicketFormat.
            var model = ticket
                ? DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Standard 80 mm", TicketFormat(config), isLong: false, isDark: true)
                : DocumentSampleData.CreateSampleDocument("Facture", "Moderne", "A4", isLong: false, isDark: true);
            var path = Path.Combine(Path.GetTempPath(), (ticket ? "Test_Ticket_" : "Test_A4_") + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf");
            await Task.Run(() => DocumentPdfGenerator.GeneratePdf(model, path));
            return await PrintPdfFileAsync(path, printerName!, ticket);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.PrintTestPageAsync");
            return PrintResult.Fail(ex.Message);
        }
    }

    /// <summary>Confie un PDF existant à l'imprimante (file d'attente du système).</summary>
    public static async Task<PrintResult> PrintPdfFileAsync(string pdfPath, string? printerName, bool isTicket)
    {
        if (!File.Exists(pdfPath)) return PrintResult.Fail("Fichier introuvable : " + pdfPath);
        try
        {
            if (IsWindows)
            {
                // With a name, the "printto" verb passes it quoted to the PDF handler registered
                // with the shell; without one, "print" uses the default printer.
                var psi = new ProcessStartInfo(pdfPath)
                {
                    UseShellExecute = true,
                    Verb = string.IsNullOrWhiteSpace(printerName) ? "print" : "printto",
                    Arguments = string.IsNullOrWhiteSpace(printerName) ? string.Empty : "\"" + printerName + "\"",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Process.Start returns once the handler is launched, so success here covers only
                // the launch.
                using var p = Process.Start(psi);
            }
            else
            {
                var args = new List<string>();
                // ArgumentList passes each item separately, so printer names with spaces need no
                // quoting.
                if (!string.IsNullOrWhiteSpace(printerName)) { args.Add("-d"); args.Add(printerName!); }
                args.Add(pdfPath);
                // Run blocks until lp exits or times out, hence Task.Run.
                var result = await Task.Run(() => Run("lp", args));
                if (result.ExitCode != 0)
                    return PrintResult.Fail(string.IsNullOrWhiteSpace(result.Error) ? "lp a échoué (code " + result.ExitCode + ")." : result.Error.Trim());
            }

            // Ticket : avance papier, coupe et tiroir selon les réglages du poste (commandes ESC/POS).
            if (isTicket && !string.IsNullOrWhiteSpace(printerName))
            {
                var config = PrinterConfigManager.Current;
                var tail = new List<byte>();
                // ESC d n feeds n lines; n must fit in a byte, so it is capped at 255. Example: 3
                // lines plus auto-cut gives 1B 64 03 1D 56 01.
                if (config.FeedLinesCount > 0) tail.AddRange(new byte[] { 0x1B, 0x64, (byte)Math.Min(config.FeedLinesCount, 255) });
                if (config.AutoCutPaper) tail.AddRange(new byte[] { 0x1D, 0x56, 0x01 });
                // The result of SendRaw is not checked, so the returned Ok reflects only the PDF
                // job.
                if (tail.Count > 0) SendRaw(printerName!, tail.ToArray());
            }
            return PrintResult.Ok();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.PrintPdfFileAsync");
            return PrintResult.Fail(ex.Message);
        }
    }

    public static bool OpenPdfInDefaultViewer(string path)
    {
        try
        {
            // True means the viewer process was started, not that the file was shown; macOS uses
            // open and other systems xdg-open.
            if (IsWindows) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) Process.Start("open", new[] { path });
            else Process.Start("xdg-open", new[] { path });
            return true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.OpenPdfInDefaultViewer");
            return false;
        }
    }

    // ── Tiroir-caisse ────────────────────────────────────────────

    /// <summary>
    /// Ouverture du tiroir hors vente : l'ouverture est inscrite au journal d'audit avec son motif,
    /// puis l'impulsion (ESC p) est envoyée par l'imprimante ticket à laquelle le tiroir est relié.
    /// L'audit est écrit même si le matériel ne répond pas.
    /// </summary>
    public static PrintResult OpenCashDrawerManual(string reason, User? user, int? cashSessionId, string? printerName = null)
    {
        // A null reason is recorded as an empty motif.
        var motif = (reason ?? string.Empty).Trim();
        try
        {
            // The audit runs in its own try so that an audit failure still lets the drawer open;
            // only the drawer result is returned.
            AuditService.Log("Caisse", "CASH_DRAWER_OPEN_MANUAL",
                "Ouverture du tiroir-caisse hors vente : " + motif,
                "CashSession", cashSessionId?.ToString(), motif, user);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.OpenCashDrawerManual (audit)");
        }
        return OpenCashDrawer(printerName);
    }

    /// <summary>Impulsion d'ouverture du tiroir (ESC p 0 25 250) vers l'imprimante ticket.</summary>
    public static PrintResult OpenCashDrawer(string? printerName = null)
    {
        // Without a name, ResolvePrinter tries the ticket printer, then the A4 printer, then the
        // system default.
        var printer = !string.IsNullOrWhiteSpace(printerName) ? printerName! : ResolvePrinter(ticket: true);
        if (string.IsNullOrWhiteSpace(printer))
            return PrintResult.Fail("Aucune imprimante ticket configurée pour le tiroir-caisse.");
        // ESC p m t1 t2 pulses drawer pin m for t1×2 ms on and t2×2 ms off: 25 gives 50 ms and 250
        // gives 500 ms.
        return SendRaw(printer, new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA });
    }

    // ── Partage ──────────────────────────────────────────────────

    /// <summary>Range le PDF dans le dossier d'envois puis ouvre WhatsApp avec le message prérempli.</summary>
    public static void ShareWhatsApp(DocumentModel document, string? phone)
    {
        try
        {
            // Only the phone is passed, so just the WhatsApp link is of use here.
            var share = PrepareShare(document, phone, null);
            DocumentShareService.RevealInFolder(share.FilePath);
            DocumentShareService.OpenUrl(share.WhatsAppUrl);
        }
        catch (Exception ex)
        {
            // Failures are only logged; the void method gives the caller no signal.
            LoggerService.LogException(ex, "PrintService.ShareWhatsApp");
        }
    }

    /// <summary>Range le PDF dans le dossier d'envois puis ouvre un e-mail prérempli (pièce à joindre).</summary>
    public static void PrepareEmail(DocumentModel document, string? email)
    {
        try
        {
            var share = PrepareShare(document, null, email);
            DocumentShareService.RevealInFolder(share.FilePath);
            DocumentShareService.OpenUrl(share.MailtoUrl);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.PrepareEmail");
        }
    }

    private static DocumentShare PrepareShare(DocumentModel document, string? phone, string? email)
    {
        var folder = DocumentShareService.DefaultFolder();
        // The share folder is created if missing, and the PDF is written synchronously before any
        // window opens.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, DocumentShareService.BuildFileName(document.DocumentType, document.Numero, document.CustomerName) + ".pdf");
        DocumentPdfGenerator.GeneratePdf(document, path);
        // Example: "Facture F-12 — <company name>"; it is the prefilled text of the message.
        var message = $"{document.DocumentType} {document.Numero} — {document.CompanyName}";
        return new DocumentShare(path, document.DocumentType + " " + document.Numero, message, phone, email);
    }

    // ── Outils ───────────────────────────────────────────────────

    private static bool IsTicketDocument(DocumentModel document)
        => document.DocumentType == "Ticket de caisse" || document.DocumentType == "Bon de préparation";

    /// <summary>
    /// Ticket: ticket printer, then A4 printer, then system default; A4: A4 printer, then system
    /// default. The result can still be empty.
    /// </summary>
    private static string ResolvePrinter(bool ticket)
    {
        var config = PrinterConfigManager.Current;
        var name = ticket ? config.DefaultTicketPrinter : config.DefaultA4Printer;
        if (string.IsNullOrWhiteSpace(name) && ticket) name = config.DefaultA4Printer;
        return string.IsNullOrWhiteSpace(name) ? GetDefaultPrinterName() : name;
    }

    /// <summary>
    /// Spaces are removed before comparing, so "58 mm" and "58mm" both give "58 mm"; anything else,
    /// null included, gives "80 mm".
    /// </summary>
    private static string TicketFormat(LocalPrinterConfig config)
        => config.TicketPaperWidth?.Replace(" ", string.Empty) == "58mm" ? "58 mm" : "80 mm";

    /// <summary>Envoi d'octets bruts (commandes ESC/POS) à une imprimante.</summary>
    private static PrintResult SendRaw(string printerName, byte[] data)
    {
        try
        {
            if (IsWindows)
                return RawPrinterWindows.Send(printerName, data)
                    ? PrintResult.Ok()
                    : PrintResult.Fail("L'imprimante « " + printerName + " » n'a pas accepté la commande.");

            // Off Windows, lp -o raw sends the bytes to the printer without filtering.
            var psi = new ProcessStartInfo("lp")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var a in new[] { "-d", printerName, "-o", "raw" }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            p.StandardInput.BaseStream.Write(data, 0, data.Length);
            // Closing stdin tells lp the data is complete; it would otherwise wait for more.
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEnd();
            // If lp still runs after 15 s, reading ExitCode throws and the catch turns that into a
            // Fail.
            p.WaitForExit(15000);
            return p.ExitCode == 0 ? PrintResult.Ok() : PrintResult.Fail(string.IsNullOrWhiteSpace(err) ? "lp a échoué." : err.Trim());
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrintService.SendRaw");
            return PrintResult.Fail(ex.Message);
        }
    }

    private static (int ExitCode, string Output, string Error) Run(string file, string arguments)
    {
        // The single-string form keeps the PowerShell commands with their embedded quotes as
        // written.
        var psi = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        return Run(psi);
    }

    private static (int ExitCode, string Output, string Error) Run(string file, IEnumerable<string> arguments)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Each element becomes one argument, with no shell parsing.
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        return Run(psi);
    }

    private static (int ExitCode, string Output, string Error) Run(ProcessStartInfo psi)
    {
        using var p = Process.Start(psi)!;
        // ReadToEnd blocks until the process closes its output, so most of the wait happens here;
        // stdout is read in full before stderr.
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit(15000);
        // -1 marks a process still running after the 15-second wait.
        return (p.HasExited ? p.ExitCode : -1, output, error);
    }

    private static List<string> Lines(string text)
        => text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    private static string SafeName(string? value)
    {
        // Space is replaced too, so "Bon de livraison" gives "Bon_de_livraison"; null gives an
        // empty string.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|', ' ' }).ToHashSet();
        return new string((value ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>Impression brute sous Windows par le spouleur (winspool).</summary>
    private static class RawPrinterWindows
    {
        /// <summary>
        /// Sequential Unicode layout with three strings matches DOC_INFO_1, which level 1 in
        /// StartDocPrinter expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            public string pDocName = "Mon Gestionnaire Pro";
            public string? pOutputFile;
            /// <summary>
            /// The RAW data type makes the spooler pass the bytes to the printer unchanged; a null
            /// output file sends them to the printer's port.
            /// </summary>
            public string pDataType = "RAW";
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO di);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        public static bool Send(string printerName, byte[] data)
        {
            // If the printer cannot be opened, nothing needs closing, so the method returns before
            // the try blocks.
            if (!OpenPrinter(printerName, out var h, IntPtr.Zero)) return false;
            try
            {
                if (!StartDocPrinter(h, 1, new DOCINFO())) return false;
                try
                {
                    StartPagePrinter(h);
                    // Success needs WritePrinter to return true and to report every byte written.
                    var ok = WritePrinter(h, data, data.Length, out var written) && written == data.Length;
                    EndPagePrinter(h);
                    return ok;
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }
}
