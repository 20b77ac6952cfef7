/*
 * Sends a Revit template (.rte) to the account and later turns a downloaded template into a new
 * project. PregatesteUrcarea only validates the path and asks the user; it returns the path and
 * size for the transfer, and Citeste later reads the bytes. DeschideDescarcat takes a downloaded
 * temp file, stores it under Documents\Brivetro\Sabloane, builds a project from it in Proiecte
 * noi, saves and closes that project, then reopens it in the UI. Both flows use Deschis to detect
 * files already open in Revit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace BriveTro.Revit;
/// <summary>
/// Sablonul de proiect al proiectantului (.rte) se duce in Brivetro, in contul lui,
/// ca fisierul casei, si de acolo apasa lui Revit: proiect nou care porneste din sablon.
/// Acelasi dialog (Fisiere.Intreaba) si acelasi ADAOS ca la celelalte fisiere.
/// </summary>
internal static class SablonRte
{
    /// <summary>Un sablon Revit e mult mai mic decat un proiect; un .rvt trecut din greseala de aici n-are loc in cont.</summary>
    internal const long MaxOcteti = 90L * 1024 * 1024;

    /// <summary>
    /// Sizes under 1 MB are shown as whole KB, rounded up and never below 1: 1536 bytes -&gt;
    /// (1536+1023)/1024 = 2 KB, and 0 bytes -&gt; 1 KB. Larger sizes are shown with one decimal:
    /// 2621440 -&gt; "2.5 MB".
    /// </summary>
    static string Mb(long n) => n >= 1048576 ? (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
        : Math.Max(1, (n + 1023) / 1024) + " KB";

    /// <summary>
    /// Documents with no path (never saved) are skipped. Both paths are made absolute and compared
    /// ignoring case, so the same file reached by a relative path or in different letter case still
    /// counts as open.
    /// </summary>
    static bool Deschis(UIApplication app, string cale) =>
        app.Application.Documents.Cast<Document>().Any(d =>
            !string.IsNullOrEmpty(d.PathName) &&
            string.Equals(Path.GetFullPath(d.PathName), Path.GetFullPath(cale), StringComparison.OrdinalIgnoreCase));

    public static string PregatesteUrcarea(UIApplication app, Dictionary<string, object?> p)
    {
        var cale = Fisiere.Cale(p);
        // Only the extension is checked here, not the file contents.
        if (!string.Equals(Path.GetExtension(cale), ".rte", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("sablonul Revit e un fisier .rte (File > Save As > Template)");
        var octeti = new FileInfo(cale).Length;
        var nume = Path.GetFileName(cale);
        // The limit is 90 × 1024 × 1024 = 94371840 bytes.
        if (octeti > MaxOcteti)
            throw new ArgumentException(nume + " are " + Mb(octeti) + "; un sablon poate avea cel mult 90 MB "
                                        + "(fara familii nefolosite: Purge Unused)");
        var unde = JsonCititor.Text(p, "nume");
        // When the file is open in Revit, the extra warning says that the copy saved on disk is
        // what gets sent. If the user declines, a "trimis": false result is returned instead of an
        // exception.
        if (!Fisiere.Intreaba("Brivetro vrea să trimită în contul tău fișierul:\n" + cale + " (" + Mb(octeti) + ")\n\n"
                              + (Deschis(app, cale)
                                     ? "E deschis acum în Revit: pleacă versiunea SALVATĂ pe disc. "
                                       + "Dacă ai modificări nesalvate, renunță, salvează-l și cere din nou.\n\n"
                                     : "")
                              + "Îl leagă de șablonul tău personal „" + unde + "”: proiectele noi pot porni din el. "
                              + "Fișierul se păstrează cifrat în contul tău, ca documentele din dosare.",
                              "Trimite șablonul"))
            return new JsonScriitor().Obiect().Bool("trimis", false).Text("motiv", "omul a refuzat in Revit")
                .GataObiect().ToString();
        Jurnal.Scrie("sablon_urca: permis, " + octeti + " octeti");
        return new JsonScriitor().Obiect().Bool("de_trimis", true).Text("cale", cale)
            .Text("nume_fisier", nume).Intreg("octeti", octeti).GataObiect().ToString();
    }

    internal static byte[] Citeste(string cale)
    {
        try
        {
            // Sharing Write and Delete lets the file be opened even while another process, such as
            // Revit, keeps it open for writing. An IOException from a lock is turned into a
            // readable message.
            using var intrare = new FileStream(cale, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var ms = new MemoryStream();
            intrare.CopyTo(ms);
            return ms.ToArray();
        }
        catch (IOException) { throw new InvalidOperationException(Path.GetFileName(cale)
            + " e blocat de alt program; inchide-l si cere din nou"); }
    }

    static string Dosar(string nume)
    {
        var cale = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Brivetro", nume);
        Directory.CreateDirectory(cale);
        return cale;
    }

    public static string DeschideDescarcat(UIApplication app, Dictionary<string, object?> p)
    {
        var temp = JsonCititor.Text(p, "temp");
        var nume = JsonCititor.Text(p, "nume");
        if (string.IsNullOrEmpty(temp) || !File.Exists(temp)) throw new InvalidOperationException("sablonul descarcat lipseste");
        // An empty name, a name with invalid file-name characters, or one without .rte falls back
        // to a fixed name. Path separators count as invalid characters, so the copy cannot land
        // outside Sabloane.
        if (string.IsNullOrEmpty(nume) || nume.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !nume.EndsWith(".rte", StringComparison.OrdinalIgnoreCase))
            nume = "Sablon Brivetro.rte";
        // sablonul ramane in Documente; daca unul cu acelasi nume e deschis in Revit, copia primeste data si ora
        var acum = DateTime.Now;
        var sablon = Path.Combine(Dosar("Sabloane"), nume);
        // A template with the same name that is open in Revit gets a date-time suffix so the open
        // file is not replaced. Otherwise File.Copy overwrites any existing template of that name.
        if (Deschis(app, sablon)) sablon = Path.Combine(Dosar("Sabloane"), Path.GetFileNameWithoutExtension(nume) + " (" + acum.ToString("yyyyMMdd-HHmmss") + ").rte");
        File.Copy(temp, sablon, true);
        try { File.Delete(temp); } catch { } // temp-ul era o copie de transport, nu mai are sens
        // numele proiectului nou: „<numele sablonului> - proiect nou <data> (+ oră dacă există deja)”
        var target = Path.Combine(Dosar("Proiecte noi"), Path.GetFileNameWithoutExtension(nume) + " - proiect nou " + acum.ToString("yyyy-MM-dd") + ".rvt");
        // A second project on the same day gets HHmmss appended. This matters because SaveAs below
        // refuses to overwrite an existing file.
        if (File.Exists(target)) target = Path.Combine(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(target) + " " + acum.ToString("HHmmss") + ".rvt");
        if (!Fisiere.Intreaba("Brivetro vrea să facă un PROIECT NOU din șablonul tău:\n" + sablon
                              + "\n\nProiectul nou se salvează în:\n" + target
                              + "\n\nProiectele deschise acum rămân deschise. Salvează-l apoi cu numele proiectului (Save As).", "Fă proiectul nou"))
            return new JsonScriitor().Obiect().Bool("deschis", false).Text("motiv", "omul a refuzat in Revit")
                .Text("fisier", nume).GataObiect().ToString();
        var doc = app.Application.NewProjectDocument(sablon) ?? throw new InvalidOperationException("Revit n-a făcut proiectul din „" + nume + "”");
        // The in-memory document is closed without saving in finally, so it does not stay open
        // even when SaveAs throws.
        try { doc.SaveAs(target, new SaveAsOptions { OverwriteExistingFile = false, MaximumBackups = 1 }); }
        finally { doc.Close(false); } // proiectul e salvat deja pe disc
        // The project is reopened from the saved file, so the user works on the copy on disk.
        var uiDoc = app.OpenAndActivateDocument(target);
        Jurnal.Scrie("sablon_deschide: proiect nou din " + Path.GetFileName(sablon) + " -> " + Path.GetFileName(target));
        return new JsonScriitor().Obiect().Bool("deschis", true).Text("proiect", uiDoc.Document.Title)
            .Text("fisier", nume).Text("proiect_nou", Path.GetFileName(target)).GataObiect().ToString();
    }
}
