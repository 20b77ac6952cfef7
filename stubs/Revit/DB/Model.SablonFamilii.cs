// Stand-in pentru API-ul Revit: partea unui proiect nou care ține de familii, scări, balustrade și teren
// (ce are un șablon metric simplu): uși, ferestre, mobilier, obiecte sanitare, corpuri de iluminat, stâlpi,
// grinzi, un cartuș A3, tipurile de scară, balustradă și teren, fișierele de clasificare.
#nullable enable
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>
        /// Family documents get none of this, and projects always get this fixed list of families
        /// and stair, railing and toposolid types, where Revit would take what the chosen template
        /// file holds.
        /// </summary>
        static partial void SablonFamilii(Document doc)
        {
            if (doc.IsFamilyDocument) return;
            static double Ft(double m) => m / 0.3048;
            static (string, double)[] L(double latime, double inaltime, double adancime = 0) =>
                adancime > 0
                    ? new[] { ("Width", Ft(latime)), ("Height", Ft(inaltime)), ("Depth", Ft(adancime)) }
                    : new[] { ("Width", Ft(latime)), ("Height", Ft(inaltime)) };

            var usa = Family.Creeaza(doc, "Single-Flush", BuiltInCategory.OST_Doors,
                ("800 x 2100mm", L(0.8, 2.1)), ("900 x 2100mm", L(0.9, 2.1)));
            Family.Creeaza(doc, "Double-Flush", BuiltInCategory.OST_Doors, ("1600 x 2100mm", L(1.6, 2.1)));
            var fereastra = Family.Creeaza(doc, "Fixed", BuiltInCategory.OST_Windows,
                ("1000 x 1200mm", L(1.0, 1.2).Append(("Default Sill Height", Ft(0.9))).ToArray()),
                ("600 x 1200mm", L(0.6, 1.2).Append(("Default Sill Height", Ft(0.9))).ToArray()));
            Family.Creeaza(doc, "Casement Double", BuiltInCategory.OST_Windows,
                ("1200 x 1500mm", L(1.2, 1.5).Append(("Default Sill Height", Ft(0.9))).ToArray()));
            Family.Creeaza(doc, "Desk", BuiltInCategory.OST_Furniture, ("1525 x 762mm", L(1.525, 0.73, 0.762)));
            Family.Creeaza(doc, "Chair-Task", BuiltInCategory.OST_Furniture, ("Chair-Task", L(0.6, 0.9, 0.6)));
            Family.Creeaza(doc, "Sofa", BuiltInCategory.OST_Furniture, ("2000mm", L(2.0, 0.8, 0.9)));
            Family.Creeaza(doc, "Toilet-Domestic", BuiltInCategory.OST_PlumbingFixtures, ("Toilet-Domestic", L(0.4, 0.8, 0.7)));
            Family.Creeaza(doc, "Sink-Single", BuiltInCategory.OST_PlumbingFixtures, ("600 x 450mm", L(0.6, 0.85, 0.45)));
            Family.Creeaza(doc, "Pendant Light", BuiltInCategory.OST_LightingFixtures, ("300mm", L(0.3, 0.3, 0.3)));
            Family.Creeaza(doc, "Rectangular Column", BuiltInCategory.OST_Columns, ("400 x 400mm", L(0.4, 3.0, 0.4)));
            Family.Creeaza(doc, "Concrete-Rectangular Beam", BuiltInCategory.OST_StructuralFraming, ("300 x 600mm", L(0.3, 0.6)));

            // Materialele tipurilor: tocul, foaia și geamul ușilor și ferestrelor, betonul stâlpilor și grinzilor.
            ElementId Mat(string nume) => doc.Elemente.OfType<Material>().FirstOrDefault(m => m.Name == nume)?.Id ?? Material.Create(doc, nume);
            void PuneMateriale(string familie, params (string parametru, string material)[] ce)
            {
                foreach (var s in doc.Elemente.OfType<FamilySymbol>().Where(s => s.FamilyName == familie).ToList())
                    foreach (var (p, m) in ce)
                        if (p == "Structural Material") s.Param(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, StorageType.ElementId, Mat(m), p);
                        else s.Param(p, StorageType.ElementId, Mat(m));
            }
            foreach (var f in new[] { "Single-Flush", "Double-Flush" })
                PuneMateriale(f, ("Frame Material", "Door - Frame"), ("Door Material", "Door - Panel"));
            foreach (var f in new[] { "Fixed", "Casement Double" })
                PuneMateriale(f, ("Frame Material", "Window - Frame"), ("Glass", "Glass"));
            foreach (var f in new[] { "Rectangular Column", "Concrete-Rectangular Beam" })
                PuneMateriale(f, ("Structural Material", "Concrete"));
            foreach (var s in doc.Elemente.OfType<FamilySymbol>().Where(s => s._categorie is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows))
                s.Param("Frame Width", StorageType.Double, Ft(0.05)).Definition._tipDate = SpecTypeId.Length;

            var cartus = Family.Creeaza(doc, "A3 metric", BuiltInCategory.OST_TitleBlocks, ("A3", Array.Empty<(string, double)>()));
            foreach (var s in doc.Elemente.OfType<FamilySymbol>().Where(s => s._familie == cartus.Id))
            {
                s.Param(BuiltInParameter.SHEET_WIDTH, StorageType.Double, Ft(0.420), "Sheet Width").Definition._tipDate = SpecTypeId.Length;
                s.Param(BuiltInParameter.SHEET_HEIGHT, StorageType.Double, Ft(0.297), "Sheet Height").Definition._tipDate = SpecTypeId.Length;
            }

            foreach (var (f, cat) in new[] { (usa, BuiltInCategory.OST_Doors), (fereastra, BuiltInCategory.OST_Windows) })
                doc.SetDefaultFamilyTypeId(new ElementId(cat), f.GetFamilySymbolIds().OrderBy(id => id.Value).First());

            var scara = new ElementType(doc) { _nume = "Monolithic Stair", _numeFamilie = "Cast-In-Place Stair", _categorie = BuiltInCategory.OST_Stairs };
            foreach (var (nume, m) in new[] { ("Maximum Riser Height", 0.18), ("Minimum Tread Depth", 0.28), ("Minimum Run Width", 1.0) })
                scara.Param(nume, StorageType.Double, Ft(m)).Definition._tipDate = SpecTypeId.Length;

            _ = new RailingType(doc) { _nume = "900mm", _numeFamilie = "Railing" };
            _ = new ToposolidType(doc)
            {
                _nume = "Toposolid", _numeFamilie = "Toposolid",
                _structura = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, Ft(1.0), ElementId.InvalidElementId),
            };

            doc._fisierKeynote = "RevitKeynotes_Metric.txt";
            doc._fisierCoduriAsamblare = "UniformatClassifications.txt";
        }
    }
}
