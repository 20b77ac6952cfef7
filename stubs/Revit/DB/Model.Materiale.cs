// Stand-in pentru API-ul Revit: materialele și proprietățile lor termice.
#nullable enable
namespace Autodesk.Revit.DB
{
    public partial class Material
    {
        internal Color? _culoare;
        internal int _transparenta;
        internal string _clasa = "";
        internal ElementId _hasuraSuprafata = ElementId.InvalidElementId;
        internal ElementId _hasuraTaietura = ElementId.InvalidElementId;
        internal ElementId _termic = ElementId.InvalidElementId;

        /// <summary>Numele materialului e unic în document, ca în Revit.</summary>
        public override string Name
        {
            get => _nume;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The material name cannot be empty.");
                if (value != _nume && NumeFolosit(Document, value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                Document.CereModificabil();
                _nume = value;
            }
        }

        public Color? Color { get => _culoare; set { Document.CereModificabil(); _culoare = value; } }

        /// <summary>Transparența în procente, 0–100.</summary>
        public int Transparency
        {
            get => _transparenta;
            set
            {
                if (value < 0 || value > 100)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Transparency must be between 0 and 100.");
                Document.CereModificabil();
                _transparenta = value;
            }
        }

        public string MaterialClass { get => _clasa; set { Document.CereModificabil(); _clasa = value ?? ""; } }

        public ElementId SurfaceForegroundPatternId { get => _hasuraSuprafata; set { Document.CereModificabil(); _hasuraSuprafata = value ?? ElementId.InvalidElementId; } }

        public ElementId CutForegroundPatternId { get => _hasuraTaietura; set { Document.CereModificabil(); _hasuraTaietura = value ?? ElementId.InvalidElementId; } }

        public ElementId ThermalAssetId => _termic;

        private static bool NumeFolosit(Document doc, string nume) =>
            doc.Elemente.OfType<Material>().Any(m => string.Equals(m.Name, nume, StringComparison.OrdinalIgnoreCase));

        /// <summary>Un material nou, cu numele dat (care nu trebuie să existe); întoarce id-ul lui.</summary>
        public static ElementId Create(Document document, string name)
        {
            document.CereModificabil();
            if (string.IsNullOrWhiteSpace(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The material name cannot be empty.");
            if (NumeFolosit(document, name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            return new Material(document) { _nume = name, _culoare = new Color(128, 128, 128) }.Id;
        }

        /// <summary>O copie cu alt nume: aceleași aspecte, aceiași parametri.</summary>
        public Material Duplicate(string name)
        {
            var copie = (Material)Document.GetElement(Create(Document, name))!;
            copie._culoare = _culoare;
            copie._transparenta = _transparenta;
            copie._clasa = _clasa;
            copie._hasuraSuprafata = _hasuraSuprafata;
            copie._hasuraTaietura = _hasuraTaietura;
            copie._termic = _termic;
            foreach (var p in _parametri.Values.Distinct())
            {
                var bip = (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
                var nou = bip != BuiltInParameter.INVALID
                    ? copie.Param(bip, p.StorageType, p._valoare, p.Definition.Name, p.IsReadOnly)
                    : copie.Param(p.Definition.Name, p.StorageType, p._valoare);
                nou._valoare = p._valoare;
            }
            return copie;
        }

        /// <summary>Leagă materialul de un set de proprietăți (aici doar aspectul termic).</summary>
        public void SetMaterialAspectByPropertySet(MaterialAspect aspect, ElementId propertySet)
        {
            if (Document.GetElement(propertySet) is not PropertySetElement)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a property set.");
            Document.CereModificabil();
            // Any aspect other than Thermal passes the checks but changes nothing, whereas Revit
            // also binds structural assets this way.
            if (aspect == MaterialAspect.Thermal) _termic = propertySet;
        }
    }

    /// <summary>Proprietățile termice, în unitățile interne ale lui Revit.</summary>
    public partial class ThermalAsset
    {
        public ThermalAsset(string name, ThermalMaterialType type)
        {
            Name = name;
            _fel = type;
        }

        private readonly ThermalMaterialType _fel;
        public string Name { get; set; }
        public double ThermalConductivity { get; set; }
        public double Density { get; set; }
        public double SpecificHeat { get; set; }

        internal ThermalAsset Copie() => new(Name, _fel)
        {
            ThermalConductivity = ThermalConductivity,
            Density = Density,
            SpecificHeat = SpecificHeat,
        };
    }

    public partial class PropertySetElement
    {
        internal ThermalAsset? _termic;

        /// <summary>Un set de proprietăți nou cu activul termic dat; numele lui e numele activului.</summary>
        public static PropertySetElement Create(Document document, ThermalAsset thermalAsset)
        {
            document.CereModificabil();
            if (document.Elemente.OfType<PropertySetElement>().Any(e => e.Name == thermalAsset.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + thermalAsset.Name + "\" is already in use.");
            return new PropertySetElement(document) { _nume = thermalAsset.Name, _termic = thermalAsset.Copie() };
        }

        /// <summary>O copie a activului termic: schimbarea ei nu atinge setul de proprietăți.</summary>
        public ThermalAsset? GetThermalAsset() => _termic?.Copie();
    }
}
