using System;
using System.IO;
using PDFtoImage;

namespace MsaTool.App.En.Common
{
    /// <summary>Prepares a drawing file so it can be stored: every format other than PDF stays as it is, a PDF is rendered to its first page as a PNG image in a temporary file.</summary>
    public static class DrawingImporter
    {
        /// <summary>
        /// Non-PDF files return the same path. AufraeumenFallsTemporaer relies on that equality to
        /// know there is nothing to delete. The GUID keeps temporary names from colliding.
        /// </summary>
        public static string VorbereitenFuerHinterlegung(string sourceFilePath)
        {
            if (!string.Equals(Path.GetExtension(sourceFilePath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return sourceFilePath;
            }

            var temporaryPath = Path.Combine(Path.GetTempPath(), $"qmtoolbox_drawing_{Guid.NewGuid():N}.png");
            using var pdfStream = File.OpenRead(sourceFilePath);
            Conversion.SavePng(temporaryPath, pdfStream);
            return temporaryPath;
        }

        /// <summary>Deletes a temporary PNG from the import; if the path is the original file, it is left alone.</summary>
        public static void AufraeumenFallsTemporaer(string vorbereiteterPfad, string originalPfad)
        {
            // Compared case-insensitively, as Windows paths are.
            if (string.Equals(vorbereiteterPfad, originalPfad, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Delete failures are ignored; the temporary PNG may then stay in the temp folder.
            try
            {
                File.Delete(vorbereiteterPfad);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
