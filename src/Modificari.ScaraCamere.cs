/*
 * Builds Revit stairs from plan points on the walking line and provides room helpers used by other
 * modifications: finding a named room, its bounding walls, the walls two rooms share, and
 * resolving elements from GUIDs or the stored selection. ScaraForma turns the points into straight
 * runs, splits the riser count across them by length, then adds a landing at each turn. It tries a
 * sketched outline first and falls back to an automatic landing. Runs and landings are created
 * inside the transaction nested in the StairsEditScope. The resulting UniqueId and a riser/tread
 * summary are written back onto the Op.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    // scara dintr-o formă (puncte pe axul de mers): rampe drepte, podest la întoarcere
    private static void ScaraForma(Document doc, List<Comenzi.Etaj> etaje, Op o, Preprocesor avertismente)
    {
        Dictionary<string, object?> p = o.P;
        Level jos = Etaj(doc, etaje, p); Comenzi.Etaj sus = NivelulDeSus(etaje, jos);
        List<XYZ> puncte = PunctePlan(p, "puncte", jos.Elevation);
        // The width defaults to 1.1 before conversion by Ft.
        double latime = Ft(D(p, "latime") ?? 1.1);
        // Any value other than "stanga" or "dreapta", including a missing one, gives a centred
        // run.
        StairsRunJustification linie = (T(p, "linia") ?? "ax").ToLowerInvariant() switch
        { "stanga" => StairsRunJustification.Left, "dreapta" => StairsRunJustification.Right, _ => StairsRunJustification.Center };
        double inaltimeTotala = ((Level)doc.GetElement(sus.Id)).Elevation - jos.Elevation;

        XYZ Dir(XYZ fe, XYZ fi) => (fi - fe).Normalize();
        // punctele treptei → extremitățile rampei (fâșiile la cot prin centre, ca să nu se suprapună)
        List<(XYZ A, XYZ B)> rampe = new();
        // Two points give one run. With three points the middle one is the corner, and both runs
        // stop half a width short of it so they do not overlap. With four points, runs go 0→1 and
        // 2→3, and any further points are ignored.
        if (puncte.Count == 2) rampe.Add((puncte[0], puncte[1]));
        else if (puncte.Count == 3)
        {
            rampe.Add((puncte[0], puncte[1] - Dir(puncte[0], puncte[1]) * (latime / 2)));
            rampe.Add((puncte[1] + Dir(puncte[1], puncte[2]) * (latime / 2), puncte[2]));
        }
        else
        {
            rampe.Add((puncte[0], puncte[1] - Dir(puncte[0], puncte[1]) * (latime / 2)));
            rampe.Add((puncte[2] + Dir(puncte[2], puncte[3]) * (latime / 2), puncte[3]));
        }
        // The total length is used below to share the risers among runs in proportion.
        double totalLungime = rampe.Sum(r => r.A.DistanceTo(r.B));

        ElementId scaraId;
        using (StairsEditScope edit = new(doc, "Brivetro: scară"))
        {
            scaraId = edit.Start(jos.Id, sus.Id);
            using (Transaction t = new(doc, "Brivetro: rampele"))
            {
                var optiuni = t.GetFailureHandlingOptions();
                optiuni.SetFailuresPreprocessor(avertismente); t.SetFailureHandlingOptions(optiuni);
                t.Start();
                // contratreptele împărțite pe rampe după lungimea fiecăreia
                Stairs scara = (Stairs)doc.GetElement(scaraId);
                // At least 2 risers are used, whatever the stairs type wants.
                int contratrepte = Math.Max(2, scara.DesiredRisersNumber);
                double inaltimeContratreapta = inaltimeTotala / contratrepte;
                // For example, 18 risers with runs of 3 m and 1.5 m give 12 and 6. Each run gets
                // at least one riser.
                List<int> repParte = rampe.Select(r => Math.Max(1, (int)Math.Round(contratrepte * r.A.DistanceTo(r.B) / totalLungime))).ToList();
                // The last run takes the remainder, so rounding never changes the total. For
                // example, 17 risers over two equal runs round 8.5 to 8, leaving 9 for the last
                // run.
                repParte[^1] = Math.Max(1, contratrepte - repParte.Take(repParte.Count - 1).Sum());
                double e = 0;
                List<double> cote = new();
                List<StairsRun> fasii = new();
                for (int i = 0; i < rampe.Count; i++)
                {
                    (XYZ A, XYZ B) = rampe[i];
                    // Each run's line sits at the height already climbed, e, above the bottom
                    // level.
                    StairsRun fasie = StairsRun.CreateStraightRun(doc, scaraId,
                        Line.CreateBound(new XYZ(A.X, A.Y, jos.Elevation + e), new XYZ(B.X, B.Y, jos.Elevation + e)), linie);
                    fasie.ActualRunWidth = latime;
                    // If the elevations are rejected, a warning is recorded, but e still advances
                    // so the later runs stay stacked.
                    try { fasie.BaseElevation = e; fasie.TopElevation = e + repParte[i] * inaltimeContratreapta; }
                    catch (Exception be) { avertismente.Avertismente.Add($"rampa {i + 1}: {be.Message}"); }
                    e += repParte[i] * inaltimeContratreapta;
                    // cote[i] is the height at the top of run i, which becomes the landing height
                    // at turn i.
                    cote.Add(e);
                    fasii.Add(fasie);
                }
                // podest la întoarcere: desenat peste capetele rampelor; dacă nu merge,
                // încearcă podestul automat între cele două rampe
                for (int i = 0; i + 1 < rampe.Count; i++)
                {
                    XYZ inainte = Dir(rampe[i].A, rampe[i].B), ieseTreapta = rampe[i].B, intraTreapta = rampe[i + 1].A;
                    // lateral is the run direction turned 90° left; cap flips it toward the side
                    // where the next run starts.
                    XYZ lateral = new(-inainte.Y, inainte.X, 0);
                    XYZ cap = (intraTreapta - ieseTreapta).DotProduct(lateral) >= 0 ? lateral : -lateral;
                    // decalaj is the sideways offset from this run's end to the next run's start.
                    double decalaj = Math.Abs((intraTreapta - ieseTreapta).DotProduct(cap));
                    // The rectangle starts half a width behind the run end, extends one width
                    // forward and decalaj plus one width sideways. For example, at an L corner
                    // with width 1.1, decalaj is 0.55, giving a 1.1 × 1.65 landing.
                    XYZ ca = ieseTreapta - cap * (latime / 2);
                    XYZ va = ca + inainte * latime;
                    XYZ va2 = va + cap * (decalaj + latime);
                    XYZ ca2 = ca + cap * (decalaj + latime);
                    // The outline is lifted to absolute elevation, while the landing height passed
                    // to the API stays relative.
                    XYZ potrivire = new(0, 0, jos.Elevation + cote[i]);
                    CurveLoop contur = CurveLoop.Create(new List<Curve> {
                        Line.CreateBound(ca + potrivire, va + potrivire), Line.CreateBound(va + potrivire, va2 + potrivire),
                        Line.CreateBound(va2 + potrivire, ca2 + potrivire), Line.CreateBound(ca2 + potrivire, ca + potrivire) });
                    // On success, continue moves to the next turn. If both attempts fail, only the
                    // sketched landing's error is reported.
                    try { StairsLanding.CreateSketchedLanding(doc, scaraId, contur, cote[i]); continue; }
                    catch (Exception poe)
                    {
                        try { StairsLanding.CreateAutomaticLanding(doc, fasii[i].Id, fasii[i + 1].Id); continue; }
                        catch { avertismente.Avertismente.Add($"podestul {i + 1}: {poe.Message}"); }
                    }
                }
                t.Commit();
            }
            // The scope is committed with a fresh Preprocesor, not the one collecting warnings.
            edit.Commit(new Preprocesor());
        }
        o.Guid = doc.GetElement(scaraId)?.UniqueId;
        // Comenzi.M times 100 reports the riser and tread sizes in centimetres. Asking for a
        // "balansat" turn adds a note that it was built as a landing.
        if (doc.GetElement(scaraId) is Stairs scaraFacuta)
            o.Atentie = (o.Atentie + $" Contratreapta {Nr(Comenzi.M(scaraFacuta.ActualRiserHeight) * 100)} cm, treapta {Nr(Comenzi.M(scaraFacuta.ActualTreadDepth) * 100)} cm, {scaraFacuta.ActualRisersNumber} contratrepte"
                + ((T(p, "cotitura") ?? "").ToLowerInvariant() == "balansat" ? "; „balansat” iese în Revit ca podest (treptele balansate se fac din Revit)" : "") + ".").Trim();
    }

    private static bool EModel2(string tip) => TipuriModel2.Contains(tip);

    // camere: după nume, opțional doar pe un etaj; doar cele cu arie
    private static Autodesk.Revit.DB.Architecture.Room Camera(Document doc, string nume, Level? niv = null)
    {
        // Rooms with zero area are excluded. A name matches, ignoring case, either the Name
        // property or the ROOM_NAME parameter.
        List<Autodesk.Revit.DB.Architecture.Room> gasite = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
            .OfType<Autodesk.Revit.DB.Architecture.Room>().Where(r => r.Area > 0 && (niv == null || r.LevelId == niv.Id))
            .Where(r => string.Equals(r.Name, nume, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Comenzi.Param(r, BuiltInParameter.ROOM_NAME), nume, StringComparison.OrdinalIgnoreCase)).ToList();
        // Exactly one match is required. Several matches ask the caller to give `etaj` to narrow
        // the search.
        return gasite.Count == 1 ? gasite[0]
            : gasite.Count == 0 ? throw new ArgumentException($"nu găsesc camera „{nume}”")
            : throw new ArgumentException($"sunt {gasite.Count} camere „{nume}”: dă și `etaj`");
    }
    private static string NumeCamera(Autodesk.Revit.DB.Architecture.Room r) => Comenzi.Param(r, BuiltInParameter.ROOM_NAME);

    // pereții perimetrului camerei (o singură dată fiecare)
    private static List<Wall> PeretiCamera(Document doc, Autodesk.Revit.DB.Architecture.Room r)
    {
        // Boundary segments whose element is not a Wall are dropped. A wall appearing in several
        // segments is kept once.
        return r.GetBoundarySegments(new SpatialElementBoundaryOptions()).SelectMany(b => b)
            .Select(s => doc.GetElement(s.ElementId) as Wall).Where(w => w != null).GroupBy(w => w!.Id).Select(g => g.First()!).ToList();
    }

    // pereții comuni a două camere, pe care îi traversează linia dintre centrele lor
    private static List<Wall> PeretiIntre(Document doc, Autodesk.Revit.DB.Architecture.Room a, Autodesk.Revit.DB.Architecture.Room b)
    {
        HashSet<ElementId> pb = new(PeretiCamera(doc, b).Select(w => w.Id));
        Autodesk.Revit.DB.XYZ? ca = (a.Location as LocationPoint)?.Point, cb = (b.Location as LocationPoint)?.Point;
        return PeretiCamera(doc, a).Where(w => pb.Contains(w.Id)).Where(w =>
        {
            // When either centre is missing or the wall is not a straight line, the shared wall is
            // kept untested.
            if (ca == null || cb == null || w.Location is not LocationCurve lc || lc.Curve is not Line l) return true;
            XYZ nn = new(-l.Direction.Y, l.Direction.X, 0);
            // da and dbz are the signed distances of the two centres from the wall's line.
            double da = (ca - l.Origin).DotProduct(nn), dbz = (cb - l.Origin).DotProduct(nn);
            if (da * dbz >= 0) return false; // de aceeași parte: peretele nu le desparte
            // This finds where the centre-to-centre segment crosses the wall line, measured along
            // the wall from its start. For example, da = 2 and dbz = −1 put the crossing two
            // thirds of the way from ca.
            double s = (ca + (cb - ca) * (da / (da - dbz)) - l.GetEndPoint(0)).DotProduct(l.Direction);
            // A 5 cm tolerance is allowed past each end of the wall.
            return s >= -Ft(0.05) && s <= l.Length + Ft(0.05); // trecerea cade pe lungimea peretelui
        }).ToList();
    }

    // elemente sau selecție
    private static List<Element> Elemente(Document doc, Dictionary<string, object?> p)
    {
        // An explicit `guiduri` list wins, and only its string entries are kept. Otherwise
        // `selectia: true` uses the stored selection.
        List<string> guiduri = p.TryGetValue("guiduri", out object? g) && g is List<object?> l ? l.OfType<string>().ToList()
            : (JsonCititor.Bool(p, "selectia") == true ? _selectia ?? new List<string>() : throw new ArgumentException("dă `guiduri` sau `selectia`: true"));
        if (guiduri.Count == 0) throw new ArgumentException("nu e nimic de luat (selecția e goală)");
        // The resolved GUIDs are written back into p, so later readers of p see the actual
        // elements used.
        p["guiduri"] = guiduri.Cast<object?>().ToList();
        // Any GUID that no longer resolves aborts the whole request.
        return guiduri.Select(x => doc.GetElement(x) ?? throw new ArgumentException($"elementul {x} nu mai e în model")).ToList();
    }
}
