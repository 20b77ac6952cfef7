/*
 * Describes, validates and builds documentation in a Revit model: spot elevations on a view, and
 * lookups of views, sheets, level plans and title blocks. The shared sets of planned names are
 * reset by IncepeLista before a batch and filled by DescrieDoc. Later operations in the same batch
 * can then refer to sheets, views and title blocks that do not exist yet. Vedere resolves a view
 * spec in one of three ways: by unique id, by level index, or by name and view type. In preview it
 * returns null for a view that is only planned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using static BriveTro.Revit.JsonCititor;

namespace BriveTro.Revit;

// Modificările de documentație: planșe, vederi, cartușe, desene. Nimic din geometria clădirii.
internal static partial class Modificari
{
    // ——— Cote ———

    /// <summary>
    /// Cote de nivel pe o vedere: la cornișă (cel mai înalt perete) și la coamă (cel mai înalt acoperiș).
    /// Referințele se iau de la elementul cel mai înalt din fiecare grup.
    /// </summary>
    private static void CotareVedere(Document doc, View v, Op o, List<string> atentie)
    {
        // referințele se calculează pe modelul la zi; d-aia regenerăm înainte
        doc.Regenerate();

        // ComputeReferences makes the returned geometry carry references that NewSpotElevation can
        // attach to. View limits that geometry to what this view shows.
        Options opt = new() { ComputeReferences = true, View = v };
        // Both collectors are scoped to v.Id, so only walls and roofs visible in this view are
        // candidates.
        var pereti = new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().OfClass(typeof(Wall)).ToElements();
        var coame = new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_Roofs)
                                                           .WhereElementIsNotElementType().ToElements();

        int create = 0;
        // Each tuple is a label for messages, the candidate elements, and a value passed on to
        // CelMaiInalt: 0.9 for walls and 0 for roofs.
        foreach ((string linie, IList<Element> obiecte, double depasire) in new[]
                 { ("cornișa", pereti, 0.9), ("coama", coame, 0.0) })
        {
            // A failing group only adds a warning and the loop moves on, so the roof elevation is
            // still tried when no wall is visible.
            if (obiecte.Count == 0) { atentie.Add("nu se vede niciun element pentru " + linie); continue; }
            var (r, pct) = CelMaiInalt(obiecte, depasire, opt);
            if (r == null) { atentie.Add(linie + ": nicio față de cotat"); continue; }
            try
            {
                // brațul cotei merge spre stânga vederii, cu umărul puțin mai sus de punct
                XYZ brat = v.RightDirection.Negate() * Ft(2);
                // The bend point is Ft(2) to the left and Ft(0.5) up, and the end point is twice
                // as far left at the same height. With RightDirection (1,0,0), the bend is pct +
                // (-Ft(2), 0, Ft(0.5)) and the end is pct + (-Ft(4), 0, Ft(0.5)).
                doc.Create.NewSpotElevation(v, r, pct, pct + brat + XYZ.BasisZ * Ft(0.5),
                                            pct + brat * 2 + XYZ.BasisZ * Ft(0.5), pct, true);
                // Counts only elevations that were actually created, so the total ranges from 0 to
                // 2.
                create++;
            }
            catch (Exception e) { atentie.Add(linie + ": " + e.Message); }
        }
        // The operation records the view's UniqueId whatever the count, even when no elevation was
        // created.
        o.Guid = v.UniqueId;
        // Inserted at index 0 so the summary comes before the per-group warnings added above.
        atentie.Insert(0, create + " cote de nivel pe „" + v.Name + "” (nivelurile își arată deja cota în cap)");
    }

    // ——— Planșe, cartușe, desene ———

    private static void IncepeLista()
    {
        // These sets must be created before DescrieDoc runs for a batch. While they are null,
        // every `?.Add` is skipped, so planned names are not tracked and Vedere rejects planned
        // views.
        _planseNoi = new(StringComparer.OrdinalIgnoreCase); _vederiNoi = new(StringComparer.OrdinalIgnoreCase);
        _cartuseNoi = new(StringComparer.OrdinalIgnoreCase); _materialeNoi = new(StringComparer.OrdinalIgnoreCase);
        _compoziteNoi = new(StringComparer.OrdinalIgnoreCase);
        IncepeListaSablon();
    }

    /// <summary>
    /// True when tip is one of the entries in TipuriDoc.
    /// </summary>
    private static bool EDoc(string tip) => Array.IndexOf(TipuriDoc, tip) >= 0;

    /// <summary>
    /// Templates are excluded, so name lookups and NumeLiber ignore template names.
    /// </summary>
    private static IEnumerable<View> Vederi(Document doc) => new FilteredElementCollector(doc)
        .OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate);

    /// <summary>
    /// Matches either the sheet name or the sheet number, ignoring case, and returns the first hit.
    /// </summary>
    private static ViewSheet? Plansa(Document doc, string nume) => new FilteredElementCollector(doc)
        .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
        .FirstOrDefault(s => string.Equals(s.Name, nume, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(s.SheetNumber, nume, StringComparison.OrdinalIgnoreCase));

    private static ViewPlan? PlanulNivelului(Document doc, Level niv)
    {
        // Only floor plans whose generating level is niv are kept; other plan types on the same
        // level are ignored.
        List<ViewPlan> planuri = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel != null &&
                        v.GenLevel.Id == niv.Id).ToList();
        // în proiectul altuia, planul aceluiași nivel poate avea alt nume – atunci îl ia pe cel cu numele cel mai scurt
        return planuri.FirstOrDefault(v => string.Equals(v.Name, niv.Name, StringComparison.OrdinalIgnoreCase))
               ?? planuri.OrderBy(v => v.Name.Length).FirstOrDefault();
    }

    /// <summary>
    /// DescrieDoc calls this with laAplicare false only to validate and to get the description
    /// text.
    /// </summary>
    private static View Vedere(Document doc, List<Comenzi.Etaj> etaje, object? spec, bool laAplicare, out string descriere)
    {
        // A string spec is taken as an element's UniqueId; an element that is not a View throws.
        if (spec is string id)
        {
            View v = doc.GetElement(id) as View ?? throw new ArgumentException("vederea " + id + " nu e în proiect (vezi planse_detalii → vederi)");
            descriere = "„" + v.Name + "”";
            return v;
        }
        // Any other spec must be a parsed JSON object; null also falls to this error.
        if (spec is not Dictionary<string, object?> o)
            throw new ArgumentException("`vedere` = {\"tip\": \"etaj\", \"etaj\": 0} sau {\"tip\": \"sectiune\", \"nume\": \"...\"} sau id-ul vederii");
        string tip = (T(o, "tip") ?? "").ToLowerInvariant();
        if (tip == "etaj")
        {
            // `etaj` is an index into etaje, not a Revit level number. With three entries, 0 to 2
            // are valid and 3 throws.
            int? idx = Intreg(o, "etaj");
            if (idx == null) throw new ArgumentException("dă `etaj` (indexul nivelului)");
            int etaj = idx.Value;
            if (etaj < 0 || etaj >= etaje.Count) throw new ArgumentException("nu există nivelul " + etaj);
            Level niv = (Level)doc.GetElement(etaje[etaj].Id);
            ViewPlan p = PlanulNivelului(doc, niv)
                         ?? throw new ArgumentException("nivelul „" + niv.Name + "” n-are plan de nivel");
            descriere = "planul nivelului „" + niv.Name + "”";
            return p;
        }
        string nume = T(o, "nume") ?? throw new ArgumentException("dă `nume` vederii");
        // "sectiune" and "fatada" restrict the view type; any other tip, including an empty one,
        // matches views of every type.
        ViewType? vt = tip switch { "sectiune" => ViewType.Section, "fatada" => ViewType.Elevation, _ => null };
        List<View> gasite = Vederi(doc).Where(v => string.Equals(v.Name, nume, StringComparison.OrdinalIgnoreCase)
                                                   && (vt == null || v.ViewType == vt)).ToList();
        descriere = "„" + nume + "”";
        // When several views share the name, the first one from the collector is returned.
        if (gasite.Count > 0) return gasite[0];
        // vederile noi sunt previzualizare – nu există încă; la aplicare, dacă nu găsim, eroare clară
        if (!laAplicare && _vederiNoi != null && _vederiNoi.Contains(nume)) return null!;
        throw new ArgumentException("nu găsesc vederea „" + nume + "” (" +
                                    (tip.Length > 0 ? tip : "orice") + ")");
    }

    /// <summary>
    /// Finds a view name not yet used, ignoring case.
    /// </summary>
    private static string NumeLiber(Document doc, string nume)
    {
        var ocupate = new HashSet<string>(Vederi(doc).Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
        if (!ocupate.Contains(nume)) return nume;
        // Suffixes start at 2. If "Plan" and "Plan (2)" exist, the result is "Plan (3)". The loop
        // ends because the set of taken names is finite.
        for (int i = 2; ; i++) if (!ocupate.Contains(nume + " (" + i + ")")) return nume + " (" + i + ")";
    }

    /// <summary>{"puncte": [[x1, y1], [x2, y2]]} (metri) – capetele unei linii.</summary>
    private static (XYZ, XYZ) Linie(Dictionary<string, object?> o)
    {
        // Needs exactly two points, each with at least two coordinates that are already doubles;
        // any other shape falls through to the error below.
        if (o.TryGetValue("puncte", out object? p) && p is List<object?> lp && lp.Count == 2 &&
            lp[0] is List<object?> a && lp[1] is List<object?> b && a.Count >= 2 && b.Count >= 2 &&
            a[0] is double ax && a[1] is double ay && b[0] is double bx && b[1] is double by)
        {
            // X and Y are converted with Ft, and Z is fixed at 0.
            XYZ u = new(Ft(ax), Ft(ay), 0), v = new(Ft(bx), Ft(by), 0);
            // Points 0.3 m apart throw; points 0.5 m or more apart pass.
            if (u.DistanceTo(v) < Ft(0.5)) throw new ArgumentException("linia trebuie să aibă cel puțin 0,5 m");
            return (u, v);
        }
        throw new ArgumentException("`puncte` = [[x1, y1], [x2, y2]] în metri");
    }

    /// <summary>
    /// Takes the first view family type of family f; it throws when the project has none.
    /// </summary>
    private static ViewFamilyType TipVedere(Document doc, ViewFamily f) => new FilteredElementCollector(doc)
        .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == f)
        ?? throw new ArgumentException("proiectul n-are niciun tip de vedere " + f);

    /// <summary>Cartușul după numele familiei/tipului sau, fără nume, cel al companiei (DALTELOR) ori primul din proiect.</summary>
    private static FamilySymbol? Cartus(Document doc, string? master)
    {
        // Only title block types already loaded in the project are searched.
        var locale = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                         .WhereElementIsElementType().OfType<FamilySymbol>().ToList();
        // A given master is matched against the family name, NumeComplet, or the type name. When
        // none match, the result is null, with no fallback.
        if (master != null)
            return locale.FirstOrDefault(s => string.Equals(s.FamilyName, master, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(NumeComplet(s), master, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(s.Name, master, StringComparison.OrdinalIgnoreCase));
        // With no master, a family starting with DALTELOR is preferred, then any title block. The
        // result is null when the project has none.
        return locale.FirstOrDefault(s => s.FamilyName.StartsWith("DALTELOR", StringComparison.OrdinalIgnoreCase))
               ?? locale.FirstOrDefault();
    }

    /// <summary>Descrierea operațiilor de documentație înainte de aplicare (și validarea lor).</summary>
    private static void DescrieDoc(Document doc, List<Comenzi.Etaj> etaje, Op o)
    {
        // An unknown Tip matches no case and leaves the operation without a description.
        var p = o.P;
        switch (o.Tip)
        {
            case "cartus":
                DescrieCartus(doc, o); return;
            case "fatada": case "sectiune":
            {
                var (cap1, cap2) = Linie(p);
                // The view looks to the left unless `priveste` says otherwise.
                string dir = (T(p, "priveste") ?? "stanga").ToLowerInvariant();
                if (dir != "stanga" && dir != "dreapta") throw new ArgumentException("`priveste` = stanga sau dreapta");
                var ad = D(p, "adancime");
                // Without `adancime`, a section gets 20 and an elevation gets 30, shown in metres
                // in the description.
                double adanc = ad != null ? ad.Value : (o.Tip == "sectiune" ? 20 : 30);
                string nume = T(p, "nume") ?? (o.Tip == "sectiune" ? "Secțiunea " + (T(p, "id") ?? "A-A") : "Fațada " + T(p, "id"));
                // Adding the name lets later vedere_noua or desen operations in this batch refer
                // to the new view.
                _vederiNoi?.Add(nume);
                o.Descriere = (o.Tip == "sectiune" ? "Secțiune" : "Fațadă") + " nouă „" + nume + "” pe linia (" + Nr(Comenzi.M(cap1.X)) + "; " + Nr(Comenzi.M(cap1.Y)) + ") – (" + Nr(Comenzi.M(cap2.X)) + "; " + Nr(Comenzi.M(cap2.Y)) + "), privește spre " + dir + ", " + Nr(adanc) + " m în adâncime";
                o.Etaj = -1; return;
            }
            case "fatade":
            {
                // Elevations are derived from the building outline, so the model must hold walls
                // for Cutie to return a box.
                if (Cutie(doc, BuiltInCategory.OST_Walls) == null)
                    throw new ArgumentException("modelul n-are pereți: n-am din ce face fațadele");
                var dp = D(p, "departare");
                // Without `departare`, the elevation lines are placed 3 m from the building.
                double dep = dp != null ? dp.Value : 3;
                string[] noi = ["Fațada Nord", "Fațada Sud", "Fațada Est", "Fațada Vest"];
                // The four fixed names are registered so later operations can use them as views.
                for (int i = 0; i < noi.Length; i++) _vederiNoi?.Add(noi[i]);
                o.Descriere = "Cele patru fațade (Nord, Sud, Est, Vest) din conturul clădirii, cu liniile la " + Nr(dep) + " m de ea";
                o.Etaj = -1; return;
            }
            case "vedere_noua":
            {
                // The result is discarded; only the exceptions and vDesc matter here. Passing
                // false lets a view planned earlier in the batch pass.
                Vedere(doc, etaje, p.TryGetValue("vedere", out object? ve) ? ve : null, false, out string vDesc);
                string nume = T(p, "nume") ?? throw new ArgumentException("dă `nume` vederii noi");
                // The scale defaults to 1:100 and must lie between 1 and 10000.
                int scara = Intreg(p, "scara") ?? 100;
                if (scara < 1 || scara > 10000) throw new ArgumentException("`scara` între 1 și 10000");
                _vederiNoi?.Add(nume);
                o.Descriere = "Vedere nouă „" + nume + "” din " + vDesc + ", la 1:" + scara +
                              (JsonCititor.Bool(p, "arata_acoperisurile") == true ? ", cu acoperișurile de dedesubt" : "");
                o.Etaj = -1; return;
            }
            case "plansa":
            {
                string nume = T(p, "nume") ?? throw new ArgumentException("dă `nume` planșei");
                // The name is checked against sheets already in the project and the names and
                // numbers of sheets planned earlier in this batch. Plansa also compares it with
                // sheet numbers.
                if (Plansa(doc, nume) != null || (_planseNoi?.Contains(nume) ?? false))
                    throw new ArgumentException("există deja planșa „" + nume + "”");
                // The number is checked against sheet names as well as numbers, because Plansa
                // compares both and _planseNoi stores names and numbers together.
                string? numar = T(p, "numar");
                if (numar != null && (Plansa(doc, numar) != null || (_planseNoi?.Contains(numar) ?? false)))
                    throw new ArgumentException("există deja o planșă cu numărul " + numar);
                string? master = T(p, "master");
                FamilySymbol? c = Cartus(doc, master);
                // A master that names a title block added earlier in this batch wins. With no
                // master and no DALTELOR block in the project, the first new title block of the
                // batch is used, which can be null. Otherwise nothing new is used.
                string? nou = master != null && (_cartuseNoi?.Contains(master) ?? false) ? master
                              : master == null && c?.FamilyName.StartsWith("DALTELOR", StringComparison.OrdinalIgnoreCase) != true
                                ? _cartuseNoi?.FirstOrDefault() : null;
                // This throws only when a master was named and neither the project nor the batch
                // has that title block.
                if (master != null && c == null && nou == null)
                    throw new ArgumentException("nu există cartușul „" + master + "” (familie de title block)");
                // Name and number go into the same set, so either one blocks a later duplicate.
                _planseNoi?.Add(nume);
                if (numar != null) _planseNoi?.Add(numar);
                // The description prefers a new title block, then an existing one, and otherwise
                // says there is none.
                o.Descriere = "Planșă nouă „" + nume + "”" + (numar != null ? " (" + numar + ")" : "") +
                              (nou != null ? ", cu cartușul nou „" + nou + "”"
                               : c != null ? ", cu cartușul „" + c.FamilyName + " : " + c.Name + "”" : ", fără cartuș (proiectul n-are niciunul)");
                o.Etaj = -1; return;
            }
            case "desen":
            {
                string plansaN = T(p, "plansa") ?? throw new ArgumentException("dă `plansa` (numele sau numărul)");
                // The target sheet may already exist or be planned earlier in this batch, by name
                // or by number.
                if (Plansa(doc, plansaN) == null && !(_planseNoi?.Contains(plansaN) ?? false))
                    throw new ArgumentException("nu există planșa „" + plansaN + "”");
                Vedere(doc, etaje, p.TryGetValue("vedere", out object? ve) ? ve : null, false, out string vDesc);
                // Unlike vedere_noua, the scale here is optional and its range is not checked.
                int? scara = Intreg(p, "scara");
                o.Descriere = "Pe planșa „" + plansaN + "”: " + vDesc + (scara != null ? " la 1:" + scara : "");
                o.Etaj = -1; return;
            }
        }
    }
}
