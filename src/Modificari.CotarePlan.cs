/*
 * Places dimensions on the plan view for one level and reports what it did. For each requested
 * facade side it stacks up to three chains outside the walls' bounding box: openings, wall faces,
 * and overall size. It can then add room widths, floor spot levels at room points, interior chains
 * that cross several walls, and chains around the openings of interior walls. Every chain goes
 * through the local PuneLant, which shares the facute and repetate counters and the vazute list
 * across all stages. Problems go into atentie rather than being thrown, except when the level has
 * no straight orthogonal walls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

/// Scrierile în Revit: lanțuri de cote ortogonale la goluri și pereți;
/// cote de cameră și cote de nivel.
internal static partial class Modificari
{
    private static void CotarePlan(Document doc, List<Comenzi.Etaj> etaje, Op o, List<string> atentie)
    {
        var plan = PlanPentru(doc, etaje, o.P);
        var niv = plan.GenLevel;
        // A missing or non-list "lanturi" means all three chains. Names are lowercased and
        // non-strings dropped, and names other than the three fixed ones are ignored by the loop
        // below.
        var lanturi = o.P.TryGetValue("lanturi", out var l0) && l0 is List<object> lista ? lista.OfType<string>().Select(x => x.ToLowerInvariant()).ToList() : new List<string> { "goluri", "pereti", "gabarit" };
        // Any side name that is not sud, nord or vest falls through the choices below to est. For
        // example, "foo" gives a vertical chain, exterior +X and margin xM.
        var laturi = o.P.TryGetValue("laturi", out var l1) && l1 is List<object> la ? la.OfType<string>().Select(x => x.ToLowerInvariant()).ToList() : new List<string> { "sud", "nord", "vest", "est" };
        var dist = Ft(D(o.P, "distanta") ?? 1.0);
        double pas = Ft(D(o.P, "pas") ?? 0.8);
        var pereti = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
            .Where(w => w.LevelId == niv.Id).ToList();
        var drepte = new List<(Wall w, Line lin)>();
        int oblici = 0;
        // A wall is kept only when its location line is parallel to X or Y within 1e-3. Arcs and
        // slanted lines are only counted.
        foreach (var w in pereti)
            if (((LocationCurve)w.Location).Curve is Line lin
                && (Math.Abs(lin.Direction.X) < 1e-3 || Math.Abs(lin.Direction.Y) < 1e-3))
                drepte.Add((w, lin));
            else oblici++;
        if (drepte.Count == 0) throw new InvalidOperationException("nivelul „" + niv.Name + "” n-are pereți drepți ortogonali de cotat");
        if (oblici > 0) atentie.Add(oblici + " pereți oblici sau curbi n-au intrat în cotare");
        // The box around the wall bodies widens each endpoint by half the wall width. For example,
        // a wall from (0,0) to (10,0) of width 1 gives xm=-0.5, xM=10.5, ym=-0.5, yM=0.5.
        double xm = double.MaxValue, ym = double.MaxValue, xM = double.MinValue, yM = double.MinValue;
        foreach (var (wi, lin) in drepte)
            foreach (var p in new[] { lin.GetEndPoint(0), lin.GetEndPoint(1) })
            {
                xm = Math.Min(xm, p.X - wi.Width / 2);
                xM = Math.Max(xM, p.X + wi.Width / 2);
                ym = Math.Min(ym, p.Y - wi.Width / 2);
                yM = Math.Max(yM, p.Y + wi.Width / 2);
            }
        int facute = 0, repetate = 0;
        // Existing dimensions on this plan, as converted by Vazuta (nulls dropped). The list grows
        // as chains are placed, so later stages also catch repeats of chains made earlier in the
        // same run.
        var vazute = new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Where(d => d.View?.Id == plan.Id).Select(Vazuta).Where(c => c != null).ToList();
        // Origins of the spot dimensions already in the view. An Origin read that throws is
        // skipped.
        var pozVazute = new FilteredElementCollector(doc, plan.Id).OfClass(typeof(SpotDimension)).Cast<SpotDimension>()
            .Select(s => { try { return s.Origin; } catch { return null; } }).Where(x => x != null).ToList();
        // pune lanțul prin `prin`, de-a lungul lui `dir`; dacă era deja (aceleași puncte, măsura la
        // `prag`) îl șterge și-l numără la repetate
        bool PuneLant(ReferenceArray refs, XYZ prin, XYZ dir, double prag)
        {
            // The dimension is created first and compared afterwards, so a repeat is deleted
            // again. If Vazuta gives null, the chain stays but is neither counted nor remembered.
            var d = Cota(doc, plan, refs, prin, dir);
            var n = Vazuta(d);
            if (n == null) return true;
            if (Repetata(n, vazute, prag)) { doc.Delete(d.Id); repetate++; return false; }
            vazute.Add(n);
            facute++;
            return true;
        }
        foreach (var latura in laturi)
        {
            var orizontal = latura == "sud" || latura == "nord";
            var dir = orizontal ? XYZ.BasisX : XYZ.BasisY;
            // exterior points away from the building on this side, and margine is the matching
            // edge of the wall box.
            var exterior = latura == "sud" ? -XYZ.BasisY : latura == "nord" ? XYZ.BasisY : latura == "vest" ? -XYZ.BasisX : XYZ.BasisX;
            var margine = latura == "sud" ? ym : latura == "nord" ? yM : latura == "vest" ? xm : xM;
            // linia lanțului k: la `dist` în afara fațadei, apoi câte un `pas` mai departe
            XYZ LiniaLantului(int k) => (orizontal ? new XYZ(0, margine, 0) : new XYZ(margine, 0, 0)) + exterior * (dist + k * pas);
            // Facade walls on this side: parallel to the side, with their axis within half their
            // width plus 0.01 of the margin. They are used only for the openings chain.
            var fete = drepte.Where(d => Math.Abs(Math.Abs(d.lin.Direction.DotProduct(dir)) - 1) < 1e-3).ToList()
                .Where(d => Math.Abs((orizontal ? d.lin.Origin.Y : d.lin.Origin.X) - margine) < d.w.Width / 2 + 0.01).ToList();
            // Faces perpendicular to the chain from all straight walls, not just this side's.
            // First and Last serve as the chain's two ends.
            var referinte = Rarite(FetePerpe(drepte.Select(d => d.w), dir));
            if (referinte.Count < 2) { atentie.Add("latura " + latura + ": prea puține fețe de cotat"); continue; }
            // i picks the offset line and rises only after a chain is placed without an exception,
            // even if it was then deleted as a repeat. A skipped chain leaves no gap, and the
            // order keeps openings nearest the facade.
            int i = 0;
            foreach (var lant in new[] { "goluri", "pereti", "gabarit" })
            {
                if (!lanturi.Contains(lant)) continue;
                var refs = new ReferenceArray();
                if (lant == "gabarit")
                {
                    refs.Append(referinte.First().Item1);
                    refs.Append(referinte.Last().Item1);
                }
                else if (lant == "pereti")
                {
                    foreach (var (r, _) in referinte) refs.Append(r);
                }
                else
                {
                    refs.Append(referinte.First().Item1);
                    // Openings hosted in this side's facade walls, ordered along the chain. Each
                    // adds its Left and Right references only when both exist.
                    var intr = fete.SelectMany(d => d.w.FindInserts(true, false, false, false)).Select(id => doc.GetElement(id)).OfType<FamilyInstance>()
                        .OrderBy(fi => ((LocationPoint)fi.Location).Point.DotProduct(dir));
                    foreach (var fi in intr)
                    {
                        var re = fi.GetReferences(FamilyInstanceReferenceType.Left).FirstOrDefault();
                        var rs = fi.GetReferences(FamilyInstanceReferenceType.Right).FirstOrDefault();
                        if (re != null && rs != null) { refs.Append(re); refs.Append(rs); }
                    }
                    refs.Append(referinte.Last().Item1);
                    // With no opening added, only the two end faces remain, which would duplicate
                    // the overall chain.
                    if (refs.Size <= 2) continue;
                }
                try { PuneLant(refs, LiniaLantului(i), dir, Ft(3)); i++; }
                catch (Exception e) { atentie.Add("latura " + latura + ", lanțul " + lant + ": " + e.Message); }
            }
        }
        var camere = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.Architecture.Room>()
            .Where(r => r.LevelId == niv.Id).ToList();
        // Level spots are on unless "nivel" is explicitly false. A missing value counts as on.
        if (CotePeCamere(o.P) || JsonCititor.Bool(o.P, "nivel") != false) foreach (var rm in camere)
            {
                var p = ((LocationPoint)rm.Location).Point;
                if (CotePeCamere(o.P))
                {
                    foreach (var dir in new[] { XYZ.BasisX, XYZ.BasisY })
                    {
                        var fete = FetePerpe(
                            rm.GetBoundarySegments(new SpatialElementBoundaryOptions()).SelectMany(b => b)
                                .Select(s => doc.GetElement(s.ElementId) as Wall)
                                .Where(w => w != null)
                                .GroupBy(w => w.Id)
                                .Select(g => g.First()).ToList(), dir);
                        // c is the room point projected on the axis. The nearest wall faces below
                        // and above it bound the room's clear width. A default tuple with null
                        // Item1 means there is no face on that side.
                        double c = p.DotProduct(dir);
                        var lo = fete.Where(f => f.Item2 < c).OrderByDescending(f => f.Item2).FirstOrDefault();
                        var hi = fete.Where(f => f.Item2 > c).OrderBy(f => f.Item2).FirstOrDefault();
                        if (lo.Item1 == null || hi.Item1 == null) continue;
                        var refs = new ReferenceArray();
                        refs.Append(lo.Item1);
                        refs.Append(hi.Item1);
                        // The chain along X is shifted by Ft(-0.4) in Y, and the chain along Y by
                        // Ft(-0.4) in X, so the two do not cross at the room point. A failure for
                        // one room is skipped silently.
                        try { PuneLant(refs, p + (dir.X > 0.5 ? new XYZ(0, Ft(-0.4), 0) : new XYZ(Ft(-0.4), 0, 0)), dir, Ft(0.5)); }
                        catch { /* camera fara o parte din pereti: o sar */ }
                    }
                }
                if (JsonCititor.Bool(o.P, "nivel") != false)
                {
                    // A spot already within Ft(0.5) on both X and Y of this point counts as a
                    // repeat instead of a new spot.
                    var punctLoc = p + new XYZ(Ft(0.5), Ft(0.5), 0);
                    if (pozVazute.Any(x => Math.Abs(x.X - punctLoc.X) < Ft(0.5) && Math.Abs(x.Y - punctLoc.Y) < Ft(0.5))) repetate++;
                    else try
                        {
                            // A null result means no slab was found under the point.
                            if (CotaNivelPe(doc, plan, punctLoc) != null) { facute++; pozVazute.Add(punctLoc); }
                            else atentie.Add("camera „" + rm.Name + "”: nicio placă pentru cota pardoselii");
                        }
                        catch { atentie.Add("camera „" + rm.Name + "”: cota pardoselii n-a mers"); }
                }
            }
        int interioareNo = 0, spalet = 0;
        // Interior chains are made only when "interioare" is explicitly true.
        if (JsonCititor.Bool(o.P, "interioare") == true)
        {
            var cutii = camere.Select(b => b.get_BoundingBox(null)).Where(b => b != null).ToList();
            foreach (var dir in new[] { XYZ.BasisX, XYZ.BasisY })
            {
                // peste is the cross axis: a chain along X sits at a fixed Y, and one along Y at a
                // fixed X.
                var peste = dir.X > 0.5 ? XYZ.BasisY : XYZ.BasisX;
                double jos(BoundingBoxXYZ b) => b.Min.DotProduct(peste);
                double sus(BoundingBoxXYZ b) => b.Max.DotProduct(peste);
                var marcate = new bool[cutii.Count];
                // Rooms are taken in order of their low edge across the chain. An unmarked room
                // sets line v one third of its depth above that edge, capped at Ft(0.9). Every
                // room box the line crosses is then marked, so one chain serves them all. For
                // example, with depth 1.5 and a larger cap, v = low + 0.5.
                foreach (int idx in Enumerable.Range(0, cutii.Count).OrderBy(k => jos(cutii[k])))
                {
                    if (marcate[idx]) continue;
                    double v = jos(cutii[idx]) + Math.Min(Ft(0.9), (sus(cutii[idx]) - jos(cutii[idx])) / 3);
                    for (int j = 0; j < cutii.Count; j++)
                        if (jos(cutii[j]) < v && v < sus(cutii[j])) marcate[j] = true;
                    // Walls perpendicular to the chain whose extent, widened by half their width,
                    // reaches line v.
                    var fete = Rarite(FetePerpe(drepte.Where(d => Math.Abs(d.lin.Direction.DotProduct(dir)) < 1e-3)
                        .Where(d =>
                        {
                            double a0 = d.lin.GetEndPoint(0).DotProduct(peste), b0 = d.lin.GetEndPoint(1).DotProduct(peste);
                            return Math.Min(a0, b0) - d.w.Width / 2 <= v && v <= Math.Max(a0, b0) + d.w.Width / 2;
                        })
                        .Select(d => d.w).ToList(), dir));
                    // Fewer than four faces (two walls' worth) are not worth an interior chain.
                    if (fete.Count < 4) continue;
                    var refs = new ReferenceArray();
                    foreach (var (r, _) in fete) refs.Append(r);
                    try { if (PuneLant(refs, peste * v, dir, Ft(0.5))) interioareNo++; }
                    catch (Exception e) { atentie.Add("lanțul interior pe " + (dir.X > 0.5 ? "x" : "y") + ": " + e.Message); }
                }
            }
        }
        // The reveal chains of interior walls are made only when "goluri_interioare" is explicitly
        // true.
        if (JsonCititor.Bool(o.P, "goluri_interioare") == true)
            foreach (var (w, lin) in drepte)
            {
                var dirW = Canonic(lin.Direction);
                var ins = w.FindInserts(true, false, false, false);
                var fi = ins.Select(id => doc.GetElement(id)).OfType<FamilyInstance>()
                    .Where(fi => fi.Location is LocationPoint).ToList();
                if (fi.Count == 0) continue;
                // normala is the wall direction turned a quarter turn in plan.
                var normala = new XYZ(-dirW.Y, dirW.X, 0);
                bool pe_x = Math.Abs(dirW.Y) < 1e-3;
                double pe = pe_x ? lin.Origin.Y : lin.Origin.X;
                double bord = w.Width / 2 + Ft(0.6);
                // Walls within half their width plus Ft(0.6) of either box edge on their own axis
                // are facade walls, already covered by the outer chains.
                if (pe_x ? Math.Abs(pe - ym) < bord || Math.Abs(pe - yM) < bord : Math.Abs(pe - xm) < bord || Math.Abs(pe - xM) < bord) continue;
                var poz = fi.Select(fi => ((LocationPoint)fi.Location).Point.DotProduct(dirW)).ToList();
                // The wall's span along its direction, widened by Ft(0.5), limits the end faces to
                // walls near this one.
                double ta = lin.GetEndPoint(0).DotProduct(dirW), tb = lin.GetEndPoint(1).DotProduct(dirW);
                double pmin = Math.Min(ta, tb) - Ft(0.5), pmax = Math.Max(ta, tb) + Ft(0.5);
                double linia = lin.Origin.DotProduct(normala);
                // Perpendicular walls whose extent reaches this wall's axis line, with a 1e-3
                // tolerance.
                var fete = FetePerpe(drepte.Where(q => Math.Abs(q.lin.Direction.DotProduct(dirW)) < 1e-3)
                    .Where(q =>
                    {
                        double a0 = q.lin.GetEndPoint(0).DotProduct(normala), b0 = q.lin.GetEndPoint(1).DotProduct(normala);
                        return Math.Min(a0, b0) - q.w.Width / 2 - 1e-3 <= linia && linia <= Math.Max(a0, b0) + q.w.Width / 2 + 1e-3;
                    })
                    .Select(d => d.w).ToList(), dirW)
                    .Where(f => f.Item2 > pmin && f.Item2 < pmax).ToList();
                // The closest face before the first opening and the closest after the last opening
                // close the chain. Without both the wall is reported and skipped.
                var stanga = fete.Where(f => f.Item2 < poz.Min()).OrderByDescending(f => f.Item2).FirstOrDefault();
                var dreapta = fete.Where(f => f.Item2 > poz.Max()).OrderBy(f => f.Item2).FirstOrDefault();
                if (stanga.Item1 == null || dreapta.Item1 == null)
                {
                    atentie.Add("peretele " + w.Id + ": n-am găsit pereții în care intră (șpaleții săriți)");
                    continue;
                }
                var refs = new ReferenceArray();
                refs.Append(stanga.Item1);
                foreach (var f in fi.OrderBy(fi => ((LocationPoint)fi.Location).Point.DotProduct(dirW)))
                {
                    var re = f.GetReferences(FamilyInstanceReferenceType.Left).FirstOrDefault();
                    var rs = f.GetReferences(FamilyInstanceReferenceType.Right).FirstOrDefault();
                    if (re != null && rs != null) { refs.Append(re); refs.Append(rs); }
                }
                refs.Append(dreapta.Item1);
                if (refs.Size <= 2) continue;
                try
                {
                    // The dimension line runs parallel to the wall, half its width plus Ft(0.35)
                    // off the axis on the normala side.
                    if (PuneLant(refs, lin.Origin + normala * (w.Width / 2 + Ft(0.35)), dirW, Ft(0.5))) spalet++;
                }
                catch (Exception e) { atentie.Add("șpaleții peretelui " + w.Id + ": " + e.Message); }
            }
        // The plan's UniqueId is handed back through o.
        o.Guid = plan.UniqueId;
        // Each Insert(0) goes in front of the last, so the report reads: count placed, repeats,
        // reveals, interior chains, then the earlier warnings. The count placed counts the chains
        // and the floor spot levels.
        if (interioareNo > 0) atentie.Insert(0, interioareNo + " lanțuri interioare prin pereți");
        if (spalet > 0) atentie.Insert(0, "șpaleții a " + spalet + " pereți interiori");
        if (repetate > 0) atentie.Insert(0, repetate + " lanțuri existau deja (aceleași puncte): nu s-au pus din nou");
        // Inserted last, so this count of placed dimensions heads the report.
        atentie.Insert(0, facute + " cote puse pe „" + plan.Name + "”");
    }
}
