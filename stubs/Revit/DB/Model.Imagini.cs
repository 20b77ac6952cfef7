// Stand-in pentru API-ul Revit: imaginile puse în vederi (ImageType, ImageInstance) și desenele DWG/DXF
// importate (Document.Import, DWGImportOptions, ImportInstance).
#nullable enable

namespace Autodesk.Revit.DB
{
    public partial class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            _cale = path;
            _relativa = useRelativePath;
            _sursa = sourceType;
        }

        internal readonly string _cale;
        internal readonly bool _relativa;
        internal readonly ImageTypeSource _sursa;
    }

    /// <summary>Tipul unei imagini: fișierul ei (la import, octeții ținuți în proiect), mărimea în pixeli și rezoluția.</summary>
    public partial class ImageType
    {
        internal byte[] _octeti = Array.Empty<byte>();
        internal int _latimePx, _inaltimePx;
        internal double _dpi = 72;

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            document.CereModificabil();
            if (options == null || !File.Exists(options._cale))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The image file does not exist.");
            // The bytes are always copied into the project, so a Link source and useRelativePath
            // change nothing, unlike Revit, which keeps a link to the file for
            // ImageTypeSource.Link.
            var octeti = File.ReadAllBytes(options._cale);
            // Only PNG and JPEG are read here; BMP or TIFF files, which Revit accepts, throw.
            var (l, h, dpi) = Dimensiuni(octeti)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The file is not a PNG or JPEG image.");
            return new ImageType(document)
            {
                _nume = Path.GetFileName(options._cale),
                _octeti = octeti, _latimePx = l, _inaltimePx = h, _dpi = dpi,
            };
        }

        /// <summary>Lățimea, înălțimea (pixeli) și rezoluția (puncte pe inch; 72 dacă fișierul n-o spune).</summary>
        private static (int, int, double)? Dimensiuni(byte[] b)
        {
            int Be(int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = (v << 8) | b[i + k]; return v; }
            if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                double dpi = 72;
                for (int i = 8; i + 8 <= b.Length;)
                {
                    int lung = Be(i, 4);
                    if (lung < 0 || i + 12 + lung > b.Length) break;
                    if (b[i + 4] == 'p' && b[i + 5] == 'H' && b[i + 6] == 'Y' && b[i + 7] == 's' && lung >= 9 && b[i + 16] == 1)
                        dpi = Be(i + 8, 4) * 0.0254;
                    i += 12 + lung;
                }
                return (Be(16, 4), Be(20, 4), dpi > 0 ? dpi : 72);
            }
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                double dpi = 72;
                for (int i = 2; i + 9 < b.Length;)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    byte m = b[i + 1];
                    int lung = Be(i + 2, 2);
                    if (m == 0xE0 && i + 16 < b.Length && b[i + 4] == 'J' && b[i + 5] == 'F' && b[i + 11] == 1 && Be(i + 12, 2) > 0)
                        dpi = Be(i + 12, 2);
                    if (m is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                        return (Be(i + 7, 2), Be(i + 5, 2), dpi);
                    i += 2 + lung;
                }
            }
            return null;
        }
    }

    public partial class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint)
        {
            _punct = location;
            _ancora = placementPoint;
        }

        internal readonly XYZ _punct;
        /// <summary>Ce punct al imaginii stă în <see cref="_punct"/> (aici doar centrul).</summary>
        internal readonly BoxPlacement _ancora;
    }

    /// <summary>O imagine pusă într-o vedere: centrul și rotirea în poziția ei, lățimea și înălțimea cu
    /// proporțiile tipului (blocate), stratul de desen.</summary>
    public partial class ImageInstance
    {
        internal double _latime;
        internal DrawLayer _strat;

        public override Location? Location => _locatie;

        public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions options)
        {
            document.CereModificabil();
            if (view == null || !ReferenceEquals(view.Document, document) || view.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold an image.");
            if (document.GetElement(typeId) is not ImageType tip)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not an image type.");
            // BoxPlacement is ignored and the given point is always the image centre, while Revit
            // puts whichever point of the box the option names there.
            return new ImageInstance(document)
            {
                _tip = tip.Id, _vedere = view.Id, _nume = tip.Name,
                _latime = tip._latimePx / tip._dpi / 12,
                _locatie = new LocationPoint(options._punct, 0),
            };
        }

        private ImageType Tip => (ImageType)Document.GetElement(_tip)!;

        public double Width
        {
            get => _latime;
            set
            {
                Document.CereModificabil();
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The width must be positive.");
                _latime = value;
            }
        }

        internal double Inaltime => _latime * Tip._inaltimePx / Math.Max(1, Tip._latimePx);

        public DrawLayer DrawLayer
        {
            get => _strat;
            set { Document.CereModificabil(); _strat = value; }
        }

        /// <summary>Dreptunghiul imaginii, rotit în jurul centrului.</summary>
        internal override BoundingBoxXYZ? CutieModel()
        {
            if (Location is not LocationPoint lp) return null;
            var x = new XYZ(Math.Cos(lp.Rotation), Math.Sin(lp.Rotation), 0) * (Width / 2);
            var y = new XYZ(-x.Y, x.X, 0) * (Inaltime / Width);
            return BoundingBoxXYZ.Din(new[] { lp.Point + x + y, lp.Point + x - y, lp.Point - x + y, lp.Point - x - y });
        }
    }

    public partial class DWGImportOptions
    {
        public DWGImportOptions() { }
        public ImportPlacement Placement { get; set; } = ImportPlacement.Centered;
    }

    public partial class ImportInstance
    {
        public override Location? Location => _locatie;
    }

    public partial class Document
    {
        /// <summary>Importă un desen DWG/DXF în proiect (nelegat), pe nivelul vederii: centrat pe vedere sau după
        /// coordonatele comune. Tipul lui poartă numele fișierului.</summary>
        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            CereModificabil();
            elementId = ElementId.InvalidElementId;
            // The file is only checked for existence and used for its name; its contents are never
            // read, whereas Revit imports the drawing's geometry.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file \"" + file + "\" does not exist.");
            if (pDBView == null || !ReferenceEquals(pDBView.Document, this))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not in this document.");
            var nume = Path.GetFileName(file);
            var nivel = (pDBView as ViewPlan)?.GenLevel;
            XYZ punct;
            // Only Shared is handled on its own: every other placement, Origin included, centres
            // the drawing on the view's crop box.
            if (options?.Placement == ImportPlacement.Shared) punct = ActiveProjectLocation.OriginePartajata();
            else
            {
                var cb = pDBView.CropBox;
                punct = cb.Transform.OfPoint((cb.Min + cb.Max) / 2);
            }
            var tip = Elemente.OfType<ElementType>().FirstOrDefault(t => t.Name == nume && t._categorie == null && t.GetType() == typeof(ElementType))
                      ?? new ElementType(this) { _nume = nume };
            var im = new ImportInstance(this)
            {
                _tip = tip.Id, _nume = nume, _etaj = nivel?.Id ?? ElementId.InvalidElementId, _legat = false,
                _locatie = new LocationPoint(new XYZ(punct.X, punct.Y, nivel?.Elevation ?? 0), 0),
            };
            elementId = im.Id;
            return true;
        }
    }
}
