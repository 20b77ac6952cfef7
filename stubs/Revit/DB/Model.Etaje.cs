// Stand-in pentru API-ul Revit: nivelurile (Level).
#nullable enable
namespace Autodesk.Revit.DB
{
    public partial class Level
    {
        internal double _cota;

        /// <summary>Cota nivelului față de originea proiectului (în picioare).</summary>
        public double Elevation
        {
            get => _cota;
            set { Document.CereModificabil(); _cota = value; }
        }

        /// <summary>Un nivel nou la cota dată, numit ca în Revit: „Level n”, primul număr liber.</summary>
        public static Level Create(Document document, double elevation)
        {
            document.CereModificabil();
            var nume = NumeLiber(document);
            var niv = new Level(document) { _cota = elevation, _nume = nume };
            niv.Param(BuiltInParameter.LEVEL_IS_BUILDING_STORY, StorageType.Integer, 1, "Building Story");
            return niv;
        }

        internal static string NumeLiber(Document doc)
        {
            var folosite = new HashSet<string>(doc.Elemente.OfType<Level>().Select(l => l.Name));
            int n = 1;
            while (folosite.Contains("Level " + n)) n++;
            return "Level " + n;
        }
    }
}
