/*
 * Applies one settings operation to an open Revit project, choosing the work by the section string
 * Sec(o). The sections cover units, project information, site location, area and volume settings,
 * default types, materials, compound types, line and fill patterns, category visibility, view
 * templates, phases, project parameters, family loading and attribute import. Attribute import
 * needs a source document prepared beforehand: PregatesteSetare finds or opens it and stores it
 * per operation, AplicaSetare reads it, and InchideSurse closes what was opened and resets the two
 * shared fields. SalveazaSablon saves the current document as an .rte file at a path built by
 * CaleSablon. Soft problems are appended to o.Atentie through Lipeste, while missing names and
 * rejected values throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    /// <summary>
    /// Does work only for "import_atribute" operations. It reuses a document already open under the
    /// same full path; otherwise it opens the file and records it in _deschiseDeMine so
    /// InchideSurse can close it later. The lazy `??=` lets several operations share the two fields
    /// between calls. The family check comes after opening, so a rejected family file is still in
    /// _deschiseDeMine and gets closed by InchideSurse.
    /// </summary>
    private static void PregatesteSetare(Document doc, Op o)
    {
        if (Sec(o) != "import_atribute")
        {
            return;
        }
        _surse ??= new Dictionary<Op, Document>();
        _deschiseDeMine ??= new List<Document>();
        string cale = T(o.P, "sursa")!;
        if (!DocumentDeschis(doc, cale, out Document sursa))
        {
            sursa = doc.Application.OpenDocumentFile(cale)
                ?? throw new InvalidOperationException("Revit n-a deschis „" + cale + "”");
            // Documents opened here are the ones added to the list, so a document the user already
            // had open is not closed by InchideSurse.
            _deschiseDeMine.Add(sursa);
        }
        if (sursa.IsFamilyDocument)
        {
            throw new InvalidOperationException(
                "„" + Path.GetFileName(cale) + "” e o familie, nu un proiect sau un șablon");
        }
        // Keyed by the operation itself; the import_atribute case in AplicaSetare reads it back
        // with _surse![o].
        _surse[o] = sursa;
    }

    /// <summary>
    /// Closes every document in _deschiseDeMine without saving. A failed close is logged and the
    /// loop moves on to the next one. Both fields are then set to null, so the next
    /// PregatesteSetare call starts with fresh collections; with a null list nothing is closed.
    /// </summary>
    private static void InchideSurse()
    {
        foreach (var sursa in _deschiseDeMine ?? new List<Document>())
        {
            try
            {
                sursa.Close(false);  // fara salvare: nu s-a schimbat nimic in ea
            }
            catch (Exception e)
            {
                Jurnal.Scrie("setare: nu s-a inchis sursa: " + e.Message);
            }
        }
        _deschiseDeMine = null;
        _surse = null;
    }

    /// <summary>
    /// Both sides go through Path.GetFullPath and are compared ignoring case, so "C:\a\..\B.rvt"
    /// matches "c:\b.rvt". Documents with an empty PathName, such as unsaved ones, are skipped.
    /// Returns false when nothing matches.
    /// </summary>
    private static bool DocumentDeschis(Document doc, string cale, out Document gasit)
    {
        gasit = doc.Application.Documents.Cast<Document>().FirstOrDefault(
            d => !string.IsNullOrEmpty(d.PathName)
                && string.Equals(Path.GetFullPath(d.PathName), Path.GetFullPath(cale),
                    StringComparison.OrdinalIgnoreCase))!;
        return gasit != null;
    }

    /// <summary>
    /// CaleSablon and CreateDirectory sit outside the try, so a bad name or folder throws, while a
    /// failure in SaveAs becomes a warning and the earlier changes stand. The existing file is
    /// overwritten only when "suprascrie" is exactly true, and one backup is kept.
    /// </summary>
    private static void SalveazaSablon(Document doc, Op o)
    {
        string cale = CaleSablon(o.P);
        Directory.CreateDirectory(Path.GetDirectoryName(cale)!);
        try
        {
            doc.SaveAs(cale, new SaveAsOptions
            {
                OverwriteExistingFile = JsonCititor.Bool(o.P, "suprascrie") == true, MaximumBackups = 1,
            });
            o.Atentie = Lipeste(o.Atentie, "Am salvat „" + cale + "”; fișierul deschis acum E șablonul.");
        }
        catch (Exception e)
        {
            o.Atentie = Lipeste(o.Atentie,
                "Șablonul NU s-a salvat (" + e.Message + "); restul s-a făcut."
                + " Salvează-l din Revit: File > Save As > Template.");
        }
    }

    /// <summary>
    /// "nume" is required and is rejected if it contains invalid file-name characters. The folder
    /// defaults to MyDocuments\Brivetro\Sabloane. ".rte" is appended unless it is already present
    /// in any case: "Birou" becomes "…\Sabloane\Birou.rte", while "Birou.RTE" is kept as given.
    /// </summary>
    private static string CaleSablon(Dictionary<string, object?> p)
    {
        string nume = T(p, "nume") ?? throw new ArgumentException("dă `nume` (fără extensie)");
        if (nume.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("`nume` are caractere care nu merg într-un nume de fișier");
        }
        string dosar = T(p, "unde") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Brivetro", "Sabloane");
        return Path.Combine(dosar, nume.EndsWith(".rte", StringComparison.OrdinalIgnoreCase) ? nume : nume + ".rte");
    }

    /// O operație de setare: citește ce câmpuri vin, aplică pe document.
    /// `Ob` caută pe locația cerută (valori/lucru etc.).
    private static void AplicaSetare(Document doc, List<Comenzi.Etaj> etaje, Op o)
    {
        // When AplicaSablon reports the operation as handled, none of the sections below run.
        if (AplicaSablon(doc, o))
        {
            return;
        }
        var p = o.P;
        // The action string chooses between create, copy, delete and edit in the material,
        // composite, line, hatch, renovation and property sections.
        string mod = Act(o);
        switch (Sec(o))
        {
            case "unitati":
                // Unit fields are read from a nested "lucru" object when one exists, otherwise
                // straight from p.
                var la = Ob(p, "lucru") ?? p;
                Units unit = doc.GetUnits();
                List<string> sarite = new();
                // The requested unit name is lower-cased and looked up in harta, so an unknown
                // name throws KeyNotFoundException. Decimals come from "zecimale_<key>", and for
                // "lungime" also from a plain "zecimale". A key with neither value is skipped and
                // keeps its current format.
                foreach (var (cheie, harta) in UnitatiSetari)
                {
                    string cer = (T(la, cheie) ?? "").ToLowerInvariant();
                    int? zec = JsonCititor.Intreg(la, "zecimale_" + cheie)
                        ?? (cheie == "lungime" ? JsonCititor.Intreg(la, "zecimale") : null);
                    if (cer.Length == 0 && zec == null)
                    {
                        continue;
                    }
                    ForgeTypeId spec = SpecUnitate[cheie];
                    FormatOptions fo = unit.GetFormatOptions(spec);
                    // Only the unit and, below, the accuracy go into the new FormatOptions; the
                    // other settings of the current fo are not copied over.
                    var optiuni = new FormatOptions(cer.Length > 0 ? harta[cer] : fo.GetUnitTypeId());
                    if (zec != null)
                    {
                        // Accuracy is 10 to the power of minus the decimal count, so 2 gives 0.01
                        // and 0 gives 1. A value Revit rejects for that unit is listed in sarite,
                        // and the options are set without it.
                        double acc = Math.Pow(10, -zec.Value);
                        if (optiuni.IsValidAccuracy(acc))
                        {
                            optiuni.Accuracy = acc;
                        }
                        else
                        {
                            sarite.Add(cheie);
                        }
                    }
                    unit.SetFormatOptions(spec, optiuni);
                }
                // The units are written back once, after every key has been processed.
                doc.SetUnits(unit);
                if (sarite.Count > 0)
                {
                    o.Atentie = Lipeste(o.Atentie,
                        "Revit n-a acceptat zecimalele cerute la: " + string.Join(", ", sarite)
                        + " (am lăsat precizia implicită).");
                }
                break;
            case "info_proiect":
                var pi = doc.ProjectInformation;
                // Entries of "campuri_noi" that are not objects are dropped; a missing key gives
                // an empty list.
                List<Dictionary<string, object?>> campuri = p.TryGetValue("campuri_noi", out var cn)
                    ? (cn as List<object?>)?.OfType<Dictionary<string, object?>>().ToList() ?? new()
                    : new();
                if (campuri.Count > 0)
                {
                    // Each new field becomes a text parameter bound to the Project Information
                    // category, placed in the Identity Data group.
                    var categ = new CategorySet();
                    categ.Insert(Category.GetCategory(doc, BuiltInCategory.OST_ProjectInformation));
                    foreach (var c in campuri)
                    {
                        CreeazaParametru(doc, T(c, "eticheta"), SpecTypeId.String.Text, T(c, "descriere"),
                            categ, true, GroupTypeId.IdentityData);
                    }
                }
                // The new fields' "valoare" entries (empty text when absent) are added to
                // "valori", so freshly created fields are filled in the same pass.
                var valori = Ob(p, "valori")?.ToList() ?? new List<KeyValuePair<string, object?>>();
                valori.AddRange(campuri.Select(c =>
                    new KeyValuePair<string, object?>(T(c, "eticheta")!, T(c, "valoare") ?? "")));
                foreach (var kv in valori)
                {
                    Parameter prm = ParamProiect(pi, kv.Key)
                        ?? throw new InvalidOperationException(
                            "câmpul „" + kv.Key + "” n-a apărut în Project Information");
                    // Invariant culture keeps 2.5 as "2.5" rather than "2,5". Text parameters take
                    // the string directly, and other storage types parse it through
                    // SetValueString. A false result from either throws.
                    string txt = Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    bool ok = prm.StorageType == StorageType.String ? prm.Set(txt) : prm.SetValueString(txt);
                    if (!ok)
                    {
                        throw new InvalidOperationException(
                            "Revit n-a primit valoarea „" + txt + "” în „" + prm.Definition.Name + "”");
                    }
                }
                break;
            case "locatie":
                SiteLocation site = doc.SiteLocation;
                if (D(p, "latitudine") is double la2)
                {
                    // Revit keeps latitude and longitude in radians, so the input is scaled by π / 180.
                    site.Latitude = la2 * Math.PI / 180;
                }
                if (D(p, "longitudine") is double lo)
                {
                    site.Longitude = lo * Math.PI / 180;
                }
                // Each location value is applied only when present. The time zone arrives in
                // minutes, so 120 becomes 2.0 hours.
                if (D(p, "fus_orar_minute") is double fo2)
                {
                    site.TimeZone = fo2 / 60.0;
                }
                if (T(p, "oras") is { } oras)
                {
                    site.PlaceName = oras;
                }
                // The project position is rewritten only when altitude or north angle is given.
                // East/west and north/south are kept from the current position at the origin, and
                // a missing altitude or angle keeps the current value. North in degrees becomes
                // radians, so 90 becomes π/2; altitude passes through Ft.
                if (D(p, "altitudine_m") is not null || D(p, "nord_grade") is not null)
                {
                    ProjectLocation loc = doc.ActiveProjectLocation;
                    ProjectPosition poz = loc.GetProjectPosition(XYZ.Zero);
                    XYZ colt = XYZ.Zero;
                    double est = poz.EastWest, nord = poz.NorthSouth;
                    double altit = D(p, "altitudine_m") is double a ? Ft(a) : poz.Elevation;
                    double unghi = D(p, "nord_grade") is double g ? g * Math.PI / 180 : poz.Angle;
                    loc.SetProjectPosition(colt, new ProjectPosition(est, nord, altit, unghi));
                }
                break;
            case "calcul_zone":
                AreaVolumeSettings aset = AreaVolumeSettings.GetAreaVolumeSettings(doc);
                // The volume flag changes only when "calcul_volume" is present.
                if (JsonCititor.Bool(p, "calcul_volume") is { } cv)
                {
                    aset.ComputeVolumes = cv;
                }
                if ((T(p, "contur_camere") ?? "").ToLowerInvariant() is { Length: > 0 } cc)
                {
                    // The boundary location is set for rooms. An unknown value throws from
                    // ConturCamere.
                    aset.SetSpatialElementBoundaryLocation(ConturCamere[cc], SpatialElementType.Room);
                }
                break;
            case "implicite":
                string un = (T(p, "unealta") ?? "").ToLowerInvariant();
                string? comp = T(p, "nume_tip") ?? T(p, "compozit");
                string? aviz = null;
                // A given type name chooses by name. Otherwise "perete" picks a wall by thickness,
                // and any other tool picks a floor type by thickness, starting from the current
                // default floor type. In those thickness branches "grosime" must be present.
                ElementType tipImplicit = comp != null ? TipImplicit(doc, un, comp)
                    : un == "perete" ? TipPereteExact(doc, D(p, "grosime")!.Value, out aviz)
                    : (ElementType)doc.GetElement(
                        TipPlacaDupaGrosime(doc, D(p, "grosime")!.Value,
                            doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType), out aviz));
                // Doors and windows set the per-category default family type. Other tools go
                // through GrupeImplicite, so an unlisted tool throws KeyNotFoundException.
                if (un is "usa" or "fereastra")
                {
                    doc.SetDefaultFamilyTypeId(new ElementId(
                        un == "usa" ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows), tipImplicit.Id);
                }
                else
                {
                    doc.SetDefaultElementTypeId(GrupeImplicite[un], tipImplicit.Id);
                }
                o.Guid = tipImplicit.UniqueId;
                // aviz stays null in the by-name branch, so no warning is added there.
                o.Atentie = Lipeste(o.Atentie, aviz);
                break;
            case "materiale":
                string nume = T(p, "nume")!;
                // "creeaza" duplicates the material named in "din", or creates a blank one. Other
                // modes find an existing material by name ignoring case, and First throws when
                // none matches. "sterge" deletes it and returns before any property is edited.
                Material m = mod == "creeaza"
                    ? T(p, "din") is { } exemplu
                        ? MaterialDupaNume(doc, exemplu).Duplicate(nume)
                        : (Material)doc.GetElement(Material.Create(doc, nume))
                    : new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().First(x =>
                        string.Equals(x.Name, nume, StringComparison.OrdinalIgnoreCase));
                if (mod == "sterge")
                {
                    doc.Delete(m.Id);
                    return;
                }
                if (T(p, "nume_nou") is { } numeMaterialNou)
                {
                    m.Name = numeMaterialNou;
                }
                if (T(p, "culoare") is { } culoare)
                {
                    m.Color = CuloareHex(culoare);
                }
                if (D(p, "transparenta_procent") is { } tr)
                {
                    // Rounded, then clamped to 0–100: 42.6 gives 43, 130 gives 100, and -5 gives
                    // 0.
                    m.Transparency = (int)Math.Max(0, Math.Min(100, Math.Round(tr)));
                }
                if (T(p, "clasa") is { } clasa)
                {
                    m.MaterialClass = clasa;
                }
                if (T(p, "descriere") is { } desc)
                {
                    m.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.Set(desc);
                }
                if (T(p, "producator") is { } prod)
                {
                    m.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER)?.Set(prod);
                }
                // Surface and cut patterns are assigned only when HasuriMaterial returns a pattern
                // for them.
                var (hasSus, hasTaiat) = HasuriMaterial(doc, p);
                if (hasSus != null)
                {
                    m.SurfaceForegroundPatternId = hasSus.Id;
                }
                if (hasTaiat != null)
                {
                    m.CutForegroundPatternId = hasTaiat.Id;
                }
                // Termic runs when at least one of the three thermal values is given.
                if (D(p, "conductivitate_W_mK") is not null || D(p, "densitate_kg_m3") is not null
                        || D(p, "caldura_specifica_J_kgK") is not null)
                {
                    Termic(doc, m, p);
                }
                o.Guid = m.UniqueId;
                break;
            case "compozite":
                string numeTip = T(p, "nume")!;
                if (mod == "creeaza")
                {
                    // One type is created for each class from PentruCompozit. Ordering on
                    // IsFoundationSlab puts non-foundation floor types first (false sorts before
                    // true); the start type is duplicated under the new name and given a rebuilt
                    // structure. o.Guid keeps the first created type.
                    foreach (string pe in PentruCompozit(p, true))
                    {
                        var start = TipuriCompuse(doc, pe)
                            .OrderBy(x => x is FloorType ft && ft.IsFoundationSlab).FirstOrDefault()
                            ?? throw new InvalidOperationException("proiectul n-are niciun tip compus de " + pe + " de pornire");
                        var tip = (HostObjAttributes)start.Duplicate(numeTip);
                        tip.SetCompoundStructure(Structura(doc, p, pe, tip));
                        o.Guid ??= tip.UniqueId;
                    }
                    break;
                }
                // Edits and deletes apply to every matching type across the classes. The layers
                // are rebuilt only when the "straturi" key exists.
                var tipuri = CompoziteDupaNume(doc, numeTip, PentruCompozit(p, false));
                if (mod == "sterge")
                {
                    foreach (var tip in tipuri)
                    {
                        doc.Delete(tip.Id);
                    }
                    break;
                }
                foreach (var tip in tipuri)
                {
                    if (p.ContainsKey("straturi"))
                    {
                        tip.SetCompoundStructure(Structura(doc, p, Clasa(tip), tip));
                    }
                    if (T(p, "nume_nou") is { } numeNou)
                    {
                        tip.Name = numeNou;
                    }
                }
                break;
            case "linii":
                string numeTipar = T(p, "nume")!;
                if (mod == "creeaza")
                {
                    var tipar = new LinePattern(numeTipar);
                    tipar.SetSegments(Liniute(p));
                    o.Guid = LinePatternElement.Create(doc, tipar).UniqueId;
                    break;
                }
                LinePatternElement ep = TiparLinie(doc, numeTipar);
                if (mod == "sterge")
                {
                    doc.Delete(ep.Id);
                    break;
                }
                // The pattern is edited as a copy and stored back with SetLinePattern. The element
                // is then renamed separately when its name still differs from the requested one.
                // Segments are replaced only when Liniute(p) is non-null.
                var lp = ep.GetLinePattern();
                if (T(p, "nume_nou") is { } numeTiparNou)
                {
                    lp.Name = numeTiparNou;
                }
                if (Liniute(p) is { } noi)
                {
                    lp.SetSegments(noi);
                }
                ep.SetLinePattern(lp);
                if (T(p, "nume_nou") is { } numeTiparCerut && ep.Name != numeTiparCerut)
                {
                    ep.Name = numeTiparCerut;
                }
                break;
            case "hasuri":
                string numeHasura = T(p, "nume")!;
                string fel = (T(p, "fel") ?? "").ToLowerInvariant();
                // "copiaza" clones the pattern named in "din" under the new name. For the target,
                // "model" selects Model and any other non-empty value selects Drafting; empty
                // leaves it unchanged.
                if (mod == "copiaza")
                {
                    FillPattern copie = HasuraDupaNume(doc, T(p, "din")).GetFillPattern();
                    copie.Name = numeHasura;
                    if (fel.Length > 0)
                    {
                        copie.Target = fel == "model" ? FillPatternTarget.Model : FillPatternTarget.Drafting;
                    }
                    o.Guid = FillPatternElement.Create(doc, copie).UniqueId;
                    break;
                }
                FillPatternElement eh = HasuraExacta(doc, numeHasura);
                if (mod == "sterge")
                {
                    doc.Delete(eh.Id);
                    break;
                }
                FillPattern fp = eh.GetFillPattern();
                if (T(p, "nume_nou") is { } numeHasuraNoua)
                {
                    fp.Name = numeHasuraNoua;
                }
                if (fel.Length > 0)
                {
                    fp.Target = fel == "model" ? FillPatternTarget.Model : FillPatternTarget.Drafting;
                }
                // Same write-back-then-rename order as for line patterns.
                eh.SetFillPattern(fp);
                if (T(p, "nume_nou") is { } numeCerut && eh.Name != numeCerut)
                {
                    eh.Name = numeCerut;
                }
                break;
            case "straturi":
                View vs = TintaVizibilitate(doc, doc.ActiveView);
                // "ascuns" is required. Categories the view cannot hide are listed, showing at
                // most eight names.
                bool ascuns = JsonCititor.Bool(p, "ascuns")!.Value;
                var neascunse = new List<string>();
                foreach (Category c in CategoriiDupa(doc, p))
                {
                    if (vs.CanCategoryBeHidden(c.Id))
                    {
                        vs.SetCategoryHidden(c.Id, ascuns);
                    }
                    else
                    {
                        neascunse.Add(c.Name);
                    }
                }
                if (neascunse.Count > 0)
                {
                    o.Atentie = Lipeste(o.Atentie,
                        "Nu se pot ascunde în vederea asta: " + string.Join(", ", neascunse.Take(8)) + ".");
                }
                o.Guid = vs.UniqueId;
                break;
            case "vederi_model":
                View vm = VedereDupaNume(doc, T(p, "vedere"));
                View tpl = SablonVedere(doc, T(p, "sablon") ?? T(p, "nume"));
                // Assigns the template found by "sablon", or by "nume" when "sablon" is absent, to
                // the named view.
                vm.ViewTemplateId = tpl.Id;
                break;
            case "renovare":
                View vr = doc.ActiveView;
                // "activeaza_filtrul" only sets the active view's phase filter.
                if (mod == "activeaza_filtrul")
                {
                    vr.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(
                        FiltruFaza(doc, T(p, "filtru")).Id);
                    break;
                }
                string stare = T(p, "statut")!.ToLowerInvariant();
                Phase prima = doc.Phases.Cast<Phase>().First();
                Phase faza = FazaVederii(doc, vr);
                // Elements whose phases cannot be modified are skipped. "nou" is created in the
                // view's phase, and any other status is created in the first project phase.
                // "demolat" is additionally demolished in the view's phase; for example,
                // "existent" ends up created in the first phase and not demolished.
                foreach (Element e in Elemente(doc, p).Where(x => x.ArePhasesModifiable()))
                {
                    e.DemolishedPhaseId = ElementId.InvalidElementId;  // întâi golim – Revit refuză a doua faza
                    e.CreatedPhaseId = stare == "nou" ? faza.Id : prima.Id;
                    if (stare == "demolat")
                    {
                        e.DemolishedPhaseId = faza.Id;
                    }
                }
                break;
            case "proprietati":
                string numeP = T(p, "nume")!;
                if (mod == "sterge")
                {
                    doc.Delete(ParametruProiect(doc, numeP).Id);
                    break;
                }
                // "lista" is stored as text, and other kinds come from TipuriValoare. The
                // parameter is bound per instance unless "pe" is "tip". The Guid is read back
                // after creation.
                string tipv = (T(p, "tip_valoare") ?? "text").ToLowerInvariant();
                CreeazaParametru(doc, numeP,
                    tipv == "lista" ? SpecTypeId.String.Text : TipuriValoare[tipv],
                    T(p, "descriere"), CategoriiParametru(doc, p), (T(p, "pe") ?? "instanta") != "tip",
                    GroupTypeId.Data);
                o.Guid = ParametruProiect(doc, numeP)?.UniqueId;
                break;
            case "biblioteci":
                // Overwriting follows "suprascrie". A false return or a null family counts as
                // already present; those names are listed, at most ten, and the count message uses
                // the singular for one.
                var optiuniFamilie = new OptiuniFamilie(JsonCititor.Bool(p, "suprascrie") == true);
                int incarcate = 0;
                List<string> deja = new();
                foreach (string f in FisiereFamilii(p))
                {
                    if (doc.LoadFamily(f, optiuniFamilie, out Family fam) && fam != null)
                    {
                        incarcate++;
                    }
                    else
                    {
                        deja.Add(Path.GetFileNameWithoutExtension(f));
                    }
                }
                o.Atentie = Lipeste(o.Atentie, "Am încărcat " + incarcate + (incarcate == 1 ? " familie" : " familii")
                    + "." + (deja.Count > 0 ? " Erau deja în proiect (neschimbate): "
                        + string.Join(", ", deja.Take(10)) + "." : ""));
                break;
            case "import_atribute":
                // The source document is the one PregatesteSetare stored for this same operation.
                o.Atentie = Lipeste(o.Atentie, Importa(doc, _surse![o], p));
                break;
        }
    }

    /// Parametru de proiect: caută tolerant pe cheia (nume technic) și pe eticheta vizibilă.
    private static Parameter? ParamProiect(ProjectInfo pi, string cheie)
    {
        // Parameters without a Definition are skipped. A match on Setari.CheieProiect is tried
        // first, and the definition name ignoring case only after it, so a key match wins over a
        // name match.
        List<Parameter> toate = pi.Parameters.Cast<Parameter>().Where(x => x.Definition != null).ToList();
        return toate.FirstOrDefault(x => Setari.CheieProiect(x) == cheie)
            ?? toate.FirstOrDefault(x => string.Equals(x.Definition.Name, cheie,
                StringComparison.OrdinalIgnoreCase));
    }
}
