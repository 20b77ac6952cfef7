/*
 * Helpers for a static partial class that applies changes to a Revit document. They cover data
 * holders for proposed operations and a failure preprocessor that discards warnings but rolls back
 * on errors. They also look up phase filters, view phases and project parameters, create and bind
 * a shared parameter through a throwaway file, gather family files and import element types from
 * another document. The remaining helpers do geometry and labelling. Option dictionaries are read
 * through the class's Texte, T and Potriveste helpers, so key names such as "categorii", "fisier"
 * or "nume" are the contract with callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    /// <summary>
    /// One requested operation: a kind in Tip, text for the user, an optional element Guid, warning
    /// text and level, with its options in the P dictionary.
    /// </summary>
    private sealed class Op
    {
        public string Tip;
        public string Descriere;
        public string Guid;
        public string Atentie;
        public int? Etaj;
        public Dictionary<string, object> P;
    }

    /// <summary>
    /// A batch of operations together with a DateTime and a document name.
    /// </summary>
    private sealed class Propunere
    {
        public List<Op> Ops;
        public DateTime Pana;
        public string Document;
    }

    /// <summary>
    /// Each warning's text is recorded and the warning deleted so it cannot stop the commit. Every
    /// other severity is recorded as an error. Neither list is cleared, so one instance accumulates
    /// messages across calls.
    /// </summary>
    private sealed class Preprocesor : IFailuresPreprocessor
    {
        public readonly List<string> Avertismente = new List<string>();
        public readonly List<string> Erori = new List<string>();
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            foreach (var f in a.GetFailureMessages())
            {
                if (f.GetSeverity() == FailureSeverity.Warning)
                {
                    Avertismente.Add(f.GetDescriptionText());
                    a.DeleteWarning(f);
                }
                else Erori.Add(f.GetDescriptionText());
            }
            // Once any error has been seen, this or a later call asks Revit to roll the
            // transaction back instead of continuing.
            return Erori.Count == 0 ? FailureProcessingResult.Continue : FailureProcessingResult.ProceedWithRollBack;
        }
    }

    /// <summary>
    /// Returns the first phase filter whose name matches ignoring case. An unknown name throws
    /// ArgumentException rather than returning null.
    /// </summary>
    private static Autodesk.Revit.DB.PhaseFilter FiltruFaza(Document doc, string nume) {
        return new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.PhaseFilter))
            .Cast<Autodesk.Revit.DB.PhaseFilter>()
            .FirstOrDefault(f => f.Name.Equals(nume, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("nu există filtrul de fază „" + nume + "” (vezi secțiunea renovare)");
    }

    /// <summary>
    /// If the view has no phase parameter, or it points to something that is not a Phase, the last
    /// phase in doc.Phases is used.
    /// </summary>
    private static Autodesk.Revit.DB.Phase FazaVederii(Document doc, View v) {
        var param = v.get_Parameter(BuiltInParameter.VIEW_PHASE);
        var faza = param == null ? ElementId.InvalidElementId : param.AsElementId();
        return doc.GetElement(faza) as Autodesk.Revit.DB.Phase
            ?? doc.Phases.Cast<Autodesk.Revit.DB.Phase>().Last();
    }

    /// <summary>
    /// Walks every binding in the document and returns the ParameterElement of the first definition
    /// whose name matches ignoring case, or null when none does.
    /// </summary>
    private static Element ParametruProiect(Document doc, string nume)
    {
        var it = doc.ParameterBindings.ForwardIterator();
        it.Reset();
        while (it.MoveNext())
        {
            if (it.Key is InternalDefinition d && d.Name.Equals(nume, StringComparison.OrdinalIgnoreCase))
                if (doc.GetElement(d.Id) is ParameterElement pe) return pe;
        }
        return null;
    }

    /// <summary>
    /// Only categories that accept bound parameters are considered. With no "categorii" names,
    /// every model category qualifies; otherwise a category qualifies when any pattern matches its
    /// name. An empty result throws.
    /// </summary>
    private static CategorySet CategoriiParametru(Document doc, Dictionary<string, object> p)
    {
        var cat = Texte(p, "categorii");
        var set = new CategorySet();
        foreach (Category c in doc.Settings.Categories)
        {
            if (!c.AllowsBoundParameters) continue;
            bool ok = cat.Count == 0
                ? c.CategoryType == CategoryType.Model
                : cat.Any(x => Potriveste(c.Name, x));
            if (ok) set.Insert(c);
        }
        if (set.IsEmpty)
            throw new ArgumentException("nicio categorie care primește parametri nu se potrivește cu " + string.Join(", ", cat));
        return set;
    }

    /// <summary>
    /// Revit only builds external definitions from a shared parameter file, so the application is
    /// pointed at the temp file just long enough to create group and definition and bind them. The
    /// finally block restores the previous filename, empty if there was none, and deletes the file,
    /// swallowing any cleanup errors.
    /// </summary>
    private static void CreeazaParametru(Document doc, string nume, Autodesk.Revit.DB.ForgeTypeId spec, string descriere,
        Autodesk.Revit.DB.CategorySet cat, bool instanta, Autodesk.Revit.DB.ForgeTypeId grup)
    {
        var app = doc.Application;
        var anterior = app.SharedParametersFilename;
        // fișierul de parametri partajați cere să existe textual; îl inventez temporar
        string tmp = Path.Combine(Path.GetTempPath(), "archa_parametri_" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(tmp, "");
        try
        {
            app.SharedParametersFilename = tmp;
            var grp = app.OpenSharedParameterFile().Groups.Create("Brivetro");
            var def = grp.Definitions.Create(new ExternalDefinitionCreationOptions(nume, spec)
                { Description = descriere ?? "" });
            // Instance binding puts the parameter on each element; type binding puts it on the
            // element types of the chosen categories.
            Binding bind = instanta ? app.Create.NewInstanceBinding(cat) : (Binding)app.Create.NewTypeBinding(cat);
            // A false return is turned into an exception so the caller's transaction does not
            // silently continue.
            if (!doc.ParameterBindings.Insert(def, bind, grup))
                throw new InvalidOperationException("Revit n-a legat parametrul „" + nume + "”");
        }
        finally
        {
            try { app.SharedParametersFilename = anterior ?? ""; } catch { }
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Explicit paths come first, then top-level .rfa files of "folder" filtered by the "nume"
    /// patterns. For example, one "fisier" plus a folder with three matches yields four entries;
    /// duplicates are not removed. Each entry must end in .rfa and exist.
    /// </summary>
    private static List<string> FisiereFamilii(Dictionary<string, object> p)
    {
        var f = Texte(p, "fisier").Concat(Texte(p, "fisiere")).ToList();
        if (T(p, "folder") is string dir)
        {
            if (!Directory.Exists(dir)) throw new ArgumentException("nu găsesc folderul „" + dir + "”");
            var tipare = Texte(p, "nume");
            f.AddRange(Directory.GetFiles(dir, "*.rfa", SearchOption.TopDirectoryOnly)
                .Where(fis => tipare.Count == 0 || tipare.Any(t => Potriveste(Path.GetFileNameWithoutExtension(fis), t))));
        }
        if (f.Count == 0) throw new ArgumentException("dă `fisier` (calea unui .rfa), `fisiere` sau `folder` (+ `nume` cu * și ?)");
        if (f.Count > 200) throw new ArgumentException("cel mult 200 de familii odată");
        foreach (var fis in f)
        {
            if (!fis.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("„" + fis + "” nu e o familie .rfa");
            if (!File.Exists(fis)) throw new ArgumentException("nu găsesc „" + fis + "”");
        }
        return f;
    }

    /// <summary>
    /// For each requested kind, or all TipuriImport keys when none are given, it builds a set of
    /// "ClassName|Name" keys already in doc. It then copies from src only the elements that match
    /// the patterns and are absent. A kind not in TipuriImport throws KeyNotFoundException from the
    /// indexer.
    /// </summary>
    private static string Importa(Document doc, Document src, Dictionary<string, object> p)
    {
        var tipuri = Texte(p, "tipuri");
        if (tipuri.Count == 0)
            tipuri = TipuriImport.Keys.ToList();
        var tipare = Texte(p, "nume");
        var opts = new CopyPasteOptions();
        // Name clashes among types pulled in with the copied elements resolve to the types already
        // in the destination.
        opts.SetDuplicateTypeNamesHandler(new FolosesteDestinatia());
        var rezultat = new List<string>();
        foreach (var tip in tipuri)
        {
            var aici = new HashSet<string>(TipuriImport[tip](doc).Select(e => e.GetType().Name + "|" + e.Name),
                StringComparer.OrdinalIgnoreCase);
            var ids = TipuriImport[tip](src)
                .Where(e => tipare.Count == 0 || tipare.Any(x => Potriveste(e.Name, x)))
                .Where(e => !aici.Contains(e.GetType().Name + "|" + e.Name))
                .Select(e => e.Id)
                .ToList();
            if (ids.Count == 0)
                rezultat.Add(tip + ": nimic nou");
            else
            {
                // A failed copy is reported in the summary for that kind, and the remaining kinds
                // are still attempted.
                try
                {
                    var noi = ElementTransformUtils.CopyElements(src, ids, doc, Transform.Identity, opts);
                    rezultat.Add(tip + ": " + ids.Count + " aduse");
                    Jurnal.Scrie("import_atribute " + tip + ": " + ids.Count + " cerute, " + noi.Count + " elemente noi");
                }
                catch (Exception ex)
                {
                    rezultat.Add(tip + ": n-au venit (" + ex.Message + ")");
                }
            }
        }
        return "Din „" + src.Title + "”: " + string.Join("; ", rezultat) + ".";
    }

    /// <summary>
    /// The constructor flag decides whether an already loaded family is replaced. Parameter values
    /// are never overwritten, and shared subfamilies come from the project.
    /// </summary>
    private sealed class OptiuniFamilie : IFamilyLoadOptions
    {
        private readonly bool _suprascrie;
        public OptiuniFamilie(bool suprascrie) { _suprascrie = suprascrie; }
        public bool OnFamilyFound(bool inUse, out bool overwriteParameterValues)
        { overwriteParameterValues = false; return _suprascrie; }
        public bool OnSharedFamilyFound(Autodesk.Revit.DB.Family sharedFamily, bool familyInUse,
            out Autodesk.Revit.DB.FamilySource source, out bool overwriteParameterValues)
        { source = FamilySource.Project; overwriteParameterValues = false; return _suprascrie; }
    }

    private sealed class FolosesteDestinatia : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            => DuplicateTypeAction.UseDestinationTypes;
    }

    /// <summary>
    /// Gives "Family : Type", or just the type name when there is no family name.
    /// </summary>
    internal static string EtichetaTip(ElementType t) => string.IsNullOrEmpty(t.FamilyName) ? t.Name : t.FamilyName + " : " + t.Name;
    internal static double Latimea(FamilySymbol s) { return Comenzi.M(Comenzi.LatimeSauInaltime(s, true)); }
    internal static double Inaltimea(FamilySymbol s) { return Comenzi.M(Comenzi.LatimeSauInaltime(s, false)); }

    /// <summary>
    /// Collects positions along a dimension line; Mas is their spread, so T = {2, 5, 3.5} gives 5 −
    /// 2 = 3.
    /// </summary>
    private sealed class CotaVazuta
    {
        public XYZ Dir;
        public double Linie;
        public readonly List<double> T = new List<double>();
        // măsura cotei: de la prima la ultima extremă
        public double Mas => T.Count > 0 ? T.Max() - T.Min() : 0;
    }

    private sealed class Strat
    {
        public Material Mat;
        public string NumeMat;
        public double Gros;
        public MaterialFunctionAssignment F;
        public bool Miez;
    }

    /// <summary>
    /// Scans solids, whether direct or inside geometry instances, triangulates each face and takes
    /// its highest vertex. Among faces whose normal at UV (0.5, 0.5) has Z ≥ minNormZ, it keeps the
    /// one with the highest vertex. The result is (null, null) when no face qualifies.
    /// </summary>
    private static (Reference fata, XYZ top) CelMaiInalt(IEnumerable<Element> el, double minNormZ, Options opt)
    {
        Reference fataRef = null; XYZ topPct = null;
        foreach (var e in el)
        {
            var geo = e.get_Geometry(opt);
            foreach (var obj in geo ?? Enumerable.Empty<GeometryObject>())
            {
                Solid[] solide;
                if (obj is Solid sol)
                    solide = new[] { sol };
                else
                    solide = obj is GeometryInstance instObj
                        ? instObj.GetInstanceGeometry().OfType<Solid>().ToArray() : new Solid[0];
                foreach (var s in solide)
                {
                    foreach (Face fata in s.Faces)
                    {
                        // A face without a reference cannot be returned, so it is skipped.
                        if (fata.Reference is null) continue;
                        var mesh = fata.Triangulate();
                        if (mesh is null || mesh.Vertices.Count == 0) continue;
                        var top = mesh.Vertices.OrderByDescending(x => x.Z).First();
                        if (fata.ComputeNormal(new UV(0.5, 0.5)).Z >= minNormZ &&
                            (topPct == null || top.Z > topPct.Z))
                        {
                            fataRef = fata.Reference; topPct = top;
                        }
                    }
                }
            }
        }
        return (fataRef, topPct);
    }

    internal static string NumeComplet(FamilySymbol s) { return s.FamilyName + " : " + s.Name; }
    /// <summary>
    /// Intersects two lines given as (point, direction) in plan, ignoring Z. For l1 = ((0,0),(1,0))
    /// and l2 = ((2,5),(0,1)), det = 1 and t = 2, so the result is (2,0). Near-parallel lines
    /// (|det| &lt; 1e-9) return l2's point.
    /// </summary>
    internal static XYZ Intersectie((XYZ, XYZ) l1, (XYZ, XYZ) l2)
    {
        double det = l1.Item2.X * l2.Item2.Y - l1.Item2.Y * l2.Item2.X;
        if (Math.Abs(det) < 1e-9) return l2.Item1;
        var d = l2.Item1 - l1.Item1;
        double t = (d.X * l2.Item2.Y - d.Y * l2.Item2.X) / det;
        return l1.Item1 + l1.Item2 * t;
    }
    /// <summary>
    /// Produces the same label as EtichetaTip.
    /// </summary>
    internal static string NumeTip(ElementType t) { return string.IsNullOrEmpty(t.FamilyName) ? t.Name : t.FamilyName + " : " + t.Name; }
}
