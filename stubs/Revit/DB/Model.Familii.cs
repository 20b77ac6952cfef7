// Stand-in pentru API-ul Revit: încărcarea și editarea familiilor, tipurile de familie implicite.
#nullable enable

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>La un document de familie: categoria familiei (din șablon sau din familia editată).</summary>
        internal BuiltInCategory? _categorieFamilie;

        private Dictionary<long, ElementId> _tipuriFamilieImplicite = new();

        private static bool EDinCategorie(Element? e, ElementId categorie) =>
            e is FamilySymbol s && s._categorie is { } c && new ElementId(c) == categorie;

        /// <summary>Tipul de familie pus implicit pentru categorie; altfel primul tip încărcat al ei.</summary>
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) =>
            _tipuriFamilieImplicite.TryGetValue(familyCategoryId.Value, out var id) && EDinCategorie(GetElement(id), familyCategoryId) ? id
                : Elemente.FirstOrDefault(e => EDinCategorie(e, familyCategoryId))?.Id ?? ElementId.InvalidElementId;

        public void SetDefaultFamilyTypeId(ElementId familyCategoryId, ElementId familyTypeId)
        {
            CereModificabil();
            if (!EDinCategorie(GetElement(familyTypeId), familyCategoryId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family type is not of this category.");
            _tipuriFamilieImplicite[familyCategoryId.Value] = familyTypeId;
        }

        /// <summary>Fabrica de elemente a unui document de familie.</summary>
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate => IsFamilyDocument
            ? _fabricaFamilie ??= new Autodesk.Revit.Creation.FamilyItemFactory(this)
            : throw new Autodesk.Revit.Exceptions.ApplicationException("The document is not a family document.");

        [FaraRefacere] private Autodesk.Revit.Creation.FamilyItemFactory? _fabricaFamilie;

        public bool LoadFamily(string filename, out Family family) => IncarcaFamilie(filename, null, out family);

        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family) =>
            IncarcaFamilie(filename, familyLoadOptions, out family);

        /// <summary>Un document de familie separat, cu conținutul unui document de familie nou (vederea de desen,
        /// tipurile de text…) și categoria familiei; schimbările din el nu ating familia din proiect.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (_tranzactie != null)
                throw new Autodesk.Revit.Exceptions.ApplicationException("EditFamily cannot be called while a transaction is open.");
            if (loadedFamily == null || !ReferenceEquals(loadedFamily.Document, this))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not in this document.");
            if (!loadedFamily.IsEditable)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not editable.");
            // Documentul de familie nou se face cum îl face aplicația la deschiderea unui .rfa necunoscut.
            var dosar = Path.Combine(Path.GetTempPath(), "RevitStandIn", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dosar);
            var cale = Path.Combine(dosar, "familie.rfa");
            File.WriteAllText(cale, "Revit stand-in family document\n");
            try
            {
                var fam = Application.OpenDocumentFile(cale);
                fam.PathName = "";
                fam.Title = loadedFamily.Name;
                fam._categorieFamilie = loadedFamily._categorieFamilie;
                return fam;
            }
            finally { try { Directory.Delete(dosar, true); } catch (IOException) { } }
        }

        /// <summary>Familia din fișier, cu numele fișierului și un tip cu același nume. Dacă familia e deja
        /// în proiect, se reîncarcă doar când opțiunile o cer; altfel rezultatul e false.</summary>
        private bool IncarcaFamilie(string cale, IFamilyLoadOptions? optiuni, out Family family)
        {
            CereModificabil();
            family = null!;
            if (string.IsNullOrEmpty(cale)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file name is empty.");
            var plina = Path.GetFullPath(cale);
            if (!File.Exists(plina)) return false;
            var nume = Path.GetFileNameWithoutExtension(plina);
            var existenta = Elemente.OfType<Family>().FirstOrDefault(f => f.Name == nume);
            if (existenta != null)
            {
                bool folosita = Elemente.OfType<FamilyInstance>().Any(i => i.Symbol?._familie == existenta.Id);
                if (optiuni == null || !optiuni.OnFamilyFound(folosita, out _)) return false;
                SursaFamiliei.Aplica(existenta, plina);
                family = existenta;
                return true;
            }
            var noua = new Family(this) { _nume = nume };
            _ = new FamilySymbol(this) { _nume = nume, _familie = noua.Id };
            SursaFamiliei.Aplica(noua, plina);
            family = noua;
            return true;
        }
    }

    /// <summary>Ce ia o familie din fișierul ei: categoria documentului de familie salvat acolo și, la
    /// cartușe, mărimea foii (chenarul desenat).</summary>
    internal static class SursaFamiliei
    {
        public static void Aplica(Family f, string cale)
        {
            var sursa = DocumentSalvat(cale);
            f._categorieFamilie = sursa?._categorieFamilie ?? f._categorieFamilie ?? BuiltInCategory.OST_GenericModel;
            foreach (var s in f.Document.Elemente.OfType<FamilySymbol>().Where(s => s._familie == f.Id).ToList())
            {
                s._categorie = f._categorieFamilie;
                if (f._categorieFamilie == BuiltInCategory.OST_TitleBlocks && sursa != null && Chenar(sursa) is { } foaie)
                {
                    s.Param(BuiltInParameter.SHEET_WIDTH, StorageType.Double, foaie.latime, "Sheet Width").Definition._tipDate = SpecTypeId.Length;
                    s.Param(BuiltInParameter.SHEET_HEIGHT, StorageType.Double, foaie.inaltime, "Sheet Height").Definition._tipDate = SpecTypeId.Length;
                }
            }
        }

        /// <summary>Documentul de familie salvat la calea dată (de SaveAs), dacă e cunoscut.</summary>
        private static Document? DocumentSalvat(string cale) => Autodesk.Revit.ApplicationServices.Application.DocumentSalvat(cale);

        /// <summary>Întinderea liniilor desenate în familie (în plan), ca lățime și înălțime.</summary>
        private static (double latime, double inaltime)? Chenar(Document fam)
        {
            var p = fam.Elemente.OfType<CurveElement>().Where(c => c._curba is { IsBound: true })
                .SelectMany(c => c._curba!.Tessellate()).ToList();
            if (p.Count < 2) return null;
            double l = p.Max(q => q.X) - p.Min(q => q.X), h = p.Max(q => q.Y) - p.Min(q => q.Y);
            return l > 1e-6 && h > 1e-6 ? (l, h) : null;
        }
    }
}
