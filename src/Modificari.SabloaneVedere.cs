/*
 * Checks and then applies view-template operations in a Revit document in two steps.
 * DescrieSablonVedere reads an operation's parameters, rejects bad input with ArgumentException,
 * and fills in its description and warnings without changing the model. AplicaSablonVedere then
 * creates or finds the template and sets scale, detail level, category visibility, filters,
 * category overrides and the phase filter, turning Revit refusals into warnings. The sets
 * _sabloaneVedereNoi, _filtreNoi and _tipareNoi hold names created earlier in the same list, so
 * later operations can refer to them while they are only proposed. Suprascriere builds graphic
 * overrides for both steps, and its `propunere` flag tells which step is calling.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analytical;
using Autodesk.Revit.DB.Structure;

namespace BriveTro.Revit;

/// <summary>Setările grafice ale proiectului: grosimi de linie, tipare, hașuri,
/// materiale, subcategorii; și ce e pe fiecare categorie într-o vedere (filtre de vizibilitate).</summary>
internal static partial class Modificari
{
    /// <summary>
    /// Looks up element types, levels, materials and phases by name, ignoring case, and returns an
    /// id only when exactly one element matches. Distinct drops an id found by more than one
    /// collector. With two elements named the same, the count is 2 and the second message is
    /// thrown.
    /// </summary>
    static ElementId ElementDupaNume(Document doc, string nume)
    {
        var gasite = new FilteredElementCollector(doc).WhereElementIsElementType().Cast<Element>()
            .Concat(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Element>())
            .Concat(new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Element>())
            .Concat(doc.Phases.Cast<Element>())
            .Where(e => string.Equals(e.Name, nume, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Id).Distinct().ToList();
        if (gasite.Count == 1) return gasite[0];
        throw new ArgumentException(gasite.Count == 0
            ? $"nu găsesc elementul „{nume}” (nivel, material, tip sau fază)"
            : $"„{nume}” e numele a {gasite.Count} elemente: regula nu se poate reface sigur");
    }

    /// <summary>
    /// Parses the text ignoring case, so "floorplan" gives ViewType.FloorPlan. Empty or unparseable
    /// text, and the four kinds that are not real views, all throw the same hint.
    /// </summary>
    static ViewType TipVedere(string? pentru) =>
        string.IsNullOrEmpty(pentru) || !Enum.TryParse(pentru, true, out ViewType t)
            || t == ViewType.Undefined || t == ViewType.Internal
            || t == ViewType.ProjectBrowser || t == ViewType.SystemBrowser
            ? throw new ArgumentException("`pentru` = tipul vederii din Revit: FloorPlan, CeilingPlan, "
                                          + "ThreeD, Section, Elevation, DraftingView, EngineeringPlan...")
            : t;

    /// <summary>
    /// Only views with IsTemplate count, so an ordinary view with the same name does not block a
    /// new template.
    /// </summary>
    static bool ESablonVedere(Document doc, string nume) =>
        new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Any(v => v.IsTemplate && string.Equals(v.Name, nume, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only validates and describes. It sets Descriere, Atentie and, for an existing template,
    /// Guid, but never edits the document.
    /// </summary>
    static void DescrieSablonVedere(Document doc, Op o)
    {
        var p = o.P;
        var act = Act(o);
        // `sablon` is accepted as a fallback key when `nume` is absent.
        var nume = T(p, "nume") ?? T(p, "sablon") ?? throw new ArgumentException("dă `nume` (șablonul de vedere)");
        var sch = new List<string>();
        var at = new List<string>();
        if (act == "creeaza")
        {
            // The duplicate check also covers names reserved by earlier creates in the same list.
            // When the set is null, only the document is checked.
            if (ESablonVedere(doc, nume) || (_sabloaneVedereNoi?.Contains(nume) ?? false))
                throw new ArgumentException($"șablonul de vedere „{nume}” există deja: folosește `modifica`");
            var t = TipVedere(T(p, "pentru"));
            // This accepts the same two sources CreeazaSablonVedere uses: an existing project view
            // of that type, or a temporary view for the types that allow one.
            if (!Vederi(doc).Any(v => v.ViewType == t)
                && (!SabloaneTemporare.Contains(t) || !PotFaceTemporar(doc, t)))
                throw new ArgumentException(
                    $"Revit face un șablon de vedere dintr-o vedere de tipul ăsta ({t}), iar proiectul n-are "
                    + "niciuna: fă una întâi sau adu șablonul din .rte-ul biroului (import_atribute, tipuri "
                    + "sabloane_vedere)");
            DescriereVG(doc, p, sch, at);
            o.Descriere = $"Șablon de vedere nou „{nume}” ({t})" + (sch.Count > 0 ? ": " + string.Join("; ", sch) : "");
            // Reserving the name lets a later `modifica` in the same list target this template.
            _sabloaneVedereNoi?.Add(nume);
        }
        else
        {
            // `!= true` treats a null set the same as a name that is not in it.
            if (!ESablonVedere(doc, nume) && _sabloaneVedereNoi?.Contains(nume) != true)
                throw new ArgumentException($"nu există șablonul de vedere „{nume}” (vezi secțiunea vederi_model)");
            DescriereVG(doc, p, sch, at);
            // A modify with nothing to change is an error. A create with no settings is allowed
            // and gets a description without a colon.
            if (sch.Count == 0)
                throw new ArgumentException($"nimic de schimbat la „{nume}”: dă scara, nivel_detaliu, "
                                            + "categorii_ascunse, filtre, suprascrieri_categorii sau filtru_faza");
            o.Descriere = $"Șablonul de vedere „{nume}”: " + string.Join("; ", sch);
            // For a template only proposed earlier in the list, the lookup finds no View, so Guid
            // stays unset.
            if (doc.GetElement(SablonOptional(doc, nume)) is View v) o.Guid = v.UniqueId;
        }
        // Atentie is null, not empty, when there are no warnings.
        o.Atentie = at.Count > 0 ? string.Join(" ", at) : null;
    }

    /// <summary>Id-ul șablonului de vedere cu numele dat, sau InvalidElementId.</summary>
    static ElementId SablonOptional(Document doc, string nume) =>
        new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .FirstOrDefault(v => v.IsTemplate && string.Equals(v.Name, nume, StringComparison.OrdinalIgnoreCase))
            ?.Id ?? ElementId.InvalidElementId;

    /// <summary>Scara și nivelul de detaliu + grafica pe categorii (categorii ascunse,
    /// filtre, suprascrieri, filtrul de fază), verificate și descrise.</summary>
    static void DescriereVG(Document doc, Dictionary<string, object?> p,
                            List<string> sch, List<string> at)
    {
        // Checks and describes the graphic settings shared by create and modify. Each key is
        // optional, and only keys that are present add text to `sch`.
        if (D(p, "scara") is { } sc)
        {
            // The range is checked on the unrounded value. For example, 100.4 passes and is shown
            // as 1:100, while 0.6 fails even though it would round to 1.
            if (sc is < 1 or > 24000) throw new ArgumentException("`scara` = N din 1:N (1-24000)");
            sch.Add($"scara 1:{(int)Math.Round(sc)}");
        }
        if (T(p, "nivel_detaliu") is { } nd)
        {
            // The key must be one of NiveluriDetaliu, and the text shows the mapped value.
            if (!NiveluriDetaliu.ContainsKey(nd)) throw new ArgumentException("`nivel_detaliu`: Coarse, Medium sau Fine");
            sch.Add($"nivelul de detaliu {NiveluriDetaliu[nd]}");
        }
        // One list of categories serves both hidden categories and category overrides.
        var toate = Setari.CategoriiVG(doc).ToList();
        // The presence of the key matters, not its contents. An empty list means every category
        // becomes visible.
        if (La(p, "categorii_ascunse"))
        {
            var cat = Texte(p, "categorii_ascunse");
            var lipsa = cat.Where(x => !toate.Any(c => string.Equals(c.Name, x, StringComparison.OrdinalIgnoreCase))).ToList();
            // Shows at most six names. With eight, six are listed and then an ellipsis.
            sch.Add(cat.Count > 0 ? $"{cat.Count} categorii ascunse ({string.Join(", ", cat.Take(6))}{(cat.Count > 6 ? "…" : "")}), restul vizibile"
                                  : "toate categoriile vizibile");
            // Unknown categories are only warned about, listing up to ten, and are not an error.
            if (lipsa.Count > 0)
                at.Add($"Categorii pe care proiectul nu le are (le-am sărit): {string.Join(", ", lipsa.Take(10))}.");
        }
        if (Obiecte(p, "filtre") is { Count: > 0 } filtre)
        {
            var numeFiltre = new List<string>();
            foreach (var f in filtre)
            {
                var nf = T(f, "nume") ?? throw new ArgumentException("fiecare filtru din șablon are `nume`");
                // A filter must already be in the document or be created earlier in the same list.
                if (FiltruDupaNume(doc, nf) is null && _filtreNoi?.Contains(nf) != true)
                    throw new ArgumentException($"nu există filtrul „{nf}”: fă-l întâi (setare filtre creeaza, mai sus în listă)");
                // The result is thrown away. The call only validates the override, and `propunere:
                // true` lets line patterns proposed earlier pass.
                if (Ob(f, "suprascriere") is { } so) Suprascriere(doc, so, propunere: true);
                // Only an explicit false marks the filter as hidden. A missing `vizibil` does not.
                numeFiltre.Add($"„{nf}”" + (JsonCititor.Bool(f, "vizibil") == false ? " (ascuns)" : ""));
            }
            sch.Add("filtrele " + string.Join(", ", numeFiltre));
        }
        if (Obiecte(p, "suprascrieri_categorii") is { Count: > 0 } supr)
        {
            var lipsa = new List<string>();
            foreach (var s in supr)
            {
                var nc = T(s, "categorie") ?? throw new ArgumentException("fiecare suprascriere are `categorie`");
                // An unknown category is recorded but its override is still validated on the next
                // line.
                if (!toate.Any(c => string.Equals(c.Name, nc, StringComparison.OrdinalIgnoreCase))) lipsa.Add(nc);
                Suprascriere(doc, Ob(s, "suprascriere") ?? [], propunere: true);
            }
            // The count leaves out unknown categories. For example, 5 overrides with 2 unknown
            // give "suprascrieri pe 3 categorii".
            sch.Add($"suprascrieri pe {supr.Count - lipsa.Count} categorii");
            if (lipsa.Count > 0)
                at.Add($"Suprascrieri pe categorii pe care proiectul nu le are (sărite): {string.Join(", ", lipsa.Take(10))}.");
        }
        if (T(p, "filtru_faza") is { } fa)
        {
            // Called here only for its lookup of the named phase filter. The returned element is
            // not used.
            FiltruFaza(doc, fa);
            sch.Add($"filtrul de fază „{fa}”");
        }
    }

    /// <summary>
    /// Makes the changes that DescrieSablonVedere has already checked. Most Revit failures are
    /// collected into Atentie instead of stopping the operation.
    /// </summary>
    static void AplicaSablonVedere(Document doc, Op o)
    {
        var p = o.P;
        // Nothing here rejects a missing name. The `!` below relies on the describe step having
        // done so.
        var nume = T(p, "nume") ?? T(p, "sablon");
        var creeaza = Act(o) == "creeaza";
        var sablon = creeaza
            ? CreeazaSablonVedere(doc, nume!, TipVedere(T(p, "pentru")))
            : SablonVedere(doc, nume);
        var avertizari = new List<string>();
        // Each setter is wrapped so a value Revit refuses becomes a warning instead of aborting
        // the rest.
        if (D(p, "scara") is { } sc) { try { sablon.Scale = (int)Math.Round(sc); } catch (Exception ex) { avertizari.Add($"scara ({ex.Message})"); } }
        // A detail level that is not a key of NiveluriDetaliu also lands in the catch as a
        // warning.
        if (T(p, "nivel_detaliu") is { } nd) { try { sablon.DetailLevel = NiveluriDetaliu[nd]; } catch (Exception ex) { avertizari.Add($"nivelul de detaliu ({ex.Message})"); } }
        var toate = Setari.CategoriiVG(doc).ToList();
        if (La(p, "categorii_ascunse"))
        {
            var ascunse = new HashSet<string>(Texte(p, "categorii_ascunse"), StringComparer.OrdinalIgnoreCase);
            // Every category that can be hidden is set: hidden when listed, shown otherwise. The
            // list therefore replaces the whole visibility state rather than adding to it.
            // Failures for a single category are ignored.
            foreach (var c in toate) try { if (sablon.CanCategoryBeHidden(c.Id)) sablon.SetCategoryHidden(c.Id, ascunse.Contains(c.Name)); } catch { }
        }
        var filtre = Obiecte(p, "filtre");
        // On create, filters already on the new template but not named in the list are removed. If
        // the `filtre` key is absent, they are kept.
        if (creeaza && filtre is not null)
        {
            // ToList takes a snapshot so that removing filters does not change the collection
            // being looped over.
            foreach (var id in sablon.GetFilters().ToList())
                if (!filtre.Any(f => string.Equals(T(f, "nume"), doc.GetElement(id)?.Name, StringComparison.OrdinalIgnoreCase)))
                    sablon.RemoveFilter(id);
        }
        foreach (var f in filtre ?? [])
        {
            // Unlike the describe step, a filter that is only proposed is not enough here; it must
            // exist by now.
            var filtru = FiltruDupaNume(doc, T(f, "nume"))
                         ?? throw new InvalidOperationException($"filtrul „{T(f, "nume")}” nu există");
            if (!sablon.IsFilterApplied(filtru.Id)) sablon.AddFilter(filtru.Id);
            if (JsonCititor.Bool(f, "vizibil") is { } vizibil) sablon.SetFilterVisibility(filtru.Id, vizibil);
            // A filter without `suprascriere` gets empty overrides, which clears any override it
            // had before.
            sablon.SetFilterOverrides(filtru.Id, Ob(f, "suprascriere") is { } so
                ? Suprascriere(doc, so, propunere: false)
                : new OverrideGraphicSettings());
        }
        // On create, when category overrides are given, all non-default overrides are cleared
        // first, so only the listed ones remain. On modify, listed categories are overwritten and
        // the others are left as they are.
        if (creeaza && La(p, "suprascrieri_categorii"))
        {
            foreach (var c in toate)
                try { if (!Setari.EImplicita(sablon.GetCategoryOverrides(c.Id))) sablon.SetCategoryOverrides(c.Id, new OverrideGraphicSettings()); }
                catch { }
        }
        foreach (var s in Obiecte(p, "suprascrieri_categorii") ?? [])
        {
            var c = toate.FirstOrDefault(x => string.Equals(x.Name, T(s, "categorie"), StringComparison.OrdinalIgnoreCase));
            if (c is null) continue; // sărite mai sus, într-un rezumat comun
            // A category without a `suprascriere` object gets an empty dictionary and so has its
            // overrides reset.
            try { sablon.SetCategoryOverrides(c.Id, Suprascriere(doc, Ob(s, "suprascriere") ?? [], propunere: false)); }
            catch (Exception ex) { avertizari.Add($"{c.Name} ({ex.Message})"); }
        }
        if (T(p, "filtru_faza") is { } fa)
        {
            // The phase filter is set through the template's parameter. A missing parameter, a
            // read-only one, or a Set that returns false is reported as a warning.
            var par = sablon.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
            if (par is null || par.IsReadOnly || !par.Set(FiltruFaza(doc, fa).Id)) avertizari.Add("filtrul de fază");
        }
        // Appends to any warning left by the describe step and lists at most eight items.
        if (avertizari.Count > 0) o.Atentie = Lipeste(o.Atentie, $"Revit n-a primit: {string.Join(", ", avertizari.Take(8))}.");
        o.Guid = sablon.UniqueId;
    }

    /// <summary>Se poate face o vedere temporară de tipul ăsta: proiectul are un tip
    /// de vedere al familiei lui și, la planuri, măcar un nivel.</summary>
    static bool PotFaceTemporar(Document doc, ViewType t)
    {
        // A type with no mapped family, such as an elevation, cannot get a temporary view. Plan
        // types also need at least one level, which CreeazaSablonVedere uses to place the plan.
        var fam = FamiliaVederii(t);
        if (fam is null) return false;
        var e = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Any(x => x.ViewFamily == fam);
        if (t is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan)
            e = e && new FilteredElementCollector(doc).OfClass(typeof(Level)).Any();
        return e;
    }

    /// <summary>Tipul vederii în familia lui de tipuri.</summary>
    static ViewFamily? FamiliaVederii(ViewType t) => t switch
    {
        ViewType.FloorPlan => Autodesk.Revit.DB.ViewFamily.FloorPlan,
        ViewType.CeilingPlan => Autodesk.Revit.DB.ViewFamily.CeilingPlan,
        ViewType.EngineeringPlan => Autodesk.Revit.DB.ViewFamily.StructuralPlan,
        ViewType.ThreeD => Autodesk.Revit.DB.ViewFamily.ThreeDimensional,
        ViewType.Section => Autodesk.Revit.DB.ViewFamily.Section,
        ViewType.DraftingView => Autodesk.Revit.DB.ViewFamily.Drafting,
        _ => null,
    };

    /// <summary>Șablonul se face dintr-o vedere a proiectului de tipul cerut; dacă
    /// nu merge, dintr-o vedere temporară (planurile pe cel mai de jos nivel),
    /// ștearsă după aceea.</summary>
    static View CreeazaSablonVedere(Document doc, string nume, ViewType tip)
    {
        // The template's source is either a project view, which is kept, or a temporary view,
        // which is deleted afterwards.
        View? sablon = null;
        View? vedereTemporara = null;
        // Tries each project view of the requested type and keeps the first template Revit
        // produces. A view that fails is skipped.
        foreach (var v in Vederi(doc).Where(v => v.ViewType == tip).ToList())
            try { sablon = v.CreateViewTemplate(); break; } catch { }
        if (sablon is null)
        {
            // For a type FamiliaVederii does not map, no family type matches, so this throws
            // before the switch is reached.
            var fam = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                          .FirstOrDefault(x => x.ViewFamily == FamiliaVederii(tip))
                      ?? throw new InvalidOperationException($"Revit n-are un tip de vedere {tip} din care să fac șablonul");
            switch (tip)
            {
                case ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan:
                    // Uses the lowest level by elevation. First needs at least one level, which
                    // PotFaceTemporar checks for plan types.
                    vedereTemporara = ViewPlan.Create(doc, fam.Id, new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                                  .OrderBy(l => l.Elevation).First().Id);
                    break;
                case ViewType.ThreeD:
                    vedereTemporara = View3D.CreateIsometric(doc, fam.Id);
                    break;
                case ViewType.DraftingView:
                    vedereTemporara = ViewDrafting.Create(doc, fam.Id);
                    break;
                case ViewType.Section:
                    var transf = Transform.Identity;
                    // X runs along world X, Y points up along world Z, and Z is minus world Y, so
                    // the axes stay right-handed (X × Y gives −Y).
                    transf.BasisX = XYZ.BasisX; transf.BasisY = XYZ.BasisZ; transf.BasisZ = -XYZ.BasisY;
                    // The section box is 20 internal units (feet) on each side, centred on the
                    // origin.
                    var cutie = new BoundingBoxXYZ { Transform = transf, Min = new XYZ(-10, -10, -10), Max = new XYZ(10, 10, 10) };
                    vedereTemporara = ViewSection.CreateSection(doc, fam.Id, cutie);
                    break;
                default: throw new InvalidOperationException($"proiectul n-are o vedere {tip} din care să fac șablonul");
            }
            sablon = vedereTemporara.CreateViewTemplate();
        }
        // The name is set after creation. Its uniqueness was checked by DescrieSablonVedere.
        sablon.Name = nume;
        // The temporary view is only a source and is deleted once the template exists. When the
        // template came from a project view, vedereTemporara stays null and that view is kept.
        if (vedereTemporara is not null) doc.Delete(vedereTemporara.Id);
        return sablon;
    }

    /// <summary>Grosimea ca număr întreg din 1..16; API cere int, nu acceptă
    /// decimale.</summary>
    static int Grosime(double g, string cheie) =>
        g is >= 1 and <= 16 ? (int)Math.Round(g) : throw new ArgumentException($"`{cheie}` = grosimea de linie Revit, 1-16");

    /// <summary>Tiparul Solid e cel built-in, nu-l caută printre tiparele din model.
    /// `propunere`: un tipar creat mai sus în listă trece, deși încă nu e în
    /// model.</summary>
    static ElementId IdTipar(Document doc, string nume, bool propunere) =>
        string.Equals(nume, "Solid", StringComparison.OrdinalIgnoreCase)
            ? LinePatternElement.GetSolidPatternId()
            : TiparLinie(doc, nume)?.Id ?? (propunere && (_tipareNoi?.Contains(nume) ?? false)
                ? ElementId.InvalidElementId
                : throw new ArgumentException($"nu există tiparul de linie „{nume}” (vezi secțiunea linii)"));

    /// <summary>
    /// Tries an exact match first and only then the broader lookup by name.
    /// </summary>
    static ElementId IdHasura(Document doc, string nume)
    {
        FillPatternElement? h = HasuraExacta(doc, nume) ?? HasuraDupaNume(doc, nume);
        return h!.Id;
    }

    /// <summary>Suprascrierea grafică descrisă de un obiect; `propunere` lasă să
    /// treacă tiparele create mai sus în listă.</summary>
    static OverrideGraphicSettings Suprascriere(Document doc, Dictionary<string, object?> s, bool propunere)
    {
        // Every key is optional and missing keys keep Revit's defaults, so an empty dictionary
        // gives empty overrides that reset the target.
        var os = new OverrideGraphicSettings();
        if (T(s, "culoare_linie") is { } cl) os.SetProjectionLineColor(CuloareHex(cl));
        // Grosime checks 1–16 before rounding, so 2.6 becomes 3 and 0.5 throws.
        if (D(s, "grosime_linie") is { } gl) os.SetProjectionLineWeight(Grosime(gl, "grosime_linie"));
        // In the describe step, a pattern proposed earlier in the list yields InvalidElementId
        // here. The result is discarded there anyway.
        if (T(s, "tipar_linie") is { } stl) os.SetProjectionLinePatternId(IdTipar(doc, stl, propunere));
        if (T(s, "culoare_linie_taietura") is { } ct) os.SetCutLineColor(CuloareHex(ct));
        if (D(s, "grosime_linie_taietura") is { } gt) os.SetCutLineWeight(Grosime(gt, "grosime_linie_taietura"));
        if (T(s, "tipar_linie_taietura") is { } stt) os.SetCutLinePatternId(IdTipar(doc, stt, propunere));
        if (T(s, "hasura_suprafata") is { } hs) os.SetSurfaceForegroundPatternId(IdHasura(doc, hs));
        if (T(s, "culoare_suprafata") is { } hsc) os.SetSurfaceForegroundPatternColor(CuloareHex(hsc));
        if (T(s, "hasura_taietura") is { } ht) os.SetCutForegroundPatternId(IdHasura(doc, ht));
        if (T(s, "culoare_taietura") is { } htc) os.SetCutForegroundPatternColor(CuloareHex(htc));
        if (JsonCititor.Bool(s, "semiton") is { } sm) os.SetHalftone(sm);
        if (D(s, "transparenta") is { } tr)
        {
            // The value is rounded half to even, so 37.5 becomes 38 and 12.5 becomes 12.
            if (tr is < 0 or > 100) throw new ArgumentException("`transparenta` 0-100");
            os.SetSurfaceTransparency((int)Math.Round(tr));
        }
        return os;
    }
}
