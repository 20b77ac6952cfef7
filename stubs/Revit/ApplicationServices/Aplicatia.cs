// Stand-in pentru API-ul Revit: aplicația (Application, ControlledApplication), documentele deschise,
// proiectele noi din șablon, salvarea, deschiderea și închiderea documentelor.
#nullable enable
using System.Collections;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal const string Versiune = "2025";
        internal const string Build = "20240307_1300(x64)";

        /// <summary>Aplicația procesului: prima creată (Revit are una singură).</summary>
        private static Application? _curenta;
        internal static Application Curenta
        {
            get { lock (_salvate) return _curenta ??= new Application(); }
        }

        /// <summary>Ce s-a salvat în proces: calea completă → documentul și starea lui de la salvare.</summary>
        private static readonly Dictionary<string, (Document doc, Action stare)> _salvate = new(StringComparer.OrdinalIgnoreCase);

        private readonly List<Document> _documente = new();
        private int _proiecte;

        internal Application() { lock (_salvate) _curenta ??= this; }

        /// <summary>Partea de interfață a aplicației: o leagă constructorul lui ControlledApplication.</summary>
        internal ControlledApplication? _controlata;

        public string VersionNumber => Versiune;

        /// <summary>Curbele mai scurte de atât nu se pot face în Revit (în picioare).</summary>
        public double ShortCurveTolerance => 0.00256;

        public string FamilyTemplatePath { get; internal set; } = "";

        public DocumentSet Documents
        {
            get { lock (_documente) return new(_documente.Where(d => d.IsValidObject)); }
        }

        public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;

        /// <summary>Un document deschis în această aplicație (cel nou sau cel redeschis).</summary>
        internal void Inregistreaza(Document doc)
        {
            doc._aplicatie = this;
            doc.IsValidObject = true;
            lock (_documente) if (!_documente.Contains(doc)) _documente.Add(doc);
        }

        /// <summary>Chemat la Commit: anunță ce s-a adăugat, șters și schimbat.</summary>
        internal void AnuntaSchimbarea(Document doc, ICollection<ElementId> adaugate, ICollection<ElementId> sterse, ICollection<ElementId> modificate) =>
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(doc, adaugate, sterse, modificate));

        /// <summary>Un proiect nou, cu ce ține un șablon simplu: un nivel, planul lui, câte un tip pentru fiecare
        /// fel de element pe care îl fac comenzile, materialele de bază și informațiile proiectului.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            if (!string.IsNullOrEmpty(templateFileName) && !File.Exists(templateFileName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The template file \"" + templateFileName + "\" does not exist.");
            var doc = new Document { Title = "Project" + ++_proiecte };
            Inregistreaza(doc);
            Umple(doc, Sablon.Proiect);
            return doc;
        }

        /// <summary>Un document de familie nou din șablonul .rft dat; categoria vine din șablon (cartușele din
        /// folderul Titleblocks sau „A3 metric.rft”…, altfel model generic).</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (string.IsNullOrEmpty(templateFileName) || !File.Exists(templateFileName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family template file \"" + templateFileName + "\" does not exist.");
            bool cartus = templateFileName.Contains("Titleblock", StringComparison.OrdinalIgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(templateFileName), @"^A\d metric\.rft$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return DocumentFamilie(this, cartus ? BuiltInCategory.OST_TitleBlocks : BuiltInCategory.OST_GenericModel, "Family" + ++_proiecte);
        }

        /// <summary>Un document de familie deschis în aplicație, cu ce pune șablonul de familie (și EditFamily).</summary>
        internal static Document DocumentFamilie(Application app, BuiltInCategory? categorie, string titlu)
        {
            var doc = new Document { Title = titlu, IsFamilyDocument = true, _categorieFamilie = categorie };
            app.Inregistreaza(doc);
            Umple(doc, Sablon.Familie);
            return doc;
        }

        /// <summary>Deschide un fișier: cel deschis deja e întors ca atare; unul salvat în proces revine la starea
        /// de la salvare; altul (de pe disc) se deschide cu conținutul unui șablon simplu.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file \"" + fileName + "\" does not exist.");
            var cale = Path.GetFullPath(fileName);
            Document? deschis;
            lock (_documente) deschis = _documente.FirstOrDefault(d => d.IsValidObject && string.Equals(d.PathName, cale, StringComparison.OrdinalIgnoreCase));
            if (deschis != null) return deschis;
            (Document doc, Action stare) s;
            bool salvat;
            lock (_salvate) salvat = _salvate.TryGetValue(cale, out s);
            if (salvat)
            {
                s.stare();
                Inregistreaza(s.doc);
                return s.doc;
            }
            if (string.Equals(Path.GetExtension(cale), ".rfa", StringComparison.OrdinalIgnoreCase))
            {
                var fam = DocumentFamilie(this, null, Path.GetFileNameWithoutExtension(cale));
                fam.PathName = cale;
                return fam;
            }
            var doc = new Document { Title = Path.GetFileNameWithoutExtension(cale), PathName = cale };
            Inregistreaza(doc);
            Umple(doc, Sablon.Proiect);
            return doc;
        }

        /// <summary>Documentul salvat în proces la calea dată (de pildă o familie de încărcat), sau null.</summary>
        internal static Document? DocumentSalvat(string cale)
        {
            lock (_salvate) return _salvate.TryGetValue(Path.GetFullPath(cale), out var s) ? s.doc : null;
        }

        internal static void Salveaza(Document doc, string cale)
        {
            File.WriteAllText(cale,
                "Revit stand-in " + (doc.IsFamilyDocument ? "family" : "project") + " document\n" +
                "Version: " + Versiune + "\nTitle: " + doc.Title + "\nElements: " + doc.Elemente.Count() + "\n");
            lock (_salvate) _salvate[cale] = (doc, doc.Fotografiaza());
        }

        internal void Inchide(Document doc)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(doc));
            lock (_documente) _documente.Remove(doc);
            doc.IsValidObject = false;
            AnuntaInchis(doc);
        }

        /// <summary>Partea de interfață anunță pe ControlledApplication.DocumentClosed (cu expeditorul această aplicație).</summary>
        partial void AnuntaInchis(Document doc);

        private enum Sablon { Proiect, Familie }

        /// <summary>Conținutul șablonului: construcțiile (doar la proiect), familiile și vederile, cu modificările permise cât se face.</summary>
        private static void Umple(Document doc, Sablon fel)
        {
            doc._niveluri++;
            try
            {
                if (fel == Sablon.Proiect) SablonConstructii(doc);
                SablonFamilii(doc);
                SablonVederi(doc);
            }
            finally { doc._niveluri--; }
        }

        static partial void SablonConstructii(Document doc);
        static partial void SablonFamilii(Document doc);
        static partial void SablonVederi(Document doc);
    }

    public partial class ControlledApplication
    {
        public string VersionNumber => Application.Versiune;
        public string VersionBuild => Application.Build;
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        [FaraRefacere] internal Autodesk.Revit.ApplicationServices.Application? _aplicatie;
        [FaraRefacere] private Autodesk.Revit.Creation.Document? _creare;

        /// <summary>Aplicația care a deschis documentul; un document făcut altfel intră în aplicația procesului.</summary>
        public Autodesk.Revit.ApplicationServices.Application Application
        {
            get
            {
                if (_aplicatie == null) Autodesk.Revit.ApplicationServices.Application.Curenta.Inregistreaza(this);
                return _aplicatie!;
            }
        }

        public Autodesk.Revit.Creation.Document Create => _creare ??= new Autodesk.Revit.Creation.Document(this);

        /// <summary>Scrie documentul la calea dată; de acum documentul e fișierul acela.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (_tranzactie != null)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The document cannot be saved while a transaction is open.");
            var cale = Path.GetFullPath(filepath);
            if (File.Exists(cale) && !options.OverwriteExistingFile)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file \"" + cale + "\" already exists.");
            PathName = cale;
            Title = Path.GetFileNameWithoutExtension(cale);
            Autodesk.Revit.ApplicationServices.Application.Salveaza(this, cale);
        }

        /// <summary>Închide documentul; cu <paramref name="saveModified"/> îl salvează întâi (dacă are cale).</summary>
        public bool Close(bool saveModified)
        {
            if (_tranzactie != null)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The document cannot be closed while a transaction is open.");
            if (saveModified && PathName.Length > 0) Autodesk.Revit.ApplicationServices.Application.Salveaza(this, PathName);
            Application.Inchide(this);
            return true;
        }
    }

    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; } = 20;
    }

    /// <summary>Documentele deschise.</summary>
    public partial class DocumentSet : IEnumerable
    {
        private readonly List<Document> _lista;
        internal DocumentSet(IEnumerable<Document> documente) { _lista = documente.ToList(); }
        public bool IsEmpty => _lista.Count == 0;
        public IEnumerator GetEnumerator() => _lista.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs
    {
        private readonly Document _doc;
        private readonly ICollection<ElementId> _adaugate, _sterse, _modificate;

        internal DocumentChangedEventArgs(Document doc, ICollection<ElementId> adaugate, ICollection<ElementId> sterse, ICollection<ElementId> modificate)
        {
            _doc = doc; _adaugate = adaugate; _sterse = sterse; _modificate = modificate;
        }

        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _adaugate.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _sterse.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modificate.ToList();
    }

    public partial class DocumentClosingEventArgs
    {
        internal DocumentClosingEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>Fabrica de elemente a documentului (doc.Create); fiecare zonă își adaugă metodele.</summary>
    public partial class Document
    {
        internal Document(Autodesk.Revit.DB.Document doc) { Doc = doc; }

        /// <summary>Documentul în care se fac elementele.</summary>
        internal Autodesk.Revit.DB.Document Doc { get; }
    }
}
