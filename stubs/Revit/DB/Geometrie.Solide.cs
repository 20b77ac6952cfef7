// Stand-in pentru API-ul Revit: geometria elementelor (Options, GeometryElement, GeometryInstance, Solid,
// Face, PlanarFace, Mesh). Solidele sunt poliedre cu fețe plane: o cutie sau un contur extrudat, cu
// normale, arii și volum calculate.
#nullable enable
using System.Collections;

namespace Autodesk.Revit.DB
{
    public partial class Options
    {
        public Options() { }
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View? View { get; set; }
    }

    public partial class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _obiecte;
        internal GeometryElement(IEnumerable<GeometryObject> obiecte) { _obiecte = obiecte.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => _obiecte.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public BoundingBoxXYZ? GetBoundingBox() => BoundingBoxXYZ.Din(Varfuri());

        /// <summary>Toate vârfurile, cu instanțele aduse în coordonatele modelului.</summary>
        internal IEnumerable<XYZ> Varfuri() => _obiecte.SelectMany(o => o switch
        {
            Solid s => s.Varfuri(),
            GeometryInstance gi => gi.GetInstanceGeometry().Varfuri(),
            Curve c when c.IsBound => c.Tessellate(),
            _ => Enumerable.Empty<XYZ>(),
        });

        internal GeometryElement Transformat(Transform t) => new GeometryElement(_obiecte.Select(o => o switch
        {
            Solid s => s.Transformat(t),
            GeometryInstance gi => gi.Compusa(t),
            Curve c => c.CreateTransformed(t),
            _ => o,
        }));
    }

    /// <summary>Geometria unui tip (simbol) așezată în model printr-o transformare.</summary>
    public partial class GeometryInstance
    {
        private readonly GeometryElement _simbol;
        private readonly Transform _t;
        /// <summary>Elementul instanței: fețele din GetInstanceGeometry primesc referințe la el.</summary>
        internal Element? _element;

        internal GeometryInstance(GeometryElement simbol, Transform t) { _simbol = simbol; _t = t; }

        /// <summary>O copie: apelantul o poate modifica fără să mute instanța.</summary>
        public Transform Transform => Copie(_t);

        public GeometryElement GetSymbolGeometry() => _simbol;

        public GeometryElement GetInstanceGeometry()
        {
            var g = _simbol.Transformat(_t);
            if (_element != null)
                foreach (var f in g.OfType<Solid>().SelectMany(s => s._fete))
                    f._referinta = new Reference(_element, f, f.Origin);
            return g;
        }

        /// <summary>Instanța pusă încă o dată prin <paramref name="t"/> (instanțe în instanțe).</summary>
        internal GeometryInstance Compusa(Transform t)
        {
            var c = Copie(_t);
            c.Origin = t.OfPoint(_t.Origin);
            c.BasisX = t.OfVector(_t.BasisX); c.BasisY = t.OfVector(_t.BasisY); c.BasisZ = t.OfVector(_t.BasisZ);
            return new GeometryInstance(_simbol, c) { _element = _element };
        }

        private static Transform Copie(Transform t)
        {
            var c = Transform.Identity;
            c.Origin = t.Origin; c.BasisX = t.BasisX; c.BasisY = t.BasisY; c.BasisZ = t.BasisZ;
            return c;
        }
    }

    /// <summary>Un poliedru închis, cu fețe plane cu normalele spre exterior.</summary>
    public partial class Solid
    {
        internal readonly List<PlanarFace> _fete;
        internal Solid(IEnumerable<PlanarFace> fete) { _fete = fete.ToList(); }

        public FaceArray Faces => new FaceArray(_fete);

        /// <summary>Teorema divergenței: V = Σ (o·n)·A / 3 pe fețe.</summary>
        public double Volume => _fete.Sum(f => f.Origin.DotProduct(f.FaceNormal) * f.Area) / 3;

        internal IEnumerable<XYZ> Varfuri() => _fete.SelectMany(f => f._bucle.SelectMany(b => b));

        internal Solid Transformat(Transform t) => new Solid(_fete.Select(f => f.Transformata(t)));

        // ---- solidele pe care le dau elementele ----

        /// <summary>Cutia aliniată la axe între două colțuri.</summary>
        internal static Solid Cutie(XYZ min, XYZ max) => Extrudare(
            new[] { new List<XYZ> { new(min.X, min.Y, min.Z), new(max.X, min.Y, min.Z), new(max.X, max.Y, min.Z), new(min.X, max.Y, min.Z) } },
            new XYZ(0, 0, max.Z - min.Z));

        /// <summary>Un perete: conturul axei lărgit cu <paramref name="latime"/>/2 în fiecare parte, între două cote.</summary>
        internal static Solid DeLaAxa(Curve axa, double latime, double zJos, double zSus)
        {
            var p = axa.Tessellate().Select(q => new XYZ(q.X, q.Y, zJos)).ToList();
            var stanga = new List<XYZ>();
            var dreapta = new List<XYZ>();
            for (int i = 0; i < p.Count; i++)
            {
                // Direcția la vârf: media segmentelor vecine, în plan.
                var d = (p[Math.Min(i + 1, p.Count - 1)] - p[Math.Max(i - 1, 0)]).Normalize();
                var n = new XYZ(-d.Y, d.X, 0) * (latime / 2);
                stanga.Add(p[i] + n);
                dreapta.Add(p[i] - n);
            }
            dreapta.Reverse();
            return Extrudare(new[] { dreapta.Concat(stanga).ToList() }, new XYZ(0, 0, zSus - zJos));
        }

        /// <summary>Un contur plan (prima buclă; celelalte sunt goluri) extrudat de-a lungul vectorului.</summary>
        internal static Solid Extrudare(IList<List<XYZ>> bucle, XYZ vector)
        {
            if (bucle.Count == 0 || bucle[0].Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile needs at least three points.");
            var nL = PlanarFace.Newell(bucle[0]).Normalize();
            if (nL.GetLength() < 0.5) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is degenerate.");
            // Conturul exterior în sens trigonometric față de nL, golurile invers: materialul e la stânga.
            var b = bucle.Select((l, i) => (i == 0) == (PlanarFace.Newell(l).DotProduct(nL) > 0) ? l.ToList() : Enumerable.Reverse(l).ToList()).ToList();
            double sens = nL.DotProduct(vector) >= 0 ? 1 : -1;
            var fete = new List<PlanarFace>
            {
                new PlanarFace(nL * -sens, b),
                new PlanarFace(nL * sens, b.Select(l => l.Select(q => q + vector).ToList()).ToList()),
            };
            foreach (var l in b)
                for (int i = 0; i < l.Count; i++)
                {
                    var a = l[i]; var c = l[(i + 1) % l.Count];
                    var e = c - a;
                    if (e.GetLength() < 1e-9) continue;
                    var n = e.CrossProduct(vector).Normalize();
                    if (n.DotProduct(e.CrossProduct(nL)) < 0) n = -n;
                    fete.Add(new PlanarFace(n, new List<List<XYZ>> { new() { a, c, c + vector, a + vector } }));
                }
            return new Solid(fete);
        }
    }

    public partial class FaceArray : IEnumerable
    {
        private readonly List<Face> _fete;
        internal FaceArray(IEnumerable<Face> fete) { _fete = fete.ToList(); }
        public IEnumerator GetEnumerator() => _fete.GetEnumerator();
    }

    public abstract partial class Face
    {
        internal Face() { }

        public Reference? Reference => _referinta;
        public abstract double Area { get; }
        public abstract XYZ ComputeNormal(UV point);
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract IntersectionResult? Project(XYZ point);
        public abstract Mesh Triangulate();
    }

    /// <summary>O față plană: bucle de vârfuri (prima e conturul, celelalte goluri) și normala spre exterior.</summary>
    public partial class PlanarFace
    {
        internal readonly List<List<XYZ>> _bucle;
        private readonly XYZ _normala, _x, _y;

        internal PlanarFace(XYZ normala, List<List<XYZ>> bucle)
        {
            _normala = normala.Normalize();
            _bucle = bucle;
            var o = bucle[0][0];
            // Axa U de-a lungul primei laturi nenule, V perpendiculară în plan.
            var x = bucle[0].Skip(1).Select(q => q - o).FirstOrDefault(v => v.GetLength() > 1e-9) ?? XYZ.BasisX;
            x = (x - _normala * _normala.DotProduct(x)).Normalize();
            _x = x;
            _y = _normala.CrossProduct(x);
        }

        public XYZ FaceNormal => _normala;
        public XYZ Origin => _bucle[0][0];

        /// <summary>Aria conturului minus a golurilor.</summary>
        public override double Area
        {
            get
            {
                double a = 0;
                for (int i = 0; i < _bucle.Count; i++)
                {
                    double ai = Math.Abs(Newell(_bucle[i]).DotProduct(_normala));
                    a += i == 0 ? ai : -ai;
                }
                return Math.Max(0, a);
            }
        }

        public override XYZ ComputeNormal(UV point) => _normala;

        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = _bucle[0].Select(Uv).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        /// <summary>Proiecția pe planul feței; în afara ei, cel mai apropiat punct de pe margine.</summary>
        public override IntersectionResult? Project(XYZ point)
        {
            var q = point - _normala * _normala.DotProduct(point - Origin);
            if (!Contine(q))
                q = _bucle.SelectMany(b => b.Select((a, i) => PeSegment(q, a, b[(i + 1) % b.Count])))
                          .OrderBy(p => p.DistanceTo(q)).First();
            return new IntersectionResult(q);
        }

        public override Mesh Triangulate() => new Mesh(_bucle.SelectMany(b => b).ToList());

        internal UV Uv(XYZ p) => new UV((p - Origin).DotProduct(_x), (p - Origin).DotProduct(_y));

        internal PlanarFace Transformata(Transform t) =>
            new PlanarFace(t.OfVector(_normala), _bucle.Select(b => b.Select(t.OfPoint).ToList()).ToList());

        /// <summary>Dublul ariei orientate (vectorul Newell) împărțit la 2: aria cu normala ei.</summary>
        internal static XYZ Newell(IList<XYZ> p)
        {
            var s = XYZ.Zero;
            for (int i = 0; i < p.Count; i++) s += p[i].CrossProduct(p[(i + 1) % p.Count]);
            return s / 2;
        }

        /// <summary>Punctul (din planul feței) e în contur și în afara golurilor.</summary>
        private bool Contine(XYZ q)
        {
            bool In(List<XYZ> b)
            {
                var u = Uv(q); bool inauntru = false;
                var l = b.Select(Uv).ToList();
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                    if ((l[i].V > u.V) != (l[j].V > u.V)
                        && u.U < (l[j].U - l[i].U) * (u.V - l[i].V) / (l[j].V - l[i].V) + l[i].U)
                        inauntru = !inauntru;
                return inauntru;
            }
            return In(_bucle[0]) && !_bucle.Skip(1).Any(In);
        }

        private static XYZ PeSegment(XYZ q, XYZ a, XYZ b)
        {
            var ab = b - a;
            double l2 = ab.DotProduct(ab);
            double t = l2 < 1e-18 ? 0 : Math.Clamp((q - a).DotProduct(ab) / l2, 0, 1);
            return a + ab * t;
        }
    }

    public partial class Mesh
    {
        internal Mesh(IList<XYZ> varfuri) { Vertices = varfuri; }
        public IList<XYZ> Vertices { get; }
    }

    public partial class IntersectionResult
    {
        internal IntersectionResult(XYZ punct) { XYZPoint = punct; }
        public XYZ XYZPoint { get; }
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    // ---- geometria elementelor ----

    public partial class Element
    {
        /// <summary>Corpul elementului: pereții, plăcile, acoperișurile… îl dau din datele lor. Null = fără geometrie.</summary>
        internal virtual Solid? Corp() => null;

        /// <summary>Ce întoarce get_Geometry: implicit corpul; instanțele de familie dau un GeometryInstance.</summary>
        internal virtual IEnumerable<GeometryObject> Geometrie(Options optiuni)
        {
            var c = Corp();
            return c == null ? Enumerable.Empty<GeometryObject>() : new GeometryObject[] { c };
        }

        public GeometryElement? get_Geometry(Options options)
        {
            var obiecte = Geometrie(options).ToList();
            if (obiecte.Count == 0) return null;
            foreach (var o in obiecte)
            {
                if (o is Solid s)
                    foreach (var f in s._fete) f._referinta = options.ComputeReferences ? new Reference(this, f, f.Origin) : null;
                else if (o is GeometryInstance gi) gi._element = options.ComputeReferences ? this : null;
            }
            return new GeometryElement(obiecte);
        }

        /// <summary>Cutia elementului în model: din geometrie, altfel din poziție.</summary>
        internal virtual BoundingBoxXYZ? CutieModel()
        {
            var g = Geometrie(new Options()).ToList();
            if (g.Count > 0) return new GeometryElement(g).GetBoundingBox();
            return Location switch
            {
                LocationCurve lc when lc.Curve.IsBound => BoundingBoxXYZ.Din(lc.Curve.Tessellate()),
                LocationPoint lp => BoundingBoxXYZ.Din(new[] { lp.Point }),
                _ => null,
            };
        }

        /// <summary>Cu o vedere: null dacă elementul nu se vede în ea.</summary>
        public BoundingBoxXYZ? get_BoundingBox(View? view) => view != null && !view.Vede(this) ? null : CutieModel();

        public GeometryObject? GetGeometryObjectFromReference(Reference reference) =>
            reference.ElementId == Id ? reference._obiect : null;
    }
}
