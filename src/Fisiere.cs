using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BriveTro.Revit;

/// <summary>
/// Fișierele de pe calculatorul omului: caută (fisiere), deschide în Revit (deschide),
/// importă un desen CAD în proiect (importa). Ce atinge un fișier sau proiectul deschis trece
/// întâi prin acordul omului, în Revit (<see cref="Intreaba"/>).
/// </summary>
internal static class Fisiere
{
    /// <summary>Plafonul implicit și cel maxim al listei întoarse de fisiere.</summary>
    private const int MaxImplicit = 100, MaxLimita = 500;

    /// <summary>
    /// The search stops after this many matches, so a search from a drive root cannot run for
    /// minutes; the answer then says it was cut.
    /// </summary>
    private const int MaxGasite = 5000;

    /// <summary>
    /// Calea din parametrul `cale`: întreagă (cu disc sau rețea), a unui fișier care există.
    /// Întoarce forma ei completă.
    /// </summary>
    public static string Cale(Dictionary<string, object?> p)
    {
        var cale = (JsonCititor.Text(p, "cale") ?? "").Trim();
        if (cale.Length == 0)
            throw new ArgumentException("dă `cale` (calea fișierului pe calculatorul tău)");
        // A relative path would depend on Revit's working folder, so only a full path is taken.
        if (cale.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(cale))
            throw new ArgumentException("`cale` e calea întreagă a fișierului, de ex. C:\\Proiecte\\casa.rvt");
        cale = Path.GetFullPath(cale);
        if (!File.Exists(cale))
            throw new ArgumentException("nu găsesc fișierul „" + cale + "”");
        return cale;
    }

    /// <summary>
    /// Dialogul de acord, același pentru tot ce pleacă de pe calculator sau schimbă ce e deschis:
    /// un TaskDialog cu un singur link de „da”. Orice altceva (Cancel, închiderea) e refuz.
    /// Rulează pe firul Revit-ului.
    /// </summary>
    public static bool Intreaba(string mesaj, string butonDa)
    {
        // The first line of the message is the instruction, the rest its details.
        int rand = mesaj.IndexOf('\n');
        var d = new TaskDialog("Brivetro")
        {
            MainInstruction = rand < 0 ? mesaj : mesaj[..rand],
            MainContent = rand < 0 ? "" : mesaj[(rand + 1)..],
            CommonButtons = TaskDialogCommonButtons.Cancel,
            DefaultButton = TaskDialogResult.Cancel,
        };
        d.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, butonDa, "Altfel (Cancel sau închiderea ferestrei) nu se face nimic.");
        bool da = d.Show() == (TaskDialogResult)TaskDialogCommandLinkId.CommandLink1;
        Jurnal.Scrie("acord „" + butonDa + "”: " + (da ? "da" : "nu"));
        return da;
    }

    /// <summary>
    /// fisiere: caută fișiere după nume (cu * și ?) în `folder` și subfolderele lui; fără folder,
    /// în folderul proiectului salvat, altfel în Documente. Cele mai noi întâi.
    /// </summary>
    public static string Cauta(Document doc, Dictionary<string, object?> p)
    {
        var folder = (JsonCititor.Text(p, "folder") ?? "").Trim();
        // A project kept in the cloud has no local folder, so Documents is the fallback too.
        if (folder.Length == 0)
            folder = !string.IsNullOrEmpty(doc.PathName) && Path.IsPathFullyQualified(doc.PathName)
                ? Path.GetDirectoryName(doc.PathName) ?? ""
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(folder))
            throw new ArgumentException("`folder` e calea întreagă a unui folder, de ex. C:\\Proiecte");
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder))
            throw new ArgumentException("nu găsesc folderul „" + folder + "”");

        // `nume` is one pattern or a list of them; none means every file.
        var tipare = new List<string>();
        if (p.TryGetValue("nume", out var n) && n is string unul && unul.Trim().Length > 0)
            tipare.Add(unul.Trim());
        else if (n is List<object> lista)
            tipare.AddRange(lista.OfType<string>().Select(x => x.Trim()).Where(x => x.Length > 0));
        if (tipare.Count == 0) tipare.Add("*");
        // A pattern names files, not folders: separators and other characters a file name cannot
        // hold are refused (the wildcards aside).
        var interzise = Path.GetInvalidFileNameChars().Where(c => c is not ('*' or '?')).Append('/').Append('\\').ToArray();
        if (tipare.Any(t => t.IndexOfAny(interzise) >= 0))
            throw new ArgumentException("`nume` e un nume de fișier cu * și ?, fără folder (de ex. *.dwg)");
        int max = Math.Clamp(JsonCititor.Intreg(p, "max") ?? MaxImplicit, 1, MaxLimita);

        // Folders that cannot be read are skipped instead of failing the search; hidden and
        // system files are left out. Simple matching gives * and ? their plain meaning.
        var optiuni = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            MatchType = MatchType.Simple,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };
        var gasite = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool taiat = false;
        foreach (var tipar in tipare)
        {
            foreach (var f in Directory.EnumerateFiles(folder, tipar, optiuni))
            {
                if (gasite.Count >= MaxGasite) { taiat = true; break; }
                gasite.Add(f);
            }
            if (taiat) break;
        }

        var fisiere = gasite.Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).ToList();
        var w = new JsonScriitor().Obiect().Text("folder", folder).Cheie("fisiere").Lista();
        foreach (var f in fisiere.Take(max))
            w.Obiect().Text("cale", f.FullName).Text("nume", f.Name).Intreg("octeti", f.Length)
             .Text("modificat", f.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
             .GataObiect();
        Jurnal.Scrie("fisiere: " + fisiere.Count + " gasite in " + folder);
        return w.GataLista().Intreg("total", fisiere.Count)
            .Bool("trunchiat", taiat || fisiere.Count > max).GataObiect().ToString();
    }

    /// <summary>deschide: un proiect, o familie sau un șablon de pe disc, deschis și activat în
    /// Revit, după acordul omului. Ce e deschis acum rămâne deschis.</summary>
    public static string Deschide(UIApplication app, Dictionary<string, object?> p)
    {
        var cale = Cale(p);
        var ext = Path.GetExtension(cale).ToLowerInvariant();
        if (ext is not (".rvt" or ".rfa" or ".rte"))
            throw new ArgumentException("Revit deschide proiecte (.rvt), familii (.rfa) și șabloane (.rte); "
                                        + "un desen .dwg/.dxf se aduce în proiect cu `importa`");
        var nume = Path.GetFileName(cale);
        if (!Intreaba("Brivetro vrea să deschidă în Revit fișierul:\n" + cale
                      + "\n\nProiectele deschise acum rămân deschise.", "Deschide"))
            return new JsonScriitor().Obiect().Bool("deschis", false).Text("motiv", "omul a refuzat in Revit")
                .Text("fisier", nume).GataObiect().ToString();
        var uiDoc = app.OpenAndActivateDocument(cale);
        Jurnal.Scrie("deschide: " + nume);
        return new JsonScriitor().Obiect().Bool("deschis", true).Text("proiect", uiDoc.Document.Title)
            .Text("fisier", nume).GataObiect().ToString();
    }

    /// <summary>
    /// importa: un desen .dwg/.dxf adus în proiect (import, nu legătură: textele lui se pot citi),
    /// pe nivelul planului activ. Proiectul georeferențiat îl așază după coordonatele comune,
    /// altfel în centrul vederii.
    /// </summary>
    public static string Importa(Document doc, Dictionary<string, object?> p)
    {
        var cale = Cale(p);
        var ext = Path.GetExtension(cale).ToLowerInvariant();
        if (ext is not (".dwg" or ".dxf"))
            throw new ArgumentException("`importa` aduce desene .dwg sau .dxf; un proiect Revit se deschide cu `deschide`");
        // The view gives the import its level, and its centre for centre-to-centre placement.
        if (doc.ActiveView is not ViewPlan vedere || vedere.IsTemplate)
            throw new InvalidOperationException("deschide un plan (vederea activă nu e plan): desenul se pune pe nivelul planului");
        bool comune = Georeferentiat(doc.ActiveProjectLocation?.GetProjectPosition(XYZ.Zero));
        var nume = Path.GetFileName(cale);
        if (!Intreaba("Brivetro vrea să importe în proiect desenul:\n" + cale
                      + "\n\nSe pune în planul „" + vedere.Name + "”, "
                      + (comune ? "după coordonatele comune ale proiectului." : "în centrul vederii."), "Importă"))
            return new JsonScriitor().Obiect().Bool("importat", false).Text("motiv", "omul a refuzat in Revit")
                .Text("fisier", nume).GataObiect().ToString();

        ElementId id;
        using (var t = new Transaction(doc, "Brivetro: import " + nume))
        {
            t.Start();
            try
            {
                var optiuni = new DWGImportOptions { Placement = comune ? ImportPlacement.Shared : ImportPlacement.Centered };
                if (!doc.Import(cale, optiuni, vedere, out id) || id is null || id == ElementId.InvalidElementId)
                    throw new InvalidOperationException("Revit n-a importat „" + nume + "”");
                t.Commit();
            }
            finally
            {
                // Any failure leaves the project as it was.
                if (t.HasStarted() && !t.HasEnded()) t.RollBack();
            }
        }
        Jurnal.Scrie("importa: " + nume + " in „" + vedere.Name + "”" + (comune ? ", coordonate comune" : ", centrat"));
        return new JsonScriitor().Obiect().Bool("importat", true).Text("fisier", nume)
            .Text("id", doc.GetElement(id)?.UniqueId).Text("vedere", vedere.Name)
            .Text("asezare", comune ? "coordonate_comune" : "centrul_vederii").GataObiect().ToString();
    }

    /// <summary>
    /// The default shared position (east, north and rotation all 0) means the project was never
    /// georeferenced, and shared placement would have nothing to go by.
    /// </summary>
    internal static bool Georeferentiat(ProjectPosition? poz) =>
        poz is not null && (Math.Abs(poz.EastWest) > 1e-9 || Math.Abs(poz.NorthSouth) > 1e-9 || Math.Abs(poz.Angle) > 1e-12);
}
