// Stand-in pentru API-ul Revit: structura în straturi a tipurilor de pereți, plăci, acoperișuri și tavane.
#nullable enable
namespace Autodesk.Revit.DB
{
    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        internal CompoundStructureLayer Copie() => new(Width, Function, MaterialId);
    }

    /// <summary>Straturile, de la exterior spre interior; miezul e între învelișul exterior și cel interior.</summary>
    public partial class CompoundStructure
    {
        private List<CompoundStructureLayer> _straturi = new();
        private int _invelisExterior;
        private int _invelisInterior;
        private int _materialStructural = -1;

        private CompoundStructure() { }

        /// <summary>Ce învelișuri se întorc la capete (pereți); plăcile și acoperișurile au NoEndCap.</summary>
        public EndCapCondition EndCap { get; set; } = EndCapCondition.None;
        public OpeningWrappingCondition OpeningWrapping { get; set; } = OpeningWrappingCondition.None;

        /// <summary>Straturile date, toate în miez (fără învelișuri), fără material structural ales.</summary>
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            if (layers == null || layers.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The compound structure needs at least one layer.");
            foreach (var s in layers) VerificaGrosime(s.Width, s.Function);
            return new CompoundStructure { _straturi = layers.Select(s => s.Copie()).ToList() };
        }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            VerificaGrosime(width, layerFunction);
            var cs = new CompoundStructure { _straturi = { new CompoundStructureLayer(width, layerFunction, materialId) } };
            if (layerFunction == MaterialFunctionAssignment.Structure) cs._materialStructural = 0;
            return cs;
        }

        private static void VerificaGrosime(double latime, MaterialFunctionAssignment functie)
        {
            if (latime < 0 || double.IsNaN(latime))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The layer width must be non-negative.");
            if (latime == 0 && functie != MaterialFunctionAssignment.Membrane)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only a membrane layer may have zero width.");
        }

        private void VerificaIndex(int index)
        {
            if (index < 0 || index >= _straturi.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The layer index is out of range.");
        }

        public int LayerCount => _straturi.Count;

        public IList<CompoundStructureLayer> GetLayers() => _straturi.Select(s => s.Copie()).ToList();

        public double GetWidth() => _straturi.Sum(s => s.Width);

        public double GetLayerWidth(int layerIdx) { VerificaIndex(layerIdx); return _straturi[layerIdx].Width; }

        public void SetLayerWidth(int layerIdx, double width)
        {
            VerificaIndex(layerIdx);
            VerificaGrosime(width, _straturi[layerIdx].Function);
            _straturi[layerIdx].Width = width;
        }

        public ElementId GetMaterialId(int layerIdx) { VerificaIndex(layerIdx); return _straturi[layerIdx].MaterialId; }

        public void SetMaterialId(int layerIdx, ElementId materialId)
        {
            VerificaIndex(layerIdx);
            _straturi[layerIdx].MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public MaterialFunctionAssignment GetLayerFunction(int layerIdx) { VerificaIndex(layerIdx); return _straturi[layerIdx].Function; }

        public int GetFirstCoreLayerIndex() => _invelisExterior;

        public int GetLastCoreLayerIndex() => _straturi.Count - 1 - _invelisInterior;

        /// <summary>Miezul trebuie să păstreze cel puțin un strat.</summary>
        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
        {
            int ext = shellLayerType == ShellLayerType.Exterior ? numLayers : _invelisExterior;
            int inn = shellLayerType == ShellLayerType.Interior ? numLayers : _invelisInterior;
            if (numLayers < 0 || ext + inn >= _straturi.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The core must keep at least one layer.");
            _invelisExterior = ext;
            _invelisInterior = inn;
        }

        /// <summary>-1 când niciun strat nu dă materialul structural; altfel un strat cu funcția Structure.</summary>
        public int StructuralMaterialIndex
        {
            get => _materialStructural;
            set
            {
                if (value != -1)
                {
                    VerificaIndex(value);
                    if (_straturi[value].Function != MaterialFunctionAssignment.Structure)
                        throw new Autodesk.Revit.Exceptions.ArgumentException("The structural material layer must have the Structure function.");
                }
                _materialStructural = value;
            }
        }

        /// <summary>Distanța de la mijlocul grosimii la linia de amplasare, pozitivă spre exterior.</summary>
        public double GetOffsetForLocationLine(WallLocationLine wallLocationLine)
        {
            double total = GetWidth();
            double DeLaExterior(int straturi) => _straturi.Take(straturi).Sum(s => s.Width);
            double fataMiezExt = DeLaExterior(GetFirstCoreLayerIndex());
            double fataMiezInt = DeLaExterior(GetLastCoreLayerIndex() + 1);
            double dinExterior = wallLocationLine switch
            {
                WallLocationLine.FinishFaceExterior => 0,
                WallLocationLine.FinishFaceInterior => total,
                WallLocationLine.WallCenterline => total / 2,
                _ => (int)wallLocationLine switch
                {
                    1 => (fataMiezExt + fataMiezInt) / 2, // axul miezului
                    4 => fataMiezExt,                      // fața exterioară a miezului
                    5 => fataMiezInt,                      // fața interioară a miezului
                    _ => total / 2,
                },
            };
            return total / 2 - dinExterior;
        }

        /// <summary>O copie independentă: tipurile dau și primesc structuri copiate, ca în Revit.</summary>
        internal CompoundStructure Copie() => new()
        {
            _straturi = _straturi.Select(s => s.Copie()).ToList(),
            _invelisExterior = _invelisExterior,
            _invelisInterior = _invelisInterior,
            _materialStructural = _materialStructural,
            EndCap = EndCap,
            OpeningWrapping = OpeningWrapping,
        };
    }
}
