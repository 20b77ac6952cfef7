// Stand-in pentru API-ul Revit: plăcile (Floor), schița lor (Sketch) și golurile în plăci (Opening).
#nullable enable
namespace Autodesk.Revit.DB
{
    public partial class Floor
    {
        /// <summary>Buclele conturului (prima e conturul exterior, celelalte goluri), în plan.</summary>
        internal List<List<Curve>> _contur = new();
        internal ElementId _schita = ElementId.InvalidElementId;

        /// <summary>O placă pe contur, cu fața de sus la cota nivelului; grosimea e a tipului.</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            document.CereModificabil();
            if (document.GetElement(floorTypeId) is not Autodesk.Revit.DB.FloorType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("floorTypeId is not a floor type.");
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            // Each loop is checked only for being closed and having at least two curves, while
            // Revit also rejects loops that cross or are not horizontal.
            Placi.VerificaBucle(profile);
            var f = new Floor(document)
            {
                _tip = floorTypeId, _etaj = levelId, _categorie = BuiltInCategory.OST_Floors,
                _contur = profile.Select(b => b.ToList()).ToList(),
            };
            f.Param(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0, "Height Offset From Level");
            f._schita = new Sketch(document) { _proprietar = f.Id }.Id;
            return f;
        }

        public FloorType FloorType
        {
            get => (FloorType)Document.GetElement(_tip)!;
            set => ChangeTypeId(value.Id);
        }

        /// <summary>Schița plăcii; o copie a plăcii primește o schiță a ei la prima cerere.</summary>
        public ElementId SketchId
        {
            get
            {
                if (Document.GetElement(_schita) is not Sketch { _proprietar: var p } || p != Id)
                    _schita = new Sketch(Document) { _proprietar = Id }.Id;
                return _schita;
            }
        }

        internal double Grosime => (Document.GetElement(_tip) as HostObjAttributes)?.Grosime ?? 0;

        internal double CotaSus =>
            ((Document.GetElement(_etaj) as Level)?.Elevation ?? 0) + (get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0);

        /// <summary>Buclele cu golurile făcute în placă, ca liste de vârfuri la cota de sus.</summary>
        internal List<List<XYZ>> Bucle()
        {
            double z = CotaSus;
            var goluri = Document.Elemente.OfType<Opening>().Where(o => o._gazda == Id).Select(o => o._contur);
            return _contur.Concat(goluri).Select(b => CurveLoop.Create(b).Varfuri().Select(p => new XYZ(p.X, p.Y, z)).ToList()).ToList();
        }

        internal override Solid? Corp() => Grosime > 0 ? Solid.Extrudare(Bucle(), new XYZ(0, 0, -Grosime)) : null;

        internal override Parameter? ParametruImplicit(BuiltInParameter bip)
        {
            switch (bip)
            {
                case BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM:
                    return HostObjAttributes.Calculat(this, bip, "Thickness", Grosime);
                case BuiltInParameter.HOST_AREA_COMPUTED:
                    return HostObjAttributes.Calculat(this, bip, "Area", Placi.Arie(Bucle()));
                case BuiltInParameter.HOST_VOLUME_COMPUTED:
                    return HostObjAttributes.Calculat(this, bip, "Volume", Placi.Arie(Bucle()) * Grosime);
                case BuiltInParameter.HOST_PERIMETER_COMPUTED:
                    return HostObjAttributes.Calculat(this, bip, "Perimeter", _contur.Sum(b => b.Sum(c => c.Length)));
                default:
                    return base.ParametruImplicit(bip);
            }
        }

        /// <summary>Mutările și rotirile mută și conturul.</summary>
        internal override void Transforma(Transform t) =>
            _contur = _contur.Select(b => b.Select(c => c.CreateTransformed(t)).ToList()).ToList();
    }

    public partial class Sketch
    {
        internal ElementId _proprietar = ElementId.InvalidElementId;

        /// <summary>Curbele schiței, pe bucle: conturul plăcii care o deține.</summary>
        public CurveArrArray Profile
        {
            get
            {
                var rez = new CurveArrArray();
                if (Document.GetElement(_proprietar) is Floor f)
                    foreach (var b in f._contur)
                    {
                        var ca = new CurveArray();
                        foreach (var c in b) ca.Append(c);
                        rez._bucle.Add(ca);
                    }
                return rez;
            }
        }

        internal override bool DepindeDe(Element e) => base.DepindeDe(e) || e.Id == _proprietar;
    }

    public partial class CurveArrArray : System.Collections.IEnumerable
    {
        internal readonly List<CurveArray> _bucle = new();
        public System.Collections.IEnumerator GetEnumerator() => _bucle.GetEnumerator();
    }

    /// <summary>Un gol decupat într-o placă; dispare odată cu ea.</summary>
    public partial class Opening
    {
        internal ElementId _gazda = ElementId.InvalidElementId;
        internal List<Curve> _contur = new();

        internal override bool DepindeDe(Element e) => base.DepindeDe(e) || e.Id == _gazda;

        internal override void Transforma(Transform t) => _contur = _contur.Select(c => c.CreateTransformed(t)).ToList();
    }

    /// <summary>Calcule comune plăcilor și acoperișurilor.</summary>
    internal static class Placi
    {
        public static void VerificaBucle(IList<CurveLoop> bucle)
        {
            if (bucle == null || bucle.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            foreach (var b in bucle)
                if (b.IsOpen() || b.Count() < 2)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The profile loops must be closed.");
        }

        /// <summary>Aria în plan: conturul minus golurile.</summary>
        public static double Arie(List<List<XYZ>> bucle) =>
            bucle.Select((b, i) => (i == 0 ? 1 : -1) * Math.Abs(Contur.Arie(b.Select(p => (p.X, p.Y)).ToList()))).Sum();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>Un gol în placă, pe conturul închis dat.</summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
        {
            Doc.CereModificabil();
            // Only floors can host the opening here; bPerpendicularFace is ignored, whereas in
            // Revit it makes the cut run perpendicular to the host's face.
            if (hostElement is not Floor)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host must be a floor.");
            var bucla = CurveLoop.Create(profile._curbe);
            Placi.VerificaBucle(new[] { bucla });
            return new Opening(Doc) { _gazda = hostElement.Id, _contur = profile._curbe.ToList(), _nume = "Opening" };
        }
    }
}
