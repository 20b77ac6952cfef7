// Stand-in pentru API-ul Revit: scările (Stairs, StairsRun, StairsLanding, StairsEditScope) și balustradele
// (Railing, RailingType).
#nullable enable

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>Sesiunea de editare a unei scări: Start face scara între două niveluri; rampele și
    /// podestele se fac apoi în tranzacții obișnuite; fără Commit, Dispose anulează tot.</summary>
    public partial class StairsEditScope : IDisposable
    {
        private readonly Document _doc;
        private readonly string _nume;
        private Action? _refacere;
        private Stairs? _scara;
        private bool _gata;

        public StairsEditScope(Document document, string transactionName)
        {
            _doc = document;
            _nume = transactionName;
        }

        public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
        {
            if (_scara != null)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The stairs edit scope has already been started.");
            if (_doc._tranzactie != null)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The stairs edit scope cannot start while a transaction is open.");
            if (_doc.GetElement(baseLevelId) is not Level jos || _doc.GetElement(topLevelId) is not Level sus)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The base and top must be levels of the document.");
            if (sus.Elevation <= jos.Elevation)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The top level must be above the base level.");
            _refacere = _doc.Fotografiaza();
            using (var t = new Transaction(_doc, _nume))
            {
                t.Start();
                _scara = Stairs.Creeaza(_doc, jos, sus);
                t.Commit();
            }
            return _scara.Id;
        }

        /// <summary>Încheie editarea; dacă scara nu are câte contratrepte vrea, avertismentul merge la preprocesor.</summary>
        public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            if (_scara == null || _gata)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The stairs edit scope is not active.");
            if (_doc._tranzactie != null)
                throw new Autodesk.Revit.Exceptions.ApplicationException("A transaction inside the stairs edit scope is still open.");
            _gata = true;
            _scara._inEditare = false;
            int efectiv = _scara.ActualRisersNumber, dorit = _scara.DesiredRisersNumber;
            if (efectiv != dorit && failuresPreprocessor != null)
            {
                _doc._esecuri.Clear();
                _doc.Avertizeaza(efectiv < dorit
                    ? "Actual Number of Risers is less than Desired Number of Risers. Add the remaining Risers to finish the Stairs."
                    : "Actual Number of Risers exceeds Desired Number of Risers.");
                var rez = failuresPreprocessor.PreprocessFailures(new FailuresAccessor(_doc));
                _doc._esecuri.Clear();
                if (rez == FailureProcessingResult.ProceedWithRollBack)
                {
                    _refacere?.Invoke();
                    return TransactionStatus.RolledBack;
                }
            }
            return TransactionStatus.Committed;
        }

        public void Dispose()
        {
            if (_scara == null || _gata) return;
            _gata = true;
            if (_doc._tranzactie is { } t && t.HasStarted()) t.RollBack();
            _refacere?.Invoke();
        }
    }

    public partial class Stairs
    {
        internal ElementId _etajSus = ElementId.InvalidElementId;
        internal double _contratreaptaMaxima;
        internal double _adancimeTreapta;
        internal double _latimeRampa;
        internal bool _inEditare;

        /// <summary>Scara nouă, cu valorile tipului implicit de scară (înălțimea maximă a contratreptei,
        /// adâncimea minimă a treptei, lățimea minimă a rampei).</summary>
        internal static Stairs Creeaza(Document doc, Level jos, Level sus)
        {
            var tip = doc.Elemente.OfType<ElementType>().FirstOrDefault(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Stairs);
            double Din(string nume, double implicit_) =>
                tip?.LookupParameter(nume) is { HasValue: true, StorageType: StorageType.Double } p && p.AsDouble() > 0 ? p.AsDouble() : implicit_;
            var s = new Stairs(doc)
            {
                _tip = tip?.Id ?? ElementId.InvalidElementId,
                _categorie = BuiltInCategory.OST_Stairs,
                _etaj = jos.Id,
                _etajSus = sus.Id,
                _contratreaptaMaxima = Din("Maximum Riser Height", 0.18 / 0.3048),
                _adancimeTreapta = Din("Minimum Tread Depth", 0.28 / 0.3048),
                _latimeRampa = Din("Minimum Run Width", 1.0 / 0.3048),
                _inEditare = true,
            };
            s.Param(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, StorageType.ElementId, jos.Id, "Base Level");
            return s;
        }

        /// <summary>Numele scării e numele tipului ei.</summary>
        public override string Name
        {
            get => Document.GetElement(_tip)?.Name ?? _nume;
            set => base.Name = value;
        }

        private double Cota(ElementId id) => (Document.GetElement(id) as Level)?.Elevation ?? 0;

        internal double CotaBaza => Cota(_etaj);

        /// <summary>Înălțimea scării: de la nivelul de jos la cel de sus.</summary>
        public double Height => Cota(_etajSus) - Cota(_etaj);

        /// <summary>Câte contratrepte cere înălțimea, la contratreapta maximă a tipului.</summary>
        public int DesiredRisersNumber => Math.Max(1, (int)Math.Ceiling(Height / _contratreaptaMaxima - 1e-9));

        /// <summary>Contratreapta pe care o cere înălțimea (împărțită la numărul dorit); după ea se numără contratreptele rampelor.</summary>
        internal double ContratreaptaDorita => Height / DesiredRisersNumber;

        /// <summary>Contratreapta efectivă: înălțimea urcată de rampe împărțită la contratreptele lor (fără rampe, cea dorită).</summary>
        public double ActualRiserHeight
        {
            get
            {
                var rampe = Rampe().ToList();
                int n = rampe.Sum(r => r.ActualRisersNumber);
                return n > 0 ? rampe.Sum(r => r._sus - r._baza) / n : ContratreaptaDorita;
            }
        }
        public double ActualTreadDepth => _adancimeTreapta;
        public int ActualRisersNumber => Rampe().Sum(r => r.ActualRisersNumber);

        internal IEnumerable<StairsRun> Rampe() => Document.Elemente.OfType<StairsRun>().Where(r => r._scara == Id);

        public ICollection<ElementId> GetStairsRuns() => Rampe().Select(r => r.Id).ToList();

        /// <summary>Corpul scării: rampele (prisme pe lățimea lor, de la cota de jos la cea de sus) și podestele
        /// (conturul lor, gros cât o contratreaptă), într-un singur solid.</summary>
        internal override Solid? Corp()
        {
            var fete = new List<PlanarFace>();
            foreach (var r in Rampe())
                if (r.Margine(0) is { } ax)
                    fete.AddRange(Solid.DeLaAxa(ax, r._latime, CotaBaza + r._baza, CotaBaza + r._sus)._fete);
            foreach (var p in Document.Elemente.OfType<StairsLanding>().Where(p => p._scara == Id && p._contur != null))
            {
                double z = CotaBaza + p._baza;
                var bucla = p._contur!.Varfuri().Select(q => new XYZ(q.X, q.Y, z - ContratreaptaDorita)).ToList();
                fete.AddRange(Solid.Extrudare(new[] { bucla }, new XYZ(0, 0, ContratreaptaDorita))._fete);
            }
            return fete.Count > 0 ? new Solid(fete) : null;
        }

        public ICollection<ElementId> GetAssociatedRailings() =>
            Document.Elemente.OfType<Railing>().Where(b => b._gazda == Id).Select(b => b.Id).ToList();

        /// <summary>Scara în curs de editare (rampele și podestele se pot face doar atunci).</summary>
        internal static Stairs InEditare(Document doc, ElementId id)
        {
            doc.CereModificabil();
            if (doc.GetElement(id) is not Stairs s)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a stairs element.");
            if (!s._inEditare)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The stairs is not in an active stairs edit scope.");
            return s;
        }
    }

    public partial class StairsRun
    {
        internal ElementId _scara = ElementId.InvalidElementId;
        /// <summary>Linia de mers (cum a fost dată: pe ax, pe stânga sau pe dreapta rampei).</summary>
        internal Curve? _cale;
        internal StairsRunJustification _aliniere;
        internal double _latime;
        internal double _baza, _sus;

        private Stairs Scara => (Stairs)Document.GetElement(_scara)!;

        /// <summary>Lățimea rampei.</summary>
        public double ActualRunWidth
        {
            get => _latime;
            set
            {
                Document.CereModificabil();
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The width must be positive.");
                _latime = value;
            }
        }

        /// <summary>Câte contratrepte urcă rampa: înălțimea ei la contratreapta dorită a scării.</summary>
        public int ActualRisersNumber => Math.Max(1, (int)Math.Round((_sus - _baza) / Scara.ContratreaptaDorita));

        /// <summary>Cota de jos a rampei, față de baza scării; rampa se mută întreagă.</summary>
        public double BaseElevation
        {
            get => _baza;
            set { Document.CereModificabil(); _sus += value - _baza; _baza = value; }
        }

        /// <summary>Cota de sus a rampei, față de baza scării: dă numărul de contratrepte.</summary>
        public double TopElevation
        {
            get => _sus;
            set
            {
                Document.CereModificabil();
                if (value - _baza < Scara.ContratreaptaDorita / 2)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The top elevation must be above the base elevation of the run.");
                _sus = value;
            }
        }

        /// <summary>Înălțimea urcată pe o lungime de mers: o treaptă la fiecare adâncime de treaptă, plus o contratreaptă.</summary>
        private static double Urcare(double lungime, Stairs s) =>
            (Math.Max(1, (int)Math.Round(lungime / s.ActualTreadDepth)) + 1) * s.ContratreaptaDorita;

        public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification runJustification)
        {
            var s = Stairs.InEditare(document, stairsId);
            var r = new StairsRun(document)
            {
                _scara = s.Id, _etaj = s._etaj, _cale = locationPath, _aliniere = runJustification, _latime = s._latimeRampa,
                _baza = locationPath.GetEndPoint(0).Z - s.CotaBaza,
            };
            r._sus = r._baza + Urcare(locationPath.Length, s);
            return r;
        }

        /// <summary>Rampa elicoidală: arc în jurul centrului, de la unghiul de start (față de axa X),
        /// pe unghiul dat, în sens orar sau trigonometric.</summary>
        public static StairsRun CreateSpiralRun(Document document, ElementId stairsId, XYZ center, double radius,
            double startAngle, double includedAngle, bool clockwise, StairsRunJustification runJustification)
        {
            var s = Stairs.InEditare(document, stairsId);
            if (radius <= 0 || includedAngle <= 0 || includedAngle > 2 * Math.PI + 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The radius and the included angle must be positive (at most a full turn).");
            var y = clockwise ? -XYZ.BasisY : XYZ.BasisY;
            var unghi = clockwise ? -startAngle : startAngle;
            var arc = Arc.Create(center, radius, unghi, unghi + includedAngle, XYZ.BasisX, y);
            var r = new StairsRun(document)
            {
                _scara = s.Id, _etaj = s._etaj, _cale = arc, _aliniere = runJustification, _latime = s._latimeRampa,
                _baza = center.Z - s.CotaBaza,
            };
            r._sus = r._baza + Urcare(arc.Length, s);
            return r;
        }

        /// <summary>Schimbă linia unei rampe drepte; numărul de contratrepte urmează noua lungime.</summary>
        public static bool SetLocationPathForStraightRun(StairsRun stairsRun, Line locationPath)
        {
            var s = Stairs.InEditare(stairsRun.Document, stairsRun._scara);
            if (stairsRun._cale is not Line)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The run is not a straight run.");
            stairsRun._cale = locationPath;
            stairsRun._sus = stairsRun._baza + Urcare(locationPath.Length, s);
            return true;
        }

        /// <summary>Marginea rampei: ± jumătate de lățime față de ax (stânga = +1, dreapta = -1), în plan.</summary>
        internal Curve? Margine(int parte)
        {
            if (_cale == null) return null;
            double ax = _aliniere switch { StairsRunJustification.Left => -_latime / 2, StairsRunJustification.Right => _latime / 2, _ => 0 };
            return Geometrie2D.Decalata(_cale, ax + parte * _latime / 2);
        }

        internal override bool DepindeDe(Element e) => base.DepindeDe(e) || e.Id == _scara;

        /// <summary>Mutările scării (a cărei parte e rampa) îi mută și linia.</summary>
        internal override void Transforma(Transform t) => _cale = _cale?.CreateTransformed(t);
    }

    public partial class StairsLanding
    {
        internal ElementId _scara = ElementId.InvalidElementId;
        internal CurveLoop? _contur;
        internal double _baza;

        public static StairsLanding CreateSketchedLanding(Document document, ElementId stairsId, CurveLoop curveLoop, double baseElevation)
        {
            var s = Stairs.InEditare(document, stairsId);
            if (curveLoop == null || curveLoop.IsOpen() || curveLoop.Count() < 3)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The landing boundary must be a closed loop.");
            return new StairsLanding(document) { _scara = s.Id, _etaj = s._etaj, _contur = curveLoop, _baza = baseElevation };
        }

        /// <summary>Podestul dintre două rampe consecutive ale aceleiași scări: patrulaterul dintre capătul
        /// primei și începutul celei de-a doua.</summary>
        public static IList<ElementId> CreateAutomaticLanding(Document document, ElementId firstRunId, ElementId secondRunId)
        {
            document.CereModificabil();
            if (document.GetElement(firstRunId) is not StairsRun a || document.GetElement(secondRunId) is not StairsRun b || a._scara != b._scara)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The runs must be two runs of the same stairs.");
            var s = Stairs.InEditare(document, a._scara);
            if (Math.Abs(a.TopElevation - b.BaseElevation) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The runs are not at the same height: no landing can join them.");
            if (a.Margine(1) is not { } a1 || a.Margine(-1) is not { } a2 || b.Margine(1) is not { } b1 || b.Margine(-1) is not { } b2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The runs have no location path.");
            // Capătul primei rampe și începutul celei de-a doua, fiecare prelungit cu o lățime de rampă spre podest.
            XYZ Spre(Curve c, int capat) => (c.Evaluate(capat, true) - c.Evaluate(capat == 1 ? 0.99 : 0.01, true)).Normalize();
            var colturi = new List<XYZ>();
            foreach (var (c, capat, lat) in new[] { (a1, 1, a._latime), (a2, 1, a._latime), (b1, 0, b._latime), (b2, 0, b._latime) })
            {
                var p = c.GetEndPoint(capat);
                colturi.Add(p);
                colturi.Add(p + Spre(c, capat) * lat);
            }
            double z = s.CotaBaza + a.TopElevation;
            var contur = Geometrie2D.Infasuratoare(colturi.Select(p => new XYZ(p.X, p.Y, z)).ToList());
            if (contur == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The runs do not leave room for a landing.");
            var pod = new StairsLanding(document) { _scara = s.Id, _etaj = s._etaj, _contur = contur, _baza = a.TopElevation };
            return new List<ElementId> { pod.Id };
        }

        internal override bool DepindeDe(Element e) => base.DepindeDe(e) || e.Id == _scara;

        internal override void Transforma(Transform t)
        {
            if (_contur != null) _contur = CurveLoop.Create(_contur.Select(c => c.CreateTransformed(t)).ToList());
        }
    }

    public partial class Railing
    {
        internal List<Curve> _cale = new();
        /// <summary>Scara care ține balustrada (InvalidElementId la una desenată liber).</summary>
        internal ElementId _gazda = ElementId.InvalidElementId;

        public IList<Curve> GetPath() => _cale.ToList();

        /// <summary>Numele balustradei e numele tipului ei.</summary>
        public override string Name
        {
            get => Document.GetElement(_tip)?.Name ?? _nume;
            set => base.Name = value;
        }

        private static Railing Noua(Document doc, ElementId tip, ElementId etaj, List<Curve> cale, ElementId gazda)
        {
            var b = new Railing(doc) { _tip = tip, _etaj = etaj, _cale = cale, _gazda = gazda };
            b.Param(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM, StorageType.ElementId, etaj, "Base Level");
            b.Param(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET, StorageType.Double, 0.0, "Base Offset").Definition._tipDate = SpecTypeId.Length;
            return b;
        }

        private static void CereTip(Document doc, ElementId tip)
        {
            if (doc.GetElement(tip) is not RailingType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a railing type.");
        }

        /// <summary>Balustradele scării: câte una pe fiecare margine, de-a lungul rampelor (după cota lor).</summary>
        public static ICollection<ElementId> Create(Document document, ElementId stairsOrRampId, ElementId railingTypeId, RailingPlacementPosition placePosition)
        {
            document.CereModificabil();
            CereTip(document, railingTypeId);
            if (document.GetElement(stairsOrRampId) is not Stairs s)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a stairs element.");
            var rampe = s.Rampe().OrderBy(r => r._baza).ToList();
            var ids = new List<ElementId>();
            foreach (var parte in new[] { 1, -1 })
            {
                var cale = rampe.Select(r => r.Margine(parte)).OfType<Curve>().ToList();
                if (cale.Count > 0) ids.Add(Noua(document, railingTypeId, s._etaj, cale, s.Id).Id);
            }
            return ids;
        }

        /// <summary>O balustradă pe traseul dat, pe nivelul dat.</summary>
        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            document.CereModificabil();
            CereTip(document, railingTypeId);
            if (curveLoop == null || !curveLoop.Any())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The railing path is empty.");
            if (document.GetElement(baseLevelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The base level is not a level.");
            return Noua(document, railingTypeId, baseLevelId, curveLoop.ToList(), ElementId.InvalidElementId);
        }

        internal override bool DepindeDe(Element e) => base.DepindeDe(e) || e.Id == _gazda;

        internal override void Transforma(Transform t) => _cale = _cale.Select(c => c.CreateTransformed(t)).ToList();
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Calcule în plan pentru scări: curbe decalate lateral, conturul convex al unor puncte.</summary>
    internal static class Geometrie2D
    {
        /// <summary>Curba decalată la stânga (d &gt; 0) sau la dreapta (d &lt; 0) față de sensul ei, în plan.</summary>
        public static Curve Decalata(Curve c, double d)
        {
            if (Math.Abs(d) < 1e-12) return c;
            if (c is Line l)
            {
                var n = new XYZ(-l.Direction.Y, l.Direction.X, 0).Normalize() * d;
                return Line.CreateBound(l.GetEndPoint(0) + n, l.GetEndPoint(1) + n);
            }
            if (c is Arc a)
            {
                // Stânga sensului de parcurgere: spre centru la arcele trigonometrice, în afară la cele orare.
                double semn = a.Normal.Z >= 0 ? -1 : 1;
                double r = a.Radius + semn * d;
                if (r <= 1e-9) return c;
                var p0 = a.GetEndPoint(0); var p1 = a.GetEndPoint(1); var pm = a.Evaluate(0.5, true);
                XYZ Radial(XYZ p) => a.Center + (p - a.Center).Normalize() * r;
                if (p0.DistanceTo(p1) < 1e-6)
                {
                    var x = (p0 - a.Center).Normalize();
                    var y = a.Normal.CrossProduct(x).Normalize();
                    return Arc.Create(a.Center, r, 0, 2 * Math.PI, x, y);
                }
                return Arc.Create(Radial(p0), Radial(p1), Radial(pm));
            }
            return c;
        }

        /// <summary>Conturul convex (în plan, la cota primului punct) al punctelor; null dacă nu au arie.</summary>
        public static CurveLoop? Infasuratoare(List<XYZ> puncte)
        {
            var p = puncte.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            double Cruce(XYZ o, XYZ a, XYZ b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var jos = new List<XYZ>(); var sus = new List<XYZ>();
            foreach (var q in p)
            {
                while (jos.Count >= 2 && Cruce(jos[^2], jos[^1], q) <= 1e-9) jos.RemoveAt(jos.Count - 1);
                jos.Add(q);
            }
            foreach (var q in Enumerable.Reverse(p))
            {
                while (sus.Count >= 2 && Cruce(sus[^2], sus[^1], q) <= 1e-9) sus.RemoveAt(sus.Count - 1);
                sus.Add(q);
            }
            var v = jos.Take(jos.Count - 1).Concat(sus.Take(sus.Count - 1)).ToList();
            if (v.Count < 3) return null;
            var bucla = new CurveLoop();
            for (int i = 0; i < v.Count; i++) bucla.Append(Line.CreateBound(v[i], v[(i + 1) % v.Count]));
            return bucla;
        }
    }
}
