/*
 * Reads the active project's georeferencing and the model's room, floor and wall outlines into
 * JSON text, and can also set a new shared-coordinate position. Citeste samples the project
 * location at the model origin and at a point 100 units along X to report the real origin and the
 * direction of the model's X axis. Contururi gathers elements by category, filters them by level
 * index and caps the count; it uses Inel to flatten boundary curves into vertex lists, Arie to
 * pick the largest floor loop and ScrieInel to emit a loop. Georeferentiaza works out the shared
 * origin so that a chosen model point lands on given east/north coordinates, then reads the
 * position back to verify it. Every length passes through M before it is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace BriveTro.Revit;

/// <summary>
/// Georeferențierea proiectului + geometria modelului pentru Contextor.
/// </summary>
internal static class Geo
{
    /// <summary>
    /// Delegates to Comenzi.M and is used for every length written below.
    /// </summary>
    private static double M(double ft) => Comenzi.M(ft);

    // ============================================================ zona de lucru

    /// <summary>
    /// Sistemul de coordonate, survey point-ul, poziția reală a originii și direcția axei X
    /// în coordonate partajate — citite prin GetProjectPosition.
    /// </summary>
    public static string Citeste(Document doc)
    {
        var loc = doc.ActiveProjectLocation
            ?? throw new InvalidOperationException("proiectul n-are locație (Project Location)");
        var bp = BasePoint.GetSurveyPoint(doc);
        var origine = XYZ.Zero;
        var poz = loc.GetProjectPosition(origine);
        // The sample point is 100 internal units along model X, so the east/north differences
        // divided by 100 give the X axis as a unit vector; for example, a 30° rotation yields
        // about (0.866, 0.5).
        var pozX = loc.GetProjectPosition(origine + XYZ.BasisX * 100);
        var site = doc.SiteLocation;

        var j = new JsonScriitor().Obiect()
            .Cheie("sistem").Obiect()
                .Text("nume", site?.GeoCoordinateSystemId ?? "")
                .Text("descriere", "")
                .Text("proiectie", site?.GeoCoordinateSystemDefinition is { Length: > 400 } d
                    ? d[..400] : site?.GeoCoordinateSystemDefinition ?? "")
                .Text("locatie", loc.Name)
            .GataObiect();

        // Without a survey point the "survey_point" key is simply omitted.
        if (bp != null)
        {
            var pPS = loc.GetProjectPosition(bp.Position);
            j.Cheie("survey_point").Obiect()
                .Numar("x", M(bp.Position.X), 4)
                .Numar("y", M(bp.Position.Y), 4)
                .Numar("est", M(pPS.EastWest), 4)
                .Numar("nord", M(pPS.NorthSouth), 4)
            .GataObiect();
        }

        // The model point is always the origin, so this block always writes zeros.
        j.Cheie("punct_topo_model").Obiect()
            .Numar("x", M(origine.X), 4).Numar("y", M(origine.Y), 4).Numar("z", M(origine.Z), 4)
        .GataObiect();
        j.Cheie("punct_topo_real").Obiect()
            .Numar("est", M(poz.EastWest), 4).Numar("nord", M(poz.NorthSouth), 4)
            .Numar("cota", M(poz.Elevation), 4)
        .GataObiect();
        j.Cheie("axa_x").Obiect()
            .Numar("abscisa", (pozX.EastWest - poz.EastWest) / 100.0, 9)
            .Numar("ordonata", (pozX.NorthSouth - poz.NorthSouth) / 100.0, 9)
        .GataObiect();
        j.Numar("scara", 1, 3);
        // Without a site location the whole "loc" block is left out.
        if (site != null)
        {
            j.Cheie("loc").Obiect()
                .Numar("latitudine", site.Latitude * 180 / Math.PI, 6)
                .Numar("longitudine", site.Longitude * 180 / Math.PI, 6)
                .Numar("altitudine", M(site.Elevation), 2)
                .Numar("nord_grade", poz.Angle * 180 / Math.PI, 4)
                .Numar("nord_model_grade", Setari.NordInModel(doc), 4)
            .GataObiect();
        }
        return j.GataObiect().ToString();
    }

    // ========================================================== geometria modelului

    /// <summary>
    /// Pereți, zone, plansee — doar conturul exterior al zonelor.
    /// În metri, în sistemul Revit.
    /// </summary>
    public static string Contururi(Document doc, Dictionary<string, object?> p)
    {
        // Defaults to all three kinds when "tipuri" is missing, is not a list, or is empty.
        // Non-string items are dropped, so a list with no strings produces an empty set and no
        // elements are written.
        var tipuri = p.TryGetValue("tipuri", out var t) && t is List<object?> lt && lt.Count > 0
            ? new HashSet<string>(lt.OfType<string>())
            : ["zone", "plansee", "pereti"];
        // A null etaj means elements on every level are included.
        var etaj = JsonCititor.Intreg(p, "etaj");
        // Clamped to 1..5000 with a default of 2000; for example, 0 becomes 1 and 9000 becomes
        // 5000.
        var maxim = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "max") ?? 2000, 5000));
        var indexe = Comenzi.Etajele(doc).ToDictionary(e => e.Id, e => e.Index);

        var j = new JsonScriitor().Obiect().Cheie("elemente").Lista();
        int scrise = 0;
        bool taiat = false;

        // Returns null when the element has no level or its level is not in the index map. Such
        // elements fail any etaj filter and are written with etaj 0.
        int? Etajul(Element e) =>
            e.LevelId != null && indexe.TryGetValue(e.LevelId, out var i) ? i : null;

        // Sets taiat only when one more candidate arrives after the limit is reached, so exactly
        // maxim candidates do not count as truncated. After the limit, each later category breaks
        // on its first candidate.
        bool Loc()
        {
            if (scrise >= maxim) { taiat = true; return false; }
            return true;
        }

        if (tipuri.Contains("zone"))
        {
            foreach (var r in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms).OfType<Autodesk.Revit.DB.Architecture.Room>())
            {
                // Rooms with practically zero area are skipped before the limit is checked.
                if (r.Area <= 1e-9 || (etaj != null && Etajul(r) != etaj)) continue;
                if (!Loc()) break;
                var seg = r.GetBoundarySegments(new SpatialElementBoundaryOptions());
                if (seg == null || seg.Count == 0) continue;
                // Only the first boundary loop becomes the ring; the remaining loops are only
                // counted, as "goluri".
                var (inel, areArce) = Inel(seg[0].Select(s => s.GetCurve()));
                // Fewer than three vertices cannot form a polygon, and the room is skipped without
                // increasing scrise.
                if (inel.Count < 3) continue;
                j.Obiect()
                    .Text("guid", r.UniqueId).Text("tip", "zone")
                    .Intreg("etaj", Etajul(r) ?? 0)
                    .Text("nume", r.Name).Text("numar", r.Number);
                ScrieInel(j, inel);
                j.Bool("are_arce", areArce).Intreg("goluri", seg.Count - 1).GataObiect();
                scrise++;
            }
        }

        if (tipuri.Contains("plansee"))
        {
            foreach (var fl in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>())
            {
                if (etaj != null && Etajul(fl) != etaj) continue;
                if (!Loc()) break;
                // Floors whose SketchId does not resolve to a Sketch are skipped.
                if (doc.GetElement(fl.SketchId) is not Sketch ske) continue;
                var profile = ske.Profile.Cast<CurveArray>()
                    .Select(ca => Inel(ca.Cast<Curve>())).Where(x => x.Item1.Count >= 3).ToList();
                if (profile.Count == 0) continue;
                // Absolute area is used because the signed area depends on the loop's winding
                // direction.
                var principal = profile.OrderByDescending(x => Math.Abs(Arie(x.Item1))).First();
                var gros = fl.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                var niv = fl.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                j.Obiect().Text("guid", fl.UniqueId).Text("tip", "plansee")
                    .Intreg("etaj", Etajul(fl) ?? 0)
                    .Numar("grosime_m", gros != null && gros.HasValue ? M(gros.AsDouble()) : 0, 3)
                    .Numar("nivel_m", niv != null && niv.HasValue ? M(niv.AsDouble()) : 0, 3);
                ScrieInel(j, principal.Item1);
                j.Bool("are_arce", principal.Item2).Intreg("goluri", profile.Count - 1).GataObiect();
                scrise++;
            }
        }

        if (tipuri.Contains("pereti"))
        {
            foreach (var w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                // Only basic walls are emitted; other wall kinds are skipped.
                if (w.WallType.Kind != WallKind.Basic) continue;
                if (w.Location is not LocationCurve lc) continue;
                if (etaj != null && Etajul(w) != etaj) continue;
                if (!Loc()) break;
                var c = lc.Curve;
                // Only the endpoints are written, so a curved wall appears as its chord and is
                // marked with geometrie 1.
                var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
                var gr = w.Width;
                var dir = (b - a).Normalize();
                // Rotates the direction 90° counter-clockwise in plan; for example, (1,0,0)
                // becomes (0,1,0).
                var stgAx = new XYZ(-dir.Y, dir.X, 0);
                // flipped is true when the wall's Orientation points to the right of the line from
                // start to end.
                bool flip = w.Orientation.DotProduct(stgAx) < 0;
                var dext = DinExterior(w, gr);
                j.Obiect().Text("guid", w.UniqueId).Text("tip", "pereti")
                    .Intreg("etaj", Etajul(w) ?? 0);
                j.Cheie("inceput").Lista().Numar(M(a.X), 4).Numar(M(a.Y), 4).GataLista();
                j.Cheie("capat").Lista().Numar(M(b.X), 4).Numar(M(b.Y), 4).GataLista();
                j.Numar("grosime_m", M(gr), 4).Numar("din_exterior_m", M(dext), 4)
                 .Bool("flipped", flip)
                 .Intreg("geometrie", c is Line ? 0 : 1).Numar("unghi", 0, 3).GataObiect();
                scrise++;
            }
        }

        j.GataLista().Bool("trunchiat", taiat);
        Jurnal.Scrie("contururi: " + scrise + (taiat ? " (taiat)" : ""));
        return j.GataObiect().ToString();
    }

    /// <summary>Distanța de la linia de amplasare a peretelui la fața exterioară.</summary>
    internal static double DinExterior(Wall z, double g)
    {
        var p = z.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
        // A missing parameter reads as 0, which casts to WallCenterline.
        var linieAmplasare = p?.AsInteger() ?? 0;
        switch ((WallLocationLine)linieAmplasare)
        {
            case WallLocationLine.WallCenterline:
                return g / 2;
            case WallLocationLine.FinishFaceExterior:
                return 0;
            case WallLocationLine.FinishFaceInterior:
                return g;
            default:
            {
                try
                {
                    var cs = z.WallType.GetCompoundStructure();
                    // Core-based location lines use the compound structure's offset; for example,
                    // a width of 0.3 with an offset of 0.05 returns 0.1. If there is no structure,
                    // or the call throws, the result falls back to half the width.
                    if (cs != null) return g / 2 - cs.GetOffsetForLocationLine((WallLocationLine)linieAmplasare);
                }
                catch { }
                return g / 2;
            }
        }
    }

    /// <summary>Curbele unei bucle → vârfuri în metri; arcele se aproximează prin tesselare.</summary>
    private static (List<double[]>, bool) Inel(IEnumerable<Curve> curbe)
    {
        var inel = new List<double[]>();
        bool areArce = false;
        foreach (var c in curbe)
        {
            if (c == null) continue;
            IList<XYZ> pct;
            // A line contributes only its start point; the next curve in the loop supplies the
            // end.
            if (c is Line) pct = [c.GetEndPoint(0)];
            else
            {
                areArce = true;
                pct = c.Tessellate();
                // The last tessellated point is dropped because it repeats the next curve's start;
                // for example, 5 points keep 4, and a single point is kept.
                pct = pct.Take(Math.Max(1, pct.Count - 1)).ToList();
            }
            foreach (var q in pct) inel.Add([M(q.X), M(q.Y)]);
        }
        return (inel, areArce);
    }

    /// <summary>
    /// Shoelace formula, giving a positive result for counter-clockwise rings. The square
    /// (0,0),(1,0),(1,1),(0,1) sums to 2 and returns 1; an empty list returns 0.
    /// </summary>
    private static double Arie(List<double[]> p)
    {
        double s = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count];
            s += a[0] * b[1] - b[0] * a[1];
        }
        return s / 2;
    }

    private static void ScrieInel(JsonScriitor w, List<double[]> inel)
    {
        w.Cheie("inel").Lista();
        // Each vertex is written as a two-element [x, y] list rounded to 4 decimals.
        foreach (var q in inel) w.Lista().Numar(q[0], 4).Numar(q[1], 4).GataLista();
        w.GataLista();
    }

    // ============================ scrierea coordonatelor de proiect (georeferențiere)

    /// <summary>
    /// Pune rotația nordului, cota și poziția în coordonate partajate.
    /// x/y sunt punctul din model (metri); est/nord — coordonatele lui reale.
    /// </summary>
    internal static void Georeferentiaza(Document doc, double x, double y,
        double est, double nord, double cota, double rotatieGrade)
    {
        double Ft(double n) => UnitUtils.ConvertToInternalUnits(n, UnitTypeId.Meters);

        var loc = doc.ActiveProjectLocation
            ?? throw new InvalidOperationException("proiectul n-are locație (Project Location)");

        double radiani = rotatieGrade * Math.PI / 180;
        var punctModel = new XYZ(Ft(x), Ft(y), 0);
        // Rotates the model point by the requested angle; for example, (10,0) at 90° becomes
        // (0,10).
        var xRotit = punctModel.X * Math.Cos(radiani) - punctModel.Y * Math.Sin(radiani);
        var yRotit = punctModel.X * Math.Sin(radiani) + punctModel.Y * Math.Cos(radiani);
        // Subtracting the rotated offset from the target puts the origin where the model point
        // then lands on est/nord.
        var estOrigine = Ft(est) - xRotit;
        var nordOrigine = Ft(nord) - yRotit;

        // Semnul unghiului diferă după convenție: se încearcă ambele și se verifică rezultatul.
        foreach (var unghi in new[] { radiani, -radiani })
        {
            // Each attempt overwrites the position. If both attempts fail, the last one stays in
            // the document when the exception is thrown.
            loc.SetProjectPosition(XYZ.Zero, new ProjectPosition(estOrigine, nordOrigine, Ft(cota), unghi));
            var poz = loc.GetProjectPosition(punctModel);
            var pozX = loc.GetProjectPosition(punctModel + XYZ.BasisX * 100);
            // The check always compares against cos and sin of the positive requested angle,
            // whichever sign was written.
            bool axaOK = Math.Abs((pozX.EastWest - poz.EastWest) / 100.0 - Math.Cos(radiani)) < 1e-6
                && Math.Abs((pozX.NorthSouth - poz.NorthSouth) / 100.0 - Math.Sin(radiani)) < 1e-6;
            // Tolerance of 0.0001 in internal units.
            bool ancoraOK = Math.Abs(poz.EastWest - Ft(est)) < 0.0001
                && Math.Abs(poz.NorthSouth - Ft(nord)) < 0.0001;
            if (ancoraOK && axaOK) return;
            // With a zero angle both signs are identical, so a second attempt is pointless.
            if (Math.Abs(radiani) < 1e-12) break;
        }
        throw new InvalidOperationException("Revit n-a pus coordonatele cum trebuie (verificare nereușită)");
    }
}
