/*
 * Rebuilds a vector drawing taken from a PDF sheet as native Revit detail curves, filled regions
 * and text notes inside a drafting view. Executa routes each request to one of three paths: a
 * proposal that registers a short-lived id in _propuneri, batches (Lot) that consume that proposal
 * on first use and replace it with a Rulare kept in _rulari, and a delete that removes the views,
 * elements and line subcategories of one rebuild code. The Rulare carries state between batches:
 * the map from incoming category ids to graphics styles, the committed batch numbers and every
 * created element id. Each batch is one transaction whose Preprocesor deletes warnings and rolls
 * back on errors, while a failing operation is only recorded and does not stop the batch. Drawing
 * operations look up their line style among the categories, so a batch sent before any categories
 * have been stored is rejected.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Exc = Autodesk.Revit.Exceptions;

namespace BriveTro.Revit;

// Reconstruire DESEN VECTORIAL: planșa PDF → elemente native Revit.
//   1. `pregateste`: se propune refacerea; propunerea e valabilă câteva
//      minute și se consumă la primul lot.
//   2. loturile: primul aduce categoriile (subcategoriile de linie, cu
//      culoarea și grosimea lor), restul desenele. Fiecare lot e o
//      tranzacție.
//   3. `sterge`: vederile, elementele și stilurile refacerii se șterg.
//
// Doar curbe de detaliu, regiuni pline și text de adnotare. Segmentele
// sub toleranța Revit se sar; cercurile pe care Revit nu le acceptă
// întregi se desenează în jumătăți.
internal static class DesenPdf
{
    /// <summary>
    /// Validity of a proposal in minutes, counted from Pregateste and also returned to the caller.
    /// </summary>
    private const int ValabilaMinute = 10;
    /// <summary>
    /// Upper bound on operations in one batch, checked before any transaction starts.
    /// </summary>
    private const int MaxPeLot = 20000;
    /// <summary>
    /// Upper bound on points, counted as x/y pairs, in one polyline or hatch ring.
    /// </summary>
    private const int MaxPuncte = 20000;
    /// <summary>
    /// Only the first this many operation errors are returned; later failures are still skipped but
    /// not listed.
    /// </summary>
    private const int MaxErori = 20;
    /// <summary>
    /// Shared prefix of view names, filled region type names and text type names; Sterge finds a
    /// rebuild's views and subcategories by this prefix followed by the code and " - ".
    /// </summary>
    private const string Prefix = "DALTELOR-PDF ";

    /// <summary>
    /// Precedence is pregateste, then sterge, then a batch, so a request carrying both keys only
    /// prepares; a pregateste value that is not an object throws.
    /// </summary>
    public static string Executa(UIDocument uidoc, Dictionary<string, object> p)
    {
        if (p.TryGetValue("pregateste", out var pr))
            return Pregateste(uidoc.Document, pr as Dictionary<string, object>
                ?? throw new ArgumentException("`pregateste` nu e un obiect"));
        var sterge = JsonCititor.Text(p, "sterge");
        if (!string.IsNullOrWhiteSpace(sterge)) return Sterge(uidoc, sterge.Trim());
        return Lot(uidoc, p);
    }

    /// <summary>
    /// A proposal and its run are tied to the open document through this path|title string,
    /// compared on every batch.
    /// </summary>
    private static string IdDocument(Document doc) => doc.PathName + "|" + doc.Title;

    // ---------- propunere: grila de valabilitate ----------

    private sealed class Propunere
    {
        /// <summary>
        /// Pana is the UTC expiry; Document holds the IdDocument string of the project the proposal
        /// was made for.
        /// </summary>
        public string Cod = "", Titlu = "";
        public string? Document;
        public int Scara;
        public DateTime Pana;
    }

    // Propuneri de refacere (cod propunere → refacere + scara) și refaceri în
    // curs (cod → stiluri create + loturile îndeplinite + elementele).
    private static readonly Dictionary<string, Propunere> _propuneri = [];
    /// <summary>
    /// Runs are keyed by rebuild code, not proposal id, so a new proposal for the same code
    /// replaces the earlier run when its first batch arrives.
    /// </summary>
    private static readonly Dictionary<string, Rulare> _rulari = [];

    /// <summary>
    /// Stiluri maps the category id sent in the JSON to a projection GraphicsStyle id; Facute holds
    /// committed batch numbers; Create gathers element ids from all batches for Sterge; Loturi is
    /// the announced batch total, 0 while unknown.
    /// </summary>
    private sealed class Rulare
    {
        public string Cod = "", Propunere = "", Titlu = "";
        public string? Document;
        public int Scara, Loturi;
        public ElementId Vedere = ElementId.InvalidElementId;
        public readonly Dictionary<int, ElementId> Stiluri = [];
        public readonly HashSet<int> Facute = [];
        public readonly List<ElementId> Create = [];
    }

    // Numele vederii de desen: prefix + cod + titlu, fără caracterele
    // interzise de Revit, tăiat la 120 de caractere.
    private static string NumeVedere(string cod, string titlu)
    {
        // Example: code "R-1" and title "A|B" give "DALTELOR-PDF R-1 - A-B"; names longer than 120
        // characters are cut without a marker.
        var n = Curat(Prefix + cod + " - " + titlu);
        return n.Length <= 120 ? n : n[..120];
    }

    /// <summary>
    /// Each listed character and each control character becomes '-', then surrounding whitespace is
    /// trimmed.
    /// </summary>
    private static string Curat(string s) =>
        new string(s.Select(ch => "{}[]|;<>?`~:\\".IndexOf(ch) >= 0 || char.IsControl(ch) ? '-' : ch).ToArray()).Trim();

    private sealed class Context
    {
        /// <summary>
        /// Per-batch state: Regiuni caches color → filled region type id, Texte caches text type
        /// name → type id, and Plin and Invizibil start null and are filled on first use with ??=,
        /// where InvalidElementId means looked up but not found.
        /// </summary>
        public readonly Document Doc;
        public readonly View Vedere;
        public readonly int Scara;
        public readonly double Tol;
        public readonly Dictionary<string, ElementId> Regiuni = [], Texte = [];
        public ElementId Plin = null!, Invizibil = null!;

        public Context(Document doc, View v, int scara)
        {
            // A scale of 0 or less falls back to 1:100 for text height.
            Doc = doc; Vedere = v; Scara = scara > 0 ? scara : 100;
            // Tolerance is 1% above Revit's short curve tolerance, and filters keep a point only
            // when strictly farther than it, so segments at the limit are dropped as well.
            Tol = doc.Application.ShortCurveTolerance * 1.01;
        }
    }

    // Metri → picioare (unitatea internă Revit).
    private static double Ft(double m) => m / 0.3048;

    // Puncte [x, y, x, y,…] în metri.
    private static XYZ Punct(List<object> p, int i) =>
        new(Ft(Convert.ToDouble(p[i], System.Globalization.CultureInfo.InvariantCulture)),
            Ft(Convert.ToDouble(p[i + 1], System.Globalization.CultureInfo.InvariantCulture)),
            0);

    /// <summary>
    /// Converts a flat list of numbers to points in feet with z = 0.
    /// </summary>
    private static List<XYZ> Puncte(object? v)
    {
        // Rejects anything that is not a list, an odd count, a single number or more than
        // MaxPuncte points; for example 40002 numbers are 20001 points and fail.
        if (v is not List<object> p || p.Count < 2 || p.Count % 2 != 0 || p.Count / 2 > MaxPuncte)
            throw new ArgumentException("puncte greșite");
        var pts = new List<XYZ>(p.Count / 2);
        for (var i = 0; i < p.Count; i += 2)
        {
            // Each coordinate must already be a double; any other entry type fails the whole list.
            if (p[i] is not double || p[i + 1] is not double)
                throw new ArgumentException("coordonate nenumerice");
            pts.Add(Punct(p, i));
        }
        return pts;
    }

    // Scoate punctele aproape identice cu precedentul (și, la figura
    // închisă, cele repetate la final): Revit refuză linii sub toleranță.
    private static List<XYZ> FaraScurte(List<XYZ> pts, double tol, bool inchis)
    {
        // Distance is measured to the last kept point, not the last input point: with tol 0.01,
        // (0,0), (0.005,0), (1,0) keep (0,0) and (1,0).
        var r = new List<XYZ>(pts.Count);
        foreach (var b in pts)
            if (r.Count == 0 || r[^1].DistanceTo(b) > tol) r.Add(b);
        if (inchis)
            while (r.Count > 2 && r[^1].DistanceTo(r[0]) <= tol) r.RemoveAt(r.Count - 1);
        return r;
    }

    // Scoate din figura închisă vârfurile coliniare cu vecinii și pe cele
    // unde conturul se întoarce pe sine.
    private static List<XYZ> Inel(List<XYZ> pts, double tol)
    {
        // Passes repeat until one removes nothing, because dropping a vertex can make its
        // neighbours collinear; the list is changed in place and also returned.
        var refacut = true;
        while (refacut && pts.Count >= 3)
        {
            refacut = false;
            for (var i = 0; i < pts.Count && pts.Count >= 3; i++)
            {
                // Neighbours wrap around, so the first vertex is tested against the last.
                var a = pts[(i + pts.Count - 1) % pts.Count];
                var b = pts[i];
                var c = pts[(i + 1) % pts.Count];
                var u = b - a;
                var v = c - b;
                // Produsul vectorial între u și v: zero și la drept, și la întors.
                var sin = u.X * v.Y - u.Y * v.X;
                var max = Math.Max(u.GetLength(), v.GetLength());
                // The cross product equals |u|·|v|·sinθ, so comparing it with tol times the longer
                // edge scales the test to edge length; u = (1,0), v = (-1,0) is a reversal with
                // cross product 0 and a equal to c, and the vertex is removed.
                if (Math.Abs(sin) <= tol * max || a.DistanceTo(c) <= tol)
                {
                    pts.RemoveAt(i);
                    refacut = true;
                    // The index steps back so the vertex that slid into position i is tested in
                    // the same pass.
                    i--;
                }
            }
        }
        return pts;
    }

    /// <summary>
    /// Shortens a Revit exception message: cuts at ", that means" when it is not at the start,
    /// flattens line breaks and caps at 200 characters plus an ellipsis.
    /// </summary>
    private static string Scurt(string m)
    {
        var i = m.IndexOf(", that means", StringComparison.Ordinal);
        if (i > 0) m = m[..i];
        m = m.Replace("\r", " ").Replace("\n", " ");
        return m.Length <= 200 ? m : m[..200] + "…";
    }

    // Desenează o operație; întoarce elementele create.
    private static List<ElementId> Deseneaza(Context c, Rulare r, Dictionary<string, object> o)
    {
        var tip = JsonCititor.Text(o, "t");
        var cat = JsonCititor.Intreg(o, "c");
        // An operation whose category id was not registered by a categories list fails with its
        // own error and the batch goes on.
        if (cat == null || !r.Stiluri.TryGetValue(cat.Value, out var stil))
            throw new ArgumentException("categoria " + (cat?.ToString() ?? "?") + " nu există");
        o.TryGetValue("p", out var pv);
        var ies = new List<ElementId>();

        switch (tip)
        {
            case "l":  // linie deschisă
            case "p":  // polilinie: închisă dacă z=1
                // "l" is always open; "p" is closed only when z equals 1.
                var inchis = tip == "p" && JsonCititor.Intreg(o, "z") == 1;
                var pts = FaraScurte(Puncte(pv), c.Tol, inchis);
                if (pts.Count < 2)
                    throw new ArgumentException("linie prea scurtă pentru Revit");
                // Figura închisă fără punctul repetat: se desenează și
                // muchia de la ultimul punct la primul.
                var nseg = inchis && pts.Count > 2 ? pts.Count : pts.Count - 1;
                for (var i = 0; i < nseg; i++)
                    ies.Add(Curba(c, Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]), stil));
                break;
            case "o":  // cerc: centru, rază în metri
                if (pv is not List<object> cer || cer.Count != 3 || cer[2] is not double r0 || r0 <= 0)
                    throw new ArgumentException("cerc greșit");
                var centru = Punct(cer, 0);
                var raza = Ft(r0);
                // The diameter must exceed the tolerance; a smaller circle is an operation error.
                if (raza * 2 <= c.Tol)
                    throw new ArgumentException("cerc prea mic pentru Revit");
                try
                {
                    // Full circle in the XY plane from angle 0 to 2π.
                    ies.Add(Curba(c, Arc.Create(centru, raza, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY), stil));
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // Revit refuză cercul întreg: două semicercuri.
                    ies.Add(Curba(c, Arc.Create(centru, raza, 0, Math.PI, XYZ.BasisX, XYZ.BasisY), stil));
                    ies.Add(Curba(c, Arc.Create(centru, raza, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY), stil));
                }
                break;
            case "h":  // hașură: regiune plină
                ies.Add(Regiune(c, o));
                break;
            case "x":  // text
                ies.Add(Text(c, o, pv));
                break;
            default:
                throw new ArgumentException("tip necunoscut „" + tip + "”");
        }
        return ies;
    }

    private static ElementId Curba(Context c, Curve curba, ElementId stil)
    {
        // The curve is placed in the rebuild's drafting view, then given the style mapped from the
        // operation's category.
        var d = c.Doc.Create.NewDetailCurve(c.Vedere, curba);
        d.LineStyle = c.Doc.GetElement(stil);
        return d.Id;
    }

    // Hașura: regiune plină cu marginea în stilul „Invisible Lines".
    // Inelele prea mici se sar; conturul exterior prea mic e eroare.
    // Dacă Revit refuză golurile, rămâne doar conturul exterior.
    private static ElementId Regiune(Context c, Dictionary<string, object> o)
    {
        // At least one and at most 500 rings; the first is the outer contour and the rest are
        // holes.
        if (!o.TryGetValue("r", out var rv) || rv is not List<object> inele
            || inele.Count == 0 || inele.Count > 500)
            throw new ArgumentException("hașura n-are inele");
        var contur = new List<CurveLoop>();
        for (var i = 0; i < inele.Count; i++)
        {
            // Each ring is treated as closed: near-duplicate points go first, then collinear
            // vertices and spikes.
            var pts = Inel(FaraScurte(Puncte(inele[i]), c.Tol, true), c.Tol);
            if (pts.Count < 3)
            {
                if (i == 0) throw new ArgumentException("conturul hașurii e prea mic pentru Revit");
                continue;
            }
            var cl = new CurveLoop();
            for (var j = 0; j < pts.Count; j++)
                cl.Append(Line.CreateBound(pts[j], pts[(j + 1) % pts.Count]));
            contur.Add(cl);
        }
        var tip = TipRegiune(c, JsonCititor.Text(o, "col"));
        FilledRegion r;
        try
        {
            // The fallback to the outer contour only applies with more than one loop; with a
            // single loop either exception passes up and becomes an operation error.
            r = FilledRegion.Create(c.Doc, tip, c.Vedere.Id, contur);
        }
        catch (Exc.ApplicationException) when (contur.Count > 1)
        {
            r = FilledRegion.Create(c.Doc, tip, c.Vedere.Id, [contur[0]]);
        }
        catch (Exc.ArgumentException) when (contur.Count > 1)
        {
            r = FilledRegion.Create(c.Doc, tip, c.Vedere.Id, [contur[0]]);
        }
        // Looked up once per batch; when the Invisible Lines style is missing the border keeps the
        // type's default, and a failure while setting it is ignored.
        c.Invizibil ??= Category.GetCategory(c.Doc, BuiltInCategory.OST_InvisibleLines)
            ?.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id ?? ElementId.InvalidElementId;
        if (c.Invizibil != ElementId.InvalidElementId)
            try { r.SetLineStyleId(c.Invizibil); } catch { }
        return r.Id;
    }

    private static ElementId TipRegiune(Context c, string? hex)
    {
        // Any value that is not 7 characters becomes black, and lowercasing lets "#FF0000" and
        // "#ff0000" share one type; a 7-character value without '#' keeps its own name but Culoare
        // paints it black.
        hex = string.IsNullOrEmpty(hex) || hex.Length != 7 ? "#000000" : hex.ToLowerInvariant();
        if (c.Regiuni.TryGetValue(hex, out var tip)) return tip;
        var nume = Prefix + hex;
        var toate = new FilteredElementCollector(c.Doc).OfClass(typeof(FilledRegionType))
            .Cast<FilledRegionType>().ToList();
        // A type with the same name is reused from earlier batches or runs without changing its
        // settings, so each color is created once per project.
        var tipul = toate.FirstOrDefault(x => x.Name == nume);
        if (tipul == null)
        {
            // The new type is a duplicate of the first filled region type the collector returns.
            tipul = (FilledRegionType?)(toate.FirstOrDefault()
                ?? throw new InvalidOperationException("proiectul n-are niciun tip de regiune plină (Filled Region)")).Duplicate(nume);
            // The solid fill pattern is searched once per batch; InvalidElementId is stored when
            // the project has none.
            c.Plin ??= new FilteredElementCollector(c.Doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id
                ?? ElementId.InvalidElementId;
            tipul.ForegroundPatternId = c.Plin;
            tipul.ForegroundPatternColor = Culoare(hex);
            // No background pattern and no masking, so overlapping regions do not hide what lies
            // under them.
            tipul.BackgroundPatternId = ElementId.InvalidElementId;
            tipul.IsMasking = false;
        }
        c.Regiuni[hex] = tipul.Id;
        return tipul.Id;
    }

    // Text de adnotare: înălțimea în mm (implicit 2, între 0,5 și 200),
    // unghiul în grade; fiecare mărime+culoare își are tipul de text.
    private static ElementId Text(Context c, Dictionary<string, object> o, object? pv)
    {
        var s = JsonCititor.Text(o, "s");
        if (string.IsNullOrWhiteSpace(s)) throw new ArgumentException("text gol");
        if (pv is not List<object> p || p.Count != 2 || p[0] is not double || p[1] is not double)
            throw new ArgumentException("punctul textului");
        // Height defaults to 2 mm when missing, not a double or not positive, then is clamped: 0.3
        // becomes 0.5 and 250 becomes 200.
        var mm = o.TryGetValue("h", out var hv) && hv is double h0 && h0 > 0 ? h0 : 2.0;
        mm = Math.Max(0.5, Math.Min(mm, 200));
        // Degrees to radians: 90 gives π/2; a missing or non-double angle gives 0.
        var az = o.TryGetValue("a", out var av) && av is double a0 ? a0 * Math.PI / 180.0 : 0.0;
        var tipul = TipText(c, mm, JsonCititor.Text(o, "col"));
        // Paper height times scale gives model height: 2 mm at 1:100 is 0.2 m, about 0.656 ft.
        var inaltime = Ft(mm / 1000 * c.Scara);
        // The text direction rotated by +90°: at angle 0 this is (0,1), straight up.
        var dir = new XYZ(-Math.Sin(az), Math.Cos(az), 0);
        var opt = new TextNoteOptions(tipul)
        {
            HorizontalAlignment = HorizontalTextAlignment.Left,
            Rotation = az,
        };
        // Ridicat cu înălțimea scrisului la scară, perpendicular pe direcția textului.
        return TextNote.Create(c.Doc, c.Vedere.Id, Punct(p, 0) + dir * inaltime, s, opt).Id;
    }

    private static ElementId TipText(Context c, double mm, string? hex)
    {
        hex = string.IsNullOrEmpty(hex) || hex.Length != 7 ? "#000000" : hex.ToLowerInvariant();
        // Sizes are written with up to two decimals, so 2.5 mm black gives "DALTELOR-PDF 2.5 mm
        // #000000", and sizes equal to two decimals share a type.
        var nume = Prefix + mm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm " + hex;
        if (c.Texte.TryGetValue(nume, out var tip)) return tip;
        var toate = new FilteredElementCollector(c.Doc).OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>().ToList();
        var tipul = toate.FirstOrDefault(x => x.Name == nume);
        if (tipul == null)
        {
            // The new type duplicates the project's default text type, or the first text type when
            // there is no default.
            tipul = (TextNoteType)(c.Doc.GetElement(c.Doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType
                ?? toate.FirstOrDefault()
                ?? throw new InvalidOperationException("proiectul n-are niciun tip de text")).Duplicate(nume);
            // TEXT_SIZE is in feet: 2 mm / 304.8 ≈ 0.00656 ft.
            tipul.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(mm / 304.8);
            tipul.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);
            var cul = Culoare(hex);
            // The color is packed as red + green·256 + blue·65536: #ff0000 gives 255 and #0000ff
            // gives 16711680.
            tipul.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(cul.Red + cul.Green * 256 + cul.Blue * 65536);
        }
        c.Texte[nume] = tipul.Id;
        return tipul.Id;
    }

    // ---------- propunere ----------

    private static string Pregateste(Document doc, Dictionary<string, object> p)
    {
        // The code is required and must be 1 to 20 characters after trimming.
        var cod = JsonCititor.Text(p, "cod").Trim();
        if (cod.Length == 0 || cod.Length > 20)
            throw new ArgumentException("`pregateste` fara `cod` (R-...)");
        var titlu = JsonCititor.Text(p, "titlu").Trim();
        if (titlu.Length == 0) titlu = "planșa PDF";
        // Only the scale is stored; the element count and the number of layers are used only in
        // the returned text and the log.
        var scara = JsonCititor.Intreg(p, "scara") ?? 0;
        var elemente = JsonCititor.Intreg(p, "elemente") ?? 0;
        var straturi = p.TryGetValue("straturi", out var sv) ? sv as List<object> : null;
        var stiluri = straturi?.Count ?? 0;
        var vedere = NumeVedere(cod, titlu);
        var text = "Refac din PDF desenul „" + titlu + "”" + (scara > 0 ? " la 1:" + scara : "")
            + ": " + elemente + " elemente pe " + stiluri + " stiluri de linie " + Prefix + cod
            + ", într-o vedere de desen nouă „" + vedere + "”.";
        // The proposal id is "P" followed by the first seven hex digits of a new GUID.
        var id = "P" + Guid.NewGuid().ToString("N")[..7];
        lock (_propuneri)
        {
            // Expired proposals are removed only here, when a new one is made, or when a batch
            // consumes its own.
            foreach (var z in _propuneri.Where(z => z.Value.Pana < DateTime.UtcNow).Select(z => z.Key).ToList())
                _propuneri.Remove(z);
            _propuneri[id] = new Propunere
            {
                Cod = cod, Titlu = titlu, Scara = scara,
                Document = IdDocument(doc),
                Pana = DateTime.UtcNow.AddMinutes(ValabilaMinute),
            };
        }
        Jurnal.Scrie("desen_pdf: propunere " + id + " pentru " + cod + " (" + elemente + " elemente)");
        // Returns the proposal id, a readable summary, the future view name and the validity in
        // minutes.
        return new JsonScriitor().Obiect()
            .Text("propunere", id).Text("text_pentru_om", text)
            .Text("vedere", vedere).Intreg("valabila_minute", ValabilaMinute)
            .GataObiect().ToString();
    }

    // ---------- piesa (lot) ----------

    private static string Lot(UIDocument uidoc, Dictionary<string, object> d)
    {
        var doc = uidoc.Document;
        var cod = JsonCititor.Text(d, "cod").Trim();
        var prop = JsonCititor.Text(d, "propunere").Trim();
        var lot = JsonCititor.Intreg(d, "lot");
        // Code, proposal id, batch number and an operations list are all required.
        if (cod.Length == 0 || prop.Length == 0 || lot == null
            || !d.TryGetValue("operatii", out var ov) || ov is not List<object> ops)
            throw new ArgumentException("lotul are nevoie de `cod`, `propunere`, `lot` și `operatii`");
        if (ops.Count > MaxPeLot)
            throw new ArgumentException("cel mult " + MaxPeLot + " operații pe lot");
        Rulare r;
        lock (_rulari)
        {
            // An existing run is reused only for the same code and proposal id; any other proposal
            // id goes through validation and replaces the run stored under the code.
            if (!_rulari.TryGetValue(cod, out r!) || r.Propunere != prop)
            {
                // Propunere nouă: revalidare. Întâi consumarea (propunerea e
                // una singură), apoi potrivirea documentului.
                Propunere? pro;
                lock (_propuneri)
                {
                    if (!_propuneri.TryGetValue(prop, out pro) || pro.Pana < DateTime.UtcNow)
                        throw new InvalidOperationException("propunerea " + prop + " nu mai e valabilă (a expirat sau s-a folosit deja); refă analiza planșei");
                    if (pro.Cod != cod)
                        throw new InvalidOperationException("propunerea " + prop + " nu e a refacerii " + cod);
                    _propuneri.Remove(prop);
                }
                // The proposal is already consumed at this point, so a document mismatch means a
                // new proposal must be prepared.
                if (pro.Document != IdDocument(doc))
                    throw new InvalidOperationException("propunerea e pentru alt proiect decât cel deschis acum");
                r = new Rulare { Cod = cod, Propunere = prop, Titlu = pro.Titlu, Scara = pro.Scara, Document = pro.Document };
                _rulari[cod] = r;
                Jurnal.Scrie("desen_pdf: refacerea " + cod + " aprobată (" + prop + ")");
            }
        }
        // Checked on every batch, since the active document can change between batches of the same
        // run.
        if (r.Document != IdDocument(doc))
            throw new InvalidOperationException("refacerea " + cod + " e a altui proiect decât cel deschis acum");
        // Batch total and scale may come on any batch, and later values overwrite; a new scale
        // changes text height from then on but not the scale of an existing view.
        if (JsonCititor.Intreg(d, "loturi") is int loturi)
            r.Loturi = loturi;
        if (JsonCititor.Intreg(d, "scara") is int scara && scara > 0) r.Scara = scara;
        // Repetarea unei piese deja făcute (pierderea răspunsului la un
        // retry): nu mai atinge nimic.
        if (r.Facute.Contains(lot.Value))
            return new JsonScriitor().Obiect().Intreg("create", 0).Bool("deja", true)
                .Intreg("lot", lot.Value).Intreg("loturi_facute", r.Facute.Count).GataObiect().ToString();

        var sw = Stopwatch.StartNew();
        var erori = new List<string>();
        var create = 0;
        // A new preprocessor per batch; its errors feed the message when Revit rolls the batch
        // back.
        var pref = new Preprocesor();
        // The title shows lot + 1, so batch 0 appears as "lotul 1".
        using var t = new Transaction(doc, "Brivetro: desen din PDF " + cod + " (lotul " + (lot + 1)
            + (r.Loturi > 0 ? " din " + r.Loturi : "") + ")");
        var opt = t.GetFailureHandlingOptions();
        opt.SetFailuresPreprocessor(pref);
        t.SetFailureHandlingOptions(opt);
        t.Start();
        // View and subcategory creation run inside the transaction, so a rollback undoes them
        // together with the drawing.
        var vedere = Vederea(doc, r);
        if (d.TryGetValue("categorii", out var cv) && cv is List<object> cats)
            Stilurile(doc, r, cats);
        if (r.Stiluri.Count == 0)
        {
            // Fără categoriile primului lot operațiile n-au stil.
            t.RollBack();
            throw new InvalidOperationException("lipsesc categoriile (stilurile de linie): primul lot le aduce");
        }
        // A fresh context each batch clears the type caches, but TipRegiune and TipText still find
        // earlier types by name.
        var c = new Context(doc, vedere, r.Scara);
        for (var i = 0; i < ops.Count; i++)
        {
            // Each operation fails on its own: its message is kept, and curves it made before the
            // failure, such as the first segments of a polyline, stay in the batch.
            try
            {
                var o = ops[i] as Dictionary<string, object>
                    ?? throw new ArgumentException("nu e un obiect");
                var ies = Deseneaza(c, r, o);
                r.Create.AddRange(ies);
                // create counts successful operations, while r.Create counts element ids: a closed
                // four-point polyline adds 1 to one and 4 to the other.
                create++;
            }
            catch (Exception e)
            {
                if (erori.Count < MaxErori) erori.Add("operația " + i + ": " + Scurt(e.Message));
            }
        }
        var stare = t.Commit();
        if (stare != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit a refuzat lotul (" + stare + "): "
                + string.Join("; ", pref.Erori.Take(5)));
        // Piesa e socotită făcută doar după commit: un lot întors
        // n-a lăsat nimic, reluarea lui e sigură.
        r.Facute.Add(lot.Value);
        // Finished only when a total is known and the set of distinct committed batches reaches
        // it; repeated batches do not count twice.
        var gata = r.Loturi > 0 && r.Facute.Count >= r.Loturi;
        var ms = sw.ElapsedMilliseconds;
        Jurnal.Scrie("desen_pdf: " + cod + " lotul " + lot + ": " + create + " elemente în " + ms + " ms, "
            + erori.Count + " erori");
        if (gata)
        {
            // Desenul e gata: anunț și deschid vederea lui.
            Bulina.Anunta("Am refăcut desenul din PDF: " + r.Create.Count + " elemente în vederea „"
                + NumeVedere(cod, r.Titlu) + "”.");
            // Failures while switching to the view are ignored, so a finished batch still returns
            // its result.
            try { if (doc.GetElement(r.Vedere) is View v) uidoc.RequestViewChange(v); } catch { }
        }
        // The answer lists this batch's count, the number of batches done, whether the drawing is
        // finished, the time, the view name and the kept errors.
        var o2 = new JsonScriitor().Obiect().Intreg("create", create).Intreg("lot", lot.Value)
            .Intreg("loturi_facute", r.Facute.Count).Bool("gata", gata).Intreg("ms", ms)
            .Text("vedere", NumeVedere(cod, r.Titlu)).Cheie("erori").Lista();
        foreach (var e in erori) o2.Text(e);
        return o2.GataLista().GataObiect().ToString();
    }

    // Vederea de desen a refacerii: refolosită dacă există (după id sau
    // după nume); altfel nouă, numită după cod+titlu sau, la coliziune,
    // cu ora creării.
    private static ViewDrafting Vederea(Document doc, Rulare r)
    {
        // The view stored in the run is reused while it still exists.
        if (doc.GetElement(r.Vedere) is ViewDrafting existenta && existenta.IsValidObject)
            return existenta;
        var nume = NumeVedere(r.Cod, r.Titlu);
        // Otherwise a non-template drafting view with the expected name is reused, so a new run
        // with the same code and title draws into the earlier view.
        var gata = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting))
            .Cast<ViewDrafting>().FirstOrDefault(x => !x.IsTemplate && x.Name == nume);
        if (gata == null)
        {
            var tip = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting)
                ?? throw new InvalidOperationException("proiectul n-are niciun tip de vedere de desen (Drafting View)");
            gata = ViewDrafting.Create(doc, tip.Id);
            // When the name is refused, the local time as HHmmss is appended; later batches find
            // the view by its stored id.
            try { gata.Name = nume; }
            catch { gata.Name = nume + " " + DateTime.Now.ToString("HHmmss"); }
            // The view scale is clamped to 1..24000.
            if (r.Scara > 0) gata.Scale = Math.Max(1, Math.Min(r.Scara, 24000));
        }
        r.Vedere = gata.Id;
        return gata;
    }

    // Subcategoriile de linie ale refacerii: cele cu același nume se
    // refolosesc, restul se creează cu culoarea, grosimea și tiparul lor.
    private static void Stilurile(Document doc, Rulare r, List<object> cats)
    {
        var linii = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        var existente = new Dictionary<string, Category>(StringComparer.Ordinal);
        // Existing subcategories of Lines are indexed by exact, case-sensitive name.
        foreach (Category sc in linii.SubCategories) existente[sc.Name] = sc;
        ElementId? intrerupta = null;
        foreach (var o in cats)
        {
            // Entries that are not objects, or lack an id or a non-empty cleaned name, are skipped
            // without an error.
            if (o is not Dictionary<string, object> ce) continue;
            var id = JsonCititor.Intreg(ce, "id");
            var strat = Curat(JsonCititor.Text(ce, "strat"));
            if (id == null || strat.Length == 0) continue;
            if (strat.Length > 200) strat = strat[..200];
            // An existing subcategory is reused as is: its color, weight and pattern are not
            // updated.
            if (!existente.TryGetValue(strat, out var cat))
            {
                cat = doc.Settings.Categories.NewSubcategory(linii, strat);
                existente[strat] = cat;
                cat.LineColor = Culoare(JsonCititor.Text(ce, "culoare"));
                // A missing or non-double thickness becomes 0, which Grosime maps to weight 1.
                var mm = ce.TryGetValue("grosime_mm", out var gv) && gv is double g ? g : 0d;
                cat.SetLineWeight(Grosime(mm), GraphicsStyleType.Projection);
                // Linie întreruptă: tiparul întrerupt al proiectului, dacă există.
                if (JsonCititor.Bool(ce, "intrerupta") == true)
                {
                    // The dashed pattern is looked up at most once per call and only when a dashed
                    // layer appears.
                    intrerupta ??= Intrerupta(doc);
                    if (intrerupta != ElementId.InvalidElementId)
                        cat.SetLinePatternId(intrerupta, GraphicsStyleType.Projection);
                }
            }
            // Duplicate ids in the list map to the last entry's style.
            r.Stiluri[id.Value] = cat.GetGraphicsStyle(GraphicsStyleType.Projection).Id;
        }
    }

    // Grosimea în mm → indexul grosimii de linie Revit (1-10): primul prag
    // (cu 15% toleranță) care nu e mai subțire decât sursa.
    private static int Grosime(double mm)
    {
        // Zero or negative thickness gives weight 1.
        if (mm <= 0) return 1;
        double[] praguri = [0.1, 0.18, 0.25, 0.35, 0.5, 0.7, 1, 1.4, 2];
        for (var i = 0; i < praguri.Length; i++)
            if (mm <= praguri[i] * 1.15) return i + 1;
        return praguri.Length + 1;
    }

    // Tiparul întrerupt al proiectului: „Dash"; altfel unul care conține
    // „Dash" sau „Hidden"; niciunul → InvalidElementId (stilul rămâne plin).
    private static ElementId Intrerupta(Document doc)
    {
        var pattern = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))
            .Cast<LinePatternElement>().ToList();
        // Exact "Dash" is preferred, then any name containing "Dash", then "Hidden", both
        // case-insensitive.
        var bun = pattern.FirstOrDefault(x => x.Name == "Dash")
            ?? pattern.FirstOrDefault(x => x.Name.IndexOf("Dash", StringComparison.OrdinalIgnoreCase) >= 0)
            ?? pattern.FirstOrDefault(x => x.Name.IndexOf("Hidden", StringComparison.OrdinalIgnoreCase) >= 0);
        return bun?.Id ?? ElementId.InvalidElementId;
    }

    private static Color Culoare(string? hex)
    {
        // Only "#" plus six hex digits is parsed: "#1a2b3c" gives red 26, green 43, blue 60;
        // anything else gives black.
        if (!string.IsNullOrEmpty(hex) && hex!.Length == 7 && hex[0] == '#'
            && int.TryParse(hex[1..], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
            return new Color((byte)((n >> 16) & 255), (byte)((n >> 8) & 255), (byte)(n & 255));
        return new Color(0, 0, 0); // negru
    }

    // ---------- ștergerea refacerii ----------

    // Vederile, elementele și subcategoriile refacerii se șterg.
    private static string Sterge(UIDocument uidoc, string cod)
    {
        var doc = uidoc.Document;
        // Codes longer than 20 characters are refused, matching the limit in Pregateste.
        if (cod.Length > 20) throw new ArgumentException("`sterge` = codul refacerii (R-...)");
        Rulare? r;
        // Without a stored run, only views and subcategories found by name are removed, and no
        // separate elements.
        lock (_rulari) _rulari.TryGetValue(cod, out r);
        var inceput = Prefix + cod + " - ";
        var vederi = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
            .Where(v => !v.IsTemplate && (v.Id == r?.Vedere
                || v.Name.StartsWith(inceput, StringComparison.Ordinal))).ToList();
        var cate = 0;
        foreach (var v in vederi)
            cate += new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().GetElementCount();
        var stiluri = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines)
            .SubCategories.Cast<Category>()
            .Where(c => c.Name.StartsWith(inceput, StringComparison.Ordinal))
            .Select(c => c.Id).ToList();
        // Vederile de șters nu pot rămâne deschise.
        Inchide(uidoc, vederi);
        // Elementele din vederile șterse pier cu ele; restul se șterg aparte.
        var departe = (r?.Create ?? []).Where(id =>
        {
            var e = doc.GetElement(id);
            // Only elements that still exist and belong to a view not being deleted are removed
            // one by one.
            return e != null && !vederi.Any(v => v.Id == e.OwnerViewId);
        }).ToList();
        if (vederi.Count + stiluri.Count + departe.Count > 0)
        {
            using var t = new Transaction(doc, "Brivetro: șterge desenul din PDF " + cod);
            var opt = t.GetFailureHandlingOptions();
            opt.SetFailuresPreprocessor(new Preprocesor());
            t.SetFailureHandlingOptions(opt);
            t.Start();
            // Separate elements go first, then the views with their contents, then the
            // subcategories.
            if (departe.Count > 0) doc.Delete(departe);
            foreach (var v in vederi) doc.Delete(v.Id);
            foreach (var id in stiluri)
            {
                // A subcategory that cannot be deleted is skipped without failing the transaction.
                try { doc.Delete(id); } catch { }
            }
            if (t.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit n-a putut șterge desenul din PDF " + cod);
        }
        // The run is forgotten even when there was nothing to delete.
        lock (_rulari) _rulari.Remove(cod);
        // Counts curves whose style name and drafting views whose name still carry the prefix, so
        // the caller can see what was left.
        var ramase = new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Cast<CurveElement>()
            .Count(x => x.LineStyle is GraphicsStyle s && s.Name.StartsWith(inceput, StringComparison.Ordinal))
            + new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
            .Count(v => v.Name.StartsWith(inceput, StringComparison.Ordinal));
        var sterse = cate + departe.Count;
        Jurnal.Scrie("desen_pdf: " + cod + " șters: " + vederi.Count + " vederi, " + sterse
            + " elemente, " + stiluri.Count + " stiluri");
        if (sterse > 0) Bulina.Anunta("Am șters desenul din PDF " + cod + ": " + sterse + " elemente.");
        return new JsonScriitor().Obiect()
            .Intreg("sterse", sterse).Intreg("vederi_sterse", vederi.Count)
            .Intreg("stiluri_sterse", stiluri.Count).Intreg("ramase", ramase)
            .GataObiect().ToString();
    }

    /// <summary>
    /// When the active view is about to be deleted, switches first to another open view outside the
    /// set, else the first non-template plan view, else any printable non-template view; then
    /// closes open windows of the set.
    /// </summary>
    private static void Inchide(UIDocument uidoc, List<ViewDrafting> vederi)
    {
        if (vederi.Count == 0) return;
        var ale = new HashSet<ElementId>(vederi.Select(v => v.Id));
        if (ale.Contains(uidoc.ActiveView.Id))
        {
            var tinta = uidoc.GetOpenUIViews().Select(u => u.ViewId)
                .FirstOrDefault(id => !ale.Contains(id));
            var ies = tinta != null
                ? uidoc.Document.GetElement(tinta) as View
                : new FilteredElementCollector(uidoc.Document).OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>().FirstOrDefault(v => !v.IsTemplate)
                  ?? new FilteredElementCollector(uidoc.Document).OfClass(typeof(View))
                    .Cast<View>().FirstOrDefault(v => !v.IsTemplate && !ale.Contains(v.Id) && v.CanBePrinted);
            // Throws when the project has no other view to switch to, before anything is deleted.
            uidoc.ActiveView = ies
                ?? throw new InvalidOperationException("nu pot ieși din vederea refacerii (nicio altă vedere în proiect)");
        }
        foreach (var u in uidoc.GetOpenUIViews().Where(u => ale.Contains(u.ViewId)).ToList())
        {
            // A window that refuses to close is skipped.
            try { u.Close(); } catch { }
        }
    }

    // Avertismentele se șterg; erorile se adună și întorc tranzacția.
    private sealed class Preprocesor : IFailuresPreprocessor
    {
        /// <summary>
        /// Errors accumulate over every call during one transaction.
        /// </summary>
        public readonly List<string> Erori = [];

        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            foreach (var m in a.GetFailureMessages())
            {
                // Warnings are deleted; every other severity is recorded with its description.
                if (m.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(m);
                else Erori.Add(m.GetDescriptionText());
            }
            // Rollback is requested once any error has been recorded, including errors from an
            // earlier call in the same transaction.
            return Erori.Count > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
