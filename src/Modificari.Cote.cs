/*
 * Turns parsed plan operations into Revit annotation: text notes, tags, linear dimensions, spot
 * elevations and filled regions, all created inside the caller's open transaction. AplicaCota
 * switches on the operation type and stores the new element's UniqueId in o.Guid. Steps that fail
 * for one wall or point are collected as warnings in o.Atentie, while a failure of the whole
 * operation is thrown as an exception. The private helpers build the inputs for these steps:
 * region outlines and their area, perpendicular wall faces, invisible reference lines and the
 * dimension line itself. Canonic, Vazuta and Repetata describe an existing dimension so that a
 * repeated one can be recognised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit
{
    /// <summary>Modificări făcute de primitivele de plan, sub tranzacție: cotele, etichetele,
    /// hașura și textul. Ce nu se poate face se spune în atenții sau ca eroare</summary>
    internal static partial class Modificari
    {
        /// <summary>
        /// Runs one operation against the document. Unknown types fall through to default, do
        /// nothing and leave o.Guid unset. In the multi-element cases only the first created
        /// element's id is kept (??=).
        /// </summary>
        private static void AplicaCota(Document doc, List<Comenzi.Etaj> etaje, Op o)
        {
            var p = o.P;
            var atent = new List<string>();
            switch (o.Tip)
            {
                case "text":
                {
                    var plan = PlanPentru(doc, etaje, p);
                    double marime = D(p, "marime") ?? 2.5;
                    var noptiuni = new TextNoteOptions(TipText(doc, "DALTELOR " + Nr(marime) + " mm", marime));
                    // The angle arrives in degrees and TextNoteOptions.Rotation takes radians, so
                    // 90 becomes π/2.
                    if (D(p, "unghi") is double unghi) noptiuni.Rotation = unghi * Math.PI / 180;
                    var nota = TextNote.Create(doc, plan.Id, Punct(p["punct"], 0),
                        (T(p, "text") ?? "").Replace("\\n", "\n"), noptiuni);
                    o.Guid = nota.UniqueId;
                    break;
                }
                case "eticheta":
                {
                    var e = Element(doc, p, "guid");
                    // The plan comes from the element's own level first. The active view is used
                    // only if it is a plan, otherwise the operation fails.
                    var plan = (e.LevelId != ElementId.InvalidElementId
                        ? PlanulNivelului(doc, (Level)doc.GetElement(e.LevelId))
                        : null)
                        ?? (doc.ActiveView as ViewPlan)
                        ?? throw new InvalidOperationException("nu găsesc planul elementului");
                    var bb = e.get_BoundingBox(null);
                    // An explicit "punct" (even one equal to null is skipped) wins. Otherwise the
                    // tag sits at the centre of the element's model bounding box.
                    XYZ punct = p.TryGetValue("punct", out var pp) && pp != null
                        ? Punct(pp, 0)
                        : (bb.Min + bb.Max) / 2;
                    string? text = T(p, "text");
                    if (text != null)
                    {
                        // text liber: NU e atașat elementului
                        double marime = D(p, "marime") ?? 2;
                        o.Guid = TextNote.Create(doc, plan.Id, punct, text,
                            TipText(doc, "DALTELOR " + Nr(marime) + " mm", marime)).UniqueId;
                        atent.Add("în Revit eticheta cu text liber e un text: nu se mută cu elementul");
                    }
                    else
                    {
                        try
                        {
                            // TM_ADDBY_CATEGORY needs a tag family loaded for the element's
                            // category. Any failure is rethrown with the category name so the
                            // message says what is missing.
                            o.Guid = IndependentTag.Create(doc, plan.Id,
                                new Reference(e), false, TagMode.TM_ADDBY_CATEGORY,
                                TagOrientation.Horizontal, punct).UniqueId;
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(
                                "nu există o etichetă (tag) încărcată pentru " + (e.Category?.Name ?? "element")
                                + ": " + ex.Message);
                        }
                    }
                    break;
                }
                case "cota":
                {
                    var plan = PlanPentru(doc, etaje, p);
                    XYZ anc = Punct(p["pozitie"], 0);
                    var pereti = Pereti(doc, p);
                    var lib = PuncteLibere(p, "puncte");
                    string dirStr = (T(p, "directie") ?? "aliniat").ToLowerInvariant();
                    // Direction order: "x", "y", then first-to-last free point, then the first
                    // wall's location line, then X. For points (0,0) and (3,4) the direction is
                    // (0.6, 0.8). With walls present the free points still set the direction, but
                    // only the walls give references.
                    XYZ dir = dirStr == "x" ? XYZ.BasisX
                        : dirStr == "y" ? XYZ.BasisY
                        : lib.Count >= 2 ? (lib[^1] - lib[0]).Normalize()
                        : pereti.Count > 0 && pereti[0].Location is LocationCurve l0
                            ? (l0.Curve.GetEndPoint(1) - l0.Curve.GetEndPoint(0)).Normalize()
                            : XYZ.BasisX;
                    var refs = new ReferenceArray();
                    if (pereti.Count > 0)
                        // referință per FAȚĂ, una singură pe fiecare poziție
                        foreach (var fr in FetePerpe(pereti, dir)
                                     .GroupBy(f => Math.Round(f.Pos, 4))
                                     .Select(g => g.First())
                                     .OrderBy(f => f.Pos))
                            refs.Append(fr.Ref);
                    else
                        // puncte cotate: linie de detaliu nevăzută pe plan la fiecare punct
                        foreach (var q in lib.OrderBy(q => q.DotProduct(dir)))
                            refs.Append(LinieInvizibila(doc, plan, q, dir));
                    // A dimension needs at least two references, so one face or one point gives an
                    // error rather than an empty dimension.
                    if (refs.Size < 2)
                        throw new InvalidOperationException("n-am găsit cel puțin două referințe de cotat");
                    o.Guid = Cota(doc, plan, refs, anc, dir).UniqueId;
                    break;
                }
                case "cota_grosime":
                    foreach (var w in Pereti(doc, p))
                    {
                        // Only straight walls are handled, because the dimension line is placed
                        // perpendicular to a single constant direction.
                        if (w.Location is not LocationCurve l
                            || l.Curve is not Line drepta)
                        {
                            atent.Add("peretele " + w.Id + " nu e drept: sărit");
                            continue;
                        }
                        var plan = PlanulNivelului(doc, (Level)doc.GetElement(w.LevelId));
                        var ext = HostObjectUtils.GetSideFaces(w, ShellLayerType.Exterior).FirstOrDefault();
                        var intr = HostObjectUtils.GetSideFaces(w, ShellLayerType.Interior).FirstOrDefault();
                        if (plan == null || ext == null || intr == null)
                        {
                            atent.Add("peretele " + w.Id + ": fețele nu s-au găsit");
                            continue;
                        }
                        var refs = new ReferenceArray();
                        refs.Append(ext);
                        refs.Append(intr);
                        XYZ d = drepta.Direction;
                        // Rotating the wall direction 90° in plan gives the across-wall direction.
                        // For a wall along (1,0,0) this is (0,1,0). The dimension is laid through
                        // the wall's midpoint (normalized parameter 0.5).
                        XYZ perp = new XYZ(-d.Y, d.X, 0);
                        var cota = Cota(doc, plan, refs, drepta.Evaluate(0.5, true), perp);
                        o.Guid ??= cota.UniqueId;
                    }
                    break;
                case "cota_nivel":
                {
                    var plan = PlanPentru(doc, etaje, p);
                    foreach (var q in PuncteLibere(p, "puncte"))
                    {
                        var cota = CotaNivelPe(doc, plan, q);
                        // A point with no floor under it is reported with its coordinates passed
                        // through Comenzi.M, and the loop goes on.
                        if (cota == null) atent.Add("nicio placă sub ("
                            + Nr(Comenzi.M(q.X)) + "; "
                            + Nr(Comenzi.M(q.Y)) + ")");
                        else o.Guid ??= cota.UniqueId;
                    }
                    break;
                }
                case "cotare_plan":
                    CotarePlan(doc, etaje, o, atent);
                    break;
                case "cotare_vedere":
                {
                    var v = Vedere(doc, etaje, p["vedere"], true, out _);
                    CotareVedere(doc, v, o, atent);
                    break;
                }
                case "umplere":
                {
                    var plan = PlanPentru(doc, etaje, p);
                    var punctele = Contur(p);              // dreptunghi sau contur → colțurile
                    var tipImplicit = doc.GetDefaultElementTypeId(ElementTypeGroup.FilledRegionType);
                    ElementId tip;
                    // With a named hatch, a region type using that pattern is found or created.
                    // Without one, the document's default filled region type is used.
                    if (T(p, "hasura") is string h)
                    {
                        var fp = HasuraDupaNume(doc, h);
                        var regiune = TipRegiunePentru(doc, fp, out var facut);
                        if (facut != null) atent.Add("am făcut tipul de regiune „" + facut
                            + "” cu hașura „" + h + "”");
                        tip = regiune.Id;
                    }
                    else tip = tipImplicit;
                    var contur = new CurveLoop();
                    for (int i = 0; i < punctele.Count; i++)
                        contur.Append(Line.CreateBound(punctele[i], punctele[(i + 1) % punctele.Count]));
                    o.Guid = FilledRegion.Create(doc, tip, plan.Id,
                        new List<CurveLoop> { contur }).UniqueId;
                    break;
                }
                default:
                    break;
            }
            // At most 8 warnings are shown. With 11 the text is the first 8 joined by "; "
            // followed by " (+3)".
            if (atent.Count > 0)
                o.Atentie = string.Join("; ", atent.Take(8)) + (atent.Count > 8 ? " (+" + (atent.Count - 8) + ")" : "");
        }

        /// <summary>
        /// Returns the corners of a filled region in order, from either two rectangle corners or a
        /// free outline.
        /// </summary>
        private static List<XYZ> Contur(Dictionary<string, object?> p)
        {
            if (p.ContainsKey("dreptunghi"))
            {
                // două colțuri opuse, oricare: x1,y1 și x2,y2, în metri
                var c = PuncteLibere(p, "dreptunghi");
                if (c.Count != 2) throw new ArgumentException(
                    "`dreptunghi` = [[x1, y1], [x2, y2]], două colțuri opuse");
                // The corners may come in any order. Taking min/max makes (5,1),(2,4) and
                // (2,1),(5,4) give the same rectangle.
                double x0 = Math.Min(c[0].X, c[1].X), x1 = Math.Max(c[0].X, c[1].X);
                double y0 = Math.Min(c[0].Y, c[1].Y), y1 = Math.Max(c[0].Y, c[1].Y);
                if (x1 - x0 < Ft(0.001) || y1 - y0 < Ft(0.001))
                    throw new ArgumentException("dreptunghiul n-are lățime sau înălțime");
                // The corners go (x0,y0) → (x1,y0) → (x1,y1) → (x0,y1), counter-clockwise in plan,
                // at Z = 0.
                return new List<XYZ> { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0),
                    new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
            }
            var contur = PuncteLibere(p, "contur");
            if (contur.Count < 3) throw new ArgumentException(
                "dă `dreptunghi`: [[x1, y1], [x2, y2]] sau `contur`: [[x, y], ...] (cel puțin 3 puncte)");
            // The closing duplicate is dropped only when more than three points remain. This
            // leaves at least three distinct points, and CurveLoop would otherwise get a
            // zero-length closing line.
            if (contur.Count > 3 && contur[0].IsAlmostEqualTo(contur[^1]))
                contur.RemoveAt(contur.Count - 1);   // conturul închis: fără punctul dublat
            // A near-zero area rejects collinear or fully repeated points, which cannot form a
            // region.
            if (Math.Abs(Arie(contur)) < 1e-6)
                throw new ArgumentException("conturul n-are arie");
            return contur;
        }

        /// <summary>aria cu semn a unui contur poligonal (x·cy − cx·y), în metri pătrați</summary>
        private static double Arie(List<XYZ> c)
        {
            // This is the shoelace formula. For the unit square (0,0),(1,0),(1,1),(0,1) the terms
            // are 0+1+1+0 = 2, so the area is 1. The result is positive when the points run
            // counter-clockwise.
            double s = 0;
            for (int i = 0; i < c.Count; i++)
            {
                var a = c[i];
                var b = c[(i + 1) % c.Count];
                s += Comenzi.M(a.X) * Comenzi.M(b.Y) - Comenzi.M(b.X) * Comenzi.M(a.Y);
            }
            return s / 2;
        }

        private static FilledRegionType TipRegiunePentru(Document doc, FillPatternElement f,
            out string? nou)
        {
            nou = null;
            // un tip de regiune pe hașură: se folosește cel existent, altfel se face unul nou
            var tipuri = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>().ToList();
            // A region type is reused when its foreground pattern is this hatch, whatever its
            // name.
            var existenta = tipuri.FirstOrDefault(x => x.ForegroundPatternId == f.Id);
            if (existenta != null) return existenta;
            // The new type copies the default filled region type, or the first one found if the
            // default is not a FilledRegionType, so its other settings come from that type.
            var baza = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.FilledRegionType))
                as FilledRegionType
                ?? tipuri.First();
            string nume = "Daltelor - " + f.Name;
            int n = 2;
            while (tipuri.Any(x => x.Name == nume)) nume = "Daltelor - " + f.Name + " (" + n++ + ")";
            existenta = (FilledRegionType)baza.Duplicate(nume);
            existenta.ForegroundPatternId = f.Id;
            nou = nume;
            return existenta;
        }

        /// <summary>
        /// Maps a direction and its opposite to one plan vector with X &gt; 0, or with X ≈ 0 and Y
        /// ≥ 0. So (-1,0,0) → (1,0,0) and (0,-1,0) → (0,1,0). A vertical or zero vector gives X.
        /// </summary>
        private static XYZ Canonic(XYZ d)
        {
            var u = new XYZ(d.X, d.Y, 0);
            if (u.GetLength() < 1e-9) return XYZ.BasisX;
            u = u.Normalize();
            return u.X < -1e-9 || (Math.Abs(u.X) <= 1e-9 && u.Y < 0) ? -u : u;
        }

        /// <summary>așa cum se vede o cotă, pe plan: direcția, linia măsurării și extremele
        /// (spatele de cotă, nu segmentul: un segment poate ieși ca să lase loc săgeților)</summary>
        private static CotaVazuta? Vazuta(Dimension d)
        {
            if (d.Curve is not Line l) return null;
            var v = new CotaVazuta { Dir = Canonic(l.Direction) };
            XYZ? orig = null;
            if (d.NumberOfSegments > 0)
            {
                foreach (DimensionSegment seg in d.Segments)
                    if (seg.Value is double val && seg.Origin != null)
                    {
                        // Each segment's value is centred on its origin. A 3 ft segment whose
                        // origin projects to 10 adds the extremes 8.5 and 11.5.
                        double c = seg.Origin.DotProduct(v.Dir);
                        v.T.Add(c - val / 2); v.T.Add(c + val / 2);
                        orig ??= seg.Origin;
                    }
            }
            else if (d.Value is double val && d.Origin != null)
            {
                double c = d.Origin.DotProduct(v.Dir);
                v.T.Add(c - val / 2); v.T.Add(c + val / 2);
                orig = d.Origin;
            }
            if (orig == null || v.T.Count < 2) return null;
            // This is the signed offset of the dimension line from the plan origin, across Dir.
            // With Dir (1,0) and origin (5,3) it is 3, so parallel dimensions on different lines
            // differ here.
            v.Linie = -orig.X * v.Dir.Y + orig.Y * v.Dir.X;
            return v;
        }

        /// <summary>aceeași cotă, din nou? cu toleranță de 2 cm</summary>
        private static bool Repetata(CotaVazuta n, IEnumerable<CotaVazuta> vazute, double prag)
        {
            double tol = Ft(0.02);
            // Two dimensions match when all of these hold: same canonical direction, lines within
            // 2 cm, each has an extreme within 2 cm of one of the other's, and their Mas values
            // differ by at most prag.
            return vazute.Any(v => Canonic(v.Dir).IsAlmostEqualTo(n.Dir, 1e-4)
                && Math.Abs(n.Linie - v.Linie) <= tol
                && v.T.Any(a => n.T.Any(b => Math.Abs(a - b) <= tol))
                && n.T.Any(a => v.T.Any(b => Math.Abs(a - b) <= tol))
                && Math.Abs(v.Mas - n.Mas) <= prag);
        }

        /// <summary>Interioare/camere: pe implicit e true (arhitectura merge spre interior);
        /// `interior: false` = pe linia fațadei</summary>
        private static bool CotePeCamere(Dictionary<string, object?> p)
            => JsonCititor.Bool(p, "interior") ?? !(JsonCititor.Bool(p, "interioare") ?? false);

        /// <summary>fețele plane ale pereților, perpendiculare pe direcție, cu referințele
        /// și poziția lor de-a lungul direcției</summary>
        private static List<(Reference Ref, double Pos)> FetePerpe(IEnumerable<Wall> ws, XYZ dir)
        {
            var fete = new List<(Reference, double)>();
            // ComputeReferences is required so the faces carry references that NewDimension can
            // use.
            var opt = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            foreach (var w in ws)
            foreach (var g in w.get_Geometry(opt) ?? Enumerable.Empty<GeometryObject>())
            {
                if (g is not Solid s || s.Volume <= 1e-9) continue;
                foreach (Face o in s.Faces)
                {
                    if (o is not PlanarFace f) continue;
                    // This keeps faces whose normal is parallel or antiparallel to the direction
                    // within 0.001. For such a plane, any point on it, including its origin,
                    // projects to the same position.
                    if (Math.Abs(Math.Abs(f.FaceNormal.DotProduct(dir)) - 1) >= 0.001) continue;
                    if (f.Reference == null) continue;
                    fete.Add((f.Reference, f.Origin.DotProduct(dir)));
                }
            }
            return fete;
        }

        /// <summary>
        /// Thins positions sorted in order. A face is kept only if it lies at least Ft(0.05) past
        /// the last kept one, so points at 0, 0.03 and 0.06 (in Ft(…) units of metres) keep 0 and
        /// 0.06.
        /// </summary>
        private static List<(Reference Ref, double Pos)> Rarite(
            List<(Reference Ref, double Pos)> fete)
        {
            var r = new List<(Reference Ref, double Pos)>();
            foreach (var f in fete.OrderBy(x => x.Pos))
                if (r.Count == 0 || f.Pos - r[^1].Pos >= Ft(0.05)) r.Add(f);
            return r;
        }

        /// <summary>
        /// Looks up the graphics style of the Invisible Lines category. It returns null if the
        /// document has none, and the caller then leaves the default line style.
        /// </summary>
        private static GraphicsStyle? Invizibil(Document doc) => new FilteredElementCollector(doc)
            .OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
            .FirstOrDefault(g => g.GraphicsStyleCategory?.Id
                .Equals(new ElementId(BuiltInCategory.OST_InvisibleLines)) == true);

        private static Reference LinieInvizibila(Document doc, View v, XYZ q, XYZ dir)
        {
            // The short line runs across the dimension direction, Ft(0.1) each side of the point.
            // Its end-to-end direction is therefore perpendicular to dir, which is what a
            // reference for a linear dimension along dir needs.
            var normal = new XYZ(-dir.Y, dir.X, 0) * Ft(0.1);
            var dc = doc.Create.NewDetailCurve(v, Line.CreateBound(q - normal, q + normal));
            var stil = Invizibil(doc);
            if (stil != null) dc.LineStyle = stil;
            return dc.GeometryCurve.Reference;
        }

        private static Dimension Cota(Document doc, View v, ReferenceArray refs, XYZ prin, XYZ dir)
        {
            // Both the passing point and the direction are flattened to Z = 0, so the dimension
            // line lies in plan whatever height the anchor came with.
            var linie = Line.CreateUnbound(new XYZ(prin.X, prin.Y, 0), new XYZ(dir.X, dir.Y, 0).Normalize());
            return doc.Create.NewDimension(v, linie, refs)
                ?? throw new InvalidOperationException("Revit n-a putut face cota");
        }

        private static SpotDimension? CotaNivelPe(Document doc, ViewPlan plan, XYZ q)
        {
            // Only floors hosted on the plan's own level are searched, so a point over a floor of
            // another level gives null.
            var nivel = plan.GenLevel;
            foreach (var pl in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>()
                         .Where(f => f.LevelId == nivel.Id))
            {
                var bb = pl.get_BoundingBox(null);
                if (bb == null || q.X < bb.Min.X || q.X > bb.Max.X
                               || q.Y < bb.Min.Y || q.Y > bb.Max.Y) continue;
                foreach (var r in HostObjectUtils.GetTopFaces(pl))
                {
                    if (pl.GetGeometryObjectFromReference(r) is not Face f) continue;
                    // The point is projected down from just above the floor's bounding box. A
                    // projection whose XY drifts more than 0.001 from q means the face is not
                    // directly under the point, so that face is skipped.
                    var it = f.Project(new XYZ(q.X, q.Y, bb.Max.Z + 1));
                    if (it == null) continue;
                    var p = it.XYZPoint;
                    if (Math.Abs(p.X - q.X) > 0.001 || Math.Abs(p.Y - q.Y) > 0.001) continue;
                    var cap = p + new XYZ(Ft(0.6), Ft(0.6), 0);
                    // The first matching top face wins. The leader bends Ft(0.6) diagonally from
                    // the point and ends Ft(0.5) further along X.
                    return doc.Create.NewSpotElevation(plan, r, p, cap, cap + new XYZ(Ft(0.5), 0, 0), p, true);
                }
            }
            return null;
        }
    }
}
