/*
 * Builds a per-document index of text notes, model and detail lines and CAD imports, and uses it
 * to find the closed outline around a text carrying a cadastral or topographic number, plus the
 * named UAT outline that text falls in. Cauta is the entry point: it parses the request and gets
 * the index through Ia, which keeps it in a static field guarded by Lacat; the DocumentChanged
 * handler marks that cached index dirty. Cauta then takes the labels from the token dictionary,
 * filters them by the optional UAT, and resolves each one through UatLa and Parcela. Parcela
 * prefers closed chains of lines; otherwise it grows a search window over a Grila bucket grid and
 * builds faces from the segments it returns. Results are sorted, deduplicated and written as JSON,
 * and an unambiguous result is highlighted by Evidentiaza.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit
{
    /// <summary>
    /// Gaseste parcelele (loturile cadastrale) dintr-un proiect dupa numarul lor cadastral sau
    /// topografic scris in texte (ex. 322783): conturul inchis de linii din jurul etichetei si
    /// UAT-ul in care cade, apoi le evidentiaza.
    ///
    ///  - Liniile (de model sau de detaliu) primesc rolul dupa stilul lor: liniile de cladiri se sar,
    ///    liniile de UAT se tin separat, restul sint contururi de parcela / cadastru.
    ///  - Importurile CAD neexplodate nu se pot citi prin API; iesirea le numeste.
    ///  - Un contur de UAT ia numele celui mai inalt text de UAT aflat in el.
    /// </summary>
    internal static class Parcele
    {
        // 1 mm in picioare.
        private const double Tol = 1.0 / 304.8;

        // latura de pornire a ferestrei de cautare in jurul etichetei: 30 m; fereastra creste de 2,5 ori.
        private const double FereastraStart = 30 / 0.3048;

        /// <summary>
        /// Hard caps: segments one window query may gather before it gives up, labels examined per
        /// search, and markers placed per outline.
        /// </summary>
        private const int MaxSegmenteFereastra = 300000;
        private const int MaxEtichete = 5000;
        private const int MaxBuline = 24;

        #region Indexul

        /// <summary>
        /// One indexed text note: its element, its owning view and its insertion point in feet. The
        /// token lists in Index store the position of this object in Index.Texte, not the element
        /// id.
        /// </summary>
        private sealed class Text
        {
            /// <summary>
            /// Vedere is never InvalidElementId here, since texts without an owning view are not
            /// indexed.
            /// </summary>
            public ElementId Id, Vedere;
            public double X, Y;
        }

        /// <summary>
        /// One indexed line. Vedere is the owning view for detail lines and InvalidElementId for
        /// model lines. Rol is 0, 1 or 2 and comes from the line style, where 2 marks UAT lines. P
        /// holds the points flattened as x0, y0, x1, y1, … in feet.
        /// </summary>
        private sealed class Curba
        {
            public ElementId Id;
            public ElementId Vedere;
            public string Stil;
            public int Rol;
            /// <summary>
            /// Set from the element id value and passed to ParceleGraf.Lanturi with the points.
            /// </summary>
            public long Ordine;
            public double[] P;
        }

        // conturul unui UAT si numele celui mai inalt text de UAT din el.
        private sealed class UatFata
        {
            /// <summary>
            /// F is the UAT outline; Nume is the raw text that named it and Norm its normalized
            /// form, used for comparing with the requested UAT.
            /// </summary>
            public ParceleGraf.Fata F;
            public string Nume;
            public string Norm;
            /// <summary>
            /// Starts at -1 so that the first text naming this outline wins even when its height
            /// could not be read and was stored as 0.
            /// </summary>
            public double Marime = -1;
        }

        /// <summary>
        /// All geometry of one view, or of model lines when Vedere is InvalidElementId. Segm has a
        /// list for each of the three roles. Grile and Contururi exist only for roles 0 and 1,
        /// because UAT lines end up in Uaturi instead.
        /// </summary>
        private sealed class Spatiu
        {
            public ElementId Vedere;
            /// <summary>
            /// InvalidElementId counts as a plan, so the model-line space is itself marked as plan.
            /// </summary>
            public bool Plan;
            public readonly List<ParceleGraf.Seg>[] Segm = { new List<ParceleGraf.Seg>(), new List<ParceleGraf.Seg>(), new List<ParceleGraf.Seg>() };
            public readonly Grila[] Grile = new Grila[2];
            public readonly List<ParceleGraf.Fata>[] Contururi = { new List<ParceleGraf.Fata>(), new List<ParceleGraf.Fata>() };
            public List<UatFata> Uaturi = new List<UatFata>();
        }

        /// <summary>
        /// Everything one build reads from a document. Ids collects every indexed text, line and
        /// import id, so that deleting any of them can be detected. Importuri keeps each CAD import
        /// with its name and whether it is linked.
        /// </summary>
        private sealed class Index
        {
            public Document Doc;
            /// <summary>
            /// Volatile because the change handler sets it without taking Lacat; once it is true,
            /// the next Ia call rebuilds.
            /// </summary>
            public volatile bool Murdar;
            public int ConstruitMs;
            public int NrTexte;
            public int NrCladiri;
            /// <summary>
            /// Maps each text token to the positions in Texte of the texts containing it.
            /// </summary>
            public readonly Dictionary<string, List<int>> Tokeni = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            public readonly List<Text> Texte = new List<Text>();
            public readonly List<Curba> Curbe = new List<Curba>();
            public readonly Dictionary<ElementId, Spatiu> Spatii = new Dictionary<ElementId, Spatiu>();
            public readonly HashSet<ElementId> Ids = new HashSet<ElementId>();
            public readonly List<(ElementId Id, string Nume, bool Legat)> Importuri = new List<(ElementId, string, bool)>();
        }

        /// <summary>
        /// Lacat guards _idx. _abonat becomes true only after both application events were hooked,
        /// so the hooks are added at most once after a success.
        /// </summary>
        private static readonly object Lacat = new object();
        private static Index _idx;
        private static bool _abonat;

        /// <summary>Indexul proiectului, refacut cand s-a schimbat desenul sau cind se cere.</summary>
        private static Index Ia(Document doc, bool refa, out bool dinCache)
        {
            lock (Lacat)
            {
                Index x = _idx;
                // The cached index is reused only when no rebuild was asked for, nothing marked it
                // dirty, and it belongs to this same, still valid document. Otherwise it is
                // dropped before a new one is built.
                if (x != null && !refa && !x.Murdar && x.Doc.IsValidObject && x.Doc.Equals(doc))
                {
                    dinCache = true;
                    return x;
                }
                _idx = null;
            }
            // If hooking the events throws, _abonat stays false and the next call tries again.
            if (!_abonat)
            {
                try
                {
                    doc.Application.DocumentChanged += LaSchimbare;
                    doc.Application.DocumentClosing += LaInchidere;
                    _abonat = true;
                }
                catch (Exception ex) { Jurnal.Scrie("parcela: evenimentele documentului: " + ex.Message); }
            }
            // The build runs without holding Lacat, so the event handlers are not blocked while it
            // runs.
            Index x2 = Construieste(doc);
            // Without the events, edits cannot be noticed. The new index is therefore marked dirty
            // at once, and the next call builds a fresh one.
            if (!_abonat) x2.Murdar = true;
            lock (Lacat) _idx = x2;
            dinCache = false;
            return x2;
        }

        private static void LaInchidere(object s, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            // Drops the cached index only when the closing document is the one it was built from.
            lock (Lacat)
                if (_idx != null && _idx.Doc.IsValidObject && _idx.Doc.Equals(e.Document)) _idx = null;
        }

        /// <summary>Marcheaza indexul ca murdar cind se sterge un element indexat sau se adauga /
        /// modifica un text, o linie sau un import; la orice eroare, la fel.</summary>
        private static void LaSchimbare(object s, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            Index x = _idx;
            // Returns early when nothing is cached or the index is already dirty, so further
            // changes cost nothing until the next rebuild.
            if (x == null || x.Murdar) return;
            try
            {
                Document doc = e.GetDocument();
                if (!x.Doc.IsValidObject || !x.Doc.Equals(doc)) return;
                // Deleted elements no longer resolve through GetElement, so they are checked
                // against the indexed ids instead. Deleting an element that was never indexed
                // leaves the index valid.
                foreach (ElementId id in e.GetDeletedElementIds())
                    if (x.Ids.Contains(id)) { x.Murdar = true; return; }
                // Added or modified elements invalidate the index only when they are text notes,
                // lines or imports. A change to any other kind of element leaves it valid.
                foreach (ElementId id in e.GetAddedElementIds().Concat(e.GetModifiedElementIds()))
                {
                    Element el = doc.GetElement(id);
                    if (el is TextNote || el is CurveElement || el is ImportInstance)
                    { x.Murdar = true; return; }
                }
            }
            catch { x.Murdar = true; }
        }

        /// <summary>
        /// Reads all text notes, then the lines, then the imports, one pass each. It then builds
        /// closed chains per view, style and role, a segment grid per space, and the UAT outlines,
        /// and finally names the UATs from their texts. All coordinates are in feet in the XY
        /// plane.
        /// </summary>
        private static Index Construieste(Document doc)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Index x = new Index { Doc = doc };
            List<string> tok = new List<string>(4);
            var vederiPlan = new Dictionary<ElementId, bool>();

            // InvalidElementId, the model-line view, is a plan. For every other view the answer is
            // computed once and cached.
            bool EstePlan(ElementId v)
            {
                if (v == ElementId.InvalidElementId) return true;
                if (!vederiPlan.TryGetValue(v, out bool plan)) vederiPlan[v] = plan = doc.GetElement(v) is ViewPlan;
                return plan;
            }

            // Creates the space for a view the first time a line or group needs it.
            Spatiu SpatiuDe(ElementId v)
            {
                if (!x.Spatii.TryGetValue(v, out Spatiu sp)) x.Spatii[v] = sp = new Spatiu { Vedere = v, Plan = EstePlan(v) };
                return sp;
            }

            // textele care pot fi nume de UAT, cu vederea, punctul si inaltimea lor
            var ets = new List<(ElementId Vedere, string Nume, double X, double Y, double Inaltime)>();
            // Text heights keyed by text type id, so each type's TEXT_SIZE is read only once. A
            // missing or failing read is stored as 0.
            var inaltimi = new Dictionary<ElementId, double>();

            foreach (TextNote t in new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                string text; XYZ c;
                try { text = t.Text; c = t.Coord; } catch { continue; }
                // Blank texts and texts without an owning view are not indexed at all and do not
                // count in NrTexte.
                if (string.IsNullOrWhiteSpace(text) || t.OwnerViewId == ElementId.InvalidElementId) continue;
                x.NrTexte++;
                // i is the text's position in Texte, and it is what the token lists store.
                int i = x.Texte.Count;
                x.Texte.Add(new Text { Id = t.Id, Vedere = t.OwnerViewId, X = c.X, Y = c.Y });
                x.Ids.Add(t.Id);
                // ParceleText.Tokeni refills tok with this text's tokens. Each token then gets i
                // appended to its list in Tokeni.
                ParceleText.Tokeni(text, tok);
                foreach (string k in tok)
                {
                    if (!x.Tokeni.TryGetValue(k, out List<int> l)) x.Tokeni[k] = l = new List<int>(1);
                    l.Add(i);
                }
                // Texts that may be UAT names also go to ets, which is used after the UAT outlines
                // exist.
                if (ParceleText.PoateFiNumeUat(text))
                {
                    // inaltimea textului, din tipul lui; citita o data pe tip.
                    if (!inaltimi.TryGetValue(t.GetTypeId(), out double ina))
                    {
                        ina = 0;
                        try { ina = doc.GetElement(t.GetTypeId())?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0; }
                        catch { }
                        inaltimi[t.GetTypeId()] = ina;
                    }
                    // The name is stored trimmed, together with the insertion point and the height
                    // read above.
                    ets.Add((t.OwnerViewId, text.Trim(), c.X, c.Y, ina));
                }
            }

            // Role and name are cached per style id, so each style is classified only once.
            var roluri = new Dictionary<ElementId, (int rol, string stil)>(); // pe stil: rolul (-1 = cladire) si numele
            foreach (CurveElement l in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                CurveElementType kind;
                try { kind = l.CurveElementType; } catch { continue; }
                // Only model and detail lines are kept; other curve element kinds are skipped.
                if (kind != CurveElementType.ModelCurve && kind != CurveElementType.DetailCurve) continue;
                Element stil = l.LineStyle;
                // Lines without a style share the InvalidElementId entry, with an empty style
                // name.
                ElementId sid = stil?.Id ?? ElementId.InvalidElementId;
                if (!roluri.TryGetValue(sid, out var rs))
                {
                    string nume = stil?.Name ?? "";
                    ParceleText.Rol(nume, out bool cl, out bool al, out bool zr);
                    // The flags are tested in order: building gives -1 even if the style also
                    // carries another flag, then 2, then 0, and anything else becomes 1.
                    roluri[sid] = rs = (cl ? -1 : al ? 2 : zr ? 0 : 1, nume);
                }
                // Building lines are counted and dropped before any geometry is read.
                if (rs.rol < 0) { x.NrCladiri++; continue; }
                Curve c;
                try { c = l.GeometryCurve; } catch { continue; }
                // Unbound curves are skipped.
                if (c == null || !c.IsBound) continue;
                IList<XYZ> pts;
                // Straight lines contribute their two endpoints; any other curve is tessellated
                // into a polyline.
                if (c is Autodesk.Revit.DB.Line) pts = new[] { c.GetEndPoint(0), c.GetEndPoint(1) };
                else { try { pts = c.Tessellate(); } catch { continue; } }
                if (pts.Count < 2) continue;
                // liniile de model care nu stau intr-un plan orizontal se sar.
                ElementId vid = kind == CurveElementType.DetailCurve ? l.OwnerViewId : ElementId.InvalidElementId;
                // Detail lines are kept whatever their Z. A model line counts as horizontal when
                // every point lies within Tol (1 mm) of the first point's Z.
                if (vid == ElementId.InvalidElementId && pts.Any(q => Math.Abs(q.Z - pts[0].Z) > Tol)) continue;
                // k is the line's position in Curbe. Each segment carries it, so faces built from
                // segments can point back to their source lines.
                int k = x.Curbe.Count;
                var perechi = new double[2 * pts.Count];
                for (int i = 0; i < pts.Count; i++)
                    { perechi[2 * i] = pts[i].X; perechi[2 * i + 1] = pts[i].Y; }
                x.Curbe.Add(new Curba { Id = l.Id, Vedere = vid, Stil = rs.stil, Rol = rs.rol, Ordine = l.Id.Value, P = perechi });
                x.Ids.Add(l.Id);
                // Segments go to the space of the line's view, in the list of the line's role.
                var sl = SpatiuDe(vid).Segm[rs.rol];
                for (int i = 1; i < pts.Count; i++)
                    sl.Add(new ParceleGraf.Seg(pts[i - 1].X, pts[i - 1].Y, pts[i].X, pts[i].Y, k));
            }

            // Every import instance, linked or not, is recorded. Its name is the category name,
            // else the type name, else the instance name.
            foreach (ImportInstance im in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                string nume;
                try { nume = im.Category?.Name ?? doc.GetElement(im.GetTypeId())?.Name ?? im.Name; }
                catch { nume = im.Name; }
                x.Importuri.Add((im.Id, nume, im.IsLinked));
                x.Ids.Add(im.Id);
            }

            // Closed chains of UAT lines, per view, kept apart from the spaces until the spaces
            // are finished.
            var contururi = new Dictionary<ElementId, List<ParceleGraf.Fata>>();
            // Lines are chained only with lines of the same view, style and role. An outline drawn
            // in two styles therefore cannot close through Lanturi. Sursa carries the Curbe index
            // into the resulting faces.
            foreach (IGrouping<(ElementId Vedere, string Stil, int Rol), int> g in Enumerable.Range(0, x.Curbe.Count)
                .GroupBy(i => (x.Curbe[i].Vedere, x.Curbe[i].Stil, x.Curbe[i].Rol)))
            {
                List<ParceleGraf.Fata> f = ParceleGraf.Lanturi(g.Select(i => new ParceleGraf.Latura { Ordine = x.Curbe[i].Ordine, P = x.Curbe[i].P, Sursa = i }).ToList(), Tol);
                // Chains of roles 0 and 1 become the space's Contururi; UAT chains wait in
                // contururi.
                if (g.Key.Rol < 2) SpatiuDe(g.Key.Vedere).Contururi[g.Key.Rol].AddRange(f);
                else
                {
                    if (!contururi.TryGetValue(g.Key.Vedere, out List<ParceleGraf.Fata> l2)) contururi[g.Key.Vedere] = l2 = new List<ParceleGraf.Fata>();
                    l2.AddRange(f);
                }
            }

            foreach (Spatiu s in x.Spatii.Values)
            {
                // Grids are built only for roles 0 and 1. An empty segment list still gets a grid,
                // with inverted bounds.
                for (int r = 0; r < 2; r++) s.Grile[r] = new Grila(s.Segm[r]);
                // UAT outlines come from the closed chains of UAT lines in this view when there
                // are any. Only when there are none are faces built from the loose UAT segments,
                // and that needs at least three segments.
                if (contururi.TryGetValue(s.Vedere, out List<ParceleGraf.Fata> lanturiUat) && lanturiUat.Count > 0)
                    s.Uaturi = lanturiUat.Select(f => new UatFata { F = f }).ToList();
                else if (s.Segm[2].Count >= 3)
                    s.Uaturi = ParceleGraf.Fete(s.Segm[2], Tol).Select(f => new UatFata { F = f }).ToList();
            }

            // fiecare text de UAT numeste cel mai mic contur de UAT in care cade
            foreach (var (vedere, Nume, X, Y, ina) in ets)
            {
                UatFata u = null;
                // Through SpatiiPentru, a text in a plan view also sees UAT outlines drawn as
                // model lines. Example: two texts with heights 2.5 mm and 5 mm in the same outline
                // leave it named by the 5 mm text, whatever their order.
                foreach (Spatiu s in SpatiiPentru(x, vedere))
                    foreach (UatFata f in s.Uaturi)
                        if (f.F.Contine(X, Y) && (u == null || f.F.Arie < u.F.Arie)) u = f;
                // cel mai inalt text castiga; la inaltimi egale ramine primul.
                if (u != null && ina > u.Marime)
                { u.Nume = Nume; u.Norm = ParceleText.NormUat(Nume); u.Marime = ina; }
            }

            // Build time is kept for the JSON output. The log counts only the UAT outlines that
            // received a name.
            x.ConstruitMs = (int)sw.ElapsedMilliseconds;
            Jurnal.Scrie("parcela: index " + x.NrTexte + " texte, " + x.Curbe.Count + " linii, "
                + x.Spatii.Values.Sum(s => s.Uaturi.Count(u => u.Nume != null)) + " UAT, " + x.NrCladiri + " linii de cladiri sarite, "
                + x.Importuri.Count + " importuri CAD, " + x.ConstruitMs + " ms");
            return x;
        }

        /// <summary>Spatiile in care se cauta pentru vederea v: al ei si, la planuri, cel al liniilor de model
        /// (vederea invalida).</summary>
        private static IEnumerable<Spatiu> SpatiiPentru(Index x, ElementId v)
        {
            // The view's own space comes first. The model-line space follows only for a real view
            // that is a plan, judged by the cached Plan flag, or by the element's type when the
            // view has no lines of its own. For InvalidElementId the model-line space is returned
            // only once.
            if (x.Spatii.TryGetValue(v, out Spatiu s)) yield return s;
            if (v != ElementId.InvalidElementId && x.Spatii.TryGetValue(ElementId.InvalidElementId, out Spatiu p)
                && (s?.Plan ?? x.Doc.GetElement(v) is ViewPlan)) yield return p;
        }

        /// <summary>
        /// Returns the smallest outline containing (px, py) for a label in view vedere, or null.
        /// Closed chains are tried first, role 0 before role 1, and within a role the smallest area
        /// wins. A role's loose segments are searched only when no space has any closed chain of
        /// that role. Warnings about a capped search go into atentie.
        /// </summary>
        private static ParceleGraf.Fata Parcela(Index x, ElementId vedere, double px, double py, List<string> atentie)
        {
            List<Spatiu> spatii = SpatiiPentru(x, vedere).ToList();
            // intii contururile inchise din polilinii
            for (int r = 0; r < 2; r++)
            {
                ParceleGraf.Fata best = null;
                foreach (Spatiu s in spatii)
                    foreach (ParceleGraf.Fata f in s.Contururi[r]) if ((best == null || f.Arie < best.Arie) && f.Contine(px, py)) best = f;
                if (best != null) return best;
            }
            var loc = new List<ParceleGraf.Seg>();
            for (int rol = 0; rol < 2; rol++)
            {
                if (spatii.Any(s => s.Contururi[rol].Count > 0)) continue;
                // Grids with inverted bounds hold no segments and are left out.
                var gs = spatii.Select(s => s.Grile[rol]).Where(g => g != null && g.X1 >= g.X0).ToList();
                if (gs.Count == 0) continue;
                // The union of the bounds of all remaining grids, used to decide when a window
                // already covers everything.
                double bx0 = gs.Min(g => g.X0), by0 = gs.Min(g => g.Y0), bx1 = gs.Max(g => g.X1), by1 = gs.Max(g => g.Y1);
                // h is the half-width of the window. With h = 30 m, 75 m, 187.5 m, …, windows are
                // 60 m, 150 m, 375 m, … across, until one of the exits below.
                for (double h = FereastraStart;; h *= 2.5)
                {
                    double x0 = px - h, y0 = py - h, x1 = px + h, y1 = py + h;
                    loc.Clear();
                    bool complet = true;
                    // Every grid is queried even after one reports overflow, because &= evaluates
                    // the call each time; any false result is kept.
                    foreach (Grila g in gs) complet &= g.Cauta(x0, y0, x1, y1, loc);
                    // Overflow abandons this role and adds a warning quoting the half-width h. The
                    // loop then moves on to the next role, if any.
                    if (!complet)
                    {
                        atentie.Add("prea multe linii in jurul etichetei; am cautat doar pina la " + Math.Round(Comenzi.M(h)) + " m");
                        break;
                    }
                    ParceleGraf.Fata inauntru = null;
                    // cea mai mica fata care contine punctul; se ia doar daca nu atinge marginea
                    // ferestrei, sau daca fereastra acopera deja toate liniile.
                    foreach (ParceleGraf.Fata f in ParceleGraf.Fete(loc, Tol)) if (f.Contine(px, py) && (inauntru == null || f.Arie < inauntru.Arie)) inauntru = f;
                    bool acoperaTot = x0 <= bx0 && y0 <= by0 && x1 >= bx1 && y1 >= by1;
                    // A face touching the window's edge may be cut by it, so it is accepted only
                    // when it lies at least Tol inside all four edges, or when the window already
                    // holds every segment. Example: a 40 m parcel with the label near its middle
                    // fits the first 60 m window; if it reaches the edge, the window grows to 150
                    // m and the faces are rebuilt.
                    if (inauntru != null && (acoperaTot || (inauntru.X0 > x0 + Tol && inauntru.Y0 > y0 + Tol
                                                   && inauntru.X1 < x1 - Tol && inauntru.Y1 < y1 - Tol)))
                        return inauntru;
                    // Once the window covers every segment and nothing contains the point, the
                    // label lies outside all outlines of this role.
                    if (acoperaTot) break;
                }
            }
            return null;
        }

        /// <summary>In ce UAT cade punctul: cel mai mic contur de UAT cu nume care il contine.</summary>
        private static UatFata UatLa(Index x, ElementId vedere, double px, double py)
        {
            UatFata best = null;
            foreach (Spatiu s in SpatiiPentru(x, vedere))
                foreach (UatFata f in s.Uaturi)
                    if (f.Nume != null && f.F.Contine(px, py) && (best == null || f.F.Arie < best.F.Arie)) best = f;
            return best;
        }
        #endregion

        #region Cautarea

        /// <summary>
        /// Uniform bucket grid over one list of segments, stored compressed in rows.
        /// _start[c].._start[c+1] is the range in _item holding the indexes of the segments that
        /// touch cell c, where c = row × _nx + column. A segment is listed in every cell its
        /// bounding box spans.
        /// </summary>
        private sealed class Grila
        {
            private readonly List<ParceleGraf.Seg> _s;
            private readonly double _x0, _y0, _cw, _ch;
            private readonly int _nx, _ny;
            private readonly int[] _start, _item;
            /// <summary>
            /// _stampila[k] equals _runda once segment k has been seen in the current query, so a
            /// segment spanning several cells is reported once.
            /// </summary>
            private readonly int[] _stampila; // segmentul deja primit in fereastra, dupa runda
            private int _runda;
            public readonly double X0, Y0, X1, Y1;

            public Grila(List<ParceleGraf.Seg> s)
            {
                _s = s;
                _stampila = new int[s.Count];
                // With no segments, _nx stays 0 and Cauta returns at once with nothing added. The
                // bounds are left inverted (X1 < X0), so the search skips this grid.
                if (s.Count == 0) { _start = new int[1]; _item = new int[0]; _ny = _nx = 0; X0 = Y0 = double.MaxValue; X1 = Y1 = double.MinValue; return; }
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (ParceleGraf.Seg g in s)
                {
                    x0 = Math.Min(x0, Math.Min(g.X0, g.X1)); x1 = Math.Max(x1, Math.Max(g.X0, g.X1));
                    y0 = Math.Min(y0, Math.Min(g.Y0, g.Y1)); y1 = Math.Max(y1, Math.Max(g.Y0, g.Y1));
                }
                X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
                // Zero widths or heights are raised to 1e-6, so the cell sizes never divide by
                // zero.
                double w = Math.Max(x1 - x0, 1e-6), h = Math.Max(y1 - y0, 1e-6);
                // The cell side is twice the side of a square holding one segment on average.
                // Example: 10,000 segments over 1,000 × 1,000 ft give √100 × 2 = 20 ft cells, a 50
                // × 50 grid. Each axis is capped at 2,048 cells.
                double cm = Math.Max(Math.Sqrt(w * h / s.Count) * 2, 0.001);
                _nx = Math.Max(1, Math.Min(2048, (int)Math.Ceiling(w / cm)));
                _ny = Math.Max(1, Math.Min(2048, (int)Math.Ceiling(h / cm)));
                _x0 = x0; _y0 = y0; _cw = w / _nx; _ch = h / _ny;
                // count + prefix sum + fill: un singur array in loc de un List<List<int>> cu 4 milioane
                // de liste goale pe un desen de cadastru.
                var start = new int[_nx * _ny + 1];
                // First pass: start[c + 1] counts the segments touching cell c.
                for (int i = 0; i < s.Count; i++)
                {
                    Celule(s[i], out int a0, out int b0, out int a1, out int b1);
                    for (int r = b0; r <= b1; r++)
                        for (int q = a0; q <= a1; q++) start[r * _nx + q + 1]++;
                }
                // The prefix sum turns the counts into offsets, so start[c] becomes the first slot
                // of cell c and the last entry becomes the total.
                for (int i = 1; i < start.Length; i++) start[i] += start[i - 1];
                _start = start;
                _item = new int[start[start.Length - 1]];
                // pos holds the next free slot of each cell. The second pass walks the segments in
                // the same order, so each cell's entries come out in ascending segment index.
                var pos = new int[_nx * _ny];
                Array.Copy(start, pos, pos.Length);
                for (int i = 0; i < s.Count; i++)
                {
                    Celule(s[i], out int a0, out int b0, out int a1, out int b1);
                    for (int r = b0; r <= b1; r++)
                        for (int q = a0; q <= a1; q++)
                            _item[pos[r * _nx + q]++] = i;
                }
            }

            /// <summary>
            /// Coordinates are clamped into the grid. Points outside the bounds map to the edge
            /// cells, and v = X1 falls in the last column rather than one past it.
            /// </summary>
            private int Col(double v) => Math.Max(0, Math.Min(_nx - 1, (int)((v - _x0) / _cw)));
            private int Rand(double v) => Math.Max(0, Math.Min(_ny - 1, (int)((v - _y0) / _ch)));
            private void Celule(ParceleGraf.Seg q, out int a0, out int b0, out int a1, out int b1)
            {
                a0 = Col(Math.Min(q.X0, q.X1)); a1 = Col(Math.Max(q.X0, q.X1));
                b0 = Rand(Math.Min(q.Y0, q.Y1)); b1 = Rand(Math.Max(q.Y0, q.Y1));
            }

            /// <returns>false daca fereastra umple mai mult decit MaxSegmenteFereastra; nu bag atunci pe toate in lista.</returns>
            public bool Cauta(double x0, double y0, double x1, double y1, List<ParceleGraf.Seg> iesire)
            {
                // A window that misses the grid's bounds, or an empty grid, counts as complete
                // with nothing added.
                if (_nx == 0 || x1 < X0 || x0 > X1 || y1 < Y0 || y0 > Y1) return true;
                // A new round number makes all old stamps stale, so the stamp array never needs
                // clearing.
                _runda++;
                int ca0 = Col(x0), ca1 = Col(x1), rb0 = Rand(y0), rb1 = Rand(y1);
                for (int r = rb0; r <= rb1; r++)
                    for (int q = ca0; q <= ca1; q++)
                    {
                        int c = r * _nx + q;
                        for (int i = _start[c]; i < _start[c + 1]; i++)
                        {
                            int k = _item[i];
                            if (_stampila[k] == _runda) continue;
                            _stampila[k] = _runda;
                            ParceleGraf.Seg s = _s[k];
                            // Cells overlap the window only coarsely, so each segment's own
                            // bounding box is tested against it.
                            if (Math.Max(s.X0, s.X1) < x0 || Math.Min(s.X0, s.X1) > x1
                             || Math.Max(s.Y0, s.Y1) < y0 || Math.Min(s.Y0, s.Y1) > y1) continue;
                            iesire.Add(s);
                            // The cap applies to the whole output list, which may already hold
                            // segments from other grids of the same query. The list is left partly
                            // filled when this returns false.
                            if (iesire.Count > MaxSegmenteFereastra) return false;
                        }
                    }
                return true;
            }
        }
        #endregion

        /// <summary>Parcele cu acest numar. Iesirea e `gasite` (parcelele: numarul, UAT-ul, vederea,
        /// eticheta, conturul pe curbe si bbox-ul lui in m), `fara_parcela` (etichetele fara contur
        /// inchis in jur) si `uat_disponibile` (cind UAT-ul cerut nu s-a gasit, ca sa stii ce poti cere).</summary>
        private sealed class Rezultat
        {
            /// <summary>
            /// F is the outline that was found, or null for labels left without one.
            /// </summary>
            public ParceleGraf.Fata F;
            public UatFata Uat;
            /// <summary>
            /// True when the label's whole trimmed text equals the key, ignoring case; otherwise
            /// the label matched only as a token.
            /// </summary>
            public bool Exacta;
            public Text Et;
            public string EtText;
            /// <summary>
            /// These start at the insertion point and switch to the centre of the text's box when
            /// the outline was found from there.
            /// </summary>
            public double PX, PY;
        }

        /// <summary>
        /// Entry point. It reads numar (required), uat, arata (default true), culoare (verde or
        /// rosu, else galben), max (1 to 200, default 20) and reconstruieste from p, and returns
        /// the JSON text. Throws ArgumentException when the number is blank or yields no key.
        /// </summary>
        internal static string Cauta(Autodesk.Revit.UI.UIDocument uidoc, Dictionary<string, object> p)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Document doc = uidoc.Document;
            object nr = null; p?.TryGetValue("numar", out nr);
            // A numeric numar is formatted invariantly with up to ten decimals, so 322783.0
            // becomes "322783". Any other value goes through Convert.ToString, and null becomes an
            // empty string.
            string cerut = nr is double d ? d.ToString("0.##########", CultureInfo.InvariantCulture) : Convert.ToString(nr, CultureInfo.InvariantCulture) ?? "";
            if (string.IsNullOrWhiteSpace(cerut))
                throw new ArgumentException("da `numar`: numarul cadastral sau topografic al parcelei (ex. 322783)");
            // NormNumar returns the search key and puts whatever followed it into rest. The key is
            // looked up as a single token in Tokeni.
            string cheie0 = ParceleText.NormNumar(cerut, out string rest);
            if (cheie0.Length == 0) throw new ArgumentException("„" + cerut + "” nu contine un numar cadastral / topografic (ex. 322783 sau 1234/2/1)");
            string uatCerut = ParceleText.NormUat(JsonCititor.Text(p, "uat"));
            if (uatCerut.Length == 0) uatCerut = null;
            bool arata = JsonCititor.Bool(p, "arata") ?? true;
            string culoare = JsonCititor.Text(p, "culoare");
            if (culoare != "verde" && culoare != "rosu") culoare = "galben";
            // Example: 0 becomes 1, 500 becomes 200, and a missing value gives 20.
            int max = Math.Max(1, Math.Min(200, JsonCititor.Intreg(p, "max") ?? 20));
            var atentie = new List<string>();
            if (rest.Length > 0) atentie.Add("am cautat doar primul cuvant, \"" + cheie0 + "\"; restul (\"" + rest + "\") nu face parte din numar");

            bool refa = JsonCititor.Bool(p, "reconstruieste") ?? false, dinCache;
            Index idx = Ia(doc, refa, out dinCache);
            var swc = Stopwatch.StartNew();

            // Only named UAT outlines, from every space, can be matched against the request.
            List<UatFata> uaturi = idx.Spatii.Values.SelectMany(s => s.Uaturi).Where(u => u.Nume != null).ToList();
            string uatApl = null;
            bool? uatGasit = null;
            // Resolution order: first an exact normalized name; otherwise a unique name that
            // contains the request or is contained in it. A match with several names leaves uatApl
            // null and adds a warning, and uatGasit then becomes false. With no named UATs in the
            // drawing, uatGasit stays null and uat is ignored.
            if (uatCerut != null)
            {
                if (uaturi.Count == 0) atentie.Add("desenul nu are contururi de UAT cu nume (linii pe stiluri cu UAT / ADM, explodate); `uat` a fost ignorat");
                else
                {
                    List<string> nume = uaturi.Select(u => u.Norm).Distinct().ToList();
                    if (nume.Contains(uatCerut)) uatApl = uatCerut;
                    else
                    {
                        List<string> cont = nume.Where(n => n.Contains(uatCerut) || uatCerut.Contains(n)).ToList();
                        if (cont.Count == 1) uatApl = cont[0];
                        else if (cont.Count > 1) atentie.Add("UAT-ul cerut se potriveste cu mai multe din desen (" + string.Join(", ", uaturi.Where(u => cont.Contains(u.Norm)).Select(u => u.Nume).Distinct()) + "); spune-l intreg");
                    }
                    uatGasit = uatApl != null;
                }
            }

            var gasite = new List<Rezultat>();
            var fara = new List<Rezultat>();
            int tot = 0; bool plin = false;
            var alteUaturi = new SortedSet<string>(StringComparer.Ordinal);
            // Searching is skipped entirely when a UAT was asked for and not resolved.
            if (uatGasit != false && idx.Tokeni.TryGetValue(cheie0, out List<int> ids))
            {
                var vederi = new Dictionary<ElementId, View>();
                // Only texts that still exist as text notes count toward MaxEtichete.
                foreach (int e in ids)
                {
                    if (tot >= MaxEtichete) { plin = true; break; }
                    Text t = idx.Texte[e];
                    if (!(doc.GetElement(t.Id) is TextNote tn)) continue;
                    tot++;
                    string crud = (tn.Text ?? "").Trim();
                    // The UAT is first taken at the insertion point.
                    var rz = new Rezultat { Exacta = string.Equals(crud, cheie0, StringComparison.OrdinalIgnoreCase), Et = t, EtText = crud, PX = t.X, PY = t.Y, Uat = UatLa(idx, t.Vedere, t.X, t.Y) };
                    // mijlocul textului, pentru cind punctul de insertie nu cade in niciun UAT / contur
                    double cx = double.NaN, cy = double.NaN;
                    try
                    {
                        // Views are cached per id. The centre of the text's bounding box in its
                        // view is the fallback point for both the UAT and the outline.
                        if (!vederi.TryGetValue(t.Vedere, out View v2)) vederi[t.Vedere] = v2 = doc.GetElement(t.Vedere) as View;
                        BoundingBoxXYZ bb = v2 == null ? null : tn.get_BoundingBox(v2);
                        if (bb != null) { cx = (bb.Min.X + bb.Max.X) / 2; cy = (bb.Min.Y + bb.Max.Y) / 2; }
                    }
                    catch { }
                    if (rz.Uat == null && !double.IsNaN(cx)) rz.Uat = UatLa(idx, t.Vedere, cx, cy);
                    // With a resolved UAT, labels outside it are skipped. Their UAT name, or a
                    // placeholder when they fall in no UAT, is remembered for the warning below.
                    if (uatApl != null && (rz.Uat == null || rz.Uat.Norm != uatApl))
                    {
                        alteUaturi.Add(rz.Uat?.Nume ?? "(in afara UAT-urilor)");
                        continue;
                    }
                    // The outline is looked up at the insertion point first, then at the text's
                    // centre.
                    rz.F = Parcela(idx, t.Vedere, t.X, t.Y, atentie);
                    if (rz.F == null && !double.IsNaN(cx))
                    {
                        rz.F = Parcela(idx, t.Vedere, cx, cy, atentie);
                        if (rz.F != null) { rz.PX = cx; rz.PY = cy; atentie.Add("eticheta " + rz.EtText + (rz.Uat != null ? " (" + rz.Uat.Nume + ")" : "") + ": punctul de insertie nu cade in niciun contur; am luat conturul de sub mijlocul textului"); }
                    }
                    (rz.F != null ? gasite : fara).Add(rz);
                }
            }
            bool uatFaraNumarul = false;
            // Set when the requested UAT holds no label at all while other UATs do. It selects the
            // matching reason below.
            if (uatApl != null && gasite.Count == 0 && fara.Count == 0 && alteUaturi.Count > 0)
            { atentie.Add("numarul exista in alte UAT-uri: " + string.Join(", ", alteUaturi)); uatFaraNumarul = true; }
            if (plin) atentie.Add("peste " + MaxEtichete + " texte contin acest numar; am cautat doar primele " + MaxEtichete + " (da si `uat`)");

            // exacte intii, apoi dupa arie crescatoare; aceeasi parcela gasita de doua ori ramine o data.
            gasite = gasite.OrderBy(r => r.Exacta ? 0 : 1).ThenBy(r => r.F.Arie).ToList();
            // Cheie rounds the bounds and area in feet, so two labels inside the same outline give
            // the same key. Because of the sort, the survivor is the exact match, then the smaller
            // area.
            var vazute = new HashSet<string>();
            gasite = gasite.Where(r => vazute.Add(Cheie(r.F))).ToList();
            // Found parcels are truncated with a warning; labels without an outline are truncated
            // silently.
            bool trunca = gasite.Count > max;
            if (trunca) { atentie.Add("am intors primele " + max + " din " + gasite.Count + " parcele"); gasite = gasite.Take(max).ToList(); }
            if (fara.Count > max) fara = fara.Take(max).ToList();
            // The search time excludes the index build, because swc started after Ia.
            long pCautare = swc.ElapsedMilliseconds;

            string motiv = null;
            if (idx.Importuri.Count > 0)
                atentie.Add("proiectul are " + idx.Importuri.Count + " import(uri) CAD neexplodate (" + string.Join(", ", idx.Importuri.Select(i => i.Nume).Distinct().Take(10)) + "); textele lor NU se pot citi in Revit, deci parcelele din ele nu se gasesc");
            // True when no label matched at all while CAD imports exist, which picks the
            // import-specific reason.
            bool doarAltele = tot == 0 && idx.Importuri.Count > 0;

            bool evidentiat = false; string evid = null;
            // Reasons are checked in this order. Highlighting happens only when at least one
            // parcel was found and either exactly one was found or a resolved UAT narrowed the
            // results; at most the first 20 are highlighted.
            if (!arata) motiv = "arata:false";
            else if (uatGasit == false) motiv = "UAT-ul cerut nu exista in desen";
            else if (gasite.Count == 0)
                motiv = doarAltele ? "textele DWG-ului nu se pot citi in Revit cit timp DWG-ul e legat (link) sau importat neexplodat. Importa-l si explodeaza-l (selecteaza importul > Explode > Full Explode; Revit nu exploda peste 10.000 de elemente: sterge intii straturile de prisos cu Delete Layers, ex. cladirile, sau importa doar zona) ori cauta parcela in AutoCAD / Archicad"
                         : fara.Count > 0 ? "numarul e in desen, dar nu e in niciun contur inchis de parcela"
                         : uatFaraNumarul ? "numarul nu exista in UAT-ul cerut (vezi `atentie`)"
                         : "nicio parcela cu acest numar" + (uatApl != null ? " in UAT-ul cerut" : "");
            else if (gasite.Count > 1 && uatApl == null)
                motiv = gasite.Select(r => r.Uat?.Norm).Distinct().Count() > 1 ? "mai multe parcele cu acest numar in UAT-uri diferite; spune UAT-ul"
                         : "mai multe parcele cu acest numar in acelasi UAT; spune UAT-ul ca sa le evidentiez pe toate";
            else
            {
                evid = Evidentiaza(uidoc, idx, gasite.Take(20).ToList(), culoare, atentie);
                evidentiat = evid != null;
                if (!evidentiat) motiv = "parcela gasita, dar evidentierea n-a mers";
            }

            // Null when the project has the default location, in which case no shared coordinates
            // are written.
            ProjectLocation loc = Locatie(doc);

            var w = new JsonScriitor().Obiect().Text("numar", cheie0).Text("uat_cerut", uatCerut);
            w.Cheie("uat_gasit");
            if (uatGasit.HasValue) w.Bool(uatGasit.Value); else w.Nul();
            w.Cheie("gasite").Lista();
            foreach (Rezultat r in gasite)
            {
                ParceleGraf.Fata f = r.F;
                // The source lines of the outline, recovered through the Curbe indexes stored in
                // the face.
                List<Curba> cs = f.Surse.Select(i => idx.Curbe[i]).ToList();
                // The reported style is the most frequent among the outline's lines. On a tie, the
                // style met first wins, since OrderByDescending is stable.
                string stil = cs.GroupBy(c => c.Stil).OrderByDescending(g => g.Count()).First().Key;
                View vw = doc.GetElement(r.Et.Vedere) as View;
                // The result's id is the UniqueId of the outline's first source line.
                Element ce = doc.GetElement(cs[0].Id);
                w.Obiect()
                 .Text("id", ce?.UniqueId).Text("strat", stil)
                 .Text("vedere", vw?.Name).Text("uat", r.Uat?.Nume)
                 .Text("potrivire", r.Exacta ? "exacta" : "token")
                 .Text("contur", f.DinLant ? "polilinie" : "fata");
                Eticheta(w.Cheie("eticheta"), doc, r);
                // Area is converted from square feet with 0.3048²: 1,000 ft² gives 92.90 m².
                w.Numar("arie", f.Arie * 0.3048 * 0.3048, 2).Numar("perimetru", Comenzi.M(f.Perimetru), 3).Intreg("varfuri", f.Varfuri);
                w.Cheie("bbox").Lista().Numar(Comenzi.M(f.X0), 3).Numar(Comenzi.M(f.Y0), 3).Numar(Comenzi.M(f.X1), 3).Numar(Comenzi.M(f.Y1), 3).GataLista();
                double xc = (f.X0 + f.X1) / 2, yc = (f.Y0 + f.Y1) / 2;
                w.Cheie("centru").Lista().Numar(Comenzi.M(xc), 3).Numar(Comenzi.M(yc), 3).GataLista();
                // Shared coordinates are written only for a non-default location. A failing
                // conversion just leaves centru_partajat out.
                if (loc != null)
                    try
                    {
                        ProjectPosition pp = loc.GetProjectPosition(new XYZ(xc, yc, 0));
                        w.Cheie("centru_partajat").Lista().Numar(Comenzi.M(pp.EastWest), 3).Numar(Comenzi.M(pp.NorthSouth), 3).GataLista();
                    }
                    catch { }
                w.Intreg("nr_linii", cs.Count);
                w.Cheie("linii").Lista();
                // At most 500 line ids are listed, while nr_linii gives the full count.
                foreach (Curba c in cs.Take(500)) w.Text(doc.GetElement(c.Id)?.UniqueId);
                w.GataLista();
                w.GataObiect();
            }
            w.GataLista().Bool("trunchiat", trunca);

            w.Cheie("fara_parcela").Lista();
            foreach (Rezultat r in fara)
            {
                w.Obiect();
                Eticheta(w.Cheie("eticheta"), doc, r);
                w.Text("uat", r.Uat?.Nume).GataObiect();
            }
            w.GataLista();

            // Available UAT names are listed only when the requested UAT was not resolved, sorted
            // and capped at 100.
            if (uatGasit == false)
            {
                w.Cheie("uat_disponibile").Lista();
                foreach (string n in uaturi.Select(u => u.Nume).Distinct().OrderBy(z => z, StringComparer.Ordinal).Take(100)) w.Text(n);
                w.GataLista();
            }
            w.Bool("evidentiat", evidentiat);
            if (evidentiat) w.Text("evidentiere", evid);
            // A reason is written only when nothing was highlighted.
            if (!evidentiat && motiv != null) w.Text("motiv", motiv);
            if (idx.Importuri.Count > 0)
            {
                w.Cheie("importuri_cad").Lista();
                foreach (var im in idx.Importuri.Select(i => i.Nume + (i.Legat ? " (legat)" : " (importat)")).Distinct().Take(50)) w.Text(im);
                w.GataLista();
            }
            w.Cheie("atentie").Lista();
            // Duplicate warnings are removed, since the same warning can be added once per label.
            foreach (string a in atentie.Distinct()) w.Text(a);
            w.GataLista();
            w.Text("unitati", "m");
            // The segment total is summed as long across all roles of all spaces.
            w.Cheie("index").Obiect()
             .Intreg("texte", idx.NrTexte).Intreg("linii", idx.Curbe.Count)
             .Intreg("segmente", idx.Spatii.Values.Sum(s => (long)s.Segm[0].Count + s.Segm[1].Count + s.Segm[2].Count))
             .Intreg("uat_uri", uaturi.Count).Intreg("cladiri_sarite", idx.NrCladiri)
             .Intreg("importuri_cad", idx.Importuri.Count)
             .Intreg("construit_ms", idx.ConstruitMs).Bool("din_cache", dinCache).Intreg("cautare_ms", pCautare).Intreg("total_ms", sw.ElapsedMilliseconds)
             .GataObiect();
            Jurnal.Scrie("parcela " + cheie0 + (uatCerut == null ? "" : " / " + uatCerut) + ": " + gasite.Count + " gasite, " + fara.Count + " fara parcela, "
                + (evidentiat ? "evidentiat" : "neevidentiat") + (dinCache ? ", din cache, " : ", index nou, ") + sw.ElapsedMilliseconds + " ms");
            return w.GataObiect().ToString();
        }

        /// <summary>Cheie pe geometria parcelei, ca sa scot dublurile unui numar scris de doua ori in aceeasi parcela.</summary>
        private static string Cheie(ParceleGraf.Fata f) =>
            Math.Round(f.X0, 3).ToString(CultureInfo.InvariantCulture) + "|" + Math.Round(f.Y0, 3).ToString(CultureInfo.InvariantCulture) + "|"
            + Math.Round(f.X1, 3).ToString(CultureInfo.InvariantCulture) + "|" + Math.Round(f.Y1, 3).ToString(CultureInfo.InvariantCulture) + "|"
            + Math.Round(f.Arie, 2).ToString(CultureInfo.InvariantCulture);

        /// <summary>Locatia partajata a proiectului, ca sa pot da coordonatele rezultatelor si in ea;
        /// null cind e pozitia implicita.</summary>
        private static ProjectLocation Locatie(Document doc)
        {
            // Returns null when the origin maps to east/west 0, north/south 0 and angle 0, or when
            // reading the location fails.
            try
            {
                ProjectLocation l = doc.ActiveProjectLocation;
                ProjectPosition p = l?.GetProjectPosition(XYZ.Zero);
                // pozitia plata (est/nord 0 si rotatia 0) e cea implicita, pe care n-are
                // rost s-o trec
                return p == null || (Math.Abs(p.EastWest) < 1e-9 && Math.Abs(p.NorthSouth) < 1e-9 && Math.Abs(p.Angle) < 1e-12) ? null : l;
            }
            catch { return null; }
        }

        /// <summary>Eticheta rezultatului: UniqueId-ul textului, textul si punctul lui in m.</summary>
        private static void Eticheta(JsonScriitor w, Document doc, Rezultat r)
            => w.Obiect().Text("id", doc.GetElement(r.Et.Id)?.UniqueId).Text("text", r.EtText)
                .Numar("x", Comenzi.M(r.Et.X), 3).Numar("y", Comenzi.M(r.Et.Y), 3).GataObiect();

        #region Evidentierea parcelei

        /// <summary>Evidentiaza liniile parcelelor: trece pe vederea lor daca nu se vad in cea activa,
        /// le selecteaza, face zoom pe ele si pune buline. Intoarce pasii reusiti, sau null daca
        /// selectia n-a mers.</summary>
        private static string Evidentiaza(Autodesk.Revit.UI.UIDocument uidoc, Index idx, List<Rezultat> rez, string culoare, List<string> atentie)
        {
            Document doc = uidoc.Document;
            // The distinct source lines of all results that still exist. When none remain, nothing
            // is done and null is returned.
            var ids = rez.SelectMany(r => r.F.Surse).Distinct().Select(i => idx.Curbe[i].Id).Where(i => doc.GetElement(i) != null).ToList();
            if (ids.Count == 0) return null;
            var done = new List<string>();
            // The first result's label view is the fallback view to switch to.
            ElementId vid = rez[0].Et.Vedere;
            try
            {
                // daca liniile nu se vad in vederea activa, trec pe vederea lor (sau a etichetei).
                var cs = ids.Select(doc.GetElement).ToList();
                if (!Atribute.SeVad(doc, uidoc.ActiveView, cs))
                {
                    View vv = doc.GetElement(vid) as View;
                    // A detail line's owning view takes precedence over the label's view. Model
                    // lines have none, and FirstOrDefault then returns null, which the check below
                    // handles.
                    ElementId ov = cs.Select(e => e.OwnerViewId).FirstOrDefault(i => i != ElementId.InvalidElementId);
                    if (ov != null && doc.GetElement(ov) is View v2) vv = v2;
                    // Template views and the view that is already active are never switched to.
                    if (vv != null && !vv.IsTemplate && vv.Id != uidoc.ActiveView.Id) { uidoc.ActiveView = vv; done.Add("vedere"); }
                }
            }
            catch (Exception ex) { Jurnal.Scrie("parcela: vederea: " + ex.Message); }
            // Whether the selection succeeds decides the return value, whatever the other steps
            // do.
            try { uidoc.Selection.SetElementIds(ids); done.Add("selectie"); }
            catch (Exception ex) { Jurnal.Scrie("parcela: selectia: " + ex.Message); }
            try
            {
                // zoom pe parcele, cu o margine de 15%.
                double x0 = rez.Min(r => r.F.X0), y0 = rez.Min(r => r.F.Y0), x1 = rez.Max(r => r.F.X1), y1 = rez.Max(r => r.F.Y1);
                // Each side gets a 15% margin, with each extent at least 1 ft. Example: a 100 × 50
                // ft area zooms to 130 × 65 ft.
                double lx = Math.Max(x1 - x0, 1), ly = Math.Max(y1 - y0, 1), m = 0.15, m2 = 0.15;
                // The open UI view of the active view is zoomed when there is one; otherwise
                // ShowElements is used.
                Autodesk.Revit.UI.UIView uiv = uidoc.GetOpenUIViews().FirstOrDefault(u => u.ViewId == uidoc.ActiveView.Id);
                if (uiv != null)
                {
                    // The rectangle is placed at the Z of the active view's origin, or 0 when it
                    // has none.
                    double zt = uidoc.ActiveView.Origin?.Z ?? 0;
                    uiv.ZoomAndCenterRectangle(new XYZ(x0 - lx * m, y0 - ly * m2, zt), new XYZ(x1 + lx * m, y1 + ly * m2, zt));
                }
                else uidoc.ShowElements(ids);
                done.Add("zoom");
            }
            catch (Exception ex) { Jurnal.Scrie("parcela: zoom: " + ex.Message); }
            var guide = new List<ElementId>();
            foreach (Rezultat r in rez)
            {
                List<ElementId> cs = r.F.Surse.Select(i => idx.Curbe[i].Id).ToList();
                // Up to MaxBuline lines per outline, spread evenly by index and computed in long.
                // Example: 100 lines give indexes 0, 4, 8, …, 95 (i × 100 / 24); with 24 lines or
                // fewer, every line gets a marker.
                for (int i = 0; i < Math.Min(cs.Count, MaxBuline); i++) guide.Add(cs[(int)((long)i * cs.Count / Math.Min(cs.Count, MaxBuline))]);
            }
            // Duplicate and deleted lines are removed first. The step counts only when at least
            // one marker was placed.
            if (Actiuni.MarcheazaGuiduri(uidoc, guide.Distinct().Where(i => doc.GetElement(i) != null).Select(i => doc.GetElement(i).UniqueId), culoare) > 0)
                done.Add("buline");
            // A failed selection makes the whole highlight count as failed. Otherwise the steps
            // are joined with "+", for example vedere+selectie+zoom+buline.
            if (!done.Contains("selectie")) return null;
            return string.Join("+", done);
        }
        #endregion
    }
}
