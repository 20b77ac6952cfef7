/*
 * Turns request dictionaries into Revit model changes and the lookups they depend on. It resolves
 * element types, materials' thermal data, compound layer structures, line patterns, fill patterns,
 * categories, view templates and views by name. Straturi validates a layer list and settles each
 * layer's function and the core. Structura then builds a compound structure from that list and
 * marks its shells and structural layer. The Descriere helpers turn the same inputs into readable
 * summaries. Bad or ambiguous input is reported by throwing ArgumentException with a message meant
 * for the caller.
 */
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace BriveTro.Revit;

/// <summary>Modificări în model: tipuri, materiale, straturi, tipare de linie, hașuri și vederi.</summary>
static partial class Modificari
{
    /// <summary>
    /// Resolves a type by name for a placing tool. For "usa" and "fereastra", the candidates are
    /// every family symbol in the door or window category. For any other tool, its ElementTypeGroup
    /// is looked up in GrupeImplicite and the candidates are the types that are valid defaults for
    /// that group.
    /// </summary>
    static Autodesk.Revit.DB.ElementType TipImplicit(Autodesk.Revit.DB.Document doc, string unealta, string nume)
    {
        IEnumerable<Autodesk.Revit.DB.ElementType> tipuri;
        if (unealta == "usa" || unealta == "fereastra")
            tipuri = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                .OfCategory(unealta == "usa" ? Autodesk.Revit.DB.BuiltInCategory.OST_Doors : Autodesk.Revit.DB.BuiltInCategory.OST_Windows)
                .Cast<Autodesk.Revit.DB.ElementType>();
        else
        {
            Autodesk.Revit.DB.ElementTypeGroup g = GrupeImplicite[unealta];
            // The default type's runtime class drives the collector, so sibling types of the same
            // kind are found. If the group has no default, the candidate list is empty and the "no
            // type" error below follows.
            Autodesk.Revit.DB.ElementType? def = doc.GetElement(doc.GetDefaultElementTypeId(g)) as Autodesk.Revit.DB.ElementType;
            tipuri = def == null ? Enumerable.Empty<Autodesk.Revit.DB.ElementType>()
                : new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(def.GetType()).Cast<Autodesk.Revit.DB.ElementType>()
                    .Where(t => doc.IsDefaultElementTypeIdValid(g, t.Id));
        }
        // După numele complet sau doar al tipului — dacă sunt mai multe cu același nume, se cere „Familie : Tip”.
        List<Autodesk.Revit.DB.ElementType> potrivite = tipuri.Where(t => string.Equals(EtichetaTip(t), nume, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t.Name, nume, StringComparison.OrdinalIgnoreCase)).ToList();
        // A name counts as matching either the full label or just the type name. Example: "200 mm"
        // present in two wall families gives two matches and the ambiguity error, while "Basic
        // Wall : 200 mm" gives one.
        if (potrivite.Count == 1) return potrivite[0];
        if (potrivite.Count == 0) throw new ArgumentException("nu există tipul „" + nume + "” pentru " + unealta + " (vezi daltelor_revit_setari, secțiunea implicite / compozite)");
        // Only the first five clashing labels are listed, which keeps the message short.
        throw new ArgumentException("„" + nume + "” e în mai multe familii: " + string.Join(", ", potrivite.Take(5).Select(EtichetaTip)) + " — dă „Familie : Tip”");
    }

    /// <summary>Rezumatul proprietăților cerute pentru un material.</summary>
    static string DescriereMaterial(Dictionary<string, object?> p)
    {
        // Only keys that are present add a fragment, in a fixed order. Conductivity is rejected
        // unless it is above zero.
        List<string> n = new List<string>();
        string? cu = T(p, "culoare"); if (cu is not null) { CuloareHex(cu); n.Add("culoarea " + cu); }
        double? tr = D(p, "transparenta_procent"); if (tr is not null) n.Add("transparența " + tr + "%");
        // The "0.####" format keeps at most four decimals in the current culture, so 0.123456
        // prints as 0.1235.
        double? lam = D(p, "conductivitate_W_mK"); if (lam is not null) { if (lam <= 0) throw new ArgumentException("`conductivitate_W_mK` > 0"); n.Add("λ = " + lam.Value.ToString("0.####") + " W/mK"); }
        double? rho = D(p, "densitate_kg_m3"); if (rho is not null) n.Add("densitatea " + rho + " kg/m³");
        double? c = D(p, "caldura_specifica_J_kgK"); if (c is not null) n.Add("căldura specifică " + c + " J/kgK");
        string? haP = T(p, "hasura"); if (haP is not null) n.Add("hașura de suprafață „" + haP + "”");
        string? haT = T(p, "hasura_taietura"); if (haT is not null) n.Add("hașura de tăietură „" + haT + "”");
        // The three free-text keys are echoed using the key name itself as the label.
        foreach (string? cheie in new[] { "clasa", "descriere", "producator" }) { string? t = T(p, cheie); if (t is not null) n.Add(cheie + " „" + t + "”"); }
        // Returns "" when nothing was requested, otherwise ": " plus the list. Example: culoare
        // "#808080" and densitate 1800 give ": culoarea #808080, densitatea 1800 kg/m³".
        return n.Count == 0 ? "" : ": " + string.Join(", ", n);
    }

    /// <summary>Hașura de suprafață și cea de tăietură, după nume.</summary>
    static (Autodesk.Revit.DB.FillPatternElement? pentru, Autodesk.Revit.DB.FillPatternElement? taietura) HasuriMaterial(Autodesk.Revit.DB.Document doc, Dictionary<string, object?> p)
    {
        // A pattern is looked up only for a key that is present; a missing key yields null for
        // that slot.
        string? hN = T(p, "hasura"), hTN = T(p, "hasura_taietura");
        return (hN == null ? null : HasuraDupaNume(doc, hN), hTN == null ? null : HasuraDupaNume(doc, hTN));
    }

    /// <summary>Proprietățile termice: un asset nou, pornit din valorile celui al materialului.</summary>
    static void Termic(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Material m, Dictionary<string, object?> p)
    {
        // The material's current thermal asset, if any, supplies starting values. Properties the
        // request leaves out therefore keep what the material already had.
        Autodesk.Revit.DB.ThermalAsset? baza = m.ThermalAssetId != Autodesk.Revit.DB.ElementId.InvalidElementId ? (doc.GetElement(m.ThermalAssetId) as Autodesk.Revit.DB.PropertySetElement)?.GetThermalAsset() : null;
        string nume = m.Name + " (Daltelor)";
        // All property-set names are gathered so that the new asset name does not collide with an
        // existing one.
        HashSet<string> alteP = new HashSet<string>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.PropertySetElement)).Select(e => e.Name));
        // This makes the asset name unique among property sets: "X (Daltelor)", then "X (Daltelor
        // 2)", "X (Daltelor 3)" and so on.
        for (int i = 2; alteP.Contains(nume); i++) nume = m.Name + " (Daltelor " + i + ")";
        // A new Solid asset is always created rather than editing the current one. Request values
        // are converted from W/mK, kg/m³ and J/kg°C into Revit internal units.
        Autodesk.Revit.DB.ThermalAsset asset = new Autodesk.Revit.DB.ThermalAsset(nume, Autodesk.Revit.DB.ThermalMaterialType.Solid);
        if (baza != null) { asset.ThermalConductivity = baza.ThermalConductivity; asset.Density = baza.Density; asset.SpecificHeat = baza.SpecificHeat; }
        double? lam = D(p, "conductivitate_W_mK"); if (lam.HasValue) asset.ThermalConductivity = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(lam.Value, Autodesk.Revit.DB.UnitTypeId.WattsPerMeterKelvin);
        double? rho = D(p, "densitate_kg_m3"); if (rho.HasValue) asset.Density = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(rho.Value, Autodesk.Revit.DB.UnitTypeId.KilogramsPerCubicMeter);
        double? cs = D(p, "caldura_specifica_J_kgK"); if (cs.HasValue) asset.SpecificHeat = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(cs.Value, Autodesk.Revit.DB.UnitTypeId.JoulesPerKilogramDegreeCelsius);
        // Creates the property set and points the material's thermal aspect at it. Like any
        // document change, this must run inside an open transaction.
        m.SetMaterialAspectByPropertySet(Autodesk.Revit.DB.MaterialAspect.Thermal, Autodesk.Revit.DB.PropertySetElement.Create(doc, asset).Id);
    }

    /// <summary>Pentru ce e (straturile se pun la tip — aceleași straturi pot avea alte drepturi în pereți, planșee, acoperișuri, tavane).</summary>
    static List<string> PentruCompozit(Dictionary<string, object?> p, bool creeaza)
    {
        // A class is chosen when its own key is true or when "pentru" names it (case-insensitive).
        // Example: {"pentru":"Perete","tavan":true} selects perete and tavan, listed in
        // ClaseCompozit order.
        List<string> c = ClaseCompozit.Where(c => JsonCititor.Bool(p, c) == true || string.Equals(T(p, "pentru"), c, StringComparison.OrdinalIgnoreCase)).ToList();
        // "invelitoare" is a synonym that adds acoperis without duplicating it.
        if (JsonCititor.Bool(p, "invelitoare") == true && !c.Contains("acoperis")) c.Add("acoperis");
        // An empty result is an error only when creating; otherwise it means "no restriction".
        if (c.Count == 0 && creeaza) throw new ArgumentException("spune pentru ce e: \"perete\": true, \"placa\": true, \"acoperis\": true sau \"tavan\": true");
        return c;
    }

    /// <summary>
    /// Maps a class to its Revit type class; any value other than perete, placa or acoperis falls
    /// through to ceilings. Non-basic walls are excluded, as are types without a compound
    /// structure.
    /// </summary>
    static IEnumerable<HostObjAttributes> TipuriCompuse(Autodesk.Revit.DB.Document doc, string clasa)
    {
        Type tip = clasa == "perete" ? typeof(WallType) : clasa == "placa" ? typeof(FloorType)
            : clasa == "acoperis" ? typeof(RoofType) : typeof(CeilingType);
        return new FilteredElementCollector(doc).OfClass(tip).Cast<HostObjAttributes>()
            .Where(x => !(x is WallType w && w.Kind != WallKind.Basic) && x.GetCompoundStructure() != null);
    }

    /// <summary>
    /// Reverse of the mapping in TipuriCompuse; any host type that is not a wall, floor or roof is
    /// reported as "tavan".
    /// </summary>
    static string Clasa(Autodesk.Revit.DB.HostObjAttributes t)
        => t is WallType ? "perete" : t is FloorType ? "placa" : t is RoofType ? "acoperis" : "tavan";

    /// <summary>Tipurile compuse cu numele dat, doar din clasele cerute (din toate, dacă nu e cerută niciuna).</summary>
    static List<HostObjAttributes> CompoziteDupaNume(Autodesk.Revit.DB.Document doc, string nume, List<string> pentru)
    {
        // With no classes requested, it searches every class. The name match is case-insensitive,
        // so several types from different classes can be returned together.
        List<HostObjAttributes> t = (pentru.Count > 0 ? pentru : ClaseCompozit.ToList()).SelectMany(c => TipuriCompuse(doc, c))
            .Where(t => string.Equals(t.Name, nume, StringComparison.OrdinalIgnoreCase)).ToList();
        if (t.Count == 0) throw new ArgumentException("nu există tipul compus „" + nume + "” (vezi daltelor_revit_setari, secțiunea compozite)");
        return t;
    }

    /// <summary>
    /// Scans every non-type element in the document and counts those whose type id equals the given
    /// one.
    /// </summary>
    static int Instante(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ElementId tip)
        => new Autodesk.Revit.DB.FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => e.GetTypeId() == tip).Count();

    /// <summary>Materialul unui strat; unul creat în această rulare, dar care nu mai e în document, dă null.</summary>
    static Autodesk.Revit.DB.Material? MaterialStrat(Autodesk.Revit.DB.Document doc, string? nume)
        => nume == null || (_materialeNoi?.Contains(nume) == true
           && !new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Material)).Any(m => string.Equals(m.Name, nume, StringComparison.OrdinalIgnoreCase)))
            ? null : MaterialDupaNume(doc, nume);

    /// <summary>Straturile de la exterior la interior, cu miezul structural.</summary>
    static List<Strat> Straturi(Autodesk.Revit.DB.Document doc, Dictionary<string, object?> p, string clasa)
    {
        // Requires "straturi" to be a non-empty list.
        if (!p.TryGetValue("straturi", out var obj) || obj is not List<object> lista || lista.Count == 0)
            throw new ArgumentException("dă `straturi`: [{\"material\", \"grosime\", \"miez\", \"finisaj\"}, ...]");
        List<Strat> st = new List<Strat>();
        List<bool> cerut = new List<bool>();
        // Only dictionary entries are processed. Any other entry makes the count check below fail.
        foreach (Dictionary<string, object?> s in lista.OfType<Dictionary<string, object?>>())
        {
            // Thickness is in metres, taken from "grosime" or else "grosime_m", and must lie
            // within 0–3.
            double g = D(s, "grosime") ?? D(s, "grosime_m") ?? throw new ArgumentException("fiecare strat are `grosime` (m)");
            if (g < 0 || g > 3) throw new ArgumentException("grosimea unui strat între 0 și 3 m");
            string f = (T(s, "functie") ?? "").ToLowerInvariant();
            if (f.Length > 0 && !FunctiiStrat.ContainsKey(f)) throw new ArgumentException("`functie`: " + string.Join(", ", FunctiiStrat.Keys));
            // Records which layers had an explicit function, so that the Finish2 rule below leaves
            // those alone.
            cerut.Add(f.Length > 0);
            // Without an explicit function, a layer thinner than 1e-6 m becomes a membrane.
            // Otherwise it stays None until the second pass.
            st.Add(new Strat { Mat = MaterialStrat(doc, T(s, "material")), NumeMat = T(s, "material"), Gros = g, Miez = JsonCititor.Bool(s, "miez") == true,
                F = f.Length > 0 ? FunctiiStrat[f] : g < 1e-6 ? MaterialFunctionAssignment.Membrane : MaterialFunctionAssignment.None });
            // "finisaj" sets Finish1 only when no explicit function was given.
            if (JsonCititor.Bool(s, "finisaj") == true && f.Length == 0) st[^1].F = MaterialFunctionAssignment.Finish1;
        }
        if (st.Count != lista.Count) throw new ArgumentException("fiecare strat e un obiect {material, grosime}");
        // If no layer is flagged as core, the thickest one becomes the core. With equal
        // thicknesses the first one wins, because the ordering is stable.
        if (!st.Any(s => s.Miez)) st.OrderByDescending(s => s.Gros).First().Miez = true;
        int m1 = st.FindIndex(s => s.Miez), m2 = st.FindLastIndex(s => s.Miez);
        // Core layers must be contiguous. Example: core flags [no, yes, no, yes] give m1=1 and
        // m2=3; layer 2 is not core, so the list is rejected.
        if (st.Skip(m1).Take(m2 - m1 + 1).Any(s => !s.Miez)) throw new ArgumentException("straturile de miez trebuie să fie unul lângă altul");
        for (int i = 0; i < st.Count; i++)
        {
            Strat s = st[i];
            // Implicit finishes after the last core layer, on the interior side, become Finish2.
            // Example: plaster finish, brick core, plaster finish resolves to Finish1, Structure,
            // Finish2.
            if (s.F == MaterialFunctionAssignment.Finish1 && i > m2 && !cerut[i]) s.F = MaterialFunctionAssignment.Finish2;
            // Layers still without a function become Structure if they are core. Otherwise they
            // become Insulation when the lower-cased material name contains any pattern fragment
            // anywhere, and Substrate in all other cases.
            if (s.F == MaterialFunctionAssignment.None)
            {
                string n = (s.Mat?.Name ?? s.NumeMat ?? "").ToLowerInvariant();
                s.F = s.Miez ? MaterialFunctionAssignment.Structure
                    : System.Text.RegularExpressions.Regex.IsMatch(n, "eps|xps|vat[aă]|izola|polistiren|pir|pur|insul|wool") ? MaterialFunctionAssignment.Insulation
                    : MaterialFunctionAssignment.Substrate;
            }
        }
        // The layers must add up to at least 5 mm in total.
        if (st.Sum(s => s.Gros) < 0.005) throw new ArgumentException("grosimea totală e prea mică");
        return st;
    }

    /// <summary>
    /// Summary text: total thickness in cm, the layer count, then each layer's material (or "fără
    /// material"), its thickness in cm and a core marker.
    /// </summary>
    static string DescriereStraturi(List<Strat> st)
        => Nr(st.Sum(s => s.Gros) * 100) + " cm în " + st.Count + " straturi: "
         + string.Join(" + ", st.Select(s => (s.Mat?.Name ?? s.NumeMat ?? "fără material") + " " + Nr(s.Gros * 100) + (s.Miez ? " (miez)" : "")));

    /// <summary>
    /// Builds the structure from the layers validated by Straturi, in list order, with their
    /// functions and materials. A layer without a material gets InvalidElementId.
    /// </summary>
    static Autodesk.Revit.DB.CompoundStructure Structura(Autodesk.Revit.DB.Document doc, Dictionary<string, object?> p, string clasa,
                                        HostObjAttributes? tip = null)
    {
        List<Strat> st = Straturi(doc, p, clasa);
        Autodesk.Revit.DB.CompoundStructure c = Autodesk.Revit.DB.CompoundStructure.CreateSimpleCompoundStructure(
            st.Select(s => new Autodesk.Revit.DB.CompoundStructureLayer(Ft(s.Gros), s.F, s.Mat?.Id ?? Autodesk.Revit.DB.ElementId.InvalidElementId)).ToList());
        Autodesk.Revit.DB.CompoundStructure? baza = tip?.GetCompoundStructure();
        if (baza != null) { c.EndCap = baza.EndCap; c.OpeningWrapping = baza.OpeningWrapping; } // cheile tipului: nu straturile
        // Straturile dinaintea și de după miez sunt învelișuri; miezul portant dă materialul structural.
        int m1 = st.FindIndex(s => s.Miez), m2 = st.FindLastIndex(s => s.Miez);
        // Every layer before the core is an exterior shell and every layer after it is an interior
        // shell. Example: 5 layers with the core at indices 2–3 give 2 exterior shells and 1
        // interior shell.
        c.SetNumberOfShellLayers(Autodesk.Revit.DB.ShellLayerType.Exterior, m1);
        c.SetNumberOfShellLayers(Autodesk.Revit.DB.ShellLayerType.Interior, st.Count - 1 - m2);
        // The structural material index is set only when the first core layer has the Structure
        // function; an explicit other function leaves it unset.
        if (st[m1].F == MaterialFunctionAssignment.Structure) c.StructuralMaterialIndex = m1;
        return c;
    }

    /// <summary>
    /// Returns the first line pattern whose name matches case-insensitively, or null when none
    /// does.
    /// </summary>
    static Autodesk.Revit.DB.LinePatternElement? TiparLinie(Autodesk.Revit.DB.Document doc, string nume)
        => new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.LinePatternElement)).Cast<Autodesk.Revit.DB.LinePatternElement>()
           .FirstOrDefault(e => string.Equals(e.Name, nume, StringComparison.OrdinalIgnoreCase));

    /// <summary>Liniuțe: [{"linie_mm", "pauza_mm"}, ...] pe hârtie; "linie_mm": 0 — punct.</summary>
    static List<Autodesk.Revit.DB.LinePatternSegment>? Liniute(Dictionary<string, object?> p)
    {
        // Returns null when "liniute" is absent or empty, leaving the decision to the caller.
        if (!p.TryGetValue("liniute", out var obj) || obj is not List<object> lista || lista.Count == 0) return null;
        List<Autodesk.Revit.DB.LinePatternSegment> seg = new List<Autodesk.Revit.DB.LinePatternSegment>();
        foreach (Dictionary<string, object?> s in lista.OfType<Dictionary<string, object?>>())
        {
            double linie = D(s, "linie_mm") ?? 0, pauza = D(s, "pauza_mm") ?? 0;
            // Each entry needs a pause above 0. Both values are capped at 100.
            if (linie < 0 || pauza <= 0 || linie > 100 || pauza > 100) throw new ArgumentException("fiecare liniuță: `linie_mm` ≥ 0 (0 = punct) și `pauza_mm` > 0, în mm pe hârtie");
            // Every entry adds two segments: a dot (when linie_mm is below 1e-6) or a dash,
            // followed by a space. Example: {"linie_mm":6,"pauza_mm":1.5} gives Dash then Space.
            if (linie < 1e-6) seg.Add(new Autodesk.Revit.DB.LinePatternSegment(Autodesk.Revit.DB.LinePatternSegmentType.Dot, 0));
            else seg.Add(new Autodesk.Revit.DB.LinePatternSegment(Autodesk.Revit.DB.LinePatternSegmentType.Dash, Mm(linie)));
            seg.Add(new Autodesk.Revit.DB.LinePatternSegment(Autodesk.Revit.DB.LinePatternSegmentType.Space, Mm(pauza)));
        }
        // Reached when the list held no dictionary entries at all.
        if (seg.Count == 0) throw new ArgumentException("`liniute` = [{\"linie_mm\": 6, \"pauza_mm\": 1.5}, ...]");
        return seg;
    }

    /// <summary>
    /// Prints dots as "·", dashes as a number followed by " mm", and spaces as "_" followed by a
    /// number.
    /// </summary>
    static string DescriereLiniute(List<Autodesk.Revit.DB.LinePatternSegment> seg)
        => string.Join(" ", seg.Select(s => s.Type == Autodesk.Revit.DB.LinePatternSegmentType.Dot ? "·" : s.Type == Autodesk.Revit.DB.LinePatternSegmentType.Dash ? Nr(Comenzi.M(s.Length) * 1000) + " mm" : "_" + Nr(Comenzi.M(s.Length) * 1000)));

    /// <summary>Hașura cu exact numele dat (fără diferență între majuscule și minuscule).</summary>
    static Autodesk.Revit.DB.FillPatternElement? HasuraExacta(Autodesk.Revit.DB.Document doc, string nume)
    {
        // Drafting and model patterns are searched together, and the first case-insensitive name
        // match wins.
        var h = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.FillPatternElement)).Cast<Autodesk.Revit.DB.FillPatternElement>();
        return h.FirstOrDefault(e => string.Equals(e.Name, nume, StringComparison.OrdinalIgnoreCase));
    }

    static Autodesk.Revit.DB.View TintaVizibilitate(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View v)
    {
        // Picks where visibility changes must go. If the view has a template that controls the
        // built-in parameter with that numeric id (it is not in the non-controlled list), the
        // template is returned; otherwise the view itself is.
        if (v.ViewTemplateId != Autodesk.Revit.DB.ElementId.InvalidElementId
            && doc.GetElement(v.ViewTemplateId) is Autodesk.Revit.DB.View sab
            && !sab.GetNonControlledTemplateParameterIds().Contains(new Autodesk.Revit.DB.ElementId((Autodesk.Revit.DB.BuiltInParameter)(-1006961)))) return sab;
        return v;
    }

    /// <summary>Categorii pentru vizibilitate dintr-un nume SAU un tipar cu jokerele * și ?.</summary>
    static List<Autodesk.Revit.DB.Category> CategoriiDupa(Autodesk.Revit.DB.Document doc, Dictionary<string, object?> p)
    {
        // Requests from "nume", "tipar" and "categorii" are pooled. A category is kept if
        // Potriveste accepts its name against any of them.
        List<string> cereri = Texte(p, "nume").Concat(Texte(p, "tipar")).Concat(Texte(p, "categorii")).ToList();
        if (cereri.Count == 0) throw new ArgumentException("dă `nume` (categoria: Walls, Furniture...) sau `tipar` cu * și ?");
        // Only model and annotation categories are considered.
        List<Autodesk.Revit.DB.Category> f = doc.Settings.Categories.Cast<Autodesk.Revit.DB.Category>()
            .Where(c => c.CategoryType == Autodesk.Revit.DB.CategoryType.Model || c.CategoryType == Autodesk.Revit.DB.CategoryType.Annotation)
            .Where(c => cereri.Any(x => Potriveste(c.Name, x))).ToList();
        if (f.Count == 0) throw new ArgumentException("nicio categorie nu se potrivește cu " + string.Join(", ", cereri) + " (vezi secțiunea straturi)");
        return f;
    }

    /// <summary>
    /// Only templates are searched; the first case-insensitive name match is returned, or the call
    /// throws.
    /// </summary>
    static Autodesk.Revit.DB.View SablonVedere(Autodesk.Revit.DB.Document doc, string nume)
        => new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
             .FirstOrDefault(v => v.IsTemplate && string.Equals(v.Name, nume, StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException("nu există șablonul de vedere „" + nume + "” (vezi secțiunea vederi_model)");

    /// <summary>Vedere de lucru: după nume (lipsă = cea activă).</summary>
    static Autodesk.Revit.DB.View VedereDupaNume(Autodesk.Revit.DB.Document doc, string? nume)
    {
        // A null name means the active view. A named view must match exactly one non-template
        // view, and the error message tells "none" apart from "several".
        if (nume == null) return doc.ActiveView ?? throw new ArgumentException("nicio vedere activă");
        List<Autodesk.Revit.DB.View> v = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
            .Where(v => !v.IsTemplate && string.Equals(v.Name, nume, StringComparison.OrdinalIgnoreCase)).ToList();
        if (v.Count == 1) return v[0];
        throw new ArgumentException(v.Count == 0 ? "nu există vederea „" + nume + "”" : "sunt " + v.Count + " vederi „" + nume + "”");
    }
}
