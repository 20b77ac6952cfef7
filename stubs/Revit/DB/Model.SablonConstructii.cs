// Stand-in pentru API-ul Revit: ce pune un șablon simplu într-un proiect nou, pentru nivele, pereți, plăci,
// acoperișuri, tavane și materiale.
#nullable enable
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>
        /// Every new project gets this fixed set of one level, six materials and five types, where
        /// Revit would take whatever the chosen template file holds.
        /// </summary>
        static partial void SablonConstructii(Document doc)
        {
            Level.Create(doc, 0);
            AreaVolumeSettings.GetAreaVolumeSettings(doc);

            ElementId Material(string nume, byte r, byte g, byte b)
            {
                var id = Autodesk.Revit.DB.Material.Create(doc, nume);
                ((Material)doc.GetElement(id)!)._culoare = new Color(r, g, b);
                return id;
            }
            var zid = Material("Default Wall", 200, 200, 200);
            var placa = Material("Default Floor", 160, 160, 160);
            var acoperis = Material("Default Roof", 150, 90, 70);
            var tavan = Material("Default Ceiling", 230, 230, 230);
            Material("Concrete", 192, 192, 192);
            Material("Glass", 180, 220, 230);

            CompoundStructure Strat(double mm, ElementId mat, EndCapCondition capat)
            {
                var cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, mm / 304.8, mat);
                cs.EndCap = capat;
                return cs;
            }
            new WallType(doc) { _nume = "Generic - 200mm", _numeFamilie = "Basic Wall", _categorie = BuiltInCategory.OST_Walls,
                _structura = Strat(200, zid, EndCapCondition.None) };
            var cortina = new WallType(doc) { _nume = "Curtain Wall", _numeFamilie = "Curtain Wall", _categorie = BuiltInCategory.OST_Walls,
                _fel = WallKind.Curtain };
            cortina.Param(BuiltInParameter.SPACING_LAYOUT_VERT, StorageType.Integer, 0, "Vertical Grid Layout");
            cortina.Param(BuiltInParameter.SPACING_LENGTH_VERT, StorageType.Double, 1500 / 304.8, "Vertical Grid Spacing");
            cortina.Param(BuiltInParameter.SPACING_LAYOUT_HORIZ, StorageType.Integer, 0, "Horizontal Grid Layout");
            cortina.Param(BuiltInParameter.SPACING_LENGTH_HORIZ, StorageType.Double, 1500 / 304.8, "Horizontal Grid Spacing");
            new FloorType(doc) { _nume = "Generic 150mm", _numeFamilie = "Floor", _categorie = BuiltInCategory.OST_Floors,
                _structura = Strat(150, placa, EndCapCondition.NoEndCap) };
            new RoofType(doc) { _nume = "Generic - 300mm", _numeFamilie = "Basic Roof", _categorie = BuiltInCategory.OST_Roofs,
                _structura = Strat(300, acoperis, EndCapCondition.NoEndCap) };
            new CeilingType(doc) { _nume = "Generic", _numeFamilie = "Compound Ceiling", _structura = Strat(25, tavan, EndCapCondition.NoEndCap) };
        }
    }
}
