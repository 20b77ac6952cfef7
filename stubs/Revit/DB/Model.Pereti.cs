// Stand-in pentru API-ul Revit: elementele-gazdă (HostObject) și tipurile lor în straturi, pereții (Wall, WallType).
#nullable enable
namespace Autodesk.Revit.DB
{
    /// <summary>Tipurile cu straturi: pereți, plăci, acoperișuri, tavane.</summary>
    public partial class HostObjAttributes
    {
        internal CompoundStructure? _structura;

        /// <summary>O copie a structurii (schimbările se pun înapoi cu SetCompoundStructure); null fără straturi.</summary>
        public CompoundStructure? GetCompoundStructure() => _structura?.Copie();

        public virtual void SetCompoundStructure(CompoundStructure structure)
        {
            Document.CereModificabil();
            if (structure == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The structure is null.");
            if (structure.GetWidth() <= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The compound structure must have a positive width.");
            _structura = structure.Copie();
        }

        /// <summary>Grosimea tipului: suma straturilor.</summary>
        internal double Grosime => _structura?.GetWidth() ?? 0;

        internal static Parameter Calculat(Element e, BuiltInParameter bip, string nume, double valoare) =>
            new(e, nume, StorageType.Double, bip) { IsReadOnly = true, _valoare = valoare };
    }

    public partial class HostObject
    {
        /// <summary>Ca în Revit, numele unui perete, al unei plăci, al unui acoperiș e numele tipului lui.</summary>
        public override string Name
        {
            get => Document.GetElement(_tip)?.Name ?? _nume;
            set => base.Name = value;
        }

        /// <summary>Găzduitele (uși, ferestre, goluri): elementele care depind de acest element.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elemente.Where(e => (e is FamilyInstance || (addRectOpenings && e is Opening)) && e.DepindeDe(this))
                .Select(e => e.Id).ToList();

        /// <summary>Volumul fiecărui material: volumul elementului împărțit pe straturi după grosime.</summary>
        internal override IDictionary<ElementId, double> VolumeMateriale()
        {
            if (Document.GetElement(_tip) is not HostObjAttributes { _structura: { } cs }) return base.VolumeMateriale();
            var rez = new Dictionary<ElementId, double>();
            double volum = get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0;
            double total = cs.GetWidth();
            for (int i = 0; i < cs.LayerCount; i++)
            {
                var mat = cs.GetMaterialId(i);
                if (mat == ElementId.InvalidElementId || total <= 0) continue;
                rez[mat] = (rez.TryGetValue(mat, out var v) ? v : 0) + volum * cs.GetLayerWidth(i) / total;
            }
            return rez;
        }

        /// <summary>Schimbarea tipului cere un tip de aceeași clasă.</summary>
        public override void ChangeTypeId(ElementId tip)
        {
            if (Document.GetElement(_tip) is { } vechi && Document.GetElement(tip)?.GetType() != vechi.GetType())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this element.");
            base.ChangeTypeId(tip);
        }
    }

    public partial class WallType
    {
        internal WallKind _fel = WallKind.Basic;
        internal WallFunction _functie = WallFunction.Exterior;

        public WallKind Kind => _fel;

        public WallFunction Function
        {
            get => _functie;
            set { Document.CereModificabil(); _functie = value; }
        }

        /// <summary>Grosimea peretelui: a straturilor (peretele-cortină n-are straturi: 0).</summary>
        public double Width => Grosime;

        public override void SetCompoundStructure(CompoundStructure structure)
        {
            if (_fel != WallKind.Basic)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only basic wall types have a compound structure.");
            base.SetCompoundStructure(structure);
        }
    }

    public partial class FloorType
    {
        internal bool _fundatie;

        public bool IsFoundationSlab => _fundatie;

        internal override Parameter? ParametruImplicit(BuiltInParameter bip) =>
            bip == BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM ? Calculat(this, bip, "Default Thickness", Grosime) : base.ParametruImplicit(bip);
    }

    public partial class RoofType
    {
        internal override Parameter? ParametruImplicit(BuiltInParameter bip) =>
            bip == BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM ? Calculat(this, bip, "Default Thickness", Grosime) : base.ParametruImplicit(bip);
    }

    public partial class Wall
    {
        internal bool _intors;
        internal double _decalajBaza;
        internal readonly List<ElementId> _atasari = new();

        public override Location? Location => _locatie;

        /// <summary>Un perete drept sau curb pe curba dată, cu înălțimea liberă dată peste nivel (+ decalaj).</summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            document.CereModificabil();
            if (document.GetElement(wallTypeId) is not Autodesk.Revit.DB.WallType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (curve == null || !curve.IsBound || curve.Length < document.Application.ShortCurveTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is unbound or too short.");
            if (!(height > 0))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The height must be positive.");
            var w = new Wall(document)
            {
                _tip = wallTypeId, _etaj = levelId, _categorie = BuiltInCategory.OST_Walls,
                _intors = flip, _decalajBaza = offset,
            };
            w._locatie = new LocationCurve(curve);
            w.Param(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, height, "Unconnected Height");
            w.Param(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, ElementId.InvalidElementId, "Top Constraint");
            // cu capătul de sus neconectat, decalajul de sus nu se poate scrie (ca în Revit)
            w.Param(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, 0.0, "Top Offset", doarCitire: true);
            w.Param(BuiltInParameter.WALL_KEY_REF_PARAM, StorageType.Integer, (int)WallLocationLine.WallCenterline, "Location Line");
            return w;
        }

        public WallType WallType
        {
            get => (WallType)Document.GetElement(_tip)!;
            set => ChangeTypeId(value.Id);
        }

        public double Width => WallType.Width;

        public bool Flipped => _intors;

        /// <summary>Fața exterioară privește spre stânga liniei (desenat în sens orar, exteriorul e afară).</summary>
        public XYZ Orientation
        {
            get
            {
                var c = ((LocationCurve)_locatie!).Curve;
                var d = c is Line l ? l.Direction : (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                var n = new XYZ(-d.Y, d.X, 0).Normalize();
                return _intors ? -n : n;
            }
        }

        /// <summary>O oglindire schimbă partea exterioară (linia se oglindește, stânga ei devine dreapta).</summary>
        internal override void Transforma(Transform t)
        {
            if (t.BasisX.DotProduct(t.BasisY.CrossProduct(t.BasisZ)) < 0) _intors = !_intors;
        }

        /// <summary>Leagă capătul de sus (sau de jos) al peretelui de un acoperiș sau o placă.</summary>
        public void AddAttachment(ElementId targetId, AttachmentLocation attachmentLocation)
        {
            Document.CereModificabil();
            if (Document.GetElement(targetId) is not (RoofBase or Floor))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The target must be a roof or a floor.");
            if (!_atasari.Contains(targetId)) _atasari.Add(targetId);
        }

        // ---- cotele peretelui ----

        internal double CotaJos => (Document.GetElement(_etaj) as Level)?.Elevation + _decalajBaza ?? _decalajBaza;

        internal double CotaSus
        {
            get
            {
                var sus = get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId();
                if (sus != null && Document.GetElement(sus) is Level nivSus)
                    return nivSus.Elevation + (get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0);
                return CotaJos + (get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
            }
        }

        /// <summary>Distanța de la linia de amplasare la fața exterioară (spre Orientation).</summary>
        internal double DinExterior
        {
            get
            {
                double g = Width;
                var linie = (WallLocationLine)(get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger() ?? (int)WallLocationLine.WallCenterline);
                var cs = WallType._structura;
                return cs != null ? g / 2 - cs.GetOffsetForLocationLine(linie) : g / 2;
            }
        }

        internal double Lungime => ((LocationCurve)_locatie!).Curve.Length;

        /// <summary>Corpul: o fâșie de grosimea peretelui în jurul axei lui, de la cota de jos la cea de sus
        /// (peretele-cortină, fără straturi, primește grosimea unui panou de sticlă).</summary>
        internal override Solid? Corp() => Corpul()?.corp;

        /// <summary>Corpul și fețele lui de sus și de jos (fără glafurile golurilor).</summary>
        internal (Solid corp, List<PlanarFace> sus, List<PlanarFace> jos)? Corpul()
        {
            if (_locatie is not LocationCurve { Curve: { IsBound: true } c }) return null;
            double g = Width > 0 ? Width : GrosimeCortina;
            // axa peretelui: linia de amplasare mutată la mijlocul grosimii
            double spreExterior = DinExterior - Width / 2;
            if (Math.Abs(spreExterior) > 1e-9) c = c.CreateTransformed(Transform.CreateTranslation(Orientation * spreExterior));
            double jos = CotaJos, sus = CotaSus;
            if (sus - jos <= 1e-9) return null;
            if (c is Line l) return Drept(l, g, jos);
            var s = Solid.DeLaAxa(c, g, jos, sus);
            return (s, s._fete.Where(f => f.FaceNormal.Z > 1e-3).ToList(), s._fete.Where(f => f.FaceNormal.Z < -1e-3).ToList());
        }

        /// <summary>Vârful peretelui drept de-a lungul axei: (u, z), cu z cota lui de sus sau, sub un acoperiș de care
        /// e legat (AddAttachment), fața de jos a acoperișului.</summary>
        internal List<(double u, double z)> Profil(Line axa)
        {
            var a = axa.GetEndPoint(0);
            var d = axa.Direction;
            double L = axa.Length, jos = CotaJos, sus = CotaSus;
            var acoperisuri = _atasari.Select(id => Document.GetElement(id)).OfType<FootPrintRoof>().ToList();
            var u = new SortedSet<double> { 0, L };
            foreach (var r in acoperisuri)
                foreach (var x in r.Rupturi(a, d, L))
                    foreach (var y in new[] { x - 1e-5, x + 1e-5 })
                        if (y > 0 && y < L) u.Add(y);
            return u.Select(x =>
            {
                var p = a + d * x;
                var z = acoperisuri.Select(r => r.CotaDedesubt(p.X, p.Y)).FirstOrDefault(v => v != null) ?? sus;
                return (x, Math.Max(z, jos + 1e-3));
            }).ToList();
        }

        /// <summary>Golurile găzduitelor (uși, ferestre) în peretele drept: dreptunghiuri (u0, u1, z0, z1) de-a lungul
        /// liniei lui, din cutia fiecăruia, tăiate la perete.</summary>
        internal List<(double u0, double u1, double z0, double z1)> Goluri()
        {
            var rez = new List<(double, double, double, double)>();
            if (_locatie is not LocationCurve { Curve: Line l }) return rez;
            var a = l.GetEndPoint(0);
            double L = l.Length, jos = CotaJos, sus = Profil(l).Min(x => x.z), eps = 1e-4;
            foreach (var id in FindInserts(true, false, false, false))
            {
                if (Document.GetElement(id)?.get_BoundingBox(null) is not { } b) continue;
                var u = new[] { b.Min.X, b.Max.X }.SelectMany(x => new[] { b.Min.Y, b.Max.Y }.Select(y => (new XYZ(x, y, 0) - new XYZ(a.X, a.Y, 0)).DotProduct(l.Direction))).ToList();
                double u0 = Math.Max(u.Min(), eps), u1 = Math.Min(u.Max(), L - eps);
                double z0 = Math.Max(b.Min.Z, jos), z1 = Math.Min(b.Max.Z, sus - eps);
                if (u1 - u0 > eps && z1 - z0 > eps) rez.Add((u0, u1, z0, z1));
            }
            return rez;
        }

        /// <summary>Peretele drept ca poliedru: fețele laterale au golurile găzduitelor (cele de la bază sunt
        /// crestături în conturul lor), golurile au glafurile lor, baza e întreruptă de uși.</summary>
        private (Solid, List<PlanarFace>, List<PlanarFace>) Drept(Line axa, double g, double jos)
        {
            var o = axa.GetEndPoint(0);
            var d = axa.Direction;
            var n = new XYZ(-d.Y, d.X, 0).Normalize();
            double L = axa.Length, h = g / 2;
            var profil = Profil(axa);
            XYZ P(double u, double v, double z) => new XYZ(o.X, o.Y, 0) + d * u + n * v + new XYZ(0, 0, z);
            List<XYZ> Drept(double u0, double u1, double z0, double z1, double v) =>
                new() { P(u0, v, z0), P(u1, v, z0), P(u1, v, z1), P(u0, v, z1) };
            List<XYZ> Orizontal(double u0, double z0, double u1, double z1) =>
                new() { P(u0, -h, z0), P(u1, -h, z1), P(u1, h, z1), P(u0, h, z0) };
            List<XYZ> Transversal(double u, double z0, double z1) =>
                new() { P(u, -h, z0), P(u, h, z0), P(u, h, z1), P(u, -h, z1) };

            var goluri = Goluri().OrderBy(x => x.u0).ToList();
            var crestaturi = goluri.Where(x => x.z0 <= jos + 1e-4).ToList();
            var fete = new List<PlanarFace>();
            var deSus = new List<PlanarFace>();
            var deJos = new List<PlanarFace>();
            foreach (var v in new[] { h, -h })
            {
                var contur = new List<XYZ> { P(0, v, jos) };
                foreach (var c in crestaturi) contur.AddRange(new[] { P(c.u0, v, jos), P(c.u0, v, c.z1), P(c.u1, v, c.z1), P(c.u1, v, jos) });
                contur.Add(P(L, v, jos));
                contur.AddRange(Enumerable.Reverse(profil).Select(x => P(x.u, v, x.z)));
                var bucle = new List<List<XYZ>> { contur };
                bucle.AddRange(goluri.Except(crestaturi).Select(x => Drept(x.u0, x.u1, x.z0, x.z1, v)));
                fete.Add(new PlanarFace(n * Math.Sign(v), bucle));
            }
            for (int i = 0; i + 1 < profil.Count; i++)
            {
                var (u0, z0) = profil[i]; var (u1, z1) = profil[i + 1];
                // normala feței de sus: perpendiculară pe latura în pantă și pe grosime, în sus
                var nSus = n.CrossProduct(d * (u1 - u0) + new XYZ(0, 0, z1 - z0)).Normalize();
                if (nSus.Z < 0) nSus = -nSus;
                deSus.Add(new PlanarFace(nSus, new List<List<XYZ>> { Orizontal(u0, z0, u1, z1) }));
            }
            double start = 0;
            foreach (var c in crestaturi.Append((u0: L, u1: L, z0: jos, z1: jos)))
            {
                if (c.u0 - start > 1e-9) deJos.Add(new PlanarFace(-XYZ.BasisZ, new List<List<XYZ>> { Orizontal(start, jos, c.u0, jos) }));
                start = Math.Max(start, c.u1);
            }
            fete.AddRange(deSus);
            fete.AddRange(deJos);
            fete.Add(new PlanarFace(-d, new List<List<XYZ>> { Transversal(0, jos, profil[0].z) }));
            fete.Add(new PlanarFace(d, new List<List<XYZ>> { Transversal(L, jos, profil[^1].z) }));
            foreach (var x in goluri)
            {
                // glafurile golului: normalele spre gol
                fete.Add(new PlanarFace(-XYZ.BasisZ, new List<List<XYZ>> { Orizontal(x.u0, x.z1, x.u1, x.z1) }));
                if (!crestaturi.Contains(x)) fete.Add(new PlanarFace(XYZ.BasisZ, new List<List<XYZ>> { Orizontal(x.u0, x.z0, x.u1, x.z0) }));
                fete.Add(new PlanarFace(d, new List<List<XYZ>> { Transversal(x.u0, x.z0, x.z1) }));
                fete.Add(new PlanarFace(-d, new List<List<XYZ>> { Transversal(x.u1, x.z0, x.z1) }));
            }
            return (new Solid(fete), deSus, deJos);
        }

        internal const double GrosimeCortina = 0.025 / 0.3048;

        /// <summary>Aria unei fețe: lungime ori înălțime, fără golurile găzduitelor.</summary>
        internal double ArieFata
        {
            get
            {
                if (_locatie is not LocationCurve { Curve: var c }) return 0;
                if (c is not Line l) return Lungime * (CotaSus - CotaJos);
                var p = Profil(l);
                double brut = 0;
                for (int i = 0; i + 1 < p.Count; i++) brut += (p[i + 1].u - p[i].u) * ((p[i].z + p[i + 1].z) / 2 - CotaJos);
                return brut - Goluri().Sum(x => (x.u1 - x.u0) * (x.z1 - x.z0));
            }
        }

        /// <summary>Aria unei fețe și volumul (aria ori grosimea).</summary>
        internal override Parameter? ParametruImplicit(BuiltInParameter bip) => bip switch
        {
            BuiltInParameter.HOST_AREA_COMPUTED => HostObjAttributes.Calculat(this, bip, "Area", ArieFata),
            BuiltInParameter.HOST_VOLUME_COMPUTED => HostObjAttributes.Calculat(this, bip, "Volume", ArieFata * Width),
            _ => base.ParametruImplicit(bip),
        };
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Fețele elementelor-gazdă, ca referințe: de sus, de jos, laterale (exterioară / interioară).</summary>
    public static partial class HostObjectUtils
    {
        /// <summary>La pereți: fața de sus (în trepte sub un acoperiș legat), nu și glafurile golurilor.</summary>
        public static IList<Reference> GetTopFaces(HostObject hostObject) => hostObject is Wall w
            ? Referinte(w, w.Corpul()?.sus) : Fete(hostObject, f => f.FaceNormal.Z > 1e-3);

        public static IList<Reference> GetBottomFaces(HostObject hostObject) => hostObject is Wall w
            ? Referinte(w, w.Corpul()?.jos) : Fete(hostObject, f => f.FaceNormal.Z < -1e-3);

        private static IList<Reference> Referinte(Element e, IEnumerable<PlanarFace>? fete) =>
            (fete ?? Enumerable.Empty<PlanarFace>()).Select(f => new Reference(e, f, f.Origin)).ToList();

        /// <summary>Fețele verticale ale peretelui de partea exterioară (spre Orientation) sau interioară.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
        {
            if (hostObject is not Wall { Location: LocationCurve lc } w)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Side faces exist only for walls.");
            var axa = lc.Curve.Tessellate();
            double semn = side == ShellLayerType.Exterior ? 1 : -1;
            return Fete(hostObject, f =>
            {
                if (Math.Abs(f.FaceNormal.Z) > 1e-3) return false;
                // normala spre stânga axei în dreptul feței; Orientation e stânga, sau dreapta la perete întors
                var o = f._bucle[0].Aggregate(XYZ.Zero, (a, p) => a + p) / f._bucle[0].Count;
                int k = Enumerable.Range(0, axa.Count - 1).OrderBy(i => Distanta(o, axa[i], axa[i + 1])).First();
                var d = (axa[k + 1] - axa[k]).Normalize();
                var stanga = new XYZ(-d.Y, d.X, 0) * (w.Flipped ? -1 : 1);
                return f.FaceNormal.DotProduct(stanga) * semn > 0.5;
            });
        }

        private static double Distanta(XYZ q, XYZ a, XYZ b)
        {
            var ab = new XYZ(b.X - a.X, b.Y - a.Y, 0);
            var aq = new XYZ(q.X - a.X, q.Y - a.Y, 0);
            double l2 = ab.DotProduct(ab);
            double t = l2 < 1e-18 ? 0 : Math.Clamp(aq.DotProduct(ab) / l2, 0, 1);
            return (aq - ab * t).GetLength();
        }

        private static IList<Reference> Fete(HostObject h, Func<PlanarFace, bool> alege) =>
            (h.Corp()?._fete ?? new List<PlanarFace>()).Where(alege).Select(f => new Reference(h, f, f.Origin)).ToList();
    }
}
