/*
 * Resolves user-given names into Revit materials, element types, categories, view templates and
 * fill patterns, and applies material, parameter and thickness changes to elements. Each name
 * lookup first tries a case-insensitive exact match. It then accepts a substring match only when
 * that match is unique, and otherwise throws ArgumentException listing a few candidates. Material
 * and floor-thickness changes never edit the element's current type in place: they reuse a type
 * that already fits, or duplicate the current one and adjust the copy. These methods return a
 * sentence saying which path was taken. Calls that duplicate types, set parameters or change types
 * modify the document, so they need an open transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;

namespace BriveTro.Revit
{
    internal static partial class Modificari
    {
        // --- materiale și tipuri --------------------------------

        private static Material MaterialDupaNume(Document doc, string nume)
        {
            // All materials are loaded once, so both match passes run over the same list.
            var materiale = new FilteredElementCollector(doc).OfClass(typeof(Material))
                .Cast<Material>().ToList();
            var identic = materiale.FirstOrDefault(m => string.Equals(m.Name, nume,
                StringComparison.OrdinalIgnoreCase));
            if (identic != null) return identic;
            // Substring fallback: "beton" finds "Beton armat" only if no other material name
            // contains "beton"; "Beton armat" plus "Beton simplu" makes it ambiguous.
            var asemanatoare = materiale.Where(m => m.Name.IndexOf(nume,
                StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (asemanatoare.Count == 1) return asemanatoare[0];
            // The ambiguity message lists at most six candidate names.
            throw new ArgumentException(asemanatoare.Count == 0
                ? $"nu există materialul „{nume}” în proiect (vezi archa_revit_atribute, lista materiale)"
                : $"„{nume}” se potrivește cu mai multe materiale: " +
                  string.Join(", ", asemanatoare.Take(6).Select(m => m.Name)) + " — dă numele exact");
        }

        /// <summary>
        /// Candidates come only from GetValidTypes, so an element is matched only against types it
        /// can switch to; ids that do not resolve to an ElementType are dropped.
        /// </summary>
        private static ElementType TipDupaNume(Document doc, Element e, string nume)
        {
            var tipuri = e.GetValidTypes().Select(id => doc.GetElement(id) as ElementType)
                          .Where(t => t != null).ToList();
            // An exact match compares the input with both the type's Name and its EtichetaTip
            // label.
            var identic = tipuri.FirstOrDefault(t => string.Equals(t.Name, nume,
                                StringComparison.OrdinalIgnoreCase)
                            || string.Equals(EtichetaTip(t), nume, StringComparison.OrdinalIgnoreCase));
            if (identic != null) return identic;
            // The partial match looks only at EtichetaTip, never at Name. The exact match above accepts
            // either.
            var asemanatoare = tipuri.Where(t => EtichetaTip(t).IndexOf(nume, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (asemanatoare.Count == 1) return asemanatoare[0];
            // Category can be null, and the message then says "element" instead.
            throw new ArgumentException(asemanatoare.Count == 0
                ? $"nu există tipul „{nume}” pentru {e.Category?.Name ?? "element"} (vezi archa_revit_atribute)"
                : $"„{nume}” se potrivește cu mai multe tipuri: " +
                  string.Join(", ", asemanatoare.Take(6).Select(EtichetaTip)) + " — dă numele exact");
        }

        // Materialul se schimbă prin tip doar când tipul are exact un strat;
        // altfel trebuie ales alt tip.
        private static HostObjAttributes StratUnic(Document doc, Element e)
        {
            // The type must be a HostObjAttributes with a compound structure; curtain walls and
            // other types without layers fail here.
            if (!(doc.GetElement(e.GetTypeId()) is HostObjAttributes tip) || tip.GetCompoundStructure() is null)
                throw new ArgumentException("elementul n-are straturi (perete cortină sau altceva): materialul nu se schimbă așa");
            // A structure with zero layers fails here as well, since the check is for exactly one
            // layer.
            if (tip.GetCompoundStructure().LayerCount != 1)
                throw new ArgumentException($"tipul „{tip.Name}” are {tip.GetCompoundStructure().LayerCount} straturi: schimbă tipul (`tip_element`) cu unul potrivit, nu materialul");
            return tip;
        }

        /// <summary>
        /// Gives the element a single-layer type with the requested material and the same
        /// thickness, reusing a matching type when there is one and duplicating the current type
        /// otherwise.
        /// </summary>
        private static string SchimbaMaterialTip(Document doc, Element e, Material mat)
        {
            var tip = StratUnic(doc, e);
            // Width of the only layer, in internal units; a reused type must have this same width.
            double grosime = tip.GetCompoundStructure().GetLayerWidth(0);
            // aceeași structură (un strat, același material, aceeași grosime) există deja?
            var existent = new FilteredElementCollector(doc).OfClass(tip.GetType()).Cast<HostObjAttributes>()
                .FirstOrDefault(t => t.GetCompoundStructure() is var cs && cs != null
                    && cs.LayerCount == 1 && cs.GetMaterialId(0) == mat.Id
                    && Math.Abs(cs.GetLayerWidth(0) - grosime) < 1e-6);
            if (existent != null)
            {
                // If the current type's layer already uses this material, the match can be the
                // element's own type; ChangeTypeId is still called.
                e.ChangeTypeId(existent.Id);
                return $"Am folosit tipul existent „{existent.Name}”, cu același material și aceeași grosime.";
            }
            // Example: "Basic Wall - Brick", then "Basic Wall - Brick (2)", "(3)" and so on until
            // the name is free; this comparison is case-sensitive, unlike the lookups.
            var nume = $"{tip.Name} - {mat.Name}";
            var baza = nume;
            int i = 2;
            while (new FilteredElementCollector(doc).OfClass(tip.GetType()).Any(x => x.Name == nume))
                nume = $"{baza} ({i++})";
            var nou = (HostObjAttributes)tip.Duplicate(nume);
            var cs = nou.GetCompoundStructure();
            // The structure is a copy: the material change takes effect only after
            // SetCompoundStructure writes it back.
            cs.SetMaterialId(0, mat.Id);
            nou.SetCompoundStructure(cs);
            e.ChangeTypeId(nou.Id);
            return $"Am făcut tipul nou „{nume}” (copia lui „{tip.Name}” cu materialul „{mat.Name}”).";
        }

        // --- parametri: clasificare, măsurători, tip acoperiș ---

        private static (Parameter param, string sistem) ParamClasificare(Document doc, Element e, string sistem)
        {
            // A null system defaults to OmniClass; matching is by substring of the lowercased
            // input, so "Uniformat II" selects Assembly Code, and unrecognised text falls to
            // OmniClass.
            var s = (sistem ?? "OmniClass").ToLowerInvariant();
            BuiltInParameter bip;
            string eticheta;
            if (s.Contains("assembly") || s.Contains("uniformat"))
            {
                bip = BuiltInParameter.UNIFORMAT_CODE;
                eticheta = "Assembly Code";
            }
            else if (s.Contains("keynote"))
            {
                bip = BuiltInParameter.KEYNOTE_PARAM;
                eticheta = "Keynote";
            }
            else
            {
                bip = BuiltInParameter.OMNICLASS_CODE;
                eticheta = "OmniClass";
            }
            // The instance is tried before its type, so a writable string parameter on the
            // instance takes precedence; a null type element is skipped through the ?. operator.
            foreach (var cand in new[] { e, doc.GetElement(e.GetTypeId()) })
            {
                var prm = cand?.get_Parameter(bip);
                if (prm != null && !prm.IsReadOnly && prm.StorageType == StorageType.String)
                    return (prm, eticheta);
            }
            throw new ArgumentException($"elementul n-are {eticheta} care se poate scrie");
        }

        /// <summary>
        /// Order of preference: the document's default roof type if it has layers, then the first
        /// layered type whose name contains "Generic", then the first layered type in collector
        /// order.
        /// </summary>
        private static RoofType TipAcoperis(Document doc)
        {
            var tipuri = new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>()
                             .Where(t => t.GetCompoundStructure() != null).ToList();
            if (tipuri.Count == 0)
                throw new InvalidOperationException("proiectul n-are niciun tip de acoperiș de bază (cu straturi)");
            var curent = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.RoofType)) as RoofType;
            if (curent != null && curent.GetCompoundStructure() != null) return curent;
            return tipuri.FirstOrDefault(t => t.Name.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) >= 0) ?? tipuri[0];
        }

        // --- vedere: categorii, șabloane, hașuri ----------------

        private static Category CategorieDupaNume(Document doc, string nume)
        {
            // Only model and annotation categories are searched.
            var cats = doc.Settings.Categories!.Cast<Category>()
                .Where(c => c.CategoryType == CategoryType.Model || c.CategoryType == CategoryType.Annotation)
                .ToList();
            var identic = cats.FirstOrDefault(c => string.Equals(c.Name, nume, StringComparison.OrdinalIgnoreCase));
            if (identic != null) return identic;
            // Partial input such as "Door" matches both Doors and Door Tags, so it is reported as
            // ambiguous with up to eight names.
            var asemanatoare = cats.Where(c => c.Name.IndexOf(nume, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (asemanatoare.Count == 1) return asemanatoare[0];
            throw new ArgumentException(asemanatoare.Count == 0
                ? $"nu există categoria „{nume}” (de pildă Walls, Doors, Furniture, Rooms)"
                : $"„{nume}” se potrivește cu mai multe categorii: {string.Join(", ", asemanatoare.Take(8).Select(c => c.Name))}");
        }

        // Cuvintele care cer scoaterea șablonului de vedere.
        private static bool FaraSablon(string n)
        {
            // The input is trimmed and lowercased first, so " None " and "FĂRĂ" match, but "fără
            // sablon" with only one diacritic does not.
            string[] cuvinte = { "fara", "fără", "niciunul", "none", "<none>", "fara sablon", "fără șablon" };
            return cuvinte.Contains((n ?? "").Trim().ToLowerInvariant());
        }

        private static View SablonDupaNume(Document doc, View v, string nume)
        {
            // Only templates with the same ViewType as the target view are candidates, so a
            // floor-plan template is never offered for a section.
            var sabloane = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(x => x.IsTemplate && x.ViewType == v.ViewType).ToList();
            var identic = sabloane.FirstOrDefault(x => string.Equals(x.Name, nume, StringComparison.OrdinalIgnoreCase));
            if (identic != null) return identic;
            var asem = sabloane.Where(x => x.Name.IndexOf(nume, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (asem.Count == 1) return asem[0];
            // When nothing matches, up to ten available template names are listed.
            throw new ArgumentException(asem.Count == 0
                ? $"nu există șablonul „{nume}” pentru vederi de tipul vederii active; sunt: {string.Join(", ", sabloane.Take(10).Select(x => x.Name))}"
                : $"„{nume}” se potrivește cu mai multe șabloane: {string.Join(", ", asem.Take(8).Select(x => x.Name))}");
        }

        /// <summary>
        /// Drafting and model patterns are searched together; if both kinds share a name, the exact
        /// match returns whichever the collector yields first.
        /// </summary>
        private static FillPatternElement HasuraDupaNume(Document doc, string nume)
        {
            var desene = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().ToList();
            var identic = desene.FirstOrDefault(x => string.Equals(x.Name, nume, StringComparison.OrdinalIgnoreCase));
            if (identic != null) return identic;
            var asem = desene.Where(x => x.Name.IndexOf(nume, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (asem.Count == 1) return asem[0];
            throw new ArgumentException(asem.Count == 0
                ? $"nu există hașura „{nume}” (vezi archa_revit_atribute hasuri)"
                : $"„{nume}” se potrivește cu mai multe hașuri: {string.Join(", ", asem.Take(8).Select(x => x.Name))} — dă numele exact");
        }

        /// <summary>
        /// Converts a loosely typed value to the parameter's storage type: strings accept any
        /// value, integers accept a bool or a rounded double, and doubles accept only a double.
        /// </summary>
        private static void SeteazaParametru(Parameter prm, object v)
        {
            switch (prm.StorageType)
            {
                case StorageType.String:
                    // Invariant culture writes 2.5 as "2.5" whatever the machine locale is; a null
                    // value becomes an empty string.
                    prm.Set(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
                    break;
                case StorageType.Integer:
                    if (v is bool b) prm.Set(b ? 1 : 0);
                    else if (v is double dd) prm.Set((int)Math.Round(dd));
                    else throw new ArgumentException($"parametrul „{prm.Definition.Name}” cere un numar intreg sau da/nu");
                    break;
                case StorageType.Double:
                    double d;
                    if (v is double dv) d = dv;
                    else throw new ArgumentException($"parametrul „{prm.Definition.Name}” cere un numar");
                    // Lengths go through Ft and areas are converted from square metres; values of
                    // any other spec, such as angles or plain numbers, are written unchanged.
                    var tipValoare = prm.Definition.GetDataType();
                    if (tipValoare == SpecTypeId.Length) d = Ft(d);
                    else if (tipValoare == SpecTypeId.Area) d = UnitUtils.ConvertToInternalUnits(d, UnitTypeId.SquareMeters);
                    prm.Set(d);
                    break;
                default:
                    // ElementId and other storage types are rejected.
                    throw new ArgumentException($"parametrul „{prm.Definition.Name}” nu se poate scrie de aici");
            }
        }

        // --- grosimea tipului pereților și plăcilor ---
        // Pereții și plăcile au tip de familie: grosimea lor e în tip, nu în instanță.
        // Schimbarea de grosime înseamnă ALT TIP. Se caută unul existent cu grosimea cerută;
        // dacă nu există, rămâne tipul curent și se SPUNE.

        private static ElementId TipPereteDupaGrosime(Document doc, double g, ElementId @implicit, out string atentie)
        {
            // Only basic wall types qualify, compared with the requested thickness within
            // Toleranta; the first match in collector order wins, even if several types share that
            // thickness.
            var exact = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .FirstOrDefault(t => t.Kind == WallKind.Basic && Math.Abs(Comenzi.M(t.Width) - g) < Toleranta);
            if (exact != null) { atentie = null; return exact.Id; }
            var curent = doc.GetElement(@implicit) as WallType;
            // Unlike floors, no wall type is created here. If the current type is not a WallType,
            // the name is blank and the width is taken from 0.
            atentie = $"Nu există un tip de perete de {Nr(g)} m: am folosit „{curent?.Name}” ({Nr(Comenzi.M(curent?.Width ?? 0))} m). Pentru altă grosime trebuie un tip nou.";
            return @implicit;
        }

        /// <summary>
        /// The type is assigned only when it differs. The result is null when a matching type
        /// exists; otherwise it is the warning text.
        /// </summary>
        private static string SchimbaTipPerete(Document doc, Wall w, double g)
        {
            var tip = TipPereteDupaGrosime(doc, g, w.WallType.Id, out var atentie);
            if (tip != w.WallType.Id) w.WallType = (WallType)doc.GetElement(tip);
            return atentie;
        }

        // Plăcile: se caută tipul de placă la grosimea cerută; dacă nu există, se
        // duplică tipul curent cu numele grosimii și i se reglează stratul cel mai gros
        // astfel încât grosimea totală să fie cea cerută.
        private static ElementId TipPlacaDupaGrosime(Document doc, double g, ElementId @implicit, out string atentie)
        {
            // A floor type matches when the total width of its compound structure equals g within
            // Toleranta; types without a structure are skipped.
            var exact = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                .FirstOrDefault(t => t.GetCompoundStructure() is var cs && cs != null && Math.Abs(Comenzi.M(cs.GetWidth()) - g) < Toleranta);
            if (exact != null) { atentie = null; return exact.Id; }

            var curent = doc.GetElement(@implicit) as FloorType;
            // Creating a type needs a modifiable document; otherwise the code falls through to the
            // warning and no type is created.
            if (curent != null && doc.IsModifiable)
            {
                // The name is built from g × 100, so a 0.25 m request is named from 25 cm.
                var nume = $"Archa placă {Nr(g * 100)} cm";
                var existentNume = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault(t => t.Name == nume);
                // A type that already has this name missed the exact search above, so its layers
                // give another thickness: it is not used, and the current type stays, with a warning.
                if (existentNume != null)
                    // tipul „Archa placă …" există deja cu acest nume, dar cu altă grosime
                    { atentie = $"Nu există un tip de placă de {Nr(g)} m („{nume}” are altă grosime): am folosit „{curent.Name}”."; return @implicit; }
                // Any failure while duplicating or adjusting lands in the catch, which deletes the
                // half-made copy. The current type is then kept and reported below.
                FloorType nou = null;
                try
                {
                    nou = (FloorType)curent.Duplicate(nume);
                    var cs = nou.GetCompoundStructure();
                    // Picks the thickest layer; OrderByDescending is stable, so the lowest index
                    // wins ties.
                    var idx = Enumerable.Range(0, cs.LayerCount).OrderByDescending(i => cs.GetLayerWidth(i)).First();  // stratul cel mai gros
                    // The thickest layer absorbs the whole difference. In metres, layers of 0.02,
                    // 0.20 and 0.01 total 0.23; a request of 0.30 makes the middle layer 0.27, and
                    // a request of 0.05 makes it 0.02.
                    double tinta = cs.GetLayerWidth(idx) + (Ft(g) - cs.GetWidth());
                    if (tinta > Ft(0.010)) cs.SetLayerWidth(idx, tinta);
                    else cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, Ft(g), cs.GetMaterialId(idx));
                    // Nothing changes on the new type until the adjusted copy is written back
                    // here.
                    nou.SetCompoundStructure(cs);
                    atentie = $"Tip nou de placă „{nume}”, copiat din „{curent.Name}”.";
                    return nou.Id;
                }
                catch { /* tipul nu se poate copia sau regla: rămâne tipul curent */ if (nou != null) doc.Delete(nou.Id); }
            }

            // Reached when the document is not modifiable, when the current type is not a
            // FloorType, or after the catch has removed a failed copy.
            atentie = $"Nu există un tip de placă de {Nr(g)} m: am folosit „{curent?.Name}”. Pentru altă grosime trebuie un tip nou.";
            return @implicit;
        }

        /// <summary>
        /// The returned text is also set when a new type was made, so only an existing exact type
        /// gives null.
        /// </summary>
        private static string SchimbaTipPlaca(Document doc, Floor f, double g)
        {
            var tip = TipPlacaDupaGrosime(doc, g, f.FloorType.Id, out var atentie);
            if (tip != f.FloorType.Id) f.FloorType = (FloorType)doc.GetElement(tip);
            return atentie;
        }
    }
}
