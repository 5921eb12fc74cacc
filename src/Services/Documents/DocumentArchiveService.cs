/*
 * Saves a document's PDF under an archive root, in a year folder and a two-digit month folder,
 * named from the document's type and number. ArchiveDocument copies a PDF that has already been
 * produced. ArchiveValidatedDocumentAsync acts only when AutoArchivePdf is on, and renders the PDF
 * straight to that path on a thread-pool thread. Both log the outcome and report a failure by
 * returning an empty string instead of throwing; the async method also returns an empty string
 * when archiving is off.
 */
namespace Mon_Gestionnaire_Pro.Services.Documents
{
    using System;
    using System.IO;
    using System.Threading.Tasks;

    public static class DocumentArchiveService
    {
        public static string ArchiveDocument(DocumentModel model, string sourcePdfPath)
        {
            try
            {
                var archiveRoot = model.Settings.GetEffectiveArchiveDirectory();
                var year = model.Date.Year.ToString();
                var month = model.Date.Month.ToString("D2");

                var targetDir = Path.Combine(archiveRoot, year, month);
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                // Slashes in the number would otherwise create subfolders: type "Facture" with
                // number "FA/12" gives Facture_FA_12.pdf inside the month folder, such as 03.
                var safeName = model.Numero.Replace('/', '_').Replace('\\', '_');
                var fileName = $"{model.DocumentType}_{safeName}.pdf";
                var destPath = Path.Combine(targetDir, fileName);

                // An earlier archive with the same type and number is replaced.
                File.Copy(sourcePdfPath, destPath, overwrite: true);
                LoggerService.LogInfo($"Document archivé : {destPath}");
                return destPath;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "DocumentArchiveService.ArchiveDocument");
                return string.Empty;
            }
        }

        public static async Task<string> ArchiveValidatedDocumentAsync(DocumentModel model)
        {
            // The blocking file and PDF work runs off the caller's thread, and errors are caught
            // inside the lambda, so the task completes with an empty string rather than an
            // exception.
            return await Task.Run(() =>
            {
                try
                {
                    if (!model.Settings.AutoArchivePdf) return string.Empty;

                    var archiveRoot = model.Settings.GetEffectiveArchiveDirectory();
                    var year = model.Date.Year.ToString();
                    var month = model.Date.Month.ToString("D2");

                    var targetDir = Path.Combine(archiveRoot, year, month);
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);

                    var safeName = model.Numero.Replace('/', '_').Replace('\\', '_');
                    var fileName = $"{model.DocumentType}_{safeName}.pdf";
                    var destPath = Path.Combine(targetDir, fileName);

                    DocumentPdfGenerator.GeneratePdf(model, destPath);
                    LoggerService.LogInfo($"Document archivé automatiquement : {destPath}");
                    return destPath;
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "DocumentArchiveService.ArchiveValidatedDocumentAsync");
                    return string.Empty;
                }
            });
        }
    }
}
