// Bim.cs — exportul IFC al modelului, fără fereastra Revit.
//
// Exportul IFC merge sub o tranzacție deschisă, care se anulează la final:
// exportatorul IFC atinge documentul, iar în afara unei tranzacții Revit
// aruncă atingerea.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit
{
    /// <summary>
    /// Exports the open project to an IFC file in a temporary folder and returns JSON describing
    /// it. ExportIfc rejects family documents and validates the IFC version. It builds a file name
    /// with invalid characters replaced and empties the folder of earlier files. It then runs
    /// Document.Export inside a transaction that is rolled back afterwards. Finally it checks the
    /// file's existence and size: a failed, empty or oversized result is deleted and reported as an
    /// IOException.
    /// </summary>
    internal static class Bim
    {
        private const long MaxOcteti = 50L * 1024 * 1024; // pragul Daltelor, sub ce trece dosarul

        public static string ExportIfc(Document doc, Dictionary<string, object?> p)
        {
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException("e deschisa o familie, nu un proiect: deschide proiectul si cere din nou");

            // Versiunea IFC: ifc4 e standardul actual; ifc2x3 e formatul vechi pe
            // care îl cer unii proiectanți. Revit știe ambele.
            var ver = (JsonCititor.Text(p, "versiune") ?? "").Trim().ToLowerInvariant().Replace(".", "");
            if (ver.Length == 0) ver = "ifc4";
            var version = ver switch
            {
                "ifc4" => IFCVersion.IFC4RV,
                "ifc2x3" => IFCVersion.IFC2x3CV2,
                _ => throw new ArgumentException("`versiune` e ifc4 sau ifc2x3"),
            };

            // Numele fișierului: cel cerut, altfel numele proiectului;
            // caracterele nepermise într-un nume de fișier devin `_`.
            var nume = (JsonCititor.Text(p, "nume") ?? "").Trim();
            if (nume.Length == 0)
                nume = string.IsNullOrEmpty(doc.PathName) ? doc.Title : Path.GetFileNameWithoutExtension(doc.PathName);
            if (string.IsNullOrWhiteSpace(nume)) nume = "Model";
            // A trailing ".ifc" is removed in any case, because the extension is appended again
            // when exporting.
            if (nume.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                nume = nume[..^4];
            nume = new string(nume.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            if (nume.Length > 100)
                nume = nume[..100];

            var dir = Path.Combine(Path.GetTempPath(), "BriveTro", "ifc");
            Directory.CreateDirectory(dir);
            // Exporturile vechi se șterg înainte de cel nou.
            foreach (var f in Directory.GetFiles(dir))
            {
                // Deletion errors are ignored, so a locked old file stays and the export
                // continues.
                try { File.Delete(f); } catch { }
            }

            var opt = new IFCExportOptions
            {
                FileVersion = version,
                ExportBaseQuantities = true, // cantitățile de bază
                WallAndColumnSplitting = false,
            };
            opt.AddOption("SitePlacement", "0");
            opt.AddOption("ExportInternalRevitPropertySets", "true");
            opt.AddOption("ExportIFCCommonPropertySets", "true");
            opt.AddOption("ExportRoomsInView", "false");

            var ti = Environment.TickCount;
            using (var t = new Autodesk.Revit.DB.Transaction(doc, "Daltelor: export IFC"))
            {
                t.Start();
                bool ok;
                try
                {
                    ok = doc.Export(dir, nume + ".ifc", opt);
                }
                finally
                {
                    // The rollback sits in finally so the document is left unchanged even if
                    // Export throws; the state check avoids ending the transaction twice.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                }
                var cale = Path.Combine(dir, nume + ".ifc");
                // A missing file counts as 0 bytes, which the next check treats as failure.
                var octeti = File.Exists(cale) ? new FileInfo(cale).Length : 0;
                Jurnal.Scrie($"export_ifc: {ver}, {octeti} octeti, {Environment.TickCount - ti} ms, ok {ok}");

                if (!ok || octeti == 0)
                {
                    try { File.Delete(cale); } catch { }
                    throw new IOException("Revit n-a exportat IFC-ul (exportatorul IFC al lui Revit a refuzat)");
                }
                if (octeti > MaxOcteti)
                {
                    try { File.Delete(cale); } catch { }
                    throw new IOException($"IFC-ul are {octeti / (1024 * 1024)} MB, peste cei 50 MB pe care ii primeste dosarul; exporta-l din Revit (File > Export > IFC) si trimite-l altfel");
                }

                // `secunde` is integer division, so an export under one second reports 0; `erori`
                // is always an empty list here.
                return new JsonScriitor().Obiect()
                    .Text("versiune", ver)
                    .Intreg("octeti", octeti)
                    .Intreg("secunde", (Environment.TickCount - ti) / 1000)
                    .Cheie("fisiere").Lista()
                        .Obiect().Text("id", "ifc").Text("nume", nume + ".ifc").Text("cale", cale).GataObiect()
                    .GataLista()
                    .Cheie("erori").Lista().GataLista()
                    .GataObiect()
                    .ToString();
            }
        }
    }
}
