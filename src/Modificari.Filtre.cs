/*
 * Creates a spiral stair and handles operations on view filters, view templates, object styles and
 * line styles for a batch of operations. Each filter, template or style operation goes through two
 * passes. DescrieSablon checks the request and writes a readable description into the operation,
 * and AplicaSablon later changes the document. IncepeListaSablon resets the case-insensitive sets
 * of names created earlier in the batch, so the describe pass can accept a `modifica` on a filter
 * that does not exist in the document yet. Filter rules come from a `reguli` list: Regula builds
 * one rule per entry, then FiltruDinReguli joins them with AND or OR and has Revit check them
 * against the filter's categories.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    // ---- scara spirală ----------------------------------------------------------------------

    /// <summary>Scara spirală: o rampă elicoidală creată cu StairsRun.CreateSpiralRun, cu centrul,
    /// raza, unghiul de pornire și unghiul total date, în sensul cerut.</summary>
    static void ScaraSpirala(Document doc, List<Comenzi.Etaj> etaje, Op o, Preprocesor avertismente)
    {
        var p = o.P;
        // The stair spans from the level picked by Etaj to the one NivelulDeSus returns for it,
        // and both ids go to StairsEditScope.Start.
        var jos = Etaj(doc, etaje, p);
        var sus = NivelulDeSus(etaje, jos);
        var c = Punct(p["centru"], jos.Elevation);
        // Angles arrive in degrees and are turned into radians: the default 360 becomes 2π ≈
        // 6.283, and 90 becomes π/2 ≈ 1.571. Radius falls back to 1.2 and the start angle to 0
        // before conversion.
        double raza = Ft(D(p, "raza") ?? 1.2), unghi = (D(p, "unghi") ?? 360) * Math.PI / 180,
            delaNord = (D(p, "de_la") ?? 0) * Math.PI / 180;
        // Only `orar`, in any letter case, gives a clockwise run. Anything else, including a
        // missing `sens`, gives counterclockwise.
        bool orar = (T(p, "sens") ?? "trigonometric").ToLowerInvariant() == "orar";
        ElementId scaraId;
        // Revit creates stair runs only inside an open StairsEditScope. The run's transaction is
        // nested in the scope and must be committed before the scope itself commits.
        using (var scope = new StairsEditScope(doc, "Brivetro: scară elicoidală"))
        {
            scaraId = scope.Start(jos.Id, sus.Id);
            using (var tr = new Transaction(doc, "Brivetro: rampa elicoidală"))
            {
                // Warnings raised while creating the run go to the caller's preprocessor, while
                // the scope commit below gets a new Preprocesor instance.
                var optiuni = tr.GetFailureHandlingOptions();
                optiuni.SetFailuresPreprocessor(avertismente);
                tr.SetFailureHandlingOptions(optiuni);
                tr.Start();
                var rampa = StairsRun.CreateSpiralRun(doc, scaraId, c, raza, delaNord, unghi, orar,
                    StairsRunJustification.Center);
                // lățimea rampei, dacă e dată
                if (D(p, "latime") is { } w)
                    rampa.ActualRunWidth = Ft(w);
                tr.Commit();
            }
            scope.Commit(new Preprocesor());
        }
        // The Guid stays null if the stair element cannot be found after the scope commits.
        o.Guid = doc.GetElement(scaraId)?.UniqueId;
        if (doc.GetElement(scaraId) is Autodesk.Revit.DB.Architecture.Stairs scara)
            o.Atentie = $"Contratreapta {Nr(Comenzi.M(scara.ActualRiserHeight) * 100)} cm, "
                      + $"{scara.ActualRisersNumber} contratrepte.";
    }

    // ---- șablonare filtre de vedere / șabloane de vedere ------------------------------------

    // numele create mai sus în același lot, ca descrierea operațiilor următoare să le vadă
    static void IncepeListaSablon()
    {
        // The sets ignore letter case, so "Pereti" and "pereti" count as one name. If this is not
        // called, the sets stay null and every `?.Contains(...) == true` check is false.
        _filtreNoi = new(StringComparer.OrdinalIgnoreCase);
        _sabloaneVedereNoi = new(StringComparer.OrdinalIgnoreCase);
        _tipareNoi = new(StringComparer.OrdinalIgnoreCase);
        _subcategoriiNoi = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// `vederi_model` with action `aplica` is not claimed here, so both dispatchers below return
    /// false for it.
    /// </summary>
    static bool ESablon(Op o) => Sec(o) switch
    {
        "filtre" or "stiluri_obiecte" or "stiluri_linie" => true,
        "vederi_model" => Act(o) != "aplica",
        _ => false,
    };

    /// <summary>Descrierea operațiilor pe filtre de vedere, șabloane de vedere și stiluri, câte o
    /// funcție per secțiune; false dacă operația nu e de acest fel.</summary>
    static bool DescrieSablon(Document doc, Op o)
    {
        // Returning false leaves the operation untouched.
        if (!ESablon(o)) return false;
        switch (Sec(o))
        {
            case "filtre":           DescrieFiltru(doc, o); break;
            case "vederi_model":     DescrieSablonVedere(doc, o); break;
            case "stiluri_obiecte":  DescrieStilObiect(doc, o); break;
            case "stiluri_linie":    DescrieStilLinie(doc, o); break;
        }
        return true;
    }

    static bool AplicaSablon(Document doc, Op o)
    {
        if (!ESablon(o)) return false;
        switch (Sec(o))
        {
            // Uses the same section names as the describe switch, so every operation that was
            // described also has an apply function.
            case "filtre":          AplicaFiltru(doc, o); break;
            case "vederi_model":    AplicaSablonVedere(doc, o); break;
            case "stiluri_obiecte": AplicaStilObiect(doc, o); break;
            case "stiluri_linie":   AplicaStilLinie(doc, o); break;
        }
        return true;
    }

    // ---- helperi comuni --------------------------------------------------------------------

    static List<Dictionary<string, object?>>? Obiecte(Dictionary<string, object?> p, string k)
        => p.TryGetValue(k, out var v) && v is List<object?> l
            ? l.OfType<Dictionary<string, object?>>().ToList() : null;

    /// <summary>
    /// A key that is present but holds null counts as absent.
    /// </summary>
    static bool La(Dictionary<string, object?> p, string k) => p.ContainsKey(k) && p[k] is not null;

    /// <summary>
    /// Returns the first view filter whose name matches without regard to case, or null if none
    /// matches.
    /// </summary>
    static ParameterFilterElement? FiltruDupaNume(Document doc, string nume) =>
        new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
            .FirstOrDefault(f => string.Equals(f.Name, nume, StringComparison.OrdinalIgnoreCase));

    // ---- filtru de vedere -------------------------------------------------------------------

    static void DescrieFiltru(Document doc, Op o)
    {
        var p = o.P;
        var act = Act(o);
        // `nume` is required for every action, including `sterge`.
        var nume = T(p, "nume") ?? throw new ArgumentException("dă `nume` (filtrul de vedere)");
        var exist = FiltruDupaNume(doc, nume);
        if (act == "creeaza")
        {
            // Checks both the document and the names created earlier in this batch, so two
            // `creeaza` calls with one name fail while describing.
            if (exist is not null || _filtreNoi?.Contains(nume) == true)
                throw new ArgumentException($"filtrul „{nume}” există deja: folosește `modifica`");
            // The collector above sees only parameter filters, while IsNameUnique also catches a
            // selection filter with that name.
            if (!FilterElement.IsNameUnique(doc, nume))
                throw new ArgumentException($"există deja un filtru (de selecție) „{nume}”");
            var cat = CategoriiFiltru(doc, p, true);
            // The built ElementFilter is discarded and only the text is kept. Building it here
            // rejects bad rules during the describe pass.
            var (_, desc) = FiltruDinReguli(doc, p, cat, true);
            // An empty rule description means no rules, so the filter takes every element of its
            // categories.
            o.Descriere = $"Filtru de vedere nou „{nume}” pe {NumeCategorii(doc, cat)}" + (desc.Length > 0 ? "; " + desc : ", fără reguli (prinde toate elementele categoriilor)");
            _filtreNoi?.Add(nume);
            return;
        }
        if (exist is null)
        {
            // A filter made earlier in the batch is not in the document yet, so only `modifica`
            // can be described for it. `sterge` on such a name throws.
            if (_filtreNoi?.Contains(nume) == true && act == "modifica")
            { o.Descriere = $"Filtrul „{nume}” (făcut mai sus): " + (La(p, "reguli") ? "regulile date" : "categoriile date"); return; }
            throw new ArgumentException($"nu există filtrul „{nume}” (vezi archa_revit_setari, secțiunea suprascrieri)");
        }
        o.Guid = exist.UniqueId;
        if (act == "sterge")
        { o.Descriere = $"ȘTERG filtrul de vedere „{exist.Name}”: iese din toate vederile și șabloanele care îl folosesc"; return; }
        if (!La(p, "categorii") && !La(p, "reguli")) throw new ArgumentException("dă `categorii` și/sau `reguli`");
        // Without `categorii`, the rules are checked against the filter's current categories.
        var cat2 = La(p, "categorii") ? CategoriiFiltru(doc, p, true) : exist.GetCategories().ToList();
        var parti = new List<string>();
        if (La(p, "categorii")) parti.Add($"categoriile devin {NumeCategorii(doc, cat2)}");
        if (La(p, "reguli")) { var (_, d) = FiltruDinReguli(doc, p, cat2, true); parti.Add(d.Length > 0 ? d : "fără reguli"); }
        o.Descriere = $"Filtrul „{exist.Name}”: " + string.Join("; ", parti);
    }

    static void AplicaFiltru(Document doc, Op o)
    {
        var p = o.P;
        var act = Act(o);
        // `nume` is not checked here, and the code relies on DescrieFiltru having rejected a
        // missing one.
        var nume = T(p, "nume");
        if (act == "creeaza")
        {
            var cat = CategoriiFiltru(doc, p, true);
            var (f, _) = FiltruDinReguli(doc, p, cat, false);
            // With no rules, the overload without a filter is used, so the filter matches every
            // element of the categories.
            var nou = f is null ? ParameterFilterElement.Create(doc, nume!, cat)
                                : ParameterFilterElement.Create(doc, nume!, cat, f);
            o.Guid = nou.UniqueId;
            return;
        }
        // The name is looked up again when applying, and the code throws if the filter vanished
        // since the describe pass.
        var exist = FiltruDupaNume(doc, nume!) ?? throw new InvalidOperationException($"filtrul „{nume}” nu mai există");
        if (act == "sterge") { doc.Delete(exist.Id); return; }
        var cat2 = La(p, "categorii") ? CategoriiFiltru(doc, p, true) : exist.GetCategories().ToList();
        // Categories are changed before the rules, because the new element filter must be valid
        // for the categories the filter has at that moment.
        if (La(p, "categorii")) exist.SetCategories(cat2);
        if (La(p, "reguli"))
        {
            var (f, _) = FiltruDinReguli(doc, p, cat2, false);
            // An empty or missing rule list inside a present `reguli` key clears the existing
            // rules.
            if (f is null) exist.ClearRules(); else exist.SetElementFilter(f);
        }
        o.Guid = exist.UniqueId;
    }

    // categoriile care admit filtre de vedere, după nume aproximativ
    static List<ElementId> CategoriiFiltru(Document doc, Dictionary<string, object?> p, bool obligatoriu)
    {
        var cerute = Texte(p, "categorii");
        // With no names given, the method throws if `obligatoriu` is true and otherwise returns an
        // empty list. Every call shown passes true.
        if (cerute.Count == 0)
        {
            if (obligatoriu) throw new ArgumentException("dă `categorii` (numele din Revit: Walls, Doors...)");
            return new();
        }
        // Only categories Revit allows in parameter filters are candidates, and ids with no
        // Category object are dropped.
        var toate = ParameterFilterUtilities.GetAllFilterableCategories().Select(id => Category.GetCategory(doc, id)).Where(c => c is not null).ToList()!;
        var ids = new List<ElementId>();
        var neg = new List<string>();
        foreach (var cat in cerute)
        {
            // One requested name can match several categories through Potriveste, and all of them
            // are added.
            var gas = toate.Where(c => Potriveste(c!.Name, cat)).ToList();
            if (gas.Count == 0) { neg.Add(cat); continue; }
            ids.AddRange(gas.Select(c => c!.Id));
        }
        // All unmatched names are gathered and reported in one error instead of stopping at the
        // first.
        if (neg.Count > 0) throw new ArgumentException("categorii care nu se pot filtra sau nu există: " + string.Join(", ", neg));
        // Distinct removes repeats when two requested names match the same category.
        return ids.Distinct().ToList();
    }

    /// <summary>
    /// At most 10 names are listed. For example, with 13 categories, ten names are shown followed
    /// by "și încă 3".
    /// </summary>
    static string NumeCategorii(Document doc, ICollection<ElementId> cat) =>
        (cat.Count == 1 ? "categoria " : "categoriile ") + string.Join(", ", cat.Take(10).Select(id => Category.GetCategory(doc, id)?.Name ?? "?"))
        + (cat.Count > 10 ? $" și încă {cat.Count - 10}" : "");

    /// <summary>Construiește ElementFilter dintr-o listă `reguli` {parametru, conditie, valoare, fel}
    /// și `logica` (si/sau): filtre de bază pe un parametru (BuiltInParameter prin `bip` sau nume
    /// Revit prin `parametru`). Valorile: text (fel text), număr (real/intreg — în unitățile
    /// interne, ca la citire), `fel` = element pentru referințe (nivel, material, tip...).</summary>
    static (ElementFilter? F, string Desc) FiltruDinReguli(Document doc, Dictionary<string, object?> p,
        ICollection<ElementId> cat, bool propunere)
    {
        var reguli = Obiecte(p, "reguli") ?? new List<Dictionary<string, object?>>();
        // Obiecte returns null for a non-list value, so this check turns a wrongly shaped `reguli`
        // into an error instead of "no rules".
        if (La(p, "reguli") && p["reguli"] is not List<object?>) throw new ArgumentException("`reguli` = [{\"parametru\", \"conditie\", \"valoare\"}, ...]");
        // No rules gives (null, ""), which callers read as "no element filter".
        if (reguli.Count == 0) return (null, "");
        var logica = (T(p, "logica") ?? "si").ToLowerInvariant();
        if (logica is not ("si" or "sau")) throw new ArgumentException("`logica`: si sau sau");
        var fr = new List<FilterRule>(); var desc = new List<string>();
        foreach (var r in reguli)
        {
            var (rule, d) = Regula(doc, r, cat);
            fr.Add(rule); desc.Add(d);
        }
        // With `si`, one ElementParameterFilter holds every rule, and all must pass. With `sau`,
        // each rule gets its own ElementParameterFilter inside a LogicalOrFilter, and any one
        // passing is enough.
        ElementFilter? f = logica == "si"
            ? new ElementParameterFilter(fr)
            : new LogicalOrFilter(fr.Select(x => (ElementFilter)new ElementParameterFilter(x)).ToList());
        // Revit decides whether the filter fits the categories, and a parameter missing from any
        // chosen category makes it fail.
        if (!ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(doc, new HashSet<ElementId>(cat), f))
            throw new ArgumentException("regulile nu merg pe categoriile alese: fiecare parametru trebuie să existe pe TOATE categoriile filtrului");
        return (f, "reguli: " + string.Join(logica == "si" ? " și " : " sau ", desc));
    }

    static (FilterRule, string) Regula(Document doc, Dictionary<string, object?> r, ICollection<ElementId> cat)
    {
        var opN = (T(r, "conditie") ?? "").ToLowerInvariant();
        if (!Conditii.ContainsKey(opN)) throw new ArgumentException("`conditie`: " + string.Join(", ", Conditii.Keys));
        var pid = ParametruFiltru(doc, r, cat);
        // The shown name prefers what Setari.NumeParametru returns and falls back to the
        // `parametru` text.
        var nume = Setari.NumeParametru(doc, pid).Item1 ?? T(r, "parametru");
        // Has-value and has-no-value rules ignore `valoare` and `fel`.
        if (opN == "are_valoare") return (ParameterFilterRuleFactory.CreateHasValueParameterRule(pid), nume + " are valoare");
        if (opN == "nu_are_valoare") return (ParameterFilterRuleFactory.CreateHasNoValueParameterRule(pid), nume + " n-are valoare");
        r.TryGetValue("valoare", out var val);
        // Without `fel`, a string value means text and anything else means real. A non-number
        // value is then rejected at the `double` check.
        var fel = (T(r, "fel") ?? (val is string ? "text" : "real")).ToLowerInvariant();
        var coda = nume + " " + Conditii[opN] + " ";
        switch (fel)
        {
            case "text":
                // A non-string value is formatted with the invariant culture, so 2.5 gives "2.5",
                // and a missing value gives "".
                var s = val as string ?? Convert.ToString(val, CultureInfo.InvariantCulture) ?? "";
                // Any condition not named in the arms, such as `mai_mic_egal`, falls to
                // less-or-equal.
                FilterRule rt = opN switch
                {
                    "egal" => ParameterFilterRuleFactory.CreateEqualsRule(pid, s),
                    "diferit" => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, s),
                    "contine" => ParameterFilterRuleFactory.CreateContainsRule(pid, s),
                    "nu_contine" => ParameterFilterRuleFactory.CreateNotContainsRule(pid, s),
                    "incepe_cu" => ParameterFilterRuleFactory.CreateBeginsWithRule(pid, s),
                    "nu_incepe_cu" => ParameterFilterRuleFactory.CreateNotBeginsWithRule(pid, s),
                    "se_termina_cu" => ParameterFilterRuleFactory.CreateEndsWithRule(pid, s),
                    "nu_se_termina_cu" => ParameterFilterRuleFactory.CreateNotEndsWithRule(pid, s),
                    "mai_mare" => ParameterFilterRuleFactory.CreateGreaterRule(pid, s),
                    "mai_mare_egal" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, s),
                    "mai_mic" => ParameterFilterRuleFactory.CreateLessRule(pid, s),
                    _ => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, s),
                };
                return (rt, coda + "„" + s + "”");
            case "real": case "intreg":
                // Numbers are accepted only as `double`, so an integer has to arrive as a double
                // too.
                if (val is not double dv) throw new ArgumentException($"regula pe „{nume}”: `valoare` e un număr (în unitățile interne Revit, ca la citire)");
                if (opN.Contains("contine") || opN.Contains("incepe") || opN.Contains("termina")) throw new ArgumentException($"„{Conditii[opN]}” merge doar pe text");
                if (fel == "intreg")
                {
                    // Math.Round uses banker's rounding by default: 2.5 becomes 2, 3.5 becomes 4,
                    // and 2.6 becomes 3.
                    var i = (int)Math.Round(dv);
                    return (opN switch
                    {
                        "egal" => ParameterFilterRuleFactory.CreateEqualsRule(pid, i),
                        "diferit" => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, i),
                        "mai_mare" => ParameterFilterRuleFactory.CreateGreaterRule(pid, i),
                        "mai_mare_egal" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, i),
                        "mai_mic" => ParameterFilterRuleFactory.CreateLessRule(pid, i),
                        _ => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, i),
                    }, coda + i);
                }
                // The default tolerance is 1e-6 in internal units, so `egal` 3.0 also matches
                // 3.0000005.
                var eps = D(r, "toleranta") ?? 1e-6;
                return (opN switch
                {
                    "egal" => ParameterFilterRuleFactory.CreateEqualsRule(pid, dv, eps),
                    "diferit" => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, dv, eps),
                    "mai_mare" => ParameterFilterRuleFactory.CreateGreaterRule(pid, dv, eps),
                    "mai_mare_egal" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, dv, eps),
                    "mai_mic" => ParameterFilterRuleFactory.CreateLessRule(pid, dv, eps),
                    _ => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, dv, eps),
                }, coda + Nr(dv));
            case "element":
                if (val is not string sid) throw new ArgumentException($"regula pe „{nume}”: `valoare` = numele elementului (nivel, material, tip, fază)");
                var eid = ElementDupaNume(doc, sid);
                // Text-only conditions reach the default arm and are rejected for element
                // references.
                FilterRule rf = opN switch
                {
                    "egal" => ParameterFilterRuleFactory.CreateEqualsRule(pid, eid),
                    "diferit" => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, eid),
                    "mai_mare" => ParameterFilterRuleFactory.CreateGreaterRule(pid, eid),
                    "mai_mare_egal" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, eid),
                    "mai_mic" => ParameterFilterRuleFactory.CreateLessRule(pid, eid),
                    "mai_mic_egal" => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, eid),
                    _ => throw new ArgumentException($"„{Conditii[opN]}” nu merge pe un element"),
                };
                return (rf, coda + "„" + sid + "”");
            default:
                throw new ArgumentException("`fel`: text, real, intreg sau element");
        }
    }

    /// <summary>Parametrul de filtru: `bip` — BuiltInParameter exact — sau `parametru` — numele din
    /// Revit (Level, Mark, Width...). Caută întâi între parametrele filtrabile comune categoriilor,
    /// apoi între parametrii proiectului.</summary>
    static ElementId ParametruFiltru(Document doc, Dictionary<string, object?> r, ICollection<ElementId> cat)
    {
        if (T(r, "bip") is { } b)
        {
            // The enum name must match exactly in letter case. The value -1 is
            // BuiltInParameter.INVALID, which is refused even though it parses.
            if (Enum.TryParse(b, out BuiltInParameter bip) && (long)bip != -1) return new ElementId(bip);
            throw new ArgumentException($"`bip` „{b}” nu e un parametru Revit");
        }
        var nume = T(r, "parametru") ?? throw new ArgumentException("fiecare regulă are `parametru` (numele din Revit) sau `bip`");
        // Parameters common to all the filter's categories are searched first, and the first name
        // match wins.
        if (cat.Count > 0)
        {
            foreach (var id in ParameterFilterUtilities.GetFilterableParametersInCommon(doc, cat))
                if (string.Equals(Setari.NumeParametru(doc, id).Item1, nume, StringComparison.OrdinalIgnoreCase)) return id;
        }
        // The fallback looks at project parameter elements, comparing their definition name when
        // there is one and the element name otherwise.
        var h = new FilteredElementCollector(doc).OfClass(typeof(ParameterElement)).Cast<ParameterElement>()
            .FirstOrDefault(x => string.Equals(x.GetDefinition()?.Name ?? x.Name, nume, StringComparison.OrdinalIgnoreCase))?.Id;
        return h ?? throw new ArgumentException($"nu găsesc parametrul „{nume}” pe categoriile filtrului");
    }
}
