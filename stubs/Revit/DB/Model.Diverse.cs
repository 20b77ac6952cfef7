// Stand-in pentru API-ul Revit: axe (Grid), linii (CurveElement / ModelCurve), importuri, tabelele de
// clasificare (Keynote / Assembly Code) și informațiile de fișier (BasicFileInfo).
#nullable enable
using System.Text;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public partial class Grid
    {
        internal Curve? _curba;

        /// <summary>O axă pe linia dată, numită după ultima axă (1, 2… sau A, B…), ca în Revit.</summary>
        public static Grid Create(Document document, Line line)
        {
            document.CereModificabil();
            var folosite = document.Elemente.OfType<Grid>().Select(g => g.Name).ToList();
            var nume = folosite.Count == 0 ? "1" : Urmatorul(folosite[^1]);
            while (folosite.Contains(nume, StringComparer.OrdinalIgnoreCase)) nume = Urmatorul(nume);
            return new Grid(document) { _curba = line, _nume = nume };
        }

        /// <summary>Numele următor: ultimul număr din nume crește; o literă finală trece la următoarea.</summary>
        private static string Urmatorul(string nume)
        {
            var m = Regex.Match(nume, @"^(.*?)(\d+)$");
            if (m.Success) return m.Groups[1].Value + (long.Parse(m.Groups[2].Value) + 1).ToString().PadLeft(m.Groups[2].Length, '0');
            if (nume.Length > 0 && char.IsLetter(nume[^1]) && nume[^1] is not ('z' or 'Z')) return nume[..^1] + (char)(nume[^1] + 1);
            return nume + "1";
        }

        internal override void Transforma(Transform t) => _curba = _curba?.CreateTransformed(t);

        /// <summary>Revit cere nume unice (și nevide) pentru axe.</summary>
        public override string Name
        {
            get => _nume;
            set
            {
                Document.CereModificabil();
                if (string.IsNullOrWhiteSpace(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.");
                if (Document.Elemente.OfType<Grid>().Any(g => g != this && string.Equals(g._nume, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                _nume = value;
            }
        }
    }

    public partial class CurveElement
    {
        internal Curve? _curba;
        internal ElementId _stil = ElementId.InvalidElementId;
        internal CurveElementType _fel = CurveElementType.ModelCurve;
        /// <summary>Elementul căruia îi aparține linia (de ex. acoperișul al cărui contur îl desenează): pleacă odată cu el.</summary>
        internal ElementId _proprietar = ElementId.InvalidElementId;

        internal override bool DepindeDe(Element e) => base.DepindeDe(e) || e.Id == _proprietar;

        /// <summary>Curba liniei, cu referința ei (pentru cote).</summary>
        public Curve GeometryCurve => _curba?.CuReferinta(this)
            ?? throw new Autodesk.Revit.Exceptions.ApplicationException("The curve element has no curve.");

        public CurveElementType CurveElementType => _fel;

        /// <summary>Stilul de linie (un GraphicsStyle).</summary>
        public Element? LineStyle
        {
            get => Document.GetElement(_stil);
            set
            {
                Document.CereModificabil();
                if (value is not GraphicsStyle)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The line style is not a graphics style.");
                _stil = value.Id;
            }
        }

        /// <summary>Mutările și rotirile mută și curba.</summary>
        internal override void Transforma(Transform t)
        {
            if (_curba != null) _curba = _curba.CreateTransformed(t);
        }
    }

    public partial class ModelCurve
    {
        /// <summary>O linie de model (de ex. marginile unui acoperiș făcut din contur).</summary>
        internal ModelCurve(Document doc, Curve curba) : this(doc)
        {
            _curba = curba;
            _fel = CurveElementType.ModelCurve;
            _categorie = BuiltInCategory.OST_Lines;
        }
    }

    public partial class ImportInstance
    {
        /// <summary>Adevărat la un DWG legat (link), fals la unul importat.</summary>
        internal bool _legat;
        public bool IsLinked => _legat;
    }

    /// <summary>Tabelul de keynote al documentului, cu fișierul din care se încarcă.</summary>
    public partial class KeynoteTable
    {
        private readonly Document _doc;
        private KeynoteTable(Document doc) { _doc = doc; }

        public static KeynoteTable GetKeynoteTable(Document document) => new(document);

        public ExternalFileReference? GetExternalFileReference() =>
            string.IsNullOrEmpty(_doc._fisierKeynote) ? null : new ExternalFileReference(_doc._fisierKeynote);
    }

    /// <summary>Tabelul de coduri de asamblare (Uniformat) al documentului.</summary>
    public partial class AssemblyCodeTable
    {
        private readonly Document _doc;
        private AssemblyCodeTable(Document doc) { _doc = doc; }

        public static AssemblyCodeTable GetAssemblyCodeTable(Document document) => new(document);

        public ExternalFileReference? GetExternalFileReference() =>
            string.IsNullOrEmpty(_doc._fisierCoduriAsamblare) ? null : new ExternalFileReference(_doc._fisierCoduriAsamblare);
    }

    public partial class Document
    {
        /// <summary>Fișierele tabelelor de clasificare (puse de șablon).</summary>
        internal string _fisierKeynote = "";
        internal string _fisierCoduriAsamblare = "";
    }

    public partial class ExternalFileReference
    {
        private readonly string _cale;
        internal ExternalFileReference(string cale) { _cale = cale; }

        public ModelPath GetAbsolutePath() => new(_cale);
    }

    /// <summary>Calea unui fișier de model (aici: o cale de pe disc).</summary>
    public partial class ModelPath
    {
        internal readonly string _cale;
        internal ModelPath(string cale) { _cale = cale; }
    }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path._cale;
    }

    /// <summary>Ce spune un fișier Revit despre el însuși fără să fie deschis.</summary>
    public partial class BasicFileInfo
    {
        private BasicFileInfo(string format) { Format = format; }

        /// <summary>Versiunea formatului fișierului („2025”), citită din textul „Format: 2025” din fișier;
        /// gol când fișierul nu o spune.</summary>
        public string Format { get; }

        public static BasicFileInfo Extract(string file)
        {
            if (!File.Exists(file))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file \"" + file + "\" does not exist.");
            var octeti = File.ReadAllBytes(file);
            foreach (var text in new[] { Encoding.Unicode.GetString(octeti), Encoding.UTF8.GetString(octeti) })
                if (Regex.Match(text, @"(?:Format|Version): (\d{4})") is { Success: true } m) return new BasicFileInfo(m.Groups[1].Value);
            return new BasicFileInfo("");
        }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Terenul: un solid sub o suprafață dată prin puncte, tăiat pe un contur (sau pe conturul
    /// convex al punctelor).</summary>
    public partial class Toposolid
    {
        internal List<XYZ> _puncte = new();
        internal List<CurveLoop> _contur = new();

        public static Toposolid Create(Document document, IList<CurveLoop> profiles, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
        {
            var t = Nou(document, points, topoTypeId, levelId);
            if (profiles == null || profiles.Count == 0 || profiles.Any(b => b.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profiles must be closed curve loops.");
            t._contur = profiles.ToList();
            return t;
        }

        public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
        {
            var t = Nou(document, points, topoTypeId, levelId);
            t._contur = new List<CurveLoop> { Geometrie2D.Infasuratoare(t._puncte)! };
            return t;
        }

        private static Toposolid Nou(Document doc, IList<XYZ> puncte, ElementId tip, ElementId nivel)
        {
            doc.CereModificabil();
            if (doc.GetElement(tip) is not ToposolidType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a toposolid type.");
            if (doc.GetElement(nivel) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The level is not a level.");
            if (puncte == null || puncte.Count < 3 || Geometrie2D.Infasuratoare(puncte.ToList()) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("At least three points not on one line are needed.");
            return new Toposolid(doc) { _tip = tip, _etaj = nivel, _puncte = puncte.ToList() };
        }

        internal override void Transforma(Transform t)
        {
            _puncte = _puncte.Select(t.OfPoint).ToList();
            _contur = _contur.Select(b => CurveLoop.Create(b.Select(c => c.CreateTransformed(t)).ToList())).ToList();
        }

        /// <summary>Corpul terenului: conturul extrudat de sub cel mai jos punct (cu grosimea tipului) până la cel mai înalt.</summary>
        internal override Solid? Corp()
        {
            if (_contur.Count == 0 || _puncte.Count == 0) return null;
            double grosime = (Document.GetElement(_tip) as ToposolidType)?.GetCompoundStructure()?.GetWidth() ?? 1;
            double jos = _puncte.Min(p => p.Z) - grosime, sus = _puncte.Max(p => p.Z);
            var bucle = _contur.Select(b => b.Varfuri().Select(p => new XYZ(p.X, p.Y, jos)).ToList()).ToList();
            return Solid.Extrudare(bucle, new XYZ(0, 0, sus - jos));
        }
    }
}
