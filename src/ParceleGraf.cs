using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveTro.Revit;

/// <summary>Fețele planului format de segmente (parcelele).</summary>
/// <remarks>
/// Nodare spațială peste segmente -> graf planar fără muchii duplicate (între două noduri există cel mult o muchie)
/// -> fețele minime, urmărite din semimuchie în semimuchie. Fața exterioară (arie negativă) e ignorată.
/// Capetele mai apropiate de tol sunt lipite într-un singur nod.
/// </remarks>
internal static class ParceleGraf
{
    internal struct Seg
    {
        public double X0, Y0, X1, Y1;
        public int Sursa;        // indicele muchiei în vectorul sursă (pentru Id)
        public Seg(double x0, double y0, double x1, double y1, int sursa)
        { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; Sursa = sursa; }
    }

    internal sealed class Fata
    {
        public double[] V;            // vârfuri x0,y0,... (poligonul minimal al feței)
        public double Arie, Perimetru;
        public double X0, Y0, X1, Y1; // caseta de încadrare
        public int[] Surse;           // id-urile sursă ale muchiilor feței, fără duplicate
        public int Varfuri;           // nr. de colțuri al poligonului
        public bool DinLant;
        /// <summary>
        /// The bounding-box test is a cheap filter before the ray cast.
        /// </summary>
        public bool Contine(double x, double y) =>
            x >= X0 && x <= X1 && y >= Y0 && y <= Y1 && InPoligon(V, x, y);
    }

    /// <summary>Toate fețele minime ale planului dat de segmente, cu lipire sub tol.</summary>
    internal static List<Fata> Fete(IList<Seg> segs, double tol)
    {
        var rez = new List<Fata>();
        int n = segs.Count;
        // Fewer than three segments cannot enclose a face, so the result is empty.
        if (n < 3) return rez;

        // 1. Nodarea: pentru fiecare segment, parametrii de intersecție (și capetele lipite de alte segmente).
        var taieturi = new List<double>[n];
        double gx0 = double.MaxValue, gy0 = double.MaxValue, gx1 = double.MinValue, gy1 = double.MinValue;
        foreach (var s in segs)
        {
            gx0 = Math.Min(gx0, Math.Min(s.X0, s.X1)); gx1 = Math.Max(gx1, Math.Max(s.X0, s.X1));
            gy0 = Math.Min(gy0, Math.Min(s.Y0, s.Y1)); gy1 = Math.Max(gy1, Math.Max(s.Y0, s.Y1));
        }
        double arieGlobal = Math.Max(gx1 - gx0, tol) * Math.Max(gy1 - gy0, tol);
        // Cells are about twice the side of an equal share of the bounding box per segment, and
        // never smaller than 8*tol. For a 100 x 100 box and 100 segments the side is sqrt(100)*2 =
        // 20, which gives 5 x 5 cells.
        double latura = Math.Max(Math.Sqrt(arieGlobal / n) * 2.0, tol * 8.0);
        // At most 1024 cells per axis. The Max(..., tol) terms stop a zero-width box, when every
        // segment lies on one line, from giving zero-sized cells.
        int nx = Math.Max(1, Math.Min(1024, (int)Math.Ceiling((gx1 - gx0) / latura)));
        int ny = Math.Max(1, Math.Min(1024, (int)Math.Ceiling((gy1 - gy0) / latura)));
        double cw = Math.Max(gx1 - gx0, tol) / nx, ch = Math.Max(gy1 - gy0, tol) / ny;
        int AtX(double x) => Math.Max(0, Math.Min(nx - 1, (int)((x - gx0) / cw)));
        int AtY(double y) => Math.Max(0, Math.Min(ny - 1, (int)((y - gy0) / ch)));

        // 1a. Perechile candidate (prin grila uniformă), fără duplicate.
        var celule = new Dictionary<int, List<int>>();
        for (int i = 0; i < n; i++)
        {
            var s = segs[i];
            int x0i = AtX(Math.Min(s.X0, s.X1) - tol), x1i = AtX(Math.Max(s.X0, s.X1) + tol);
            int y0i = AtY(Math.Min(s.Y0, s.Y1) - tol), y1i = AtY(Math.Max(s.Y0, s.Y1) + tol);
            for (int cy = y0i; cy <= y1i; cy++)
                for (int cx = x0i; cx <= x1i; cx++)
                {
                    // A segment inside a single cell is registered there without a clipping test.
                    if (x1i > x0i || y1i > y0i)                                  // segmentul acoperă mai multe celule: doar cele atinse efectiv
                    {
                        // Cells are widened by tol so that two segments within tol of each other
                        // across a cell border still share at least one cell.
                        double cxa0 = gx0 + cx * cw - tol, cya0 = gy0 + cy * ch - tol;
                        double cxa1 = gx0 + (cx + 1) * cw + tol, cya1 = gy0 + (cy + 1) * ch + tol;
                        if (!SegInCelula(s, cxa0, cya0, cxa1, cya1)) continue;
                    }
                    int k = cy * nx + cx;
                    if (!celule.TryGetValue(k, out var l)) celule[k] = l = new List<int>();
                    l.Add(i);
                }
        }
        var pereche = new HashSet<long>();
        foreach (var l in celule.Values)
        {
            for (int a = 0; a < l.Count; a++)
                for (int b = a + 1; b < l.Count; b++)
                {
                    int i = Math.Min(l[a], l[b]), j = Math.Max(l[a], l[b]);
                    // Pairs that share several cells are cut only once. Since j < n, i*n+j is
                    // unique for each pair.
                    if (i == j || !pereche.Add((long)i * n + j)) continue;
                    Taie(segs, i, j, tol, taieturi);
                }
        }

        // 1b. Segmentele tăiate devin lanțuri de sub-segmente; capetele apropiate sub tol se lipesc într-un singur nod.
        var nodX = new List<double>(); var nodY = new List<double>();       // x,y al fiecărui nod
        var lipite = new Dictionary<long, List<int>>();                     // chei de nivel grilă -> indici nod
        // Snaps a point to an existing node within tol on both axes (a box test, not a circle), or
        // else creates a node. Buckets are tol wide, so the 3 x 3 neighbourhood holds every
        // candidate. The first match wins, so the result depends on insertion order, and points
        // chained at tol spacing are not merged transitively.
        int AtNod(double x, double y)
        {
            long cx = (long)Math.Floor(x / tol), cy = (long)Math.Floor(y / tol);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (lipite.TryGetValue(Cheie(cx + dx, cy + dy), out var lista))
                        foreach (int k in lista)
                            if (Math.Abs(nodX[k] - x) <= tol && Math.Abs(nodY[k] - y) <= tol) return k;
            nodX.Add(x); nodY.Add(y);
            long cheie = Cheie(cx, cy);
            if (!lipite.TryGetValue(cheie, out var l)) lipite[cheie] = l = new List<int>();
            l.Add(nodX.Count - 1);
            return nodX.Count - 1;
        }
        var mA = new List<int>(); var mB = new List<int>();                  // capetele fiecărei muchii unice
        var surse = new List<List<int>>();                                   // id-uri asociate fiecărei muchii
        var indiceMuchie = new Dictionary<long, int>();
        var t = new List<double>();
        for (int i = 0; i < n; i++)
        {
            var s = segs[i];
            // Parameters 0 and 1 bracket the cuts. The sort turns the segment into consecutive
            // sub-segments, and duplicate cuts become zero-length pieces.
            t.Clear(); t.Add(0); if (taieturi[i] != null) t.AddRange(taieturi[i]); t.Add(1);
            t.Sort();
            int prev = AtNod(s.X0, s.Y0);
            for (int q = 1; q < t.Count; q++)
            {
                // The last vertex uses the exact endpoint instead of interpolating at t = 1, so
                // rounding cannot move it off its shared node.
                int curr = q == t.Count - 1 ? AtNod(s.X1, s.Y1) : AtNod(s.X0 + (s.X1 - s.X0) * t[q], s.Y0 + (s.Y1 - s.Y0) * t[q]);
                // Sub-segments shorter than tol collapse onto one node and are dropped.
                if (curr == prev) continue;
                // The key is independent of direction, so overlapping or repeated segments become
                // a single edge that collects all their sources.
                long cheie = ((long)Math.Min(prev, curr) << 32) | (uint)Math.Max(prev, curr);
                if (!indiceMuchie.TryGetValue(cheie, out int ma)) { ma = mA.Count; indiceMuchie[cheie] = ma; mA.Add(prev); mB.Add(curr); surse.Add(new List<int>(1) { s.Sursa }); }
                else if (!surse[ma].Contains(s.Sursa)) surse[ma].Add(s.Sursa);
                prev = curr;
            }
        }

        // 2. Semimuchiile sortate unghiular în jurul fiecărui nod; fețele se urmăresc din semimuchie în semimuchie.
        int nn = nodX.Count, em = mA.Count;
        var iesiri = new List<int>[nn];
        // Edge i gives half-edge 2i (mA to mB) and 2i+1 (mB to mA), so he ^ 1 is the twin. iesiri
        // lists the outgoing half-edges of each node.
        for (int i = 0; i < em; i++) { (iesiri[mA[i]] ??= new List<int>(3)).Add(2 * i); (iesiri[mB[i]] ??= new List<int>(3)).Add(2 * i + 1); }
        var pozPereche = new int[2 * em];
        for (int i = 0; i < nn; i++)
        {
            var l = iesiri[i]; if (l == null) continue;
            // Ascending Atan2 orders the outgoing half-edges counterclockwise, starting from -pi.
            l.Sort((p, q) => EAngular(p).CompareTo(EAngular(q)));
            for (int k = 0; k < l.Count; k++) pozPereche[l[k]] = k;
        }
        int EInce(int he) => (he & 1) != 0 ? mB[he >> 1] : mA[he >> 1];
        int EFin(int he) => (he & 1) != 0 ? mA[he >> 1] : mB[he >> 1];
        double EAngular(int he) => Math.Atan2(nodY[EFin(he)] - nodY[EInce(he)], nodX[EFin(he)] - nodX[EInce(he)]);

        var vizitat = new bool[2 * em];
        var lant = new List<int>();
        var surseFata = new HashSet<int>();
        for (int start = 0; start < 2 * em; start++)
        {
            if (vizitat[start]) continue;
            lant.Clear(); surseFata.Clear();
            int he = start; int bucla = 0;
            // Each half-edge belongs to exactly one walk. The counter only bounds the loop.
            while (!vizitat[he] && bucla++ < 4 * em + 4)
            {
                vizitat[he] = true;
                lant.Add(EInce(he));
                foreach (int s in surse[he >> 1]) surseFata.Add(s);
                var l = iesiri[EFin(he)];
                // The next half-edge is the one just clockwise of the twin around the end node.
                // This keeps the face on the left, so bounded faces come out counterclockwise with
                // positive area and the outer face comes out negative. At a dangling end the walk
                // turns back along the twin, and the face carries that spur out and back.
                int p = pozPereche[he ^ 1];
                he = l[(p - 1 + l.Count) % l.Count];
            }
            // A walk that runs into a half-edge already used by another face, or that has fewer
            // than three nodes, yields no face.
            if (he != start || lant.Count < 3) continue;

            var v = new double[2 * lant.Count];
            for (int k = 0; k < lant.Count; k++) { v[2 * k] = nodX[lant[k]]; v[2 * k + 1] = nodY[lant[k]]; }
            // Shoelace sum, equal to twice the signed area.
            double aria = 0; for (int k = 0, l = lant.Count - 1; k < lant.Count; l = k++) aria += (v[2 * l] * v[2 * k + 1] - v[2 * k] * v[2 * l + 1]);
            // Negative or near-zero area means the outer face or a sliver.
            if (aria / 2 <= tol * tol) continue;              // fața exterioară sau degenerată
            rez.Add(DinVarfuri(v, surseFata.ToArray(), tol));
        }
        return rez;
    }

    /// <summary>Fețe din lanțuri de laturi: laturile, sortate după <see cref="Latura.Ordine"/>, se înlănțuie cât timp
    /// începutul uneia atinge capătul precedentei; lanțurile închise devin fețe.</summary>
    internal static List<Fata> Lanturi(List<Latura> laturi, double tol)
    {
        var rez = new List<Fata>();
        // The caller's list is sorted in place.
        laturi.Sort((a, b) => a.Ordine.CompareTo(b.Ordine));
        bool Aproape(double ax, double ay, double bx, double by) => Math.Abs(ax - bx) <= tol && Math.Abs(ay - by) <= tol;

        var v = new List<double>();
        var surse = new List<int>();
        for (int i = 0; i < laturi.Count;)
        {
            double[] p = laturi[i].P;
            double x0 = p[0], y0 = p[1];
            double x = p[^2], y = p[^1];

            v.Clear(); surse.Clear();
            // The last point of each side is left out. It is the start of the next side or equals
            // the first point, so no vertex is doubled.
            for (int k = 0; k + 2 < p.Length; k += 2) { v.Add(p[k]); v.Add(p[k + 1]); }
            surse.Add(laturi[i].Sursa);
            // A single side closes itself only if it has at least three points.
            bool inchis = p.Length >= 6 && Aproape(x, y, x0, y0);
            int urmator = i + 1;
            while (!inchis && urmator < laturi.Count)
            {
                double[] r = laturi[urmator].P;
                // Chaining stops at the first side that does not start at the current end. Sides
                // are never reversed or taken out of order.
                if (!Aproape(r[0], r[1], x, y)) break;
                for (int k = 0; k + 2 < r.Length; k += 2) { v.Add(r[k]); v.Add(r[k + 1]); }
                surse.Add(laturi[urmator].Sursa);
                x = r[^2]; y = r[^1];
                inchis = Aproape(x, y, x0, y0);
                urmator++;
            }
            if (inchis && v.Count >= 6)
            {
                var fata = DinVarfuri(v.ToArray(), surse.Distinct().ToArray(), tol);
                // This replaces the corner count from DinVarfuri with the raw number of stored
                // vertices.
                fata.Varfuri = v.Count / 2;
                fata.DinLant = true;
                if (fata.Arie > tol * tol) rez.Add(fata);
                // The sides used are skipped. After an open chain, the next side starts a new
                // attempt.
                i = urmator;
            }
            else i++;                                          // lanț deschis: se trece la latura următoare
        }
        return rez;
    }

    /// <summary>
    /// The area is absolute, so orientation does not matter. The perimeter includes the closing
    /// side from the last vertex to the first.
    /// </summary>
    private static Fata DinVarfuri(double[] v, int[] surse, double tol)
    {
        double aria = 0, per = 0; int n = v.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            aria += v[2 * j] * v[2 * i + 1] - v[2 * i] * v[2 * j + 1];
            per += Math.Sqrt((v[2 * i] - v[2 * j]) * (v[2 * i] - v[2 * j]) + (v[2 * i + 1] - v[2 * j + 1]) * (v[2 * i + 1] - v[2 * j + 1]));
        }
        var fata = new Fata { V = v, Arie = Math.Abs(aria / 2), Perimetru = per, Surse = surse,
            X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue };
        for (int i = 0; i < v.Length; i += 2) { fata.X0 = Math.Min(fata.X0, v[i]); fata.X1 = Math.Max(fata.X1, v[i]); fata.Y0 = Math.Min(fata.Y0, v[i + 1]); fata.Y1 = Math.Max(fata.Y1, v[i + 1]); }
        fata.Varfuri = Varfuri(v, tol);
        return fata;
    }

    /// <summary>
    /// a goes into the high 32 bits and the low 32 bits of b go into the low half.
    /// </summary>
    private static long Cheie(long a, long b) => (a << 32) ^ (b & 0xFFFFFFFFL);

    /// <summary>Numărul de colțuri reale ale poligonului: vârfurile de pe laturi mai scurte decât tol sau aflate în
    /// prelungirea laturii precedente nu se numără; minimum 3.</summary>
    private static int Varfuri(double[] v, double tol)
    {
        int n = v.Length / 2, c = 0;
        for (int i = 0; i < n; i++)
        {
            int prev = (i - 1 + n) % n, urm = (i + 1) % n;
            double ax = v[2 * i] - v[2 * prev], ay = v[2 * i + 1] - v[2 * prev + 1];
            double bx = v[2 * urm] - v[2 * i], by = v[2 * urm + 1] - v[2 * i + 1];
            double lungA = Math.Sqrt(ax * ax + ay * ay), lungB = Math.Sqrt(bx * bx + by * by);
            if (lungA < tol || lungB < tol) continue;
            // The cross product divided by the longer side is the offset of the shorter side from
            // the longer side's line. For a = (10,0) and b = (10,0.05): 0.5 / 10 = 0.05, which is
            // no corner when tol is 0.1. A reversal (negative dot product) still counts as a
            // corner.
            bool coliniar = Math.Abs(ax * by - ay * bx) / Math.Max(lungA, lungB) <= tol && ax * bx + ay * by >= 0;
            if (!coliniar) c++;
        }
        // A fully collinear or tiny polygon still reports 3.
        return Math.Max(c, 3);
    }

    /// <summary>Punct în poligon cu vârfuri x0,y0,... (raycast, par-impar); orientarea nu contează.</summary>
    internal static bool InPoligon(double[] v, double x, double y)
    {
        bool inside = false;
        int n = v.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = v[2 * i], yi = v[2 * i + 1], xj = v[2 * j], yj = v[2 * j + 1];
            // With the half-open test, horizontal edges are skipped and yj - yi is never zero in
            // the division. Points exactly on an edge may fall either way.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Liang–Barsky clipping against the box. It is true when any part of the segment lies in the
    /// box.
    /// </summary>
    private static bool SegInCelula(Seg s, double x0, double y0, double x1, double y1)
    {
        double t0 = 0, t1 = 1;
        bool A(double p, double q)
        {
            // The segment is parallel to this boundary: it is inside only if its start is on the
            // inner side.
            if (Math.Abs(p) < 1e-15) return q >= 0;
            double r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
        double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0;
        return A(-dx, s.X0 - x0) && A(dx, x1 - s.X0) && A(-dy, s.Y0 - y0) && A(dy, y1 - s.Y0);
    }

    /// <summary>Taie segmentul în proiecția punctului (px,py) dacă punctul e la cel mult tol de interiorul segmentului.</summary>
    private static void CapatPe(Seg s, int i, double px, double py, double tol, List<double>[] taieturi)
    {
        double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0, lung2 = dx * dx + dy * dy;
        if (lung2 < tol * tol) return;
        // eps converts tol into parameter units. For a length of 100 and tol 0.01, eps = 1e-4.
        // Projections near either end are left to node snapping.
        double t = ((px - s.X0) * dx + (py - s.Y0) * dy) / lung2, eps = tol / Math.Sqrt(lung2);
        if (t <= eps || t >= 1 - eps) return;
        double ex = s.X0 + dx * t - px, ey = s.Y0 + dy * t - py;
        if (ex * ex + ey * ey > tol * tol) return;                         // punctul e departe de acest segment
        Adauga(taieturi, i, t);
    }

    private static void Taie(IList<Seg> segs, int i, int j, double tol, List<double>[] taieturi)
    {
        var a = segs[i]; var b = segs[j];
        // A quick reject using bounding boxes widened by tol.
        if (Math.Max(a.X0, a.X1) + tol < Math.Min(b.X0, b.X1) || Math.Max(b.X0, b.X1) + tol < Math.Min(a.X0, a.X1) ||
            Math.Max(a.Y0, a.Y1) + tol < Math.Min(b.Y0, b.Y1) || Math.Max(b.Y0, b.Y1) + tol < Math.Min(a.Y0, a.Y1)) return;
        // T-junctions: an endpoint lying within tol of the other segment's interior cuts that
        // segment.
        CapatPe(a, i, b.X0, b.Y0, tol, taieturi);
        CapatPe(a, i, b.X1, b.Y1, tol, taieturi);
        CapatPe(b, j, a.X0, a.Y0, tol, taieturi);
        CapatPe(b, j, a.X1, a.Y1, tol, taieturi);
        double dxa = a.X1 - a.X0, dya = a.Y1 - a.Y0, dxb = b.X1 - b.X0, dyb = b.Y1 - b.Y0;
        double det = dxa * dyb - dya * dxb;
        double la = Math.Sqrt(dxa * dxa + dya * dya), lb = Math.Sqrt(dxb * dxb + dyb * dyb);
        if (la < tol || lb < tol) return;
        // |det| = la*lb*|sin angle|, so this is a relative near-parallel test that does not depend
        // on scale.
        if (Math.Abs(det) < 1e-12 * la * lb) return;                       // paralele — capetele sunt tratate de CapatPe
        double dax = b.X0 - a.X0, day = b.Y0 - a.Y0;
        double ti = (dax * dyb - day * dxb) / det;
        double vi = (dax * dya - day * dxa) / det;
        double epsA = tol / la, epsB = tol / lb;
        // Crossings within tol of either end are left to CapatPe and snapping.
        if (ti <= epsA || ti >= 1 - epsA || vi <= epsB || vi >= 1 - epsB) return;
        Adauga(taieturi, i, ti); Adauga(taieturi, j, vi);
    }

    /// <summary>
    /// Lists are allocated only for segments that get cut. Duplicates are allowed.
    /// </summary>
    private static void Adauga(List<double>[] taieturi, int i, double t)
    {
        (taieturi[i] ??= new List<double>(2)).Add(t);
    }

    internal struct Latura
    {
        public double[] P;
        public int Sursa;
        public long Ordine;                     // ordinea de înlănțuire
    }
}
