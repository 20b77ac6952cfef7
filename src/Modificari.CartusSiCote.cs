/*
 * Sets up title blocks for the project and describes annotation operations before they run.
 * AplicaCartus writes the project fields into Project Information and loads a title block family
 * that was prepared from a path stored in the operation. DocumentFamilie, SablonCartus,
 * DeseneazaCartus and TipText build that family: they find or copy a starting document, then draw
 * the frame and the right-hand column with its cells and values. ScrieInCartus later places
 * per-sheet values at the same cell positions by repeating the same offsets. DescrieCota validates
 * annotation parameters, writes the description and fills in the floor index, using the small
 * point and wall parsers.
 */
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

// Cartușele: familia cartușului desenată de Daltelor, câmpurile proiectului din „Informații proiect”
// și valorile scrise pe fiecare planșă; apoi descrierea cotelor și a adnotărilor.
internal static partial class Modificari
{
    // ------------------------------------------------------------------ cartuș

    private static void AplicaCartus(Document doc, Op o)
    {
        // Returns before any change when a title block with the computed name is already loaded,
        // so a repeated run leaves the model untouched and only reports a warning.
        var p = o.P;
        string nume = NumeCartus(p);
        if (Cartus(doc, nume) is not null)
        {
            // o planșă relansată nu înlocuiește cartușul
            o.Atentie = $"cartușul „{nume}” exista deja: n-am schimbat nimic";
            return;
        }
        var v = ValoriProiect(doc, p);
        var pi = doc.ProjectInformation;

        // Writes a field only when the built-in parameter exists, is writable and the value for
        // that label is non-empty, so missing data never blanks an existing field. The `!` is safe
        // because the empty check has already excluded null.
        void Scrie(BuiltInParameter pr, string eticheta)
        {
            var par = pi.get_Parameter(pr);
            if (par is not null && !par.IsReadOnly && !string.IsNullOrEmpty(v.GetValueOrDefault(eticheta)))
            {
                par.Set(v[eticheta]!);
            }
        }
        Scrie(BuiltInParameter.PROJECT_NAME, "proiect");
        Scrie(BuiltInParameter.CLIENT_NAME, "beneficiar");
        Scrie(BuiltInParameter.PROJECT_ADDRESS, "amplasament");
        Scrie(BuiltInParameter.PROJECT_NUMBER, "nr_proiect");
        Scrie(BuiltInParameter.PROJECT_STATUS, "faza");
        Scrie(BuiltInParameter.PROJECT_AUTHOR, "elaborator");

        // The path under "_cale" must have been stored by an earlier step; without it the
        // operation fails before loading anything.
        string cale = T(p, "_cale") ?? throw new InvalidOperationException("familia cartușului n-a fost pregătită");
        if (!doc.LoadFamily(cale, out Family familie) || familie is null)
        {
            throw new InvalidOperationException("familia cartușului nu s-a putut încărca");
        }
        // Stores the loaded family's UniqueId on the operation so it can find this family later.
        o.Guid = familie.UniqueId;

        // Lists only the fields that stay blank in the family. "nr_proiect" is written above but
        // is not checked here.
        var ratate = new[] { "elaborator", "beneficiar", "proiect", "amplasament", "faza" }
            .Where(e => string.IsNullOrEmpty(v.GetValueOrDefault(e))).ToList();
        o.Atentie = "Câmpurile proiectului sunt scrise în familia cartușului (Revit nu permite " +
            "etichete legate din API); titlul, numărul, scara și data se scriu pe fiecare planșă făcută de Daltelor." +
            (ratate.Count > 0 ? " Fără valoare (rămân albe): " + string.Join(", ", ratate) + "." : "");
    }

    /// <summary>Documentul de familie al cartușului: din șablonul formatului sau, dacă șablonul nu se
    /// deschide, dintr-o copie golită a unui cartuș al proiectului.</summary>
    private static Document DocumentFamilie(Document doc, string format)
    {
        // Keeps the template failure so the fallback error and the log can report why the template
        // was skipped.
        Exception? eroare = null;
        try
        {
            string cale = SablonCartus(doc, format);
            // Rejects a template saved by a newer Revit release than the running one by comparing
            // the file's format year with the application version number. It throws on purpose so
            // the catch below moves to the fallback path. Any failure in SablonCartus ends up
            // there too.
            if (int.TryParse(BasicFileInfo.Extract(cale).Format, out int an) &&
                int.TryParse(doc.Application.VersionNumber, out int versiune) && an > versiune)
            {
                throw new InvalidOperationException($"șablonul „{Path.GetFileName(cale)}” e din Revit {an}");
            }
            return doc.Application.NewFamilyDocument(cale);
        }
        catch (Exception ex)
        {
            eroare = ex;
        }

        // Fallback: the first editable family in the title block category found in the project; if
        // there is none, the error carries the template failure message.
        var familie = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
            .FirstOrDefault(f => f.FamilyCategory is not null &&
                f.FamilyCategory.Id.Equals(new ElementId(BuiltInCategory.OST_TitleBlocks)) && f.IsEditable)
            ?? throw new InvalidOperationException(
                $"nu pot face familia cartușului: șablonul nu se deschide ({eroare?.Message}) și proiectul n-are niciun cartuș de copiat");
        // EditFamily returns a separate family document, so the deletions below change that copy
        // and not the project's loaded family.
        var fam = doc.EditFamily(familie);
        using (var t = new Transaction(fam, "DALTELOR cartus: golire"))
        {
            t.Start();
            // Collects every drawn or placed instance element so that only the empty family shell
            // with its types and views remains.
            var deSters = new FilteredElementCollector(fam).WhereElementIsNotElementType()
                .Where(e => e is CurveElement or TextElement or ImageInstance or FamilyInstance or FilledRegion
                    or Dimension or Group or ImportInstance or ScheduleSheetInstance)
                .Select(e => e.Id).ToList();
            foreach (var id in deSters)
            {
                // Each deletion is tried on its own, so an element that cannot be removed, for
                // example one already deleted along with its group, does not stop the rest.
                try { fam.Delete(id); } catch { }
            }
            t.Commit();
        }
        Jurnal.Scrie($"cartus: sablonul nu s-a deschis ({eroare?.Message}); am pornit de la familia „{familie.Name}”");
        return fam;
    }

    /// <summary>
    /// Builds the file name from the format and looks it up in candidate folders in a fixed order:
    /// the application's family template path if it has one, then a path on the P: drive, then the
    /// per-version ProgramData folder. In each folder it first checks the direct Titleblocks
    /// subfolder and then searches all subfolders. The first match wins.
    /// </summary>
    private static string SablonCartus(Document doc, string format)
    {
        string fisier = format + " metric.rft";
        var foldere = new List<string>();
        // Reading FamilyTemplatePath is guarded, so a failure there only drops that folder from
        // the list.
        try
        {
            if (!string.IsNullOrEmpty(doc.Application.FamilyTemplatePath))
            {
                foldere.Add(doc.Application.FamilyTemplatePath);
            }
        }
        catch { }
        foldere.Add(@"P:\Autodesk\Family Templates\English");
        foldere.Add(@"C:\ProgramData\Autodesk\RVT " + doc.Application.VersionNumber + @"\Family Templates\English");
        foreach (var folder in foldere)
        {
            string cale = Path.Combine(folder, "Titleblocks", fisier);
            if (File.Exists(cale))
            {
                return cale;
            }
            if (Directory.Exists(folder))
            {
                var gasit = Directory.GetFiles(folder, fisier, SearchOption.AllDirectories).FirstOrDefault();
                if (gasit is not null)
                {
                    return gasit;
                }
            }
        }
        // Thrown when no folder has the file; DocumentFamilie catches it and switches to copying a
        // project title block.
        throw new InvalidOperationException($"nu găsesc șablonul de cartuș „{fisier}” (Family Templates\\English\\Titleblocks)");
    }

    /// <summary>Desenează în familia cartușului conturul foii, chenarul și coloana dreaptă: rânduri,
    /// titlurile celulelor și valorile proiectului.</summary>
    private static void DeseneazaCartus(Document fam, double w, double h, Dictionary<string, string?> v)
    {
        // Draws into the first non-template view of the family. All coordinates are millimetres
        // from the sheet's lower-left corner and go through Mm before becoming points. The caller
        // must have a transaction open on fam because every step below modifies it.
        var vedere = new FilteredElementCollector(fam).OfClass(typeof(View)).Cast<View>().First(x => !x.IsTemplate);
        void L(double x0, double y0, double x1, double y1) =>
            fam.FamilyCreate.NewDetailCurve(vedere,
                Line.CreateBound(new XYZ(Mm(x0), Mm(y0), 0), new XYZ(Mm(x1), Mm(y1), 0)));
        void Drept(double x0, double y0, double x1, double y1)
        {
            L(x0, y0, x1, y0);
            L(x1, y0, x1, y1);
            L(x1, y1, x0, y1);
            L(x0, y1, x0, y0);
        }
        // curățenie: șablonul nou e gol, dar o familie luată de pe un cartuș al proiectului are deja linii
        foreach (var x in new FilteredElementCollector(fam).OfClass(typeof(CurveElement)).ToElementIds().ToList())
        {
            try { fam.Delete(x); } catch { }
        }
        // Three rectangles: the whole sheet, a frame inset 20 mm on the left and 10 mm on the
        // other sides, and the column block anchored 10 mm from the right and bottom edges.
        Drept(0, 0, w, h);
        Drept(20, 10, w - 10, h - 10);
        double cx = w - 10 - CartusL, cy = 10;
        Drept(cx, cy, cx + CartusL, cy + CartusH);
        // Six horizontal lines split the column height at multiples of RindH.
        for (int i = 1; i < 7; i++)
        {
            L(cx, cy + i * RindH, cx + CartusL, cy + i * RindH);
        }
        // Cells with X = 0 start at the column's left edge and need no separator. Each other cell
        // gets a vertical line one row high at its X offset. Rand counts rows down from the top,
        // so Rand 0 spans from the top edge to one row below it.
        foreach (var c in Celule.Where(c => c.X > 0))
        {
            double ySus = cy + CartusH - c.Rand * RindH;
            L(cx + c.X, ySus, cx + c.X, ySus - RindH);
        }

        var tipEt = TipText(fam, "DALTELOR 1.8 mm", 1.8);
        var tipVal = TipText(fam, "DALTELOR 2.5 mm", 2.5);
        // Every cell gets its title 1.2 mm in from the left and 0.8 mm under the row top. A value
        // is placed 5 mm under the top only when v has the cell's key, and it is cut to the cell
        // width XSus − X.
        foreach (var c in Celule)
        {
            double ySus = cy + CartusH - c.Rand * RindH;
            TextNote.Create(fam, vedere.Id, new XYZ(Mm(cx + c.X + 1.2), Mm(ySus - 0.8), 0), c.Titlu, tipEt);
            if (v.TryGetValue(c.Cheie, out var val))
            {
                TextNote.Create(fam, vedere.Id, new XYZ(Mm(cx + c.X + 1.2), Mm(ySus - 5), 0),
                    Taie(val, c.XSus - c.X), tipVal);
            }
        }
    }

    /// <summary>Scurtează textul ca să încapă în lățimea celulei.</summary>
    private static string Taie(string s, double latimeMm)
    {
        // Allows about one character per 1.9 mm, but never fewer than 8. For a 40 mm cell, max =
        // 21, so a 30-character text becomes its first 20 characters plus "…", which is 21
        // characters. For a 10 mm cell the limit is still 8.
        int max = Math.Max(8, (int)(latimeMm / 1.9));
        if (s.Length > max)
        {
            return s.Substring(0, max - 1) + "…";
        }
        return s;
    }

    /// <summary>Tipul de text cu numele dat; dacă lipsește, se face din primul tip de text, cu
    /// înălțimea dată și fundal transparent.</summary>
    private static ElementId TipText(Document d, string nume, double mm)
    {
        // Looks the type up by name first, so repeated calls reuse one type instead of making a
        // new duplicate each time.
        var tipuri = new FilteredElementCollector(d).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        var gasit = tipuri.FirstOrDefault(x => x.Name == nume);
        if (gasit is not null)
        {
            return gasit.Id;
        }
        // The new type copies the document's first text type and then gets the requested size
        // converted through Mm.
        var tip = (tipuri.FirstOrDefault() ?? throw new InvalidOperationException("documentul n-are niciun tip de text"))
            .Duplicate(nume);
        tip.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(Mm(mm));
        try
        {
            // Background value 1 is the transparent setting. It is wrapped in a try so a type that
            // refuses the change still gets returned.
            tip.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
        }
        catch { }
        return tip.Id;
    }

    // ------------------------------------------------------------------ etichetă pe planșă

    /// <summary>Scrie valoarea celulei cu cheia dată ca text pe planșă, în rândul ei din coloana
    /// dreaptă a cartușului Daltelor de pe foaie.</summary>
    private static void ScrieInCartus(Document doc, ViewSheet s, string cheie, string valoare)
    {
        // Uses only title blocks placed on this sheet whose family name starts with "DALTELOR",
        // ignoring case. Other title blocks, or an empty value, make the call do nothing.
        var cadru = new FilteredElementCollector(doc, s.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfType<FamilyInstance>().FirstOrDefault(t =>
                t.Symbol is { } sym && sym.FamilyName.StartsWith("DALTELOR", StringComparison.OrdinalIgnoreCase));
        if (cadru is null || string.IsNullOrEmpty(valoare))
        {
            return;
        }
        // First throws if the key matches no cell, so callers must pass a key defined in Celule.
        var (_, _, rand, x, xSus) = Celule.First(x => x.Cheie == cheie);
        var bb = cadru.get_BoundingBox(s);
        // Repeats DeseneazaCartus's layout relative to the frame's bounding box in the sheet: the
        // frame width in millimetres minus 10 minus CartusL gives the column's left edge. A 420 mm
        // wide frame gives cx = 410 − CartusL.
        double cx = Comenzi.M(bb.Max.X - bb.Min.X) * 1000 - 10 - CartusL;   // coloana dreaptă, la 10 mm de marginea cadrului
        double ySus = 10 + CartusH - rand * RindH;
        // Uses the same 1.2 mm and 5 mm offsets as the family's value notes, so per-sheet text
        // lands in the right row of the drawn column.
        var pct = new XYZ(bb.Min.X + Mm(cx + x + 1.2), bb.Min.Y + Mm(ySus - 5), 0);
        TextNote.Create(doc, s.Id, pct, Taie(valoare, xSus - x), TipText(doc, "DALTELOR 2.5 mm", 2.5));
    }

    // ------------------------------------------------------------------ cotări

    /// <summary>Tipul operației e unul de cote.</summary>
    private static bool ECota(string tip) => TipuriCote.Contains(tip);

    // ------------------------------------------------------------------ primitive geometrice

    private static XYZ Punct(object? v, double z = 0)
    {
        // Accepts either [x, y] or the same pair wrapped in a single-element list. Both
        // coordinates must be doubles; any other shape or numeric type throws. The values go
        // through Ft, and z is used as given.
        var lista = v as List<object>;
        if (lista is { Count: 1 } && lista[0] is List<object> interior)
        {
            lista = interior;
        }
        if (lista is { Count: >= 2 } && lista[0] is double x && lista[1] is double y)
        {
            return new XYZ(Ft(x), Ft(y), z);
        }
        throw new ArgumentException("punctul = [x, y] în metri");
    }

    /// <summary>
    /// A missing key, a value that is not a list, or an empty list gives an empty result. Otherwise
    /// every entry must parse as a point, so one bad entry throws for the whole list.
    /// </summary>
    private static List<XYZ> PuncteLibere(Dictionary<string, object> p, string cheie = "puncte")
    {
        if (!p.TryGetValue(cheie, out var val) || val is not List<object> { Count: > 0 } lista)
        {
            return new List<XYZ>();
        }
        return lista.Select(x => Punct(x)).ToList();
    }

    /// <summary>
    /// Entries that are not strings are skipped silently. A string id that does not resolve to a
    /// Wall throws and names the id.
    /// </summary>
    private static List<Wall> Pereti(Document doc, Dictionary<string, object> p)
    {
        if (!p.TryGetValue("guiduri", out var val) || val is not List<object> lista)
        {
            return new List<Wall>();
        }
        return lista.OfType<string>()
            .Select(g => doc.GetElement(g) as Wall ?? throw new ArgumentException($"„{g}” nu e un perete din model"))
            .ToList();
    }

    /// <summary>
    /// Fails when the resolved level has no plan view, so operations that need a plan are rejected
    /// before they run.
    /// </summary>
    private static ViewPlan PlanPentru(Document doc, List<Comenzi.Etaj> etaje, Dictionary<string, object> p)
    {
        var nivel = Etaj(doc, etaje, p);
        return PlanulNivelului(doc, nivel) ?? throw new ArgumentException($"nivelul „{nivel.Name}” n-are plan de nivel");
    }

    /// <summary>Verifică parametrii unei adnotări (text, etichetă, cote, regiune hașurată) și îi scrie
    /// descrierea; pune și etajul operației când lipsește.</summary>
    private static void DescrieCota(Document doc, List<Comenzi.Etaj> etaje, Op o)
    {
        // Builds nothing in the model. Each case parses the same inputs the real operation needs
        // so bad parameters fail here with a readable message. Tip values not listed in the switch
        // leave Descriere unchanged.
        var p = o.P;
        switch (o.Tip)
        {
            case "text":
            {
                string text = T(p, "text") ?? throw new ArgumentException("dă `text`");
                // The parsed point is discarded; the call only checks that "punct" is present and
                // well formed.
                Punct(p.TryGetValue("punct", out var punct) ? punct : null);
                var plan = PlanPentru(doc, etaje, p);
                double? marime = D(p, "marime");
                o.Descriere = "Text „" + (text.Length > 40 ? text.Substring(0, 40) + "…" : text).Replace("\n", " / ") +
                    "” pe „" + plan.Name + "”" + (marime is { } m ? ", " + Nr(m) + " mm" : "");
                break;
            }
            case "eticheta":
            {
                var el = Element(doc, p, "guid");
                o.Guid = el.UniqueId;
                o.Descriere = T(p, "text") is not null
                    ? "Text „" + T(p, "text") + "” lângă " + (el.Category?.Name ?? "element") +
                      " (în Revit o etichetă nu poate avea text liber: e un text, nu se mută cu elementul)"
                    : "Etichetă (tag) pe " + (el.Category?.Name ?? "element") + " " + el.Name;
                break;
            }
            case "cota":
            {
                var puncte = PuncteLibere(p);
                var pereti = Pereti(doc, p);
                if (puncte.Count < 2 && pereti.Count == 0)
                {
                    throw new ArgumentException("dă `puncte` (cel puțin 2) sau `guiduri` (pereți)");
                }
                // The "pozitie" check works the same way: a missing or malformed position throws
                // even though the result is not kept.
                Punct(p.TryGetValue("pozitie", out var pozitie) ? pozitie : null);
                string directie = (T(p, "directie") ?? "aliniat").ToLowerInvariant();
                if (directie != "x" && directie != "y" && directie != "aliniat")
                {
                    throw new ArgumentException("`directie` = x, y sau aliniat");
                }
                o.Descriere = "Lanț de cote (" + directie + ") " + (pereti.Count > 0
                    ? "pe " + pereti.Count + " pereți (legat de fețele lor)"
                    : "prin " + puncte.Count + " puncte");
                break;
            }
            case "cota_grosime":
            {
                var pereti = Pereti(doc, p);
                if (pereti.Count == 0)
                {
                    throw new ArgumentException("dă `guiduri` (pereți)");
                }
                o.Descriere = "Cota grosimii pe " + pereti.Count + (pereti.Count == 1 ? " perete" : " pereți");
                break;
            }
            case "cota_nivel":
            {
                var puncte = PuncteLibere(p);
                if (puncte.Count == 0)
                {
                    throw new ArgumentException("dă `puncte`");
                }
                var plan = PlanPentru(doc, etaje, p);
                o.Descriere = puncte.Count + (puncte.Count == 1 ? " cotă" : " cote") + " de nivel pe „" + plan.Name +
                    "” (pe placa de sub fiecare punct)";
                break;
            }
            case "cotare_plan":
            {
                var plan = PlanPentru(doc, etaje, p);
                // Counts the dimensions already owned by this plan so the description can warn
                // that chains with the same points will not be added again.
                int existente = new FilteredElementCollector(doc).OfClass(typeof(Dimension))
                    .Count(d => d.OwnerViewId == plan.Id);
                // A missing "interioare" counts as false, while a missing "nivel" counts as true,
                // because the check below is `!= false`.
                bool interioare = JsonCititor.Bool(p, "interioare").GetValueOrDefault();
                o.Descriere = "Cotarea planului „" + plan.Name + "”: lanțurile exterioare (goluri, pereți, gabarit) pe fiecare latură" +
                    (interioare ? ", lanțuri prin clădire pe x și pe y (deschiderile camerelor și grosimile pereților)" : "") +
                    (JsonCititor.Bool(p, "goluri_interioare").GetValueOrDefault() ? ", șpaleții golurilor din pereții interiori" : "") +
                    (CotePeCamere(p) ? ", lățimea și adâncimea camerelor" : "") +
                    (JsonCititor.Bool(p, "nivel") != false ? ", cota pardoselii în fiecare cameră" : "") +
                    (existente > 0 ? " — planul are deja " + existente + " cote: lanțurile cu aceleași puncte nu se pun din nou" : "");
                break;
            }
            case "cotare_vedere":
            {
                var vedere = Vedere(doc, etaje, p.TryGetValue("vedere", out var ceVedere) ? ceVedere : null, false, out string numeVedere);
                // A null view passes this check; only a resolved view of another type is rejected.
                if (vedere is not null && vedere.ViewType != ViewType.Section && vedere.ViewType != ViewType.Elevation)
                {
                    throw new ArgumentException(numeVedere + " nu e o secțiune sau o fațadă");
                }
                o.Descriere = "Cotele de nivel pe " + numeVedere +
                    ": cornișa (vârful pereților) și coama (vârful acoperișului); nivelurile au deja cota în capul lor";
                break;
            }
            case "umplere":
            {
                var contur = Contur(p);
                var plan = PlanPentru(doc, etaje, p);
                string? hasura = T(p, "hasura");
                if (hasura is not null)
                {
                    var model = HasuraDupaNume(doc, hasura);
                    // Filled regions accept only drafting patterns, so a model pattern is rejected
                    // up front.
                    if (model.GetFillPattern().Target != FillPatternTarget.Drafting)
                    {
                        throw new ArgumentException("„" + model.Name +
                            "” e o hașură de MODEL; regiunile hașurate (Filled Region) folosesc hașuri de DESEN");
                    }
                }
                // Math.Abs keeps the reported area positive whatever sign Arie returns for the
                // outline's orientation.
                o.Descriere = "Regiune hașurată (Filled Region) " + (hasura is not null ? "„" + hasura + "”" : "cu tipul implicit") +
                    " pe „" + plan.Name + "”, " + Nr(Math.Abs(Arie(contur))) + " m²";
                break;
            }
        }

        // Labels and wall thickness dimensions are excluded from the level lookup. For other
        // types, the index is taken from the etaje entry whose Id matches the resolved level, and
        // stays null when there is no match.
        if (o.Etaj is null && o.Tip != "eticheta" && o.Tip != "cota_grosime")
        {
            var nivel = Etaj(doc, etaje, p);
            o.Etaj = nivel is null ? null : etaje.FirstOrDefault(x => x.Id == nivel.Id)?.Index;
        }
    }
}
