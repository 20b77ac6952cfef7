/*
 * Chooses or copies family types at requested sizes, reads grids, detail lines, texts and
 * title-block options from a dictionary of parsed input, and turns them into Revit elements. Each
 * operation has a Descrie step that only reads the document and fills o.Descriere and o.Atentie,
 * and an Aplica or Pregateste step that changes it. Both steps parse the same input again, so
 * malformed input already fails in the describe step. Metre values from the input pass through Ft
 * before they reach Revit geometry. PregatesteCartus builds a title-block family in a separate
 * family document and leaves the saved file path in the input under `_cale`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static BriveTro.Revit.JsonCititor;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    /// <summary>Tipul de familie la dimensiunile cerute, copiat din cel mai apropiat dacă nu există:
    /// în Revit dimensiunile sunt ale tipului, nu ale instanței.</summary>
    static FamilySymbol SimbolPotrivit(Document doc, BuiltInCategory cat,
        double? latime, double? inaltime, out string? atentie)
    {
        // Stays null on an exact match or when no size is asked for; otherwise it explains the
        // substitution to the caller.
        atentie = null;                                                 // nota sugerata in rezumat: ce-am pus in loc si de ce
        var tipuri = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
            .OfCategory(cat).Cast<FamilySymbol>().ToList();
        // An empty category throws, so every later step can rely on at least one type existing.
        if (tipuri.Count == 0) throw new InvalidOperationException(
            "proiectul nu are nicio familie incarcata pentru " + cat);

        FamilySymbol? sel = null;
        // With no size requested, sel stays null here and the project default type is used below.
        if (latime != null || inaltime != null)
        {
            // A size left null matches anything; among several exact matches, the first in
            // collector order wins.
            var exact = tipuri.FirstOrDefault(s =>
                (latime == null || Math.Abs(Latimea(s) - latime.Value) < Toleranta)
                && (inaltime == null || Math.Abs(Inaltimea(s) - inaltime.Value) < Toleranta));
            if (exact != null) return exact;
            // cel mai apropiat dimensional (lățimea domina)
            sel = tipuri
                .Where(s => latime != null ? !double.IsNaN(Latimea(s))
                                           : !double.IsNaN(Inaltimea(s)))
                .OrderBy(s => latime != null ? Math.Abs(Latimea(s) - latime.Value) : 0)
                .ThenBy(s => inaltime != null && !double.IsNaN(Inaltimea(s))
                    ? Math.Abs(Inaltimea(s) - inaltime.Value) : 0)
                .FirstOrDefault();
        }

        // Fallback when no type had a readable size, or no size was asked for: the project's
        // default type for the category, if it is a FamilySymbol.
        var tipImplicit = doc.GetDefaultFamilyTypeId(new ElementId(cat));
        sel ??= tipImplicit != ElementId.InvalidElementId
                ? doc.GetElement(tipImplicit) as FamilySymbol : null;
        // tipuri is non-empty here because of the earlier throw, so index 0 exists.
        sel ??= tipuri[0];

        // Copying a type changes the document, so it is only tried while the document can be
        // modified, i.e. inside an open transaction.
        if ((latime != null || inaltime != null) && doc.IsModifiable)
        {
            var nou = TipCuDimensiuni(doc, sel, latime, inaltime);
            if (nou != null)
            {
                atentie = $"Tip nou „{nou.FamilyName} : {nou.Name}”, copiat din „{sel.Name}”, cu dimensiunile cerute.";
                return nou;
            }
        }
        // Reached when no copy could be made. The note names the nearest type, with its size in
        // parentheses only when one can be read.
        if (latime != null || inaltime != null)
            atentie = $"Nu există un tip cu " +
                (latime != null ? $"lățimea {Nr(latime.Value)} m" : "") +
                (latime != null && inaltime != null ? " și " : "") +
                (inaltime != null ? $"înălțimea {Nr(inaltime.Value)} m" : "") +
                $": am pus cel mai apropiat, „{sel.FamilyName} : {sel.Name}”" +
                (double.IsNaN(Comenzi.LatimeSauInaltime(sel, true))
                    ? "" : $" ({Nr(Comenzi.M(Comenzi.LatimeSauInaltime(sel, true)))} m)") +
                ". În Revit dimensiunile sunt ale tipului; pentru altele trebuie un tip nou.";
        // Without a requested size this is the default or first type, with atentie left null.
        return sel;
    }

    /// <summary>Tipul la dimensiunile cerute: cel deja copiat, altfel Duplicate + Set. Null dacă tipul de
    /// baza n-are parametrii de dimensiune sau valorile sunt respinse.</summary>
    static FamilySymbol? TipCuDimensiuni(Document doc, FamilySymbol baza,
        double? latime, double? inaltime)
    {
        // Strips an earlier " Archa " suffix, so a type already copied from "X" yields "X Archa …"
        // again rather than "X Archa … Archa …".
        var baze = baza.Name.Split(new[] { " Archa " }, StringSplitOptions.None)[0];       // numele de baza, fara sufixul Archa
        // Sizes go into the name in centimetres; a missing one leaves its side of the x empty,
        // e.g. width only gives "… Archa 90x" if Nr writes 0.9 × 100 as 90.
        var nume = $"{baze} Archa {(latime != null ? Nr(latime.Value * 100) : "")}x"
                 + $"{(inaltime != null ? Nr(inaltime.Value * 100) : "")}";
        // A copy with this exact name in the same family is reused, so repeated requests do not
        // create more types.
        var existent = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().FirstOrDefault(s => s.Family.Id == baza.Family.Id && s.Name == nume);
        if (existent != null) return existent;
        // Both needed parameters are checked on the base before Duplicate, so no copy is made that
        // could not be resized.
        if ((latime != null && ParamDimensiune(baza, true) == null)
         || (inaltime != null && ParamDimensiune(baza, false) == null)) return null;
        // The duplicate starts with the base type's values under the new name.
        var s = (FamilySymbol)baza.Duplicate(nume);
        try
        {
            // A refused Set is turned into an exception so that it reaches the same cleanup as a
            // thrown one. The parameter exists on the copy because it existed on the base.
            if (latime != null && !ParamDimensiune(s, true)!.Set(Ft(latime.Value))) throw new ArgumentException("lățimea respinsă");
            if (inaltime != null && !ParamDimensiune(s, false)!.Set(Ft(inaltime.Value))) throw new ArgumentException("înălțimea respinsă");
            return s;
        }
        catch
        {
            // If Set throws or refuses the value, the copy is deleted so that no type with the
            // base's sizes is left under the new name.
            doc.Delete(s.Id);
            // Null sends SimbolPotrivit back to its nearest-type note.
            return null;
        }
    }

    /// <summary>Prima valoare de tip lungime (double) dintre parametrii dati, altfel NaN.</summary>
    static double Lung(Element e, params BuiltInParameter[] bips)
    {
        // The parameters are tried in the order given; the first one with a value and double
        // storage wins.
        foreach (var bip in bips)
            if (e.get_Parameter(bip) is { HasValue: true, StorageType: StorageType.Double } p)
                return p.AsDouble();
        return double.NaN;
    }

    /// <summary>Parametrul de lățime (sau înălțime) al tipului, dacă se poate scrie; altfel null.</summary>
    static Parameter? ParamDimensiune(FamilySymbol s, bool latime) =>
        (latime ? Comenzi.Latimi : Comenzi.Inaltimi).Select(b => s.get_Parameter(b))
            .FirstOrDefault(p => p is { IsReadOnly: false, StorageType: StorageType.Double });

    #region Dosarul recunoscut: axe + cartuș

    /// <summary>
    /// A missing `axe` key gives an empty list, while a present key of the wrong shape throws with
    /// an example of the expected form. Points are placed at z = 0.
    /// </summary>
    static List<Axa> Axele(Dictionary<string, object?> p) {
        var axe = new List<Axa>();
        if (!p.TryGetValue("axe", out var v)) return axe;
        if (v is not List<object?> l) throw new ArgumentException(
            "`axe` = [{\"x1\", \"y1\", \"x2\", \"y2\", \"eticheta\": \"A\"}, ...]");
        foreach (var u in l) {
            if (u is not Dictionary<string, object?> d || D(d, "x1") is not {} x1 || D(d, "y1") is not {} y1
                || D(d, "x2") is not {} x2 || D(d, "y2") is not {} y2)
                throw new ArgumentException("fiecare ax are `x1`, `y1`, `x2`, `y2` (metri)");
            var a = new Axa() {
                A = new XYZ(Ft(x1), Ft(y1), 0), B = new XYZ(Ft(x2), Ft(y2), 0),
                Eticheta = T(d, "eticheta") ?? "",
            };
            // Ends closer than 1 cm are refused, so the Line.CreateBound calls that use A and B
            // later never get a degenerate segment.
            if (a.A.DistanceTo(a.B) < Ft(0.01)) throw new ArgumentException("un ax are capetele prea aproape");
            if (a.Eticheta.Length > 6) throw new ArgumentException("eticheta unui ax are cel mult 6 caractere");
            // `capete` chooses the bubble ends: absent or "inceput" gives the start only, "capat"
            // the end only, and "ambele" both.
            var capete = T(d, "capete");
            if (capete != null && capete is not "inceput" and not "capat" and not "ambele")
                throw new ArgumentException("`capete` e inceput, capat sau ambele");
            a.LaInceput = capete is null or "inceput" or "ambele";
            a.LaCapat = capete is "capat" or "ambele";
            axe.Add(a);
        }
        return axe;
    }

    /// <summary>Liniile de detaliu: `linii` = [{"puncte": [[x,y]…], "inchis": false}].</summary>
    static List<(List<XYZ> pct, bool inchis)> Liniile(Dictionary<string, object?> p) {
        // A missing `linii` key gives no lines; each item must hold `puncte`.
        var linii = new List<(List<XYZ>, bool)>();
        if (!p.TryGetValue("linii", out var v)) return linii;
        if (v is not List<object?> l) throw new ArgumentException(
            "`linii` = [{\"puncte\": [[x, y], ...], \"inchis\": false}, ...]");
        foreach (var u in l) {
            if (u is not Dictionary<string, object?> d) throw new ArgumentException("fiecare linie are `puncte`");
            var pct = PuncteLibere(d, "puncte");
            // An absent or non-true `inchis` counts as open.
            var inchis = Bool(d, "inchis") == true;
            // An open line needs 2 points; a closed one needs 3, because the closing segment would
            // otherwise repeat the first one.
            if (pct.Count < 2 || (inchis && pct.Count < 3)) throw new ArgumentException(
                "o linie are cel puțin 2 puncte (închisă: 3)");
            linii.Add((pct, inchis));
        }
        return linii;
    }

    /// <summary>Textele de detaliu: `texte` = [{"punct": [x,y], "text": "…", "marime": 2.5}] (mm pe hârtie).</summary>
    static List<(XYZ pct, string txt, double marimeMm)> Textele(Dictionary<string, object?> p) {
        var texte = new List<(XYZ, string, double)>();
        if (!p.TryGetValue("texte", out var v)) return texte;
        if (v is not List<object?> l) throw new ArgumentException(
            "`texte` = [{\"punct\": [[x, y]], \"text\": \"...\", \"marime\": 2.5}, ...]");
        foreach (var u in l) {
            // Only the presence of `punct` is checked here; its shape is left to Punct.
            if (u is not Dictionary<string, object?> d || !d.TryGetValue("punct", out var pct))
                throw new ArgumentException("fiecare text are `punct`");
            var s = T(d, "text");
            if (string.IsNullOrWhiteSpace(s) || s!.Length > 500) throw new ArgumentException(
                "fiecare text are `text` (cel mult 500 de caractere)");
            // Size defaults to 2.5 mm on paper and must lie in (0, 50].
            var m = D(d, "marime") ?? 2.5;
            if (m <= 0 || m > 50) throw new ArgumentException("`marime` e în mm pe hârtie (0-50)");
            texte.Add((Punct(pct, 0), s, m));
        }
        return texte;
    }

    /// <summary>
    /// Builds a short Romanian summary. For example, three axes labelled A, B and one unlabelled,
    /// plus 2 lines, give "3 axe (A, B), 2 linii". With nothing to report, it returns an empty
    /// string.
    /// </summary>
    static string RezumatDesen(List<Axa> axe, int linii, int texte) {
        var parti = new List<string>();
        if (axe.Count > 0) {
            var etich = string.Join(", ", axe.Select(a => a.Eticheta).Where(e => e.Length > 0));
            parti.Add((axe.Count == 1 ? "un ax" : axe.Count + " axe") + (etich.Length > 0 ? $" ({etich})" : ""));
        }
        if (linii > 0) parti.Add(linii == 1 ? "o linie" : linii + " linii");
        if (texte > 0) parti.Add(texte == 1 ? "un text" : texte + " texte");
        return string.Join(", ", parti);
    }

    /// <summary>Vederea de desen (Drafting) cu numele dat, sau null dacă nu există.</summary>
    static ViewDrafting? VedereaDeDesen(Document doc, string nume) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
            .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, nume, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only reads the document. Type "axe" describes model grids; any other type describes a
    /// drafting view by `nume`, parsing lines and texts so that their errors surface now.
    /// </summary>
    static void DescrieAxe(Document doc, List<Comenzi.Etaj> etaje, Op o) {
        var din = o.P;
        var axe = Axele(din);
        if (o.Tip == "axe") {
            if (axe.Count == 0) throw new ArgumentException(
                "dă `axe`: [{\"x1\", \"y1\", \"x2\", \"y2\", \"eticheta\"}, ...]");
            // Compared without regard to case, the same way AplicaAxe checks names when it adds
            // suffixes.
            var existente = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Select(g => g.Name),
                StringComparer.OrdinalIgnoreCase);
            var dubluri = axe.Where(a => a.Eticheta.Length > 0 && existente.Contains(a.Eticheta))
                .Select(a => a.Eticheta).ToList();
            o.Descriere = "Axe (Grid) în proiect: " + RezumatDesen(axe, 0, 0)
                        + "; se văd pe toate nivelurile, bulina după tipul axei";
            if (dubluri.Count > 0) o.Atentie = "proiectul are deja axele " + string.Join(", ", dubluri)
                                             + ": cele noi primesc un sufix (Revit cere nume unice)";
        } else {
            var nume = T(din, "nume");
            // A view name is required, at most 120 characters.
            if (string.IsNullOrWhiteSpace(nume) || nume!.Length > 120) throw new ArgumentException(
                "dă `nume` (numele vederii de desen, cel mult 120 de caractere)");
            var linii = Liniile(din);
            var texte = Textele(din);
            var rezumat = RezumatDesen(axe, linii.Count, texte.Count);
            // Tells whether the drafting view will be reused or created, using the same
            // case-insensitive lookup that AplicaAxe uses.
            o.Descriere = (VedereaDeDesen(doc, nume!) != null
                ? $"În vederea de desen existentă „{nume}”" : $"Vedere de desen (Drafting) nouă „{nume}”")
                        + (rezumat.Length > 0 ? ": " + rezumat : "");
        }
    }

    /// <summary>
    /// Type "axe" creates one Grid per axis and returns. Otherwise it finds or creates the drafting
    /// view, draws lines and texts, and then draws each axis as a detail line with circles and
    /// labels.
    /// </summary>
    static void AplicaAxe(Document doc, List<Comenzi.Etaj> etaje, Op o) {
        var din = o.P;
        var axe = Axele(din);
        ViewDrafting vedere;
        if (o.Tip == "axe") {
            // model: Grid-uri vizibile pe toate nivelurile;
            // numele ocupate primesc un sufix (Revit cere nume unice)
            var existente = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Select(g => g.Name),
                StringComparer.OrdinalIgnoreCase);
            foreach (var a in axe) {
                var g = Grid.Create(doc, Line.CreateBound(a.A, a.B));
                if (a.Eticheta.Length > 0) {
                    var nume = a.Eticheta;
                    // A taken label gets ".2", ".3" and so on; for example, with "A" and "A.2"
                    // taken, the new axis becomes "A.3".
                    for (int sufix = 2; existente.Contains(nume); sufix++) nume = $"{a.Eticheta}.{sufix}";
                    // Only names that were accepted are added to the set, so two new axes with the
                    // same label still get different names.
                    try { g.Name = nume; existente.Add(nume); } catch { /* nume respins: raman cu numele automat */ }
                }
                // Keeps the UniqueId of the first grid created.
                o.Guid ??= g.UniqueId;
            }
            return;
        } else {
            var nume = T(din, "nume");
            // An existing view is reused. Otherwise the first Drafting view type is used, and a
            // project without one throws.
            vedere = VedereaDeDesen(doc, nume!)
                ?? (((Func<ViewDrafting>)(() => { var tip = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                       .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
                   ?? throw new InvalidOperationException("proiectul n-are niciun tip de vedere de desen (Drafting View)");
                   var nou = ViewDrafting.Create(doc, tip.Id);
                   nou.Name = nume;
                   return nou; }))());
            o.Guid = vedere.UniqueId;
            foreach (var (pct, inchis) in Liniile(din)) {
                // A closed line also draws the last-to-first segment through the modulo, so 4
                // points give 4 segments when closed and 3 when open.
                int n = inchis ? pct.Count : pct.Count - 1;
                for (int i = 0; i < n; i++) {
                    var a = pct[i]; var b = pct[(i + 1) % pct.Count];
                    if (a.DistanceTo(b) > 1e-6)      // segmentele nule nu intră: CreateBound le refuză
                        doc.Create.NewDetailCurve(vedere, Line.CreateBound(a, b));
                }
            }
            // The two characters backslash and n in the input become real line breaks. Each size
            // gets a text type named after it.
            foreach (var (pct, txt, marime) in Textele(din))
                TextNote.Create(doc, vedere.Id, pct, txt.Replace(@"\n", "\n"),
                    new TextNoteOptions(TipText(doc, "ARCHA " + Nr(marime) + " mm", marime)));
        }
        // Only the drafting-view branch reaches here, because the grid branch has already
        // returned.
        if (axe.Count == 0) return;
        // simbolul si balonul, in scara vederii: dimensiuni de hârtie → proiecție
        var m = Ft(0.004 * Math.Max(1, vedere.Scale));
        var tipText = TipText(doc, $"ARCHA {Nr(TextAxaMm)} mm", TextAxaMm);
        foreach (var a in axe) {
            doc.Create.NewDetailCurve(vedere, Line.CreateBound(a.A, a.B));
            var dir = (a.B - a.A).Normalize();
            // The start bubble sits before A (sign −1) and the end bubble after B (sign +1). Its
            // centre is one radius beyond the end, so the circle touches the axis end.
            foreach (var (activ, capat, semn) in new[] { (a.LaInceput, a.A, -1.0), (a.LaCapat, a.B, 1.0) }) {
                if (!activ) continue;
                var c = capat + dir * (semn * m);
                // A full circle in the XY plane around the bubble centre.
                doc.Create.NewDetailCurve(vedere, Arc.Create(c, m, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
                if (a.Eticheta.Length > 0) {
                    var opt = new TextNoteOptions(tipText) { HorizontalAlignment = HorizontalTextAlignment.Center };
                    // The label is centred horizontally and raised 1.75 mm of paper above the
                    // bubble centre.
                    TextNote.Create(doc, vedere.Id, c + XYZ.BasisY * Ft(0.00175 * Math.Max(1, vedere.Scale)), a.Eticheta, opt);
                }
            }
        }
    }

    static bool EAxe(string? tip) => TipuriAxe.Contains(tip!);

    /// <summary>
    /// A and B are already in internal units, and the two flags come from `capete`.
    /// </summary>
    class Axa { public XYZ A = null!, B = null!; public string Eticheta = ""; public bool LaInceput, LaCapat; }

    #endregion

    #region Cartușul RO

    /// <summary>
    /// Only reads the document. The description reports an existing title block as left unchanged,
    /// and the name is recorded in _cartuseNoi when that set exists.
    /// </summary>
    static void DescrieCartus(Document doc, Op o) {
        var din = o.P;
        var (latPt, hPt) = Foaie(din);
        var nume = NumeCartus(din);
        var exista = Cartus(doc, nume) != null;
        _cartuseNoi?.Add(nume);
        var valori = ValoriProiect(doc, din);
        o.Descriere = exista
            ? $"Cartușul „{nume}” există deja: rămâne cum e"
            : $"Cartuș RO nou „{nume}” ({latPt} × {hPt} mm, chenar și cartușul în dreapta jos)"
              + (valori.Count > 0 ? ", cu " + string.Join(", ", valori.Keys) : "")
              + (din.ContainsKey("valori") ? "; valorile din dosar intră în Project Info doar unde e gol" : "");
        o.Etaj = -1;
    }

    /// <summary>Cartușul ca familie de adnotare în formatul cerut (implicit A3), desenată și salvată
    /// în folderul temporar BriveTro\cartus; un cartuș care există deja nu se reface.</summary>
    static void PregatesteCartus(Document doc, Op o) {
        // An existing title block with this name returns early, so no family is drawn and `_cale`
        // is not set.
        var din = o.P;
        var nume = NumeCartus(din);
        if (Cartus(doc, nume) != null) return;
        var (latPt, hPt) = Foaie(din);
        var dir = Path.Combine(Path.GetTempPath(), "BriveTro", "cartus");
        Directory.CreateDirectory(dir);
        // Characters that are invalid in file names are removed, e.g. "A/B" becomes "AB".
        var cale = Path.Combine(dir, string.Concat(nume.Split(Path.GetInvalidFileNameChars())) + ".rfa");
        var fam = DocumentFamilie(doc, (T(din, "format") ?? "A3").ToUpperInvariant());
        // The drawing runs in a transaction on the family document. The finally block closes that
        // document without saving, whether or not SaveAs succeeded.
        try {
            using var tr = new Transaction(fam, "ARCHA cartus");
            tr.Start();
            DeseneazaCartus(fam, latPt, hPt, ValoriProiect(doc, din));
            tr.Commit();
            fam.SaveAs(cale, new SaveAsOptions { OverwriteExistingFile = true });
        } finally {
            fam.Close(false);
        }
        // Set only after a successful save, so its presence means the .rfa file was written.
        din["_cale"] = cale;
    }

    /// <summary>
    /// Millimetres to metres, then through Ft like every other length.
    /// </summary>
    static double Mm(double mm) => Ft(mm / 1000.0);

    /// <summary>
    /// Unknown formats throw. Any orientation starting with "v" counts as vertical and swaps the
    /// width and height from Formate.
    /// </summary>
    static (double lat, double h) Foaie(Dictionary<string, object?> p) {
        var format = (T(p, "format") ?? "A3").ToUpperInvariant();
        if (!Formate.TryGetValue(format, out var dim)) throw new ArgumentException(
            "`format` = A0, A1, A2, A3 sau A4");
        var vertical = (T(p, "orientare") ?? "orizontal").ToLowerInvariant().StartsWith('v');
        return vertical ? (dim.Item2, dim.Item1) : dim;
    }

    /// <summary>
    /// Uses the same defaults as Foaie, e.g. "DALTELOR A3 orizontal", so the name matches the sheet
    /// size drawn.
    /// </summary>
    static string NumeCartus(Dictionary<string, object?> p) =>
        T(p, "nume") ?? ("DALTELOR " + (T(p, "format") ?? "A3").ToUpperInvariant() + " "
            + ((T(p, "orientare") ?? "orizontal").ToLowerInvariant().StartsWith('v') ? "vertical" : "orizontal"));

    /// <summary>Valorile de pus pe cartus: obiectul `valori` al dosarului (cheile adnotării, şiruri) şi,
    /// pentru cheile care există în Project Information, valoarea de acolo; întâi dosarul.</summary>
    static Dictionary<string, string> ValoriProiect(Document doc, Dictionary<string, object?> p) {
        // Entries from `valori` go in first and win; Din then only fills keys that are still
        // missing from Project Information. Blank and non-string values are skipped and the rest
        // are trimmed, so `valori` {"proiect":"X"} beats a project name "Y".
        var v = new Dictionary<string, string>();   // cheie-adnotare → valoare
        void Din(string k, string val) {
            if (!v.ContainsKey(k) && !string.IsNullOrWhiteSpace(val)) v[k] = val.Trim();
        }
        if (p.TryGetValue("valori", out var vv) && vv is Dictionary<string, object?> d)
            foreach (var kv in d)
                if (kv.Value is string s && s.Trim().Length > 0) v[kv.Key] = s.Trim();
        var pi = doc.ProjectInformation;
        Din("proiect", pi.Name);
        Din("beneficiar", pi.ClientName);
        Din("amplasament", pi.Address);
        Din("nr_proiect", pi.Number);
        Din("faza", pi.Status);
        Din("elaborator", pi.Author);
        return v;
    }

    #endregion
}
