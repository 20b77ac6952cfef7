// Stand-in pentru API-ul Revit: instanțele de familie (FamilyInstance): tipul, gazda, locul, geometria,
// camerele de o parte și de alta, referințele laterale; crearea lor (doc.Create.NewFamilyInstance).
#nullable enable
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        internal ElementId _gazda = ElementId.InvalidElementId;
        internal bool _oglindit;
        internal StructuralType _tipStructural = StructuralType.NonStructural;

        public FamilySymbol? Symbol => Document.GetElement(_tip) as FamilySymbol;
        public Element? Host => Document.GetElement(_gazda);
        public bool Mirrored => _oglindit;
        public override Location? Location => _locatie;

        /// <summary>Ca în Revit, numele instanței e numele tipului ei.</summary>
        public override string Name
        {
            get => Document.GetElement(_tip)?.Name ?? _nume;
            set => base.Name = value;
        }

        /// <summary>Ușile și ferestrele pleacă odată cu peretele care le găzduiește.</summary>
        internal override bool DepindeDe(Element e) => base.DepindeDe(e) || e.Id == _gazda;

        /// <summary>O oglindire (transformare cu determinant negativ) schimbă starea „oglindit”.</summary>
        internal override void Transforma(Transform t)
        {
            if (t.BasisX.DotProduct(t.BasisY.CrossProduct(t.BasisZ)) < 0) _oglindit = !_oglindit;
        }

        // ---- dimensiuni și geometrie ----

        private static readonly BuiltInCategory[] Stalpi = { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns };

        private double? Latime => Symbol?.Dimensiune("Width", "b");
        private double? Inaltime => Symbol?.Dimensiune("Height", "h");
        private double? Adancime => Host is Wall w ? w.Width : Symbol?.Dimensiune("Depth", "Length") ?? Latime;

        private double ParametruLungime(BuiltInParameter bip) =>
            get_Parameter(bip) is { StorageType: StorageType.Double } p ? p.AsDouble() : 0;

        /// <summary>Înălțimea stâlpului: până la nivelul de sus plus decalaj, de la punctul lui.</summary>
        private double? InaltimeStalp(XYZ baza) =>
            get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM) is { } p && Document.GetElement(p.AsElementId()) is Level sus
                ? sus.Elevation + ParametruLungime(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM) - baza.Z
                : Inaltime;

        /// <summary>Cutia tipului în coordonatele familiei: lățimea pe X (centrată), adâncimea pe Y (centrată),
        /// înălțimea pe Z (de la parapet la uși/ferestre, de la bază la stâlpi).</summary>
        private Solid? CutieSimbol(XYZ baza)
        {
            double? w = Latime, d = Adancime, h = _categorie is { } c && Stalpi.Contains(c) ? InaltimeStalp(baza) : Inaltime;
            if (w is not > 0 || d is not > 0 || h is not > 0) return null;
            double z0 = _gazda != ElementId.InvalidElementId ? ParametruLungime(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) : 0;
            return Solid.Cutie(new XYZ(-w.Value / 2, -d.Value / 2, z0), new XYZ(w.Value / 2, d.Value / 2, z0 + h.Value));
        }

        /// <summary>Așezarea familiei în model: originea în punctul instanței, rotită (și oglindită).</summary>
        internal Transform Asezare(LocationPoint lp)
        {
            var t = Transform.Identity;
            var x = new XYZ(Math.Cos(lp.Rotation), Math.Sin(lp.Rotation), 0);
            t.Origin = lp.Point;
            t.BasisX = _oglindit ? -x : x;
            t.BasisY = new XYZ(-x.Y, x.X, 0);
            return t;
        }

        /// <summary>Grinzile: secțiunea tipului (lățime × înălțime) sub axa lor.</summary>
        internal override Solid? Corp()
        {
            if (Location is not LocationCurve lc || !lc.Curve.IsBound || Latime is not > 0 || Inaltime is not > 0) return null;
            double z = lc.Curve.GetEndPoint(0).Z;
            return Solid.DeLaAxa(lc.Curve, Latime.Value, z - Inaltime.Value, z);
        }

        /// <summary>Instanțele cu punct dau geometria tipului printr-un GeometryInstance; grinzile, corpul lor.</summary>
        internal override IEnumerable<GeometryObject> Geometrie(Options optiuni)
        {
            if (Location is LocationPoint lp)
                return CutieSimbol(lp.Point) is { } s
                    ? new GeometryObject[] { new GeometryInstance(new GeometryElement(new[] { s }), Asezare(lp)) }
                    : Enumerable.Empty<GeometryObject>();
            return base.Geometrie(optiuni);
        }

        /// <summary>Volumul stâlpilor și grinzilor (parametrul „Volume”), din geometria lor.</summary>
        internal override Parameter? ParametruImplicit(BuiltInParameter bip)
        {
            if (bip != BuiltInParameter.HOST_VOLUME_COMPUTED || _categorie is not (BuiltInCategory.OST_Columns
                    or BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming))
                return base.ParametruImplicit(bip);
            double volum = Geometrie(new Options()).Sum(o => o switch
            {
                Solid s => s.Volume,
                GeometryInstance gi => gi.GetInstanceGeometry().OfType<Solid>().Sum(s => s.Volume),
                _ => 0,
            });
            return new Parameter(this, "Volume", StorageType.Double, bip) { IsReadOnly = true, _valoare = volum };
        }

        // ---- referințe ----

        /// <summary>Planurile laterale ale golului (stânga / dreapta), la jumătate de lățime de punctul instanței.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            var rez = new List<Reference>();
            if (Location is not LocationPoint lp || Latime is not > 0) return rez;
            var t = Asezare(lp);
            double x = referenceType == FamilyInstanceReferenceType.Left ? -Latime.Value / 2 : Latime.Value / 2;
            var punct = t.OfPoint(new XYZ(x, 0, 0));
            rez.Add(new Reference(this, Line.CreateBound(punct, punct + t.BasisY), punct));
            return rez;
        }

        // ---- camerele de o parte și de alta (uși, ferestre) ----

        public Room? FromRoom => CameraPe(-1, null);
        public Room? ToRoom => CameraPe(1, null);
        public Room? get_FromRoom(Phase phase) => CameraPe(-1, phase);
        public Room? get_ToRoom(Phase phase) => CameraPe(1, phase);

        /// <summary>Camera de pe o parte a peretelui gazdă (+1: spre normala peretelui, -1: partea cealaltă),
        /// la un pas dincolo de fața peretelui, în faza dată.</summary>
        private Room? CameraPe(int parte, Phase? faza)
        {
            if (Host is not Wall w || Location is not LocationPoint lp || w.Location is not LocationCurve lc) return null;
            var d = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
            var n = new XYZ(-d.Y, d.X, 0);
            var p = lp.Point + n * (parte * (w.Width / 2 + 0.5)) + new XYZ(0, 0, 1);
            return Document.Elemente.OfType<Room>().FirstOrDefault(r => r.Location != null && r.LevelId == LevelId
                && (faza == null || r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() is not { } f
                    || f == ElementId.InvalidElementId || f == faza.Id)
                && r.IsPointInRoom(p));
        }

        // ---- crearea ----

        private static FamilyInstance Noua(Document doc, FamilySymbol simbol, Level? nivel, StructuralType st)
        {
            doc.CereModificabil();
            if (simbol == null || !ReferenceEquals(simbol.Document, doc))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not in this document.");
            if (!simbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            return new FamilyInstance(doc)
            {
                _tip = simbol.Id, _categorie = simbol._categorie, _nume = simbol.Name,
                _etaj = nivel?.Id ?? ElementId.InvalidElementId, _tipStructural = st,
            };
        }

        private static bool CuGazda(FamilySymbol s) => s._categorie is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows;

        private static void ParamLungime(FamilyInstance fi, BuiltInParameter bip, double valoare, string nume) =>
            fi.Param(bip, StorageType.Double, valoare, nume).Definition._tipDate = SpecTypeId.Length;

        /// <summary>O instanță liberă, pe nivel, în punctul dat; stâlpii primesc nivelul de sus (același,
        /// cu înălțimea tipului ca decalaj).</summary>
        internal static FamilyInstance Pune(Document doc, XYZ punct, FamilySymbol simbol, Level nivel, StructuralType st)
        {
            if (simbol != null && CuGazda(simbol))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family of \"" + simbol.Name + "\" needs a host (a wall).");
            var fi = Noua(doc, simbol!, nivel, st);
            fi._locatie = new LocationPoint(punct, 0);
            if (simbol!._categorie is { } c && Stalpi.Contains(c))
            {
                fi.Param(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId, nivel.Id, "Base Level");
                fi.Param(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, nivel.Id, "Top Level");
                ParamLungime(fi, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, simbol.Dimensiune("Height", "h") ?? 10, "Top Offset");
            }
            return fi;
        }

        /// <summary>O grindă pe curba dată; decalajele capetelor față de nivel vin din cota curbei.</summary>
        internal static FamilyInstance PeCurba(Document doc, Curve curba, FamilySymbol simbol, Level nivel, StructuralType st)
        {
            if (curba == null || !curba.IsBound)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
            var fi = Noua(doc, simbol, nivel, st);
            fi._locatie = new LocationCurve(curba);
            fi.Param(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, StorageType.ElementId, nivel.Id, "Reference Level");
            ParamLungime(fi, BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, curba.GetEndPoint(0).Z - nivel.Elevation, "Start Level Offset");
            ParamLungime(fi, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION, curba.GetEndPoint(1).Z - nivel.Elevation, "End Level Offset");
            return fi;
        }

        /// <summary>O ușă / fereastră în perete: punctul se duce pe axa peretelui, la cota nivelului, cu
        /// rotirea peretelui; parapetul vine din tip („Default Sill Height”), la uși 0.</summary>
        internal static FamilyInstance InGazda(Document doc, XYZ punct, FamilySymbol simbol, Element gazda, Level? nivel, StructuralType st)
        {
            if (gazda is not Wall w || w.Location is not LocationCurve lc)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host must be a wall.");
            nivel ??= doc.GetElement(w.LevelId) as Level;
            var fi = Noua(doc, simbol, nivel, st);
            fi._gazda = w.Id;
            var a = lc.Curve.GetEndPoint(0);
            var d = (lc.Curve.GetEndPoint(1) - a).Normalize();
            var pe = lc.Curve is Line ? a + d * Math.Clamp((punct - a).DotProduct(d), 0, lc.Curve.Length) : punct;
            fi._locatie = new LocationPoint(new XYZ(pe.X, pe.Y, nivel?.Elevation ?? pe.Z), Math.Atan2(d.Y, d.X));
            if (CuGazda(simbol))
                ParamLungime(fi, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM,
                    simbol._categorie == BuiltInCategory.OST_Windows ? simbol.Dimensiune("Default Sill Height") ?? 0 : 0, "Sill Height");
            return fi;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public partial class Document
    {
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.Pune(Doc, location, symbol, level, structuralType);

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            FamilyInstance.PeCurba(Doc, curve, symbol, level, structuralType);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            FamilyInstance.InGazda(Doc, location, symbol, host, level, structuralType);
    }

    /// <summary>Fabrica de elemente a unui document de familie (doc.FamilyCreate).</summary>
    public partial class FamilyItemFactory
    {
        internal FamilyItemFactory(Autodesk.Revit.DB.Document doc) { Doc = doc; }
        internal Autodesk.Revit.DB.Document Doc { get; }
    }
}
