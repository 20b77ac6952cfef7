// Stand-in pentru API-ul Revit: acoperișurile (RoofBase, FootPrintRoof, ExtrusionRoof) și planele de referință — conturul, pantele și corpul lor.
#nullable enable
namespace Autodesk.Revit.DB
{
    public partial class RoofBase
    {
        public RoofType RoofType
        {
            get => (RoofType)Document.GetElement(_tip)!;
            set => ChangeTypeId(value.Id);
        }

        internal double Grosime => (Document.GetElement(_tip) as HostObjAttributes)?.Grosime ?? 0;

        internal double CotaBaza =>
            ((Document.GetElement(_etaj) as Level)?.Elevation ?? 0) + (get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);

        /// <summary>Conturul streașinii (perimetrul acoperișului în plan).</summary>
        internal virtual double Perimetru => 0;

        internal override Parameter? ParametruImplicit(BuiltInParameter bip)
        {
            switch (bip)
            {
                case BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM:
                    return HostObjAttributes.Calculat(this, bip, "Thickness", Grosime);
                case BuiltInParameter.HOST_AREA_COMPUTED:
                    return HostObjAttributes.Calculat(this, bip, "Area", Corp()?._fete.Where(f => f.FaceNormal.Z > 1e-3).Sum(f => f.Area) ?? 0);
                case BuiltInParameter.HOST_VOLUME_COMPUTED:
                    return HostObjAttributes.Calculat(this, bip, "Volume", Corp()?.Volume ?? 0);
                case BuiltInParameter.HOST_PERIMETER_COMPUTED:
                    return HostObjAttributes.Calculat(this, bip, "Perimeter", Perimetru);
                default:
                    return base.ParametruImplicit(bip);
            }
        }
    }

    public partial class FootPrintRoof
    {
        /// <summary>O latură a conturului: linia ei de schiță și ce se spune despre ea.</summary>
        internal sealed class Latura
        {
            /// <summary>A câta buclă (0 = conturul exterior).</summary>
            public int Bucla;
            public ElementId Curba = ElementId.InvalidElementId;
            public bool DefinestePanta = true;
            /// <summary>Panta ca tangentă (urcare pe orizontală).</summary>
            public double Panta = Math.Tan(Math.PI / 6);
            public double Streasina;
        }

        /// <summary>Laturile tuturor buclelor, în ordine (o listă simplă, ca RollBack să refacă fiecare latură).</summary>
        internal List<Latura> _laturi = new();

        /// <summary>Liniile conturului, pe bucle (cea exterioară întâi).</summary>
        public ModelCurveArrArray GetProfiles()
        {
            var rez = new ModelCurveArrArray();
            foreach (var b in _laturi.GroupBy(l => l.Bucla))
            {
                var a = new ModelCurveArray();
                foreach (var l in b)
                    if (Document.GetElement(l.Curba) is ModelCurve mc) a.Append(mc);
                rez._bucle.Add(a);
            }
            return rez;
        }

        private Latura LaturaDe(ModelCurve curve) =>
            _laturi.FirstOrDefault(l => curve != null && l.Curba == curve.Id)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not part of this roof's footprint.");

        public void set_DefinesSlope(ModelCurve curve, bool value) { Document.CereModificabil(); LaturaDe(curve).DefinestePanta = value; }

        public void set_SlopeAngle(ModelCurve curve, double value) { Document.CereModificabil(); LaturaDe(curve).Panta = value; }

        public void set_Overhang(ModelCurve curve, double value) { Document.CereModificabil(); LaturaDe(curve).Streasina = value; }

        /// <summary>Laturile buclei exterioare ca segmente în plan, în sens trigonometric, cu panta și streașina lor.</summary>
        private List<(Segment2 s, double panta, double streasina)> Laturi()
        {
            var rez = new List<(Segment2, double, double)>();
            foreach (var l in _laturi.Where(l => l.Bucla == 0))
            {
                if (Document.GetElement(l.Curba) is not CurveElement { _curba: { } c }) continue;
                var p = c.Tessellate();
                for (int i = 0; i + 1 < p.Count; i++)
                    rez.Add((new Segment2(p[i].X, p[i].Y, p[i + 1].X, p[i + 1].Y, new ElementId(rez.Count)),
                        l.DefinestePanta ? l.Panta : 0, l.Streasina));
            }
            if (rez.Count >= 3 && Contur.Arie(rez.Select(x => (x.Item1.Ax, x.Item1.Ay)).ToList()) < 0)
            {
                rez.Reverse();
                rez = rez.Select((x, i) => (new Segment2(x.Item1.Bx, x.Item1.By, x.Item1.Ax, x.Item1.Ay, new ElementId(i)), x.Item2, x.Item3)).ToList();
            }
            return rez;
        }

        /// <summary>Streașina: conturul mutat în afară cu streașina fiecărei laturi.</summary>
        private List<Segment2> Streasina(List<(Segment2 s, double panta, double streasina)> laturi) =>
            Contur.Decaleaza(laturi.Select(x => x.s).ToList(), s => -laturi[(int)s.Sursa.Value].streasina);

        internal override double Perimetru
        {
            get
            {
                var l = Laturi();
                return l.Count < 3 ? 0 : Streasina(l).Sum(s => Math.Sqrt((s.Bx - s.Ax) * (s.Bx - s.Ax) + (s.By - s.Ay) * (s.By - s.Ay)));
            }
        }

        /// <summary>Corpul: deasupra fiecărui punct, acoperișul e la înălțimea celei mai joase pante (planul fiecărei
        /// laturi care definește panta urcă spre interior); grosimea tipului se pune pe verticală. Laturile fără pantă
        /// (frontoanele) rămân fețe verticale. Pentru un contur convex dă exact acoperișul în ape.</summary>
        /// <summary>Forma acoperișului în plan: streașina (E), planele laturilor cu pantă și cotele.</summary>
        private sealed record Forma(List<(double x, double y)> E, List<(double nx, double ny, double ax, double ay, double k)> Pante, double Z0, double T)
        {
            /// <summary>Cât urcă fața de jos peste cota bazei: cea mai joasă dintre pante.</summary>
            public double H((double x, double y) p) => Pante.Count == 0 ? 0
                : Pante.Min(q => q.k * ((p.x - q.ax) * q.nx + (p.y - q.ay) * q.ny));
        }

        private Forma? FormaAcoperis()
        {
            var laturi = Laturi();
            if (laturi.Count < 3) return null;
            var streasina = Streasina(laturi);
            if (streasina.Count < 3) return null;
            var pante = laturi.Where(x => x.panta > 1e-9).Select(x =>
            {
                double dx = x.s.Bx - x.s.Ax, dy = x.s.By - x.s.Ay, l = Math.Sqrt(dx * dx + dy * dy);
                // înălțimea: panta ori distanța spre interior (la stânga laturii)
                return (nx: -dy / l, ny: dx / l, ax: x.s.Ax, ay: x.s.Ay, k: x.panta);
            }).ToList();
            return new Forma(streasina.Select(s => (s.Ax, s.Ay)).ToList(), pante, CotaBaza, Grosime);
        }

        /// <summary>Cota feței de jos deasupra punctului (null în afara streașinii; marginea e înăuntru).</summary>
        internal double? CotaDedesubt(double x, double y) =>
            FormaAcoperis() is { } f && (Contur.Contine(f.E, x, y) || Contur.DistantaLaMargine(f.E, x, y) < 1e-4) ? f.Z0 + f.H((x, y)) : null;

        /// <summary>Unde se frânge fața de jos de-a lungul segmentului a + d·u, 0 &lt; u &lt; L: trecerile peste
        /// marginea streașinii și locurile unde două pante au aceeași înălțime.</summary>
        internal IEnumerable<double> Rupturi(XYZ a, XYZ d, double L)
        {
            if (FormaAcoperis() is not { } f) yield break;
            for (int i = 0; i < f.E.Count; i++)
            {
                var p = f.E[i]; var q = f.E[(i + 1) % f.E.Count];
                double ex = q.x - p.x, ey = q.y - p.y, n = d.X * ey - d.Y * ex;
                if (Math.Abs(n) < 1e-12) continue;
                double u = ((p.x - a.X) * ey - (p.y - a.Y) * ex) / n, w = ((p.x - a.X) * d.Y - (p.y - a.Y) * d.X) / n;
                if (u > 0 && u < L && w >= 0 && w <= 1) yield return u;
            }
            for (int i = 0; i < f.Pante.Count; i++)
                for (int j = i + 1; j < f.Pante.Count; j++)
                {
                    var pi = f.Pante[i]; var pj = f.Pante[j];
                    double Dif(double u) => pi.k * ((a.X + d.X * u - pi.ax) * pi.nx + (a.Y + d.Y * u - pi.ay) * pi.ny)
                                          - pj.k * ((a.X + d.X * u - pj.ax) * pj.nx + (a.Y + d.Y * u - pj.ay) * pj.ny);
                    double f0 = Dif(0), f1 = Dif(1) - f0;
                    if (Math.Abs(f1) > 1e-12 && -f0 / f1 > 0 && -f0 / f1 < L) yield return -f0 / f1;
                }
        }

        /// <summary>Corpul: deasupra fiecărui punct, acoperișul e la înălțimea celei mai joase pante (planul fiecărei
        /// laturi care definește panta urcă spre interior); grosimea tipului se pune pe verticală. Laturile fără pantă
        /// (frontoanele) rămân fețe verticale. Pentru un contur convex dă exact acoperișul în ape.</summary>
        internal override Solid? Corp()
        {
            if (FormaAcoperis() is not { } forma || forma.T <= 0) return null;
            var pante = forma.Pante;
            double t = forma.T, z0 = forma.Z0;
            double H((double x, double y) p) => forma.H(p);
            var E = forma.E;
            var regiuni = new List<(List<(double x, double y)> poligon, XYZ normala)>();
            if (pante.Count == 0) regiuni.Add((E, XYZ.BasisZ));
            for (int i = 0; i < pante.Count; i++)
            {
                var poligon = E;
                var pi = pante[i];
                for (int j = 0; j < pante.Count && poligon.Count >= 3; j++)
                {
                    if (j == i) continue;
                    var pj = pante[j];
                    // h_i(p) - h_j(p) <= 0, liniar în p
                    double A = pi.k * pi.nx - pj.k * pj.nx, B = pi.k * pi.ny - pj.k * pj.ny;
                    double C = -pi.k * (pi.ax * pi.nx + pi.ay * pi.ny) + pj.k * (pj.ax * pj.nx + pj.ay * pj.ny);
                    poligon = Taie(poligon, A, B, C);
                }
                if (poligon.Count >= 3 && Math.Abs(Contur.Arie(poligon)) > 1e-9)
                    regiuni.Add((poligon, new XYZ(-pi.k * pi.nx, -pi.k * pi.ny, 1).Normalize()));
            }

            var fete = new List<PlanarFace>();
            foreach (var (poligon, n) in regiuni)
            {
                fete.Add(new PlanarFace(n, new List<List<XYZ>> { poligon.Select(p => new XYZ(p.x, p.y, z0 + H(p) + t)).ToList() }));
                fete.Add(new PlanarFace(-n, new List<List<XYZ>> { poligon.Select(p => new XYZ(p.x, p.y, z0 + H(p))).ToList() }));
            }
            // fețele verticale de pe marginea streașinii: toate vârfurile regiunilor de pe acea margine
            for (int e = 0; e < E.Count; e++)
            {
                var s = new Segment2(E[e].x, E[e].y, E[(e + 1) % E.Count].x, E[(e + 1) % E.Count].y, ElementId.InvalidElementId);
                double dx = s.Bx - s.Ax, dy = s.By - s.Ay, l2 = dx * dx + dy * dy;
                var pe = regiuni.SelectMany(r => r.poligon).Append((s.Ax, s.Ay)).Append((s.Bx, s.By))
                    .Select(p => (p, u: ((p.Item1 - s.Ax) * dx + (p.Item2 - s.Ay) * dy) / l2))
                    .Where(q => q.u > -1e-9 && q.u < 1 + 1e-9
                        && Math.Abs((q.p.Item1 - s.Ax) * dy - (q.p.Item2 - s.Ay) * dx) / Math.Sqrt(l2) < 1e-6)
                    .OrderBy(q => q.u).Select(q => q.p).ToList();
                var sir = new List<(double x, double y)>();
                foreach (var p in pe)
                    if (sir.Count == 0 || Math.Abs(sir[^1].x - p.Item1) + Math.Abs(sir[^1].y - p.Item2) > 1e-7) sir.Add(p);
                if (sir.Count < 2) continue;
                var bucla = sir.Select(p => new XYZ(p.x, p.y, z0 + H(p)))
                    .Concat(Enumerable.Reverse(sir).Select(p => new XYZ(p.x, p.y, z0 + H(p) + t))).ToList();
                double l = Math.Sqrt(l2);
                fete.Add(new PlanarFace(new XYZ(dy / l, -dx / l, 0), new List<List<XYZ>> { bucla }));
            }
            return new Solid(fete);
        }

        /// <summary>Partea poligonului unde A·x + B·y + C ≤ 0 (Sutherland–Hodgman).</summary>
        private static List<(double x, double y)> Taie(List<(double x, double y)> p, double A, double B, double C)
        {
            var rez = new List<(double x, double y)>();
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                double fa = A * a.x + B * a.y + C, fb = A * b.x + B * b.y + C;
                if (fa <= 1e-12) rez.Add(a);
                if ((fa < -1e-12 && fb > 1e-12) || (fa > 1e-12 && fb < -1e-12))
                {
                    double u = fa / (fa - fb);
                    rez.Add((a.x + (b.x - a.x) * u, a.y + (b.y - a.y) * u));
                }
            }
            return rez;
        }

        /// <summary>Împarte curbele în bucle închise, în ordinea în care vin (conturul, apoi golurile).</summary>
        internal static List<List<Curve>> Bucle(IEnumerable<Curve> curbe)
        {
            var rez = new List<List<Curve>>();
            List<Curve>? b = null;
            foreach (var c in curbe)
            {
                if (b == null) rez.Add(b = new List<Curve>());
                b.Add(c);
                if (c.GetEndPoint(1).DistanceTo(b[0].GetEndPoint(0)) <= Curve.TolVarf) b = null;
            }
            if (b != null || rez.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The footprint must be made of closed loops.");
            return rez;
        }
    }

    public partial class ModelCurveArrArray : System.Collections.IEnumerable
    {
        internal readonly List<ModelCurveArray> _bucle = new();
        public System.Collections.IEnumerator GetEnumerator() => _bucle.GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>Un acoperiș în ape pe conturul dat (bucle închise; prima e conturul exterior): fiecare latură
        /// devine o linie de schiță care definește panta (30°), fără streașină.</summary>
        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            Doc.CereModificabil();
            if (level == null || roofType == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The level and the roof type are required.");
            var bucle = FootPrintRoof.Bucle(footPrint._curbe);
            var r = new FootPrintRoof(Doc) { _etaj = level.Id, _tip = roofType.Id, _categorie = BuiltInCategory.OST_Roofs };
            r.Param(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0, "Base Offset From Level");
            footPrintToModelCurvesMapping = new ModelCurveArray();
            for (int i = 0; i < bucle.Count; i++)
                foreach (var c in bucle[i])
                {
                    // liniile de schiță nu sunt linii de model: fără categorie, legate de acoperiș
                    var mc = new ModelCurve(Doc, c) { _categorie = null, _proprietar = r.Id };
                    footPrintToModelCurvesMapping.Append(mc);
                    r._laturi.Add(new FootPrintRoof.Latura { Bucla = i, Curba = mc.Id });
                }
            return r;
        }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Un plan de referință prin trei puncte (planul de lucru al unui acoperiș extrudat).</summary>
    public partial class ReferencePlane
    {
        internal XYZ _origine = XYZ.Zero;
        internal XYZ _normala = XYZ.BasisZ;

        public XYZ Normal => _normala;

        internal override void Transforma(Transform t)
        {
            _origine = t.OfPoint(_origine);
            _normala = t.OfVector(_normala).Normalize();
        }
    }

    /// <summary>Un acoperiș extrudat: profilul din planul de lucru, gros cât tipul, tras de-a lungul normalei planului.</summary>
    public partial class ExtrusionRoof
    {
        internal List<Curve> _profil = new();
        internal XYZ _directie = XYZ.BasisZ;
        internal double _inceput, _sfarsit;

        internal override double Perimetru =>
            2 * (_profil.Sum(c => c.Length) + Math.Abs(_sfarsit - _inceput));

        internal override Solid? Corp()
        {
            double t = Grosime;
            if (_profil.Count == 0 || t <= 0 || Math.Abs(_sfarsit - _inceput) < 1e-9) return null;
            var sus = new List<XYZ>();
            foreach (var c in _profil)
            {
                var p = c.Tessellate();
                sus.AddRange(sus.Count == 0 ? p : p.Skip(1));
            }
            // grosimea se pune sub profil, în planul lui, perpendicular pe profil
            var jos = sus.Select((p, i) =>
            {
                var tg = (sus[Math.Min(i + 1, sus.Count - 1)] - sus[Math.Max(i - 1, 0)]).Normalize();
                var m = _directie.CrossProduct(tg).Normalize();
                if (m.Z > 0 || (Math.Abs(m.Z) < 1e-9 && m.DotProduct(XYZ.BasisZ.CrossProduct(_directie)) < 0)) m = -m;
                return p + m * t;
            }).ToList();
            jos.Reverse();
            var start = _directie * _inceput;
            return Solid.Extrudare(new[] { sus.Concat(jos).Select(p => p + start).ToList() }, _directie * (_sfarsit - _inceput));
        }

        internal override void Transforma(Transform t)
        {
            _profil = _profil.Select(c => c.CreateTransformed(t)).ToList();
            _directie = t.OfVector(_directie).Normalize();
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>Planul prin cele trei puncte; normala e (liber − capăt) × (al treilea − capăt).</summary>
        public ReferencePlane NewReferencePlane2(XYZ bubbleEnd, XYZ freeEnd, XYZ thirdPnt, View dBView)
        {
            Doc.CereModificabil();
            var n = (freeEnd - bubbleEnd).CrossProduct(thirdPnt - bubbleEnd);
            if (n.GetLength() < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The three points are collinear.");
            return new ReferencePlane(Doc) { _origine = bubbleEnd, _normala = n.Normalize(), _nume = "Reference Plane" };
        }

        /// <summary>Un acoperiș extrudat: profilul (deschis, în planul de referință) tras de la <paramref name="extrusionStart"/>
        /// la <paramref name="extrusionEnd"/> de-a lungul normalei planului.</summary>
        public ExtrusionRoof NewExtrusionRoof(CurveArray profile, ReferencePlane refPlane, Level level, RoofType roofType, double extrusionStart, double extrusionEnd)
        {
            Doc.CereModificabil();
            if (profile == null || profile._curbe.Count == 0 || refPlane == null || level == null || roofType == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile, the reference plane, the level and the roof type are required.");
            foreach (var c in profile._curbe)
                foreach (var p in c.Tessellate())
                    if (Math.Abs((p - refPlane._origine).DotProduct(refPlane._normala)) > 1e-6)
                        throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must lie in the reference plane.");
            return new ExtrusionRoof(Doc)
            {
                _etaj = level.Id, _tip = roofType.Id, _categorie = BuiltInCategory.OST_Roofs,
                _profil = profile._curbe.ToList(), _directie = refPlane._normala, _inceput = extrusionStart, _sfarsit = extrusionEnd,
            };
        }
    }
}
