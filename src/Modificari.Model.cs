using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

/// <summary>
/// Modificări parametrice în model: pereți pe contur sau în lanț, goluri în plăci, scări după formă,
/// acoperișuri în ape (cu frontoane, streașină și pantă) și modificarea acoperișurilor existente.
/// Fiecare operație se descrie întâi, apoi se aplică; observațiile ajung în `Atentie`.
/// </summary>
internal static partial class Modificari
{
    /// <summary>Placa nivelului dat care conține în plan punctul cerut.</summary>
    private static Floor? PlacaSub(Document doc, Level niv, XYZ q)
    {
        // Only the floor's bounding box is tested, in plan, with Z ignored. A point inside the box
        // but outside a non-rectangular slab outline still matches. Where boxes overlap, the first
        // floor the collector returns wins.
        foreach (var fl in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(f => f.LevelId == niv.Id))
        {
            var bb = fl.get_BoundingBox(null);
            if (bb != null && q.X >= bb.Min.X && q.X <= bb.Max.X && q.Y >= bb.Min.Y && q.Y <= bb.Max.Y) return fl;
        }
        // Returns null when no floor on the level has a box containing the point; the caller turns
        // that into an error.
        return null;
    }

    // ----------------------------------------------------------- MODEL -----------------------------

    private static void DescrieModel(Document doc, List<Comenzi.Etaj> etaje, Op o)
    {
        // Validates the request and writes `o.Descriede` text only; it creates nothing. Points are
        // read at height 0 because only their count enters the text.
        var p = o.P;
        switch (o.Tip)
        {
            case "pereti":
            {
                var niv = Etaj(doc, etaje, p);
                var pts = PunctePlan(p, "puncte", 0);
                // With no `inchis` flag, three or more points form a closed contour and two form
                // an open chain.
                bool inchis = JsonCititor.Bool(p, "inchis") ?? pts.Count >= 3;
                // The default alignment is interior for a closed contour and the axis for a chain.
                // AplicaModel repeats the same defaults, so the text matches what gets built.
                string aliniere = (T(p, "aliniere") ?? (inchis ? "interior" : "ax")).ToLowerInvariant();
                if (!new[] { "interior", "exterior", "ax", "stanga", "dreapta" }.Contains(aliniere))
                    throw new ArgumentException("`aliniere` = interior, exterior, ax, stanga sau dreapta");
                // Interior and exterior only have a meaning once the contour is closed and has a
                // winding, which AplicaModel reads from ArieSemn.
                if ((aliniere == "interior" || aliniere == "exterior") && !inchis)
                    throw new ArgumentException("`aliniere` interior/exterior merge doar pe contur închis");
                // A closed contour gets one wall per point, since the last point links back to the
                // first. A chain gets one fewer. For example, 4 points give 4 walls closed or 3
                // walls open.
                int n = inchis ? pts.Count : pts.Count - 1;
                o.Descriere = $"{n} {(n == 1 ? "perete nou" : "pereți noi")}{(inchis ? " pe un contur închis" : " în lanț")} ({aliniere})" +
                    (D(p, "grosime") is double gr ? $", grosime {Nr(gr)} m" : "") +
                    (D(p, "inaltime") is double h ? $", înălțime {Nr(h)} m" : "") + $", nivelul „{niv.Name}”";
                break;
            }
            case "gol_placa":
            {
                var niv = Etaj(doc, etaje, p);
                // This check is required because AplicaModel reads `p["punct_in_placa"]` with `!`
                // whenever no `guid` is given.
                if (T(p, "guid") == null && !p.ContainsKey("punct_in_placa"))
                    throw new ArgumentException("dă `guid` (placa) sau `punct_in_placa`");
                var pts = PunctePlan(p, "puncte", 0);
                if (pts.Count < 3) throw new ArgumentException("golul are nevoie de cel puțin 3 puncte");
                o.Descriere = $"Gol în placa nivelului „{niv.Name}”, pe un contur de {pts.Count} puncte";
                break;
            }
            case "scara_forma":
            {
                var pts = PunctePlan(p, "puncte", 0);
                // Two points give a straight run, three an L and four a U; any other count is
                // rejected.
                if (pts.Count < 2 || pts.Count > 4)
                    throw new ArgumentException("`puncte` = 2 (dreaptă), 3 (în L) sau 4 (în U) puncte pe linia de urcare");
                var de = Etaj(doc, etaje, p);
                // AplicaModel relies on this check having passed, since there it dereferences the
                // level above with `!`.
                var la = NivelulDeSus(etaje, de)
                    ?? throw new ArgumentException($"nivelul „{de.Name}” n-are niciun nivel deasupra: scara n-are unde urca");
                string form = pts.Count == 2 ? "dreaptă" : pts.Count == 3 ? "în L" : "în U";
                o.Descriere = $"Scară {form} de pe „{de.Name}” pe „{la.Nume}”" +
                    (D(p, "latime") is double w ? $", lățimea rampei {Nr(w)} m" : "") +
                    (pts.Count > 2 ? ", cu podest" : "") + "; treptele le calculează Revit din tipul scării";
                break;
            }
            case "acoperis_pante":
            {
                var niv = Etaj(doc, etaje, p);
                var pts = PunctePlan(p, "puncte", 0);
                if (pts.Count < 3) throw new ArgumentException("conturul acoperișului are nevoie de cel puțin 3 puncte");
                // The defaults shown (30°, 0.5 m, 0 m) are the same ones AplicaModel and Pante use
                // for a new roof.
                o.Descriere = $"Acoperiș în ape pe un contur de {pts.Count} puncte, panta {Nr(D(p, "panta_grade") ?? 30)}°, " +
                    $"streașina {Nr(D(p, "streasina") ?? 0.5)} m, la {Nr(D(p, "nivel") ?? 0)} m peste nivelul „{niv.Name}”" +
                    (p.ContainsKey("frontoane") ? ", cu frontoane" : "") + (p.ContainsKey("goluri") ? ", cu curte interioară" : "");
                break;
            }
            case "acoperis_modifica":
            {
                // The roof is resolved while describing, so `o.Guid` already names it. Only the
                // requested changes are listed; if none are given, nothing follows the colon.
                var r = AcoperisCerut(doc, etaje, p);
                o.Guid = r.UniqueId;
                o.Descriere = $"Acoperișul „{r.Name}”: " + string.Join(", ", new[] {
                    D(p, "panta_grade") is double pa ? "panta " + Nr(pa) + "°" : (string?)null,
                    p.ContainsKey("frontoane") ? "frontoane" : null, p.ContainsKey("laturi") ? "laturi" : null }.Where(x => x != null));
                break;
            }
        }
    }

    /// <summary>Acoperișul dintr-un nivel: după `guid` sau SINGUR pe nivelul dat.</summary>
    private static FootPrintRoof AcoperisCerut(Document doc, List<Comenzi.Etaj> etaje, Dictionary<string, object?> p)
    {
        // A `guid` takes priority over the level. If it names an element that is not a footprint
        // roof, the call fails instead of searching the level.
        if (T(p, "guid") is not null)
            return Element(doc, p, "guid") as FootPrintRoof ?? throw new ArgumentException("elementul nu e un acoperiș în ape (pe contur)");
        var niv = Etaj(doc, etaje, p);
        var rs = new FilteredElementCollector(doc).OfClass(typeof(FootPrintRoof)).Cast<FootPrintRoof>()
            .Where(x => x.LevelId == niv.Id).ToList();
        // Zero roofs or more than one both fail, so the level lookup only succeeds when exactly
        // one footprint roof sits on it.
        if (rs.Count == 0) throw new ArgumentException($"nivelul „{niv.Name}” n-are acoperiș în ape");
        if (rs.Count > 1) throw new ArgumentException($"nivelul „{niv.Name}” are {rs.Count} acoperișuri: dă `guid`");
        return rs[0];
    }

    // ----------------------------------------------------------- aplicare --------------------------

    private static void AplicaModel(Document doc, List<Comenzi.Etaj> etaje, Op o)
    {
        // Reads the same keys as DescrieModel. Notes gathered in `atentie` are joined into
        // `o.Atentie` at the end instead of stopping the operation.
        var p = o.P;
        var atentie = new List<string>();
        switch (o.Tip)
        {
            case "pereti":
            {
                var niv = Etaj(doc, etaje, p);
                // Points get the level's elevation as Z, so the wall base lines lie on the level.
                var pts = PunctePlan(p, "puncte", niv.Elevation);
                bool inchis = JsonCititor.Bool(p, "inchis") ?? pts.Count >= 3;
                string aliniere = (T(p, "aliniere") ?? (inchis ? "interior" : "ax")).ToLowerInvariant();
                WallType tip;
                // Wall type priority: an exact thickness through TipPereteExact (its error becomes
                // a note), then a type named by `compozit` matched case-insensitively, then the
                // document's default wall type.
                if (D(p, "grosime") is double gr)
                {
                    tip = TipPereteExact(doc, gr, out var eroare); if (eroare != null) atentie.Add(eroare);
                }
                else
                    tip = T(p, "compozit") is { } comp
                        ? new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                            .FirstOrDefault(t => string.Equals(t.Name, comp, StringComparison.OrdinalIgnoreCase))
                          ?? throw new InvalidOperationException($"nu există tipul de perete „{comp}”")
                        : (WallType)doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.WallType));
                // `material` is not applied here; it only produces a note.
                if (T(p, "material") != null) atentie.Add("materialul se schimbă cu `material` pe pereții făcuți (aici e materialul tipului)");
                // Half the type width is how far the wall axis must move for a wall face to sit on
                // the given line.
                double li = tip.Width / 2;
                // For a closed contour with negative ArieSemn the sign flips. This keeps interior
                // and exterior tied to the contour's winding instead of to a fixed side.
                double ori = inchis && ArieSemn(pts) < 0 ? -1 : 1;
                // Worked example with a type width of 1 ft, so li = 0.5: interior on a
                // positive-area contour gives off = -0.5 and on a negative one +0.5. Left gives
                // -0.5, right +0.5 and the axis 0. Decaleaza then shifts the line by `off`.
                double off = aliniere == "interior" ? -ori * li : aliniere == "exterior" ? ori * li : aliniere == "stanga" ? -li : aliniere == "dreapta" ? li : 0;
                var linie = Decaleaza(pts, inchis, off);
                // The height defaults to 3 m and is converted to internal feet by Ft.
                double inaltime = Ft(D(p, "inaltime") ?? 3);
                int n = inchis ? linie.Count : linie.Count - 1;
                for (int i = 0; i < n; i++)
                {
                    // The modulo wraps the last segment of a closed contour back to the first
                    // point.
                    var a = linie[i]; var b = linie[(i + 1) % linie.Count];
                    // Segments shorter than 5 cm after offsetting, such as those from repeated
                    // points, are skipped rather than turned into walls.
                    if (a.DistanceTo(b) < Ft(0.05)) continue;
                    // The arguments are base offset 0, not flipped and not structural.
                    var w = Wall.Create(doc, Line.CreateBound(a, b), tip.Id, niv.Id, inaltime, 0, false, false);
                    // `o.Guid` keeps the first wall created. If every segment was skipped, it
                    // stays unset.
                    o.Guid ??= w.UniqueId;
                }
                if (D(p, "inaltime") == null) atentie.Add("Înălțimea nedată: 3 m.");
                break;
            }
            case "gol_placa":
            {
                var niv = Etaj(doc, etaje, p);
                // A `guid` that names something other than a floor casts to null and ends in the
                // error below, just like a point with no floor under it.
                Floor? placa = T(p, "guid") != null
                    ? Element(doc, p, "guid") as Floor
                    : PlacaSub(doc, niv, Punct(p["punct_in_placa"]!, 0));
                if (placa == null) throw new InvalidOperationException("nu găsesc placa în care să fac golul");
                var pts = PunctePlan(p, "puncte", niv.Elevation);
                var ca = new CurveArray();
                // The modulo adds the closing edge from the last point back to the first, so the
                // profile is a closed loop.
                for (int i = 0; i < pts.Count; i++) ca.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                var go = doc.Create.NewOpening(placa, ca, true);
                o.Guid = go.UniqueId;
                break;
            }
            case "scara_forma":
            {
                var de = Etaj(doc, etaje, p);
                var la = NivelulDeSus(etaje, de)!;
                // The stair itself is built by ScaraForma with a fresh Preprocesor; this case only
                // resolves the levels first.
                ScaraForma(doc, etaje, o, new Preprocesor());
                break;
            }
            case "acoperis_pante":
            {
                // AcoperisPante collects the level, the roof footprint curves and a segment list.
                // AdaugaBucla's second argument tags segments: 0 for the outer loop and 1000 for
                // each courtyard loop.
                var ap = new AcoperisPante();
                ap.niv = Etaj(doc, etaje, p);
                var pts = PunctePlan(p, "puncte", ap.niv.Elevation);
                ap.contur = new CurveArray();
                ap.segmente = new();
                ap.AdaugaBucla(pts, 0);
                // `goluri` must be a list of point lists; entries that are not lists are ignored.
                if (p.TryGetValue("goluri", out var gg) && gg is List<object?> curti)
                    foreach (var gol in curti.OfType<List<object?>>())
                        ap.AdaugaBucla(gol.Select(ap.PunctDinJson).ToList(), 1000);
                // A null result from Revit is turned into an error, so the code below always has a
                // roof.
                var roof = doc.Create.NewFootPrintRoof(ap.contur, ap.niv, TipAcoperis(doc), out var slab2)
                    ?? throw new InvalidOperationException("Revit n-a putut face acoperișul pe conturul dat");
                // The height above the level is set only if the roof exposes that parameter.
                if (roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM) is { } off)
                    off.Set(Ft(D(p, "nivel") ?? 0)); // înălțimea „peste nivel"
                // Regenerating first gives Pante up-to-date profiles and a bounding box for the
                // new roof.
                doc.Regenerate();
                // `nou` = true lets the 30° slope and 0.5 m overhang defaults apply to edges with
                // no values.
                Pante(doc, roof, p, ap.segmente, pts, true, atentie);
                o.Guid = roof.UniqueId;
                // Every wall on the level is attached to the roof top. A wall that refuses is
                // skipped, so one failure does not stop the others.
                foreach (var w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                    .Where(w => w.LevelId == ap.niv.Id))
                    try { w.AddAttachment(roof.Id, AttachmentLocation.Top); } catch { /* peretele 2D */ }
                break;
            }
            case "acoperis_modifica":
            {
                var roof = AcoperisCerut(doc, etaje, p);
                // `nou` = false means edges with no given slope or overhang keep their current
                // values.
                Pante(doc, roof, p, null, null, false, atentie);
                o.Guid = roof.UniqueId;
                break;
            }
        }
        // Notes go into `o.Atentie` only when there are some, joined by spaces.
        if (atentie.Count > 0) o.Atentie = string.Join(" ", atentie);
    }

    /// <summary>Metri într-un picior: metri / FtMetru = unități interne.</summary>
    private const double FtMetru = 0.3048;

    /// <summary>Obiectul JSON dat; orice altceva (lipsă, număr, listă) e un obiect gol.</summary>
    private static Dictionary<string, object?> Dict(object? v) => v as Dictionary<string, object?> ?? new();

    /// <summary>Distanța în plan (fără Z) de la punct la segmentul liniei; o latură care nu e
    /// dreaptă (null) e cea mai departe.</summary>
    private static double DistOrizontal(Line l, XYZ q)
    {
        if (l is null) return double.MaxValue;
        XYZ a = l.GetEndPoint(0), d = l.GetEndPoint(1) - a;
        // `l2` is the squared plan length of the edge. Under 1e-12 the edge counts as a point and
        // t stays 0.
        double l2 = d.X * d.X + d.Y * d.Y;
        // proiecția punctului pe latură, oprită la capete
        double t = l2 < 1e-12 ? 0 : Math.Clamp(((q.X - a.X) * d.X + (q.Y - a.Y) * d.Y) / l2, 0, 1);
        // Example: a = (0,0), b = (10,0), q = (12,3). Then t = 120/100 = 1.2, clamped to 1. The
        // nearest point is (10,0), giving dx = -2, dy = -3 and a distance of √13 ≈ 3.61.
        double dx = a.X + d.X * t - q.X, dy = a.Y + d.Y * t - q.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Distanța în plan de la punctul (x, y) la latura a–b a acoperișului cu centrul c0
    /// (centrul nu schimbă distanța).</summary>
    private static double DistSegment(XYZ c0, XYZ a, XYZ b, double x, double y)
        => DistOrizontal(Line.CreateBound(a, b), new XYZ(x, y, 0));

    /// <summary>Pante-ul acoperișului: frontoanele pe segmentele cerute, streașina, panta.</summary>
    private static void Pante(Document doc, FootPrintRoof r, Dictionary<string, object?> p,
        List<(XYZ a, XYZ b, int gol)>? segmente, List<XYZ>? pts, bool nou, List<string> atentie)
    {
        // Edges come from every profile, so courtyard edges are processed together with the outer
        // edges.
        var muchii = new List<ModelCurve>();
        foreach (ModelCurveArray ar in r.GetProfiles())
            foreach (ModelCurve c in ar)
                if (c != null) muchii.Add(c);
        var bb0 = r.get_BoundingBox(null);
        var c0 = bb0 != null ? (bb0.Min + bb0.Max) / 2 : XYZ.Zero;

        // A `frontoane` or `laturi` value that is not a list is treated as empty, so every edge
        // then falls back to the global values.
        var frontoane = p.TryGetValue("frontoane", out var fr) && fr is List<object?> frl ? frl : new();
        var laturi = p.TryGetValue("laturi", out var la) && la is List<object?> lal
            ? lal.OfType<Dictionary<string, object?>>().ToList() : new List<Dictionary<string, object?>>();
        double? panta = D(p, "panta_grade");
        double? stresina = D(p, "streasina");
        int fronton = 0;
        // For each edge, in order: find a matching `laturi` entry, decide whether it is a gable,
        // then set the slope, then the overhang.
        foreach (var mc in muchii)
        {
            XYZ a = mc.GeometryCurve.GetEndPoint(0), b = mc.GeometryCurve.GetEndPoint(1);
            var set = laturi.FirstOrDefault(l =>
            {
                // Each `laturi` entry must contain both `a_plan` and `b_plan`, because the
                // dictionary indexer throws on a missing key.
                var pa = l["a_plan"]; var pb = l["b_plan"];
                // Metres are divided by FtMetru to get feet; for example, 3.048 m gives 10 ft. A
                // missing coordinate becomes -1.
                double ax = JsonCititor.TryDouble(pa, "x", out var px) ? px / FtMetru : -1;
                double ay = JsonCititor.TryDouble(pa, "y", out var py) ? py / FtMetru : -1;
                double bx = JsonCititor.TryDouble(pb, "x", out var tx) ? tx / FtMetru : -1;
                double by = JsonCititor.TryDouble(pb, "y", out var ty) ? ty / FtMetru : -1;
                // An entry matches an edge in either direction, with each endpoint within 0.05
                // internal units in X and Y.
                return (Math.Abs(ax - a.X) < 0.05 && Math.Abs(ay - a.Y) < 0.05 && Math.Abs(bx - b.X) < 0.05 && Math.Abs(by - b.Y) < 0.05)
                    || (Math.Abs(ax - b.X) < 0.05 && Math.Abs(ay - b.Y) < 0.05 && Math.Abs(bx - a.X) < 0.05 && Math.Abs(by - a.Y) < 0.05);
            });
            // An edge is a gable if any gable point lies within 6 cm of it in plan, or if its
            // matching entry has `fronton` true. A gable point missing x or y uses 0.
            bool esteFronton = frontoane.Any(fa => DistSegment(c0, a, b, Mm(D(Dict(fa), "x") ?? 0), Mm(D(Dict(fa), "y") ?? 0)) < Ft(0.06))
                || (set != null && JsonCititor.Bool(set, "fronton") == true);
            // Slope priority is the edge entry, then the global `panta_grade`, then 30° for a new
            // roof. Null leaves the edge's slope as it is.
            double? unghi = (set != null ? D(set, "panta_grade") : null) ?? panta ?? (nou ? (double?)30 : null);
            if (esteFronton)
            {
                // A gable edge stops defining slope, and any slope value for it is ignored.
                r.set_DefinesSlope(mc, false);
                fronton++;
            }
            else if (unghi is double ug)
            {
                // An angle of 0 turns the slope off for that edge. Otherwise the degrees are
                // passed as their tangent; for example, 30° gives about 0.577.
                r.set_DefinesSlope(mc, ug > 1e-6);
                if (ug > 1e-6) r.set_SlopeAngle(mc, Math.Tan(ug * Math.PI / 180));
            }
            // The overhang uses the same priority as the slope, with 0.5 m only for a new roof. A
            // failure is ignored for that edge alone.
            if (((set != null ? D(set, "streasina") : null) ?? stresina ?? (nou ? (double?)0.5 : null)) is { } se)
                try { r.set_Overhang(mc, Ft(se)); } catch { /* gol / splice */ }
        }
        // The gable count and the note about attached walls are added only when at least one gable
        // was set.
        if (fronton > 0)
            atentie.Add(fronton + (fronton == 1 ? " fronton" : " frontoane") +
                "; pereții nivelului sunt legați de acoperiș (urcă sub fronton).");
        // This note is always added, whether or not any edge changed.
        atentie.Add($"Tipul acoperișului: „{r.RoofType.Name}”; grosimea și straturile sunt ale tipului.");
    }
}
