/*
 * Builds a JSON quantity report for a Revit document. The "elemente" list holds measured areas,
 * lengths and volumes for rooms, basic walls, floors and roofs, columns, structural framing and
 * railings. The "obiecte" list counts family instances per level index and family name. Executa
 * builds one element filter from the selection and level parameters and hands it, with the level
 * index map and a shared JsonScriitor, to each category method in a fixed order. Each method
 * writes its own JSON objects and returns how many it wrote, so the `max` cap is shared across
 * categories in that order. Geometry failures are caught per element, so an element is still
 * written with whatever fields were added before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace BriveTro.Revit;

/// <summary>
/// Cantitati 3D: suprafete, volume si elementele lor (camere, pereti, planseuri, stalpi, bare
/// structurale, balustrade) + „coloana obiecte” (familii de mobilier si echipamente dupa etaj).
///
/// Suprafetele si volumele se iau din parametrii nativi cand exista; altfel se masoara
/// geometric (fetele solidului, segmentele conturului).
/// </summary>
internal static class Suprafete
{
    internal static string Executa(UIDocument uidoc, Dictionary<string, object?> p)
    {
        var doc = uidoc.Document;
        // Only an explicit true limits the report to the current selection; a missing or false
        // value means the whole model.
        bool doarSel = JsonCititor.Bool(p, "doar_selectia") == true;
        int? etaj = JsonCititor.Intreg(p, "etaj");
        // The cap is clamped to 1..40000: a requested 0 becomes 1, and a missing value gives
        // 40000.
        int max = Math.Max(1, Math.Min(40000, JsonCititor.Intreg(p, "max") ?? 40000));

        // Maps each level's id to its index; every category method passes this map to
        // Comenzi.IndexEtaj to get the element's "etaj" value.
        var indexe = Comenzi.Etajele(doc).ToDictionary(e => e.Id, e => e.Index);
        var sel = doarSel ? uidoc.Selection.GetElementIds().ToHashSet() : null;
        // An element passes when it is in the selection (only in selection mode) and its level
        // index equals the requested etaj (only when one was given).
        bool Trece(Element e) => (sel == null || sel.Contains(e.Id))
            && (etaj == null || Comenzi.IndexEtaj(e, indexe) == etaj);

        var w = new JsonScriitor().Obiect();
        w.Cheie("elemente").Lista();
        int n = 0;
        // Each method receives the budget left after the earlier ones. Once n reaches max, later
        // methods get zero or less and write nothing, so categories late in this order are the
        // ones dropped.
        n += Zone(doc, w, indexe, Trece, max - n);
        n += Pereti(doc, w, indexe, Trece, max - n);
        n += Placi(doc, w, indexe, Trece, max - n);
        n += Stalpi(doc, w, indexe, Trece, max - n);
        n += Grinzi(doc, w, indexe, Trece, max - n);
        n += Balustrade(doc, w, indexe, Trece, max - n);
        w.GataLista();

        w.Cheie("obiecte").Lista();
        // Objects get no budget, so this list is never cut by `max`.
        Obiecte(doc, w, indexe, Trece);
        w.GataLista();

        // Reaching the cap exactly also sets the flag: with max 10 and exactly 10 elements,
        // trunchiat is true even though nothing was left out.
        w.Bool("trunchiat", n >= max);
        return w.GataObiect().ToString();
    }

    /// <summary>
    /// NaN passes through unchanged, so a missing volume stays NaN instead of going through unit
    /// conversion.
    /// </summary>
    private static double M3(double picioare3) => double.IsNaN(picioare3) ? double.NaN
        : UnitUtils.ConvertFromInternalUnits(picioare3, UnitTypeId.CubicMeters);

    private static bool EUsa(Element e) => e.Category != null
        && e.Category.Id.Equals(new ElementId(BuiltInCategory.OST_Doors));

    private static bool EFereastra(Element e) => e.Category != null
        && e.Category.Id.Equals(new ElementId(BuiltInCategory.OST_Windows));

    /// <summary>
    /// Family instances are labelled "Family : Type"; other elements use their type element's name,
    /// or an empty string when there is no type.
    /// </summary>
    private static string Compozit(Document doc, Element e)
        => e is FamilyInstance fi && fi.Symbol != null
            ? fi.Symbol.FamilyName + " : " + fi.Symbol.Name
            : doc.GetElement(e.GetTypeId())?.Name ?? "";

    // ---- Zone (incaperi) ----------------------------------------------------
    // Perimetrul este cel nativ al camerei. Suprafata peretilor = lungimea segmentelor de contur
    // care sunt pereti × inaltimea camerei, din care se scad golurile usilor si ferestrelor.
    internal static int Zone(Document doc, JsonScriitor w, Dictionary<ElementId, int> indexe,
                             Func<Element, bool> filtru, int ramase)
    {
        if (ramase <= 0) return 0;
        // Rooms without a location or with practically zero area are skipped and never reach the
        // opening or boundary work below.
        var zone = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().OfType<Room>()
            .Where(r => r.Location != null && r.Area > 1e-9 && filtru(r)).ToList();
        if (zone.Count == 0) return 0;

        // Pe zona: golurile (usi/ferestre) care dau in ea, pe fiecare faza a zonelor. Un gol cu
        // ambele parti in aceeasi zona se numara o singura data.
        var goluri = new Dictionary<ElementId, List<(bool usa, double lat, double inal)>>();
        // Openings are gathered once for each distinct phase among the kept rooms, because a
        // door's from/to rooms are asked for a given phase.
        foreach (var id in zone.Select(r => r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId())
                               .Where(id => id != null && id != ElementId.InvalidElementId).Distinct().ToList())
        {
            if (doc.GetElement(id) is not Phase faza) continue;
            // Every door and window in the model is scanned for each phase, whether or not it
            // passes the element filter.
            foreach (var fi in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(
                         new List<BuiltInCategory> { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows }))
                     .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                double lat = Comenzi.LatimeSauInaltime(fi, true), inal = Comenzi.LatimeSauInaltime(fi, false);
                if (double.IsNaN(lat) || double.IsNaN(inal)) continue;     // arie fara cotele native = ghicit
                Room? da = null, la = null;
                // If one call throws, that side (and any side not yet read) stays null, so the
                // opening is only counted for the room already found.
                try { da = fi.get_FromRoom(faza); la = fi.get_ToRoom(faza); } catch { }
                // A door between R1 and R2 adds its area to both rooms; with R1 on both sides, the
                // second pass matches `la` with the same id and is skipped.
                foreach (var r in new[] { da, la })
                    if (r != null && !(r == la && da != null && da.Id.Equals(la.Id)))
                    {
                        if (!goluri.TryGetValue(r.Id, out var l)) goluri[r.Id] = l = new();
                        l.Add((EUsa(fi), lat, inal));
                    }
            }
        }

        // Boundaries are taken at the finish faces, so segment lengths follow the inner wall
        // faces.
        var opt = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        int n = 0;
        foreach (var r in zone)
        {
            if (n >= ramase) break;
            // Doors and windows are totalled separately: area as width × height, and width alone
            // for the opening-length fields.
            double aU = 0, aF = 0, latU = 0, latF = 0;
            if (goluri.TryGetValue(r.Id, out var gol))
                foreach (var (usa, lat, inal) in gol)
                    if (usa) { aU += lat * inal; latU += lat; } else { aF += lat * inal; latF += lat; }
            double peretiBrut = 0;
            try
            {
                var bnd = r.GetBoundarySegments(opt);
                // Only segments bounded by a Wall count, each multiplied by the room's unbounded
                // height. For example, four 5 m wall segments at 3 m height give 60 m² gross.
                if (bnd != null) foreach (var seg in bnd) foreach (var b in seg)
                    if (doc.GetElement(b.ElementId) is Wall) peretiBrut += b.GetCurve().Length * r.UnboundedHeight;
            }
            catch { }
            // The clamp keeps the result at zero or above: 10 m² gross with 12 m² of openings
            // gives 0, not −2.
            double pereti = Math.Max(0, peretiBrut - aU - aF);       // perimetru × inaltime − goluri
            string categorie = Comenzi.Param(r, BuiltInParameter.ROOM_DEPARTMENT);
            // Department is preferred; occupancy is used only when department is empty, and
            // "categorie" is omitted when both are empty.
            if (categorie.Length == 0) categorie = Comenzi.Param(r, BuiltInParameter.ROOM_OCCUPANCY);

            w.Obiect().Text("guid", r.UniqueId).Text("tip", "zone")
                .Intreg("etaj", Comenzi.IndexEtaj(r, indexe))
                .Text("nume", Comenzi.Param(r, BuiltInParameter.ROOM_NAME))
                .Text("numar", r.Number ?? "");
            if (categorie.Length > 0) w.Text("categorie", categorie);
            w.Numar("arie_m2", Comenzi.M2(r.Area), 3)
                .Numar("arie_neta_m2", Comenzi.M2(r.Area), 3)           // = arie
                .Numar("perimetru_m", Comenzi.M(r.Perimeter), 3)
                .Numar("inaltime_m", Comenzi.M(r.UnboundedHeight), 3)
                .Numar("volum_m3", r.Volume > 0 ? M3(r.Volume) : double.NaN, 3)
                .Numar("pereti_m2", Comenzi.M2(pereti), 3)
                .Numar("usi_m2", Comenzi.M2(aU), 3).Numar("ferestre_m2", Comenzi.M2(aF), 3)
                .Numar("usi_latime_m", Comenzi.M(latU), 3)
                .Numar("ferestre_latime_m", Comenzi.M(latF), 3)
                .GataObiect();
            n++;
        }
        return n;
    }

    // Suma ariilor fetelor-gazda indicate de referinte; o referinta care nu se rezolva se sare.
    private static double FeteHost(HostObject h, IList<Reference>? refs)
    {
        double a = 0;
        if (refs == null) return 0;
        foreach (var re in refs)
        {
            // Only references that resolve to a Face add area; a reference that throws or resolves
            // to something else adds nothing.
            try { if (h.GetGeometryObjectFromReference(re) is Face f) a += f.Area; }
            catch { }
        }
        return a;
    }

    // ---- Pereti -------------------------------------------------------------
    internal static int Pereti(Document doc, JsonScriitor w, Dictionary<ElementId, int> indexe,
                               Func<Element, bool> filtru, int ramase)
    {
        int n = 0;
        foreach (var wa in new FilteredElementCollector(doc).OfClass(typeof(Wall))
                     .WhereElementIsNotElementType().Cast<Wall>())
        {
            if (n >= ramase) break;
            // Curtain and stacked walls are excluded; only basic wall kinds are measured.
            if (wa.WallType == null || wa.WallType.Kind != WallKind.Basic || !filtru(wa)) continue;
            double fata1 = double.NaN, fata2 = double.NaN;   // NaN = fetele nu s-au putut citi
            double usi = 0, ferestre = 0;
            // Exterior side faces become fata1 and interior ones fata2; if reading a side throws,
            // that side keeps NaN rather than 0.
            try { fata1 = FeteHost(wa, HostObjectUtils.GetSideFaces(wa, ShellLayerType.Exterior)); } catch { }
            try { fata2 = FeteHost(wa, HostObjectUtils.GetSideFaces(wa, ShellLayerType.Interior)); } catch { }
            // Hosted inserts and rectangular openings are requested, without shadows or embedded
            // walls; rectangular openings are not FamilyInstance and are dropped below.
            foreach (var fiId in wa.FindInserts(true, false, false, false))
            {
                if (doc.GetElement(fiId) is not FamilyInstance fi) continue;
                // A NaN width or height makes the product NaN, so the insert is skipped; inserts
                // that are neither doors nor windows are ignored.
                double a = Comenzi.LatimeSauInaltime(fi, true) * Comenzi.LatimeSauInaltime(fi, false);
                if (double.IsNaN(a)) continue;
                if (EUsa(fi)) usi += a; else if (EFereastra(fi)) ferestre += a;
            }
            w.Obiect().Text("guid", wa.UniqueId).Text("tip", "pereti")
                .Intreg("etaj", Comenzi.IndexEtaj(wa, indexe))
                .Numar("lungime_m", wa.Location is LocationCurve lc ? Comenzi.M(lc.Curve.Length) : double.NaN, 3)
                .Numar("grosime_m", Comenzi.M(wa.Width), 3)
                .Numar("volum_m3", M3(Comenzi.ParamLungime(wa, BuiltInParameter.HOST_VOLUME_COMPUTED)), 3)
                .Text("compozit", wa.WallType.Name)
                .Numar("fata1_m2", Comenzi.M2(fata1), 3).Numar("fata2_m2", Comenzi.M2(fata2), 3)
                .Numar("usi_m2", Comenzi.M2(usi), 3).Numar("ferestre_m2", Comenzi.M2(ferestre), 3)
                .GataObiect();
            n++;
        }
        return n;
    }

    /// <summary>
    /// Geometry is read at Fine detail; references are not computed because only areas and volumes
    /// are used.
    /// </summary>
    private static List<Solid> Solide(Element e)
    {
        var l = new List<Solid>();
        Aduna(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false }), l);
        return l;
    }

    /// <summary>
    /// Flattens nested geometry instances recursively into one solid list. Solids of near-zero
    /// volume, and any non-solid objects such as curves, are dropped.
    /// </summary>
    private static void Aduna(GeometryElement? g, List<Solid> l)
    {
        if (g == null) return;
        foreach (var o in g)
        {
            if (o is Solid s && s.Volume > 1e-9) l.Add(s);
            else if (o is GeometryInstance gi) Aduna(gi.GetInstanceGeometry(), l);
        }
    }

    // fetele unui solid + normala (planare: normala reala; curbe: normala mediana)
    private static IEnumerable<(Face f, XYZ n)> Fete(IEnumerable<Solid> solide)
    {
        foreach (var s in solide)
            foreach (Face f in s.Faces)
            {
                // A curved face gets the normal at the centre of its UV bounding box; if that
                // evaluation throws, the face is left out entirely.
                XYZ n;
                if (f is PlanarFace pf) n = pf.FaceNormal;
                else { var b = f.GetBoundingBox(); try { n = f.ComputeNormal(new UV((b.Min.U + b.Max.U) / 2, (b.Min.V + b.Max.V) / 2)); }
                       catch { continue; } }
                yield return (f, n);
            }
    }

    // ---- Placi (planseu, acoperis, invelitoare) -----------------------------
    internal static int Placi(Document doc, JsonScriitor w, Dictionary<ElementId, int> indexe,
                              Func<Element, bool> filtru, int ramase)
    {
        // Floors are listed first, then every roof kind, and all of them share one budget.
        var placi = new FilteredElementCollector(doc).OfClass(typeof(Floor)).WhereElementIsNotElementType().ToElements()
            .Concat(new FilteredElementCollector(doc).OfClass(typeof(RoofBase)).WhereElementIsNotElementType().ToElements());
        int n = 0;
        foreach (var pl in placi)
        {
            if (n >= ramase) break;
            if (pl is not HostObject ho || !filtru(pl)) continue;
            bool plan = pl is Floor;
            // Floors are "plansee", extrusion roofs "invelitori", and every other roof
            // "acoperisuri".
            w.Obiect().Text("guid", pl.UniqueId)
                .Text("tip", plan ? "plansee" : pl is ExtrusionRoof ? "invelitori" : "acoperisuri")
                .Intreg("etaj", Comenzi.IndexEtaj(pl, indexe));
            // A failure anywhere inside leaves the object with guid, tip and etaj plus any fields
            // already written; it is still closed below.
            try
            {
                double sus = 0, jos = 0;
                try { sus = FeteHost(ho, HostObjectUtils.GetTopFaces(ho)); } catch { }
                try { jos = FeteHost(ho, HostObjectUtils.GetBottomFaces(ho)); } catch { }
                // Edge area is all solid faces minus top and bottom, clamped at zero: a 100 m²
                // total with 45 m² top and 45 m² bottom gives 10 m² of edges.
                double solidAria = Solide(pl).Sum(s => s.Faces.Cast<Face>().Sum(f => f.Area));
                var pi = plan ? BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM : BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM;
                double grosime = Comenzi.ParamLungime(pl, pi);
                // When the instance thickness parameter is missing, the type's default thickness
                // is used.
                if (double.IsNaN(grosime)) grosime = Comenzi.ParamLungime(doc.GetElement(pl.GetTypeId()),
                    plan ? BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM : BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM);
                w.Numar("sus_m2", Comenzi.M2(sus), 3).Numar("jos_m2", Comenzi.M2(jos), 3)
                 .Numar("margini_m2", Comenzi.M2(Math.Max(0, solidAria - sus - jos)), 3)
                 .Numar("perimetru_m", Comenzi.M(Comenzi.ParamLungime(pl, BuiltInParameter.HOST_PERIMETER_COMPUTED)), 3)
                 .Numar("volum_m3", M3(Comenzi.ParamLungime(pl, BuiltInParameter.HOST_VOLUME_COMPUTED)), 3)
                 .Numar("grosime_m", Comenzi.M(grosime), 3)
                 .Text("compozit", Compozit(doc, pl));
            }
            catch { }
            w.GataObiect();
            n++;
        }
        return n;
    }

    // ---- Stalpi -------------------------------------------------------------
    internal static int Stalpi(Document doc, JsonScriitor w, Dictionary<ElementId, int> indexe,
                               Func<Element, bool> filtru, int ramase)
    {
        var lista = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(
            new List<BuiltInCategory> { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns }))
            .WhereElementIsNotElementType().OfType<FamilyInstance>();
        int n = 0;
        foreach (var st in lista)
        {
            if (n >= ramase) break;
            if (!filtru(st)) continue;
            w.Obiect().Text("guid", st.UniqueId).Text("tip", "stalpi")
                .Intreg("etaj", Comenzi.IndexEtaj(st, indexe));
            try
            {
                var sol = Solide(st);
                // A face counts as vertical when |n.Z| < 0.1, meaning its normal is within about
                // 5.7° of horizontal; caps and sloped faces are excluded.
                double lateral = Fete(sol).Where(x => Math.Abs(x.n.Z) < 0.1).Sum(x => x.f.Area);   // doar fetele verticale
                var bb = st.get_BoundingBox(null);
                // Height is the vertical extent of the element's model bounding box, converted to
                // metres.
                double inaltime = bb == null ? double.NaN : Comenzi.M(bb.Max.Z - bb.Min.Z);
                double volum = M3(sol.Sum(s => s.Volume));
                w.Numar("lateral_m2", Comenzi.M2(lateral), 3)
                 .Numar("inaltime_m", inaltime, 3).Numar("volum_m3", volum, 3)
                 .Numar("sectiune_m2", inaltime > 0 ? volum / inaltime : double.NaN, 3)   // volum / inaltime
                 .Text("compozit", Compozit(doc, st));
            }
            catch { }
            w.GataObiect();
            n++;
        }
        return n;
    }

    // ---- Grinzi / bare structurale ------------------------------------------
    internal static int Grinzi(Document doc, JsonScriitor w, Dictionary<ElementId, int> indexe,
                               Func<Element, bool> filtru, int ramase)
    {
        var lista = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType().OfType<FamilyInstance>();
        int n = 0;
        foreach (var g in lista)
        {
            if (n >= ramase) break;
            if (!filtru(g)) continue;
            w.Obiect().Text("guid", g.UniqueId).Text("tip", "grinzi")
                .Intreg("etaj", Comenzi.IndexEtaj(g, indexe));
            try
            {
                var sol = Solide(g);
                // Framing without a curve location gets only volume and type label, and no face
                // areas or length.
                if (g.Location is LocationCurve lc)
                {
                    // The axis is the chord between the curve's endpoints, so for a curved member
                    // it only approximates the direction.
                    var axa = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                    if (axa.GetLength() > 1e-9)
                    {
                        var an = axa.Normalize();
                        double jos = 0, sus = 0, lat = 0;
                        // Faces with normal Z < −0.9 count as bottom and Z > 0.9 as top.
                        // Near-vertical faces count as lateral only when their normal is more than
                        // 60° from the axis, which leaves out end faces. Faces at in-between
                        // slopes go into no total.
                        foreach (var (f, n2) in Fete(sol))
                        {
                            if (n2.Z < -0.9) jos += f.Area;
                            else if (n2.Z > 0.9) sus += f.Area;
                            else if (Math.Abs(n2.Z) < 0.1 && Math.Abs(n2.DotProduct(an)) < 0.5) lat += f.Area;
                        }
                        w.Numar("jos_m2", Comenzi.M2(jos), 3).Numar("laterale_m2", Comenzi.M2(lat), 3)
                         .Numar("sus_m2", Comenzi.M2(sus), 3);
                    }
                    // Length is written even when the axis is too short for face classification.
                    w.Numar("lungime_m", Comenzi.M(lc.Curve.Length), 3);
                }
                w.Numar("volum_m3", M3(sol.Sum(s => s.Volume)), 3).Text("compozit", Compozit(doc, g));
            }
            catch { }
            w.GataObiect();
            n++;
        }
        return n;
    }

    // ---- Balustrade ---------------------------------------------------------
    internal static int Balustrade(Document doc, JsonScriitor w, Dictionary<ElementId, int> indexe,
                                   Func<Element, bool> filtru, int ramase)
    {
        int n = 0;
        foreach (var b in new FilteredElementCollector(doc).OfClass(typeof(Railing))
                     .WhereElementIsNotElementType().Cast<Railing>())
        {
            if (n >= ramase) break;
            if (!filtru(b)) continue;
            w.Obiect().Text("guid", b.UniqueId).Text("tip", "balustrade")
                .Intreg("etaj", Comenzi.IndexEtaj(b, indexe));
            try
            {
                // Length is the sum of the railing's path curves; if the path cannot be read, only
                // the type label is skipped along with it.
                w.Numar("lungime_m", Comenzi.M(b.GetPath().Sum(c => c.Length)), 3)
                 .Text("compozit", Compozit(doc, b));
            }
            catch { }
            w.GataObiect();
            n++;
        }
        return n;
    }

    // ---- Coloana „Obiecte” --------------------------------------------------
    // Inventar de familii (obiecte sanitare, mobilier, mobilier de birou, mobilier fix, echipamente,
    // modele generice, corpuri de iluminat, aparataj electric, echipamente mecanice), numarate pe
    // etaj si familie.
    internal static void Obiecte(Document doc, JsonScriitor w, Dictionary<ElementId, int> indexe,
                                 Func<Element, bool> filtru)
    {
        var cats = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems,
            BuiltInCategory.OST_Casework, BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_MechanicalEquipment,
        };
        // Instances are grouped by (level index, family name), so different types of one family
        // merge into one count. Ordering by level, then ordinal name, gives a stable output order.
        // Instances without a symbol are skipped.
        var grupe = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(cats))
            .WhereElementIsNotElementType().OfType<FamilyInstance>()
            .Where(fi => fi.Symbol != null && filtru(fi))
            .Select(fi => new { Etaj = Comenzi.IndexEtaj(fi, indexe), Obiect = fi.Symbol!.FamilyName })
            .GroupBy(g => (g.Etaj, g.Obiect)).OrderBy(g => g.Key.Etaj).ThenBy(g => g.Key.Obiect, StringComparer.Ordinal);
        foreach (var g in grupe)
            w.Obiect().Intreg("etaj", g.Key.Etaj).Text("obiect", g.Key.Obiect)
                .Intreg("bucati", g.Count()).GataObiect();
    }
}
