// Stand-in pentru API-ul Revit: calculul conturului încăperilor din liniile pereților (în plan).
#nullable enable
namespace Autodesk.Revit.DB
{
    /// <summary>Un segment în plan, cu elementul din care vine.</summary>
    internal readonly record struct Segment2(double Ax, double Ay, double Bx, double By, ElementId Sursa);

    /// <summary>Fețele închise ale desenului făcut de segmente (pereți): se taie segmentele la intersecții,
    /// se leagă vârfurile și se parcurge fiecare față cu interiorul la stânga (sens trigonometric).</summary>
    internal static class Contur
    {
        private const double Tol = 1e-6;

        /// <summary>Fețele mărginite (arie pozitivă), fiecare ca listă de segmente în sens trigonometric.</summary>
        public static List<List<Segment2>> Fete(IEnumerable<Segment2> segmente)
        {
            var seg = segmente.Where(s => Math.Abs(s.Bx - s.Ax) + Math.Abs(s.By - s.Ay) > Tol).ToList();
            // vârfurile: capetele și intersecțiile, unite când sunt mai aproape de toleranță
            var varfuri = new List<(double x, double y)>();
            int Varf(double x, double y)
            {
                for (int i = 0; i < varfuri.Count; i++)
                    if (Math.Abs(varfuri[i].x - x) < 1e-5 && Math.Abs(varfuri[i].y - y) < 1e-5) return i;
                varfuri.Add((x, y));
                return varfuri.Count - 1;
            }
            var muchii = new HashSet<(int, int)>();
            var sursa = new Dictionary<(int, int), ElementId>();
            for (int i = 0; i < seg.Count; i++)
            {
                var s = seg[i];
                var t = new List<double> { 0, 1 };
                for (int j = 0; j < seg.Count; j++)
                    if (j != i && Intersectie(s, seg[j]) is { } u) t.Add(u);
                t.Sort();
                for (int k = 0; k + 1 < t.Count; k++)
                {
                    int a = Varf(s.Ax + (s.Bx - s.Ax) * t[k], s.Ay + (s.By - s.Ay) * t[k]);
                    int b = Varf(s.Ax + (s.Bx - s.Ax) * t[k + 1], s.Ay + (s.By - s.Ay) * t[k + 1]);
                    if (a == b) continue;
                    var cheie = a < b ? (a, b) : (b, a);
                    if (muchii.Add(cheie)) sursa[cheie] = s.Sursa;
                }
            }
            // vecinii fiecărui vârf, în ordinea unghiului
            var vecini = new Dictionary<int, List<int>>();
            foreach (var (a, b) in muchii)
            {
                (vecini.TryGetValue(a, out var la) ? la : vecini[a] = new()).Add(b);
                (vecini.TryGetValue(b, out var lb) ? lb : vecini[b] = new()).Add(a);
            }
            double Unghi(int din, int spre) => Math.Atan2(varfuri[spre].y - varfuri[din].y, varfuri[spre].x - varfuri[din].x);
            foreach (var (v, l) in vecini) l.Sort((p, q) => Unghi(v, p).CompareTo(Unghi(v, q)));

            var folosite = new HashSet<(int, int)>();
            var fete = new List<List<Segment2>>();
            foreach (var (a0, b0) in muchii.SelectMany(m => new[] { m, (m.Item2, m.Item1) }))
            {
                if (folosite.Contains((a0, b0))) continue;
                var fata = new List<(int, int)>();
                int a = a0, b = b0;
                while (folosite.Add((a, b)))
                {
                    fata.Add((a, b));
                    // următoarea muchie: cea dinaintea muchiei de întoarcere, în sens trigonometric în jurul lui b
                    var l = vecini[b];
                    int k = l.IndexOf(a);
                    int c = l[(k - 1 + l.Count) % l.Count];
                    (a, b) = (b, c);
                }
                double arie = 0;
                foreach (var (p, q) in fata) arie += varfuri[p].x * varfuri[q].y - varfuri[q].x * varfuri[p].y;
                // Only faces traced counter-clockwise with positive area are kept, and each face
                // is a single outer loop with no holes: a closed ring of walls standing inside a
                // larger enclosure becomes a face of its own, while the surrounding face keeps its
                // whole area, island included. Revit instead gives such a room an inner boundary
                // loop and leaves the island's area out of the room's area.
                if (arie / 2 <= Tol) continue;
                fete.Add(fata.Select(m => new Segment2(varfuri[m.Item1].x, varfuri[m.Item1].y, varfuri[m.Item2].x, varfuri[m.Item2].y,
                    sursa[m.Item1 < m.Item2 ? m : (m.Item2, m.Item1)])).ToList());
            }
            return fete;
        }

        /// <summary>Parametrul pe <paramref name="s"/> (strict între capete) unde îl atinge <paramref name="o"/>.</summary>
        private static double? Intersectie(Segment2 s, Segment2 o)
        {
            double dx = s.Bx - s.Ax, dy = s.By - s.Ay, ex = o.Bx - o.Ax, ey = o.By - o.Ay;
            double n = dx * ey - dy * ex;
            double lung = Math.Sqrt(dx * dx + dy * dy);
            if (Math.Abs(n) < 1e-12)
            {
                // paralele: contează doar capetele celuilalt care cad pe acest segment (segmente suprapuse)
                double dist = Math.Abs((o.Ax - s.Ax) * dy - (o.Ay - s.Ay) * dx) / lung;
                if (dist > 1e-5) return null;
                foreach (var (px, py) in new[] { (o.Ax, o.Ay), (o.Bx, o.By) })
                {
                    double u0 = ((px - s.Ax) * dx + (py - s.Ay) * dy) / (lung * lung);
                    if (u0 * lung > 1e-5 && (1 - u0) * lung > 1e-5) return u0;
                }
                return null;
            }
            double u = ((o.Ax - s.Ax) * ey - (o.Ay - s.Ay) * ex) / n;
            double w = ((o.Ax - s.Ax) * dy - (o.Ay - s.Ay) * dx) / n;
            double lo = Math.Sqrt(ex * ex + ey * ey);
            if (u * lung <= 1e-5 || (1 - u) * lung <= 1e-5) return null;
            if (w * lo < -1e-5 || (w - 1) * lo > 1e-5) return null;
            return u;
        }

        public static double Arie(IReadOnlyList<(double x, double y)> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                s += a.x * b.y - b.x * a.y;
            }
            return s / 2;
        }

        public static bool Contine(IReadOnlyList<(double x, double y)> p, double x, double y)
        {
            bool inauntru = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].y > y) != (p[j].y > y) && x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                    inauntru = !inauntru;
            return inauntru;
        }

        /// <summary>Distanța de la punct la marginea poligonului.</summary>
        public static double DistantaLaMargine(IReadOnlyList<(double x, double y)> p, double x, double y)
        {
            double min = double.MaxValue;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
                double t = l2 < 1e-18 ? 0 : Math.Clamp(((x - a.x) * dx + (y - a.y) * dy) / l2, 0, 1);
                min = Math.Min(min, Math.Sqrt((a.x + dx * t - x) * (a.x + dx * t - x) + (a.y + dy * t - y) * (a.y + dy * t - y)));
            }
            return min;
        }

        /// <summary>Fața cea mai mică ce conține punctul, sau null dacă punctul nu e închis de segmente.</summary>
        public static List<Segment2>? FataCuPunct(IEnumerable<Segment2> segmente, double x, double y) =>
            Fete(segmente)
                .Select(f => (f, poligon: f.Select(s => (s.Ax, s.Ay)).ToList()))
                .Where(f => Contine(f.poligon, x, y))
                .OrderBy(f => Arie(f.poligon))
                .Select(f => f.f).FirstOrDefault();

        /// <summary>Mută fiecare latură spre interior (la stânga) cu distanța ei și reface colțurile.</summary>
        public static List<Segment2> Decaleaza(List<Segment2> fata, Func<Segment2, double> distanta)
        {
            int n = fata.Count;
            var linii = fata.Select(s =>
            {
                double dx = s.Bx - s.Ax, dy = s.By - s.Ay, l = Math.Sqrt(dx * dx + dy * dy);
                double d = distanta(s), nx = -dy / l * d, ny = dx / l * d;
                return new Segment2(s.Ax + nx, s.Ay + ny, s.Bx + nx, s.By + ny, s.Sursa);
            }).ToList();
            var colturi = new List<(double x, double y)>();
            for (int i = 0; i < n; i++)
            {
                var a = linii[(i - 1 + n) % n]; var b = linii[i];
                double dx = a.Bx - a.Ax, dy = a.By - a.Ay, ex = b.Bx - b.Ax, ey = b.By - b.Ay;
                double det = dx * ey - dy * ex;
                if (Math.Abs(det) < 1e-9 * Math.Sqrt((dx * dx + dy * dy) * (ex * ex + ey * ey)))
                    colturi.Add(((a.Bx + b.Ax) / 2, (a.By + b.Ay) / 2));
                else
                {
                    double u = ((b.Ax - a.Ax) * ey - (b.Ay - a.Ay) * ex) / det;
                    colturi.Add((a.Ax + dx * u, a.Ay + dy * u));
                }
            }
            var rez = new List<Segment2>();
            for (int i = 0; i < n; i++)
            {
                var p = colturi[i]; var q = colturi[(i + 1) % n];
                if (Math.Abs(q.x - p.x) + Math.Abs(q.y - p.y) > Tol) rez.Add(new Segment2(p.x, p.y, q.x, q.y, fata[i].Sursa));
            }
            return rez;
        }
    }
}
