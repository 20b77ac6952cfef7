/*
 * Reads Revit project settings section by section and turns them into JSON text. Citeste reads
 * which sections are requested, checks each name against Sectiuni, and then either returns the
 * catalogue of sections or sends each distinct name through Scrie to its own section writer. Each
 * section is built in its own JsonScriitor and pasted in raw, so an exception in one section
 * becomes an "eroare" object for that section alone. The section writers share SLista, which caps
 * lists at Max items, and helpers for colours, line patterns, graphic overrides and filter rules;
 * several of these helpers are internal. Output keys are fixed Romanian identifiers, while labels
 * and names follow the Revit interface language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

/// <summary>Setările proiectului, citite pe secțiuni și scrise ca JSON.</summary>
internal static class Setari
{
    /// <summary>
    /// Maps each section key to a human-readable description. Citeste uses it both as the list of
    /// accepted names and as the catalogue it returns when nothing is requested. Scrie's switch
    /// needs a case for each key here. A key added here without such a case passes validation but
    /// has no writer.
    /// </summary>
    internal static readonly Dictionary<string, string> Sectiuni = new()
    {
        ["etaje"] = "nivelurile (Levels)",
        ["unitati"] = "unitatile proiectului",
        ["info_proiect"] = "Project Information",
        ["locatie"] = "locatia (latitudine, longitudine, nordul)",
        ["calcul_zone"] = "calculul ariilor si volumelor camerelor",
        ["cote_nivel"] = "Project Base Point si Survey Point",
        ["implicite"] = "tipurile implicite ale uneltelor",
        ["materiale"] = "materialele",
        ["compozite"] = "tipurile compuse (pereti, placi, acoperisuri, tavane) cu straturile lor",
        ["linii"] = "tiparele si stilurile de linie",
        ["hasuri"] = "hasurile (Fill Patterns)",
        ["vederi_model"] = "sabloanele de vedere (View Templates)",
        ["suprascrieri"] = "filtrele de vedere",
        ["renovare"] = "fazele si filtrele de faza",
        ["proprietati"] = "parametrii de proiect si partajati",
        ["clasificari"] = "tabelele Keynote si Assembly Code",
        ["biblioteci"] = "familiile incarcate, pe categorii",
        ["straturi"] = "vizibilitatea categoriilor in vederea activa",
        ["stiluri_obiecte"] = "stilurile de obiect (Object Styles), pe categorii si subcategorii",
    };
    /// <summary>
    /// The cap applies only to lists written through SLista. Nested lists written directly, such as
    /// layers, dash segments, filter rules or subcategories, are not limited by it.
    /// </summary>
    private const int Max = 500;

    /// <summary>
    /// A non-blank "sectiune" wins, and "sectiuni" is then ignored. Elements of the "sectiuni" list
    /// that are not strings are dropped by OfType. List elements are not trimmed, so " etaje" fails
    /// validation while a "sectiune" of " etaje " is accepted as "etaje".
    /// </summary>
    public static string Citeste(Document doc, Dictionary<string, object>? p)
    {
        var sel = new List<string>();
        var unu = JsonCititor.Text(p, "sectiune");
        if (unu is not null && unu.Trim().Length > 0)
            sel.Add(unu.Trim());
        else if (p is not null && p.TryGetValue("sectiuni", out var lista) && lista is List<object> l)
            sel = l.OfType<string>().ToList();

        // Validation happens before anything is written. A single unknown name rejects the whole
        // request with an ArgumentException that lists the unknown names and every known key.
        var straine = sel.Where(x => !Sectiuni.ContainsKey(x)).ToList();
        if (straine.Count > 0)
            throw new ArgumentException("secțiune necunoscută: " + string.Join(", ", straine)
                + "; cunosc: " + string.Join(", ", Sectiuni.Keys));

        var j = new JsonScriitor().Obiect();
        // An empty selection comes from missing parameters, a blank "sectiune", an empty list, or
        // a list with no strings. It yields
        // {"sectiuni":{key:description,...},"se_pot_schimba":true}.
        if (sel.Count == 0)
        {
            // lista cu cheie și descriere — ce se poate cere
            j.Cheie("sectiuni").Obiect();
            foreach (var kv in Sectiuni)
                j.Text(kv.Key, kv.Value);
            return j.GataObiect().Bool("se_pot_schimba", true).GataObiect().ToString();
        }

        // Distinct writes a repeated name once, so the result never has duplicate keys. Sections
        // appear in the order each name first occurs in the request.
        foreach (var nume in sel.Distinct())
        {
            // A fresh writer for each section means that whatever a failing section half-wrote is
            // thrown away. Only the {"eroare": message} object reaches the result, while the
            // output of a section that succeeds is inserted verbatim with Brut.
            var sct = new JsonScriitor();
            try
            {
                Scrie(doc, nume, sct);
                j.Cheie(nume).Brut(sct.ToString());
            }
            catch (Exception ex) { j.Cheie(nume).Obiect().Text("eroare", ex.Message).GataObiect(); }
        }
        // Both branches end with "se_pot_schimba": true after the sections.
        return j.Bool("se_pot_schimba", true).GataObiect().ToString();
    }

    /// <summary>
    /// Only names already checked by Citeste reach this switch, so there is no default case.
    /// </summary>
    private static void Scrie(Document doc, string nume, JsonScriitor j)
    {
        switch (nume)
        {
            case "etaje": SEtaje(doc, j); break;
            case "unitati": SUnitati(doc, j); break;
            case "info_proiect": SInfoProiect(doc, j); break;
            case "locatie": SLocatie(doc, j); break;
            case "calcul_zone": SCalculZone(doc, j); break;
            case "cote_nivel": SCoteNivel(doc, j); break;
            case "implicite": SImplicite(doc, j); break;
            case "materiale": SMateriale(doc, j); break;
            case "compozite": SCompozite(doc, j); break;
            case "linii": SLinii(doc, j); break;
            case "hasuri": SHasuri(doc, j); break;
            case "vederi_model": SVederiModel(doc, j); break;
            case "suprascrieri": SSuprascrieri(doc, j); break;
            case "renovare": SRenovare(doc, j); break;
            case "proprietati": SProprietati(doc, j); break;
            case "clasificari": SClasificari(doc, j); break;
            case "biblioteci": SBiblioteci(doc, j); break;
            case "straturi": SStraturi(doc, j); break;
            case "stiluri_obiecte": SStiluriObiecte(doc, j); break;
        }
    }

    /// <summary>Scrie lista (cu lista goală, nu absentă), cu plafon; întoarce dacă a fost trunchiată.</summary>
    private static bool SLista<T>(JsonScriitor j, IEnumerable<T> valori, Action<JsonScriitor, T> scrie)
    {
        j.Lista();
        int n = 0;
        bool trunchiat = false;
        foreach (var v in valori)
        {
            // The check reads n before incrementing it, so items 0 to 499 are written. Only a
            // 501st item sets trunchiat and stops the loop. A source with exactly 500 items
            // therefore returns false. SMateriale, SCompozite and SStiluriObiecte turn a true
            // result into "trunchiat": true. The other callers discard it.
            if (n++ >= Max)
            {
                trunchiat = true;
                break;
            }
            scrie(j, v);
        }
        j.GataLista();
        return trunchiat;
    }

    /// <summary>
    /// Lists the levels from Comenzi.Etajele with their elevation, height, element count and
    /// building-story flag, and gives the index of the level shown by the active plan.
    /// </summary>
    private static void SEtaje(Document doc, JsonScriitor j)
    {
        // Counts every non-type element of the document per LevelId in one pass. Each level then
        // only needs a dictionary lookup, and a level that no element references gets 0.
        var pe = new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .Where(e => e.LevelId is not null && e.LevelId != ElementId.InvalidElementId)
            .GroupBy(e => e.LevelId!).ToDictionary(g => g.Key, g => g.Count());
        var lista = Comenzi.Etajele(doc);
        // Set only when the active view is a plan with an associated level. For sections, 3D views
        // or sheets it is null.
        var activ = (doc.ActiveView as ViewPlan)?.GenLevel?.Id;

        // "activ" falls back to 0 when the active view's level is not in the list or there is no
        // such level.
        j.Obiect()
         .Intreg("activ", lista.FirstOrDefault(e => e.Id == activ)?.Index ?? 0)
         .Cheie("lista");
        // A missing height is written as NaN. "nivel_cladire" is false only for a Level whose
        // Building Story parameter exists and equals 0. It is true when the element is not a Level
        // or when the parameter is missing.
        SLista(j, lista, (w, e) => w.Obiect()
            .Intreg("index", e.Index)
            .Text("nume", e.Nume)
            .Numar("cota_m", e.Cota, 3)
            .Numar("inaltime_m", e.Inaltime ?? double.NaN, 3)
            .Intreg("elemente", pe.TryGetValue(e.Id, out var n) ? n : 0)
            .Bool("nivel_cladire", doc.GetElement(e.Id) is not Level l || l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() != 0)
            .GataObiect());
        j.GataObiect();
    }

    /// <summary>Câte zecimale înseamnă o precizie: 0,001 → 3, 0,0001 → 4.</summary>
    private static int Zecimale(double precizie) =>
        !(precizie > 0) ? 0 : Math.Max(0, (int)Math.Round(-Math.Log10(precizie)));

    /// <summary>Cheile stabile ale unităților.</summary>
    private static readonly (string Cheie, ForgeTypeId Id)[] CheiUnitati =
    {
        ("m", UnitTypeId.Meters), ("dm", UnitTypeId.Decimeters), ("cm", UnitTypeId.Centimeters),
        ("mm", UnitTypeId.Millimeters), ("ft", UnitTypeId.Feet), ("m2", UnitTypeId.SquareMeters),
        ("cm2", UnitTypeId.SquareCentimeters), ("mm2", UnitTypeId.SquareMillimeters),
        ("ft2", UnitTypeId.SquareFeet), ("m3", UnitTypeId.CubicMeters), ("l", UnitTypeId.Liters),
        ("cm3", UnitTypeId.CubicCentimeters), ("ft3", UnitTypeId.CubicFeet),
        ("grade", UnitTypeId.Degrees), ("radiani", UnitTypeId.Radians),
    };

    /// <summary>
    /// For length, area, volume and angle it writes the localized unit label, the number of
    /// decimals, and the fixed key when the unit is known. For example, an accuracy of 0.01 gives
    /// -log10 = 2, so "zecimale_lungime": 2.
    /// </summary>
    private static void SUnitati(Document doc, JsonScriitor j)
    {
        var u = doc.GetUnits();
        j.Obiect().Cheie("lucru").Obiect();
        foreach (var (nume, tip) in new (string, ForgeTypeId)[]
        {
            ("lungime", SpecTypeId.Length), ("arie", SpecTypeId.Area),
            ("volum", SpecTypeId.Volume), ("unghi", SpecTypeId.Angle),
        })
        {
            var f = u.GetFormatOptions(tip);
            // eticheta e în limba interfeței — cheia e stabilă
            j.Text(nume, LabelUtils.GetLabelForUnit(f.GetUnitTypeId()))
             .Intreg($"zecimale_{nume}", Zecimale(f.Accuracy));
            // The fixed key is written only for units listed in CheiUnitati. For any other unit
            // the label is the only hint.
            if (CheieUnitate(f.GetUnitTypeId()) is { } cheieU)
                j.Text(nume + "_cheie", cheieU);
        }
        j.GataObiect().GataObiect();
    }

    /// <summary>
    /// When no entry matches, FirstOrDefault returns the default tuple, whose Cheie is null. So an
    /// unlisted unit yields null rather than throwing.
    /// </summary>
    internal static string? CheieUnitate(ForgeTypeId u) =>
        CheiUnitati.FirstOrDefault(x => x.Id == u).Cheie;

    /// <summary>
    /// Lists the Project Information parameters, leaving out ElementId-valued ones. Sorting by the
    /// bool "CheieProiect(x) is null" puts false first, so mapped standard fields such as name or
    /// number come before the rest, each group ordered by name.
    /// </summary>
    private static void SInfoProiect(Document doc, JsonScriitor j)
    {
        var camp = doc.ProjectInformation.Parameters.Cast<Parameter>()
            .Where(x => x.Definition is not null && x.StorageType != StorageType.ElementId)
            // câmpurile standard (cele din tabela mapată) întâi
            .OrderBy(x => CheieProiect(x) is null)
            .ThenBy(x => x.Definition.Name).ToList();

        j.Obiect().Cheie("campuri");
        SLista(j, camp, (w, p) =>
        {
            // Text parameters give their raw string. Others give their formatted value string,
            // which includes units. A null value becomes "".
            var valoare = (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
            w.Obiect()
             .Text("eticheta", p.Definition.Name);
            if (CheieProiect(p) is { } ck) w.Text("cheie", ck);
            // Values longer than 400 characters are cut to their first 400.
            w.Text("valoare", valoare.Length > 400 ? valoare[..400] : valoare);
            // "propriu" marks fields that are not built-in: a definition that is not internal, or
            // an internal one whose BuiltInParameter is INVALID.
            if (p.Definition is not InternalDefinition d || d.BuiltInParameter == BuiltInParameter.INVALID) w.Bool("propriu", true);
            if (p.IsReadOnly) w.Bool("doar_citire", true);
            w.GataObiect();
        });
        j.GataObiect();
    }

    /// <summary>Cheia de proiect după BuiltInParameter; null = câmp fără cheie.</summary>
    internal static string? CheieProiect(Parameter p) =>
        p.Definition is InternalDefinition d
            ? CheiProiect.FirstOrDefault(c => c.Parametru == d.BuiltInParameter).Cheie
            : null;

    /// <summary>
    /// Maps the standard Project Information parameters to fixed keys. CheieProiect returns null
    /// for parameters outside this table.
    /// </summary>
    private static readonly (BuiltInParameter Parametru, string Cheie)[] CheiProiect =
    {
        (BuiltInParameter.PROJECT_NAME, "nume"), (BuiltInParameter.PROJECT_NUMBER, "numar"),
        (BuiltInParameter.CLIENT_NAME, "client"), (BuiltInParameter.PROJECT_ADDRESS, "adresa"),
        (BuiltInParameter.PROJECT_STATUS, "stare"), (BuiltInParameter.PROJECT_BUILDING_NAME, "cladire"),
        (BuiltInParameter.PROJECT_AUTHOR, "autor"), (BuiltInParameter.PROJECT_ORGANIZATION_NAME, "organizatie"),
        (BuiltInParameter.PROJECT_ISSUE_DATE, "data_emiterii"),
    };

    /// <summary>Cheile stabile ale tipurilor de valoare ale parametrilor.</summary>
    private static readonly (string Cheie, ForgeTypeId Id)[] CheiValori =
    {
        ("text", SpecTypeId.String.Text), ("numar", SpecTypeId.Number),
        ("intreg", SpecTypeId.Int.Integer), ("da_nu", SpecTypeId.Boolean.YesNo),
        ("lungime", SpecTypeId.Length), ("arie", SpecTypeId.Area), ("volum", SpecTypeId.Volume),
        ("unghi", SpecTypeId.Angle),
    };

    /// <summary>
    /// Latitude and longitude are stored in radians and written in degrees with 6 decimals.
    /// Elevation and north angle come from the project position at the model origin. TimeZone is in
    /// hours and written in minutes, so 2 becomes 120 and 5.5 becomes 330.
    /// </summary>
    private static void SLocatie(Document doc, JsonScriitor j)
    {
        var site = doc.SiteLocation;
        var pl = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        j.Obiect()
         .Numar("latitudine", site.Latitude * 180 / Math.PI, 6)
         .Numar("longitudine", site.Longitude * 180 / Math.PI, 6)
         .Numar("altitudine_m", Comenzi.M(pl.Elevation), 3)
         .Numar("nord_grade", pl.Angle * 180 / Math.PI, 3)
         .Intreg("fus_orar_minute", (long)Math.Round(site.TimeZone * 60))
         .Text("oras", site.PlaceName)
         .Numar("nord_model_grade", NordInModel(doc), 3)
         .GataObiect();
    }

    /// <summary>Cu cât e rotit Nordul proiectului față de axele modelului
    /// (grade, 0-360), măsurat prin poziția de proiect a două puncte.</summary>
    internal static double NordInModel(Document doc)
    {
        // Probes the origin and points 100 units along the model X and Y axes. The difference in
        // NorthSouth says how far north each axis moves, and atan2 gives the direction of north
        // measured from model X. Unrotated north lies along +Y: dX=0 and dY=100 give 90. North
        // along +X gives 0. Only the ratio matters, so the 100 is just a probe distance.
        var pl = doc.ActiveProjectLocation;
        double nordZero = pl.GetProjectPosition(XYZ.Zero).NorthSouth;
        double dX = pl.GetProjectPosition(new XYZ(100, 0, 0)).NorthSouth - nordZero;
        double dY = pl.GetProjectPosition(new XYZ(0, 100, 0)).NorthSouth - nordZero;
        double grade = Math.Atan2(dY, dX) * 180.0 / Math.PI;
        // Moves negative angles into 0 to 360, so -90 becomes 270.
        return grade < 0 ? grade + 360 : grade;
    }

    /// <summary>
    /// Reports whether room volumes are computed and where room boundaries are measured. The enum
    /// name is written as text alongside its fixed key.
    /// </summary>
    private static void SCalculZone(Document doc, JsonScriitor j)
    {
        var sets = AreaVolumeSettings.GetAreaVolumeSettings(doc);
        var loc = sets.GetSpatialElementBoundaryLocation(SpatialElementType.Room);
        j.Obiect()
         .Bool("calcul_volume", sets.ComputeVolumes)
         .Text("contur_camere", loc.ToString())
         // cheie stabilă, independentă de limbă
         .Text("contur_cheie", ConturCheie(loc))
         .GataObiect();
    }

    /// <summary>
    /// Finish, Center and CoreBoundary have their own keys. Every other value, including core
    /// centre, falls into "ax_miez".
    /// </summary>
    internal static string ConturCheie(SpatialElementBoundaryLocation c) => c switch
    {
        SpatialElementBoundaryLocation.CoreBoundary => "miez",
        SpatialElementBoundaryLocation.Finish => "finisaj",
        SpatialElementBoundaryLocation.Center => "ax",
        _ => "ax_miez",
    };

    /// <summary>
    /// Writes the Project Base Point and Survey Point positions through Comenzi.M. It also writes
    /// the elevation of the first level from Comenzi.Etajele, or NaN when there is none.
    /// </summary>
    private static void SCoteNivel(Document doc, JsonScriitor j)
    {
        // This local helper writes into the enclosing writer j under the given key, as an x/y/z
        // object with 3 decimals.
        void Punct(string cheie, XYZ p) => j.Cheie(cheie).Obiect()
            .Numar("x", Comenzi.M(p.X), 3).Numar("y", Comenzi.M(p.Y), 3).Numar("z", Comenzi.M(p.Z), 3)
            .GataObiect();

        j.Obiect();
        Punct("punct_baza", BasePoint.GetProjectBasePoint(doc).Position);
        Punct("punct_releveu", BasePoint.GetSurveyPoint(doc).Position);
        j.Numar("cota_nivel_0", Comenzi.Etajele(doc).FirstOrDefault()?.Cota ?? double.NaN, 3);
        j.GataObiect();
    }

    /// <summary>
    /// For each type group it writes the name of the document's default type, or "" when that type
    /// does not resolve. Doors and windows are written afterwards, by category.
    /// </summary>
    private static void SImplicite(Document doc, JsonScriitor j)
    {
        j.Obiect();
        foreach (var (grup, cheie) in new (ElementTypeGroup, string)[]
        {
            (ElementTypeGroup.WallType, "perete"), (ElementTypeGroup.FloorType, "placa"),
            (ElementTypeGroup.RoofType, "acoperis"), (ElementTypeGroup.CeilingType, "tavan"),
            (ElementTypeGroup.TextNoteType, "text"), (ElementTypeGroup.LinearDimensionType, "cota"),
        })
        {
            var t = doc.GetElement(doc.GetDefaultElementTypeId(grup)) as ElementType;
            j.Cheie(cheie).Obiect().Text("tip", t?.Name ?? "");
            // Thickness is written only for basic walls. Curtain and stacked wall types get only
            // their name.
            if (t is WallType w && w.Kind == WallKind.Basic) j.Numar("grosime_m", Comenzi.M(w.Width), 3);
            j.GataObiect();
        }
        foreach (var (bic, cheie) in new (BuiltInCategory, string)[]
        {
            (BuiltInCategory.OST_Doors, "usa"), (BuiltInCategory.OST_Windows, "fereastra"),
        })
        {
            // Doors and windows have a default family type per category. It is written as "Family
            // : Type", or "" when none is set.
            var t = doc.GetElement(doc.GetDefaultFamilyTypeId(new ElementId(bic))) as FamilySymbol;
            j.Cheie(cheie).Obiect().Text("tip", t is null ? "" : t.FamilyName + " : " + t.Name).GataObiect();
        }
        j.GataObiect();
    }

    /// <summary>
    /// Writes a valid colour as uppercase #RRGGBB, so (255, 128, 0) becomes "#FF8000". For null or
    /// invalid colours it returns null, and callers then either omit the key or put in their own
    /// default.
    /// </summary>
    internal static string? Culoare(Color? c) =>
        c is { IsValid: true } ? $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}" : null;

    /// <summary>
    /// Lists every material by name with its description, class, colour, transparency and thermal
    /// conductivity.
    /// </summary>
    private static void SMateriale(Document doc, JsonScriitor j)
    {
        var mats = new FilteredElementCollector(doc).OfClass(typeof(Material))
            .Cast<Material>().OrderBy(m => m.Name).ToList();
        j.Obiect().Cheie("lista");
        if (SLista(j, mats, (w, m) =>
        {
            // conductivitatea, în W/(m·K)
            double k = double.NaN;
            // Conductivity stays NaN when there is no thermal asset, when the asset resolves to
            // nothing, or when reading it throws. The catch is per material, so one unreadable
            // asset does not fail the section.
            try
            {
                if (m.ThermalAssetId != ElementId.InvalidElementId &&
                    doc.GetElement(m.ThermalAssetId) is PropertySetElement th)
                {
                    var t = th.GetThermalAsset();
                    k = t is null ? double.NaN : UnitUtils.ConvertFromInternalUnits(t.ThermalConductivity, UnitTypeId.WattsPerMeterKelvin);
                }
            }
            catch { /* fără activ termic citibil */ }
            w.Obiect().Text("nume", m.Name);
            // Only a non-empty description is written. Class and colour are likewise omitted when
            // empty or invalid.
            string desc = Comenzi.Param(m, BuiltInParameter.ALL_MODEL_DESCRIPTION);
            if (desc.Length > 0) w.Text("descriere", desc);
            if (!string.IsNullOrEmpty(m.MaterialClass)) w.Text("clasa", m.MaterialClass);
            if (Culoare(m.Color) is { } culoareMat) w.Text("culoare", culoareMat);
            w.Intreg("transparenta_procent", m.Transparency)
             .Numar("conductivitate_W_mK", k, 4)
             .GataObiect();
        })) j.Bool("trunchiat", true);
        j.GataObiect();
    }

    /// <summary>Cheile stabile ale funcțiilor straturilor.</summary>
    internal static string? FunctieCheie(MaterialFunctionAssignment f) => f switch
    {
        MaterialFunctionAssignment.Structure => "structura",
        MaterialFunctionAssignment.Substrate => "substrat",
        MaterialFunctionAssignment.Insulation => "izolatie",
        MaterialFunctionAssignment.Membrane => "membrana",
        MaterialFunctionAssignment.Finish1 => "finisaj1",
        MaterialFunctionAssignment.Finish2 => "finisaj2",
        _ => null,
    };

    /// <summary>
    /// Collects basic wall types and all floor, roof and ceiling types, each tagged with its host
    /// kind. Types without a compound structure are skipped. The rest are written with total
    /// thickness and their layers in structure order.
    /// </summary>
    private static void SCompozite(Document doc, JsonScriitor j)
    {
        var tipuri = new List<(HostObjAttributes st, string pentru)>();
        // Curtain and stacked wall kinds are left out because only Basic walls pass the Where.
        tipuri.AddRange(new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
            .Where(t => t.Kind == WallKind.Basic).Select(t => ((HostObjAttributes)t, "perete")));
        tipuri.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().Select(t => ((HostObjAttributes)t, "placa")));
        tipuri.AddRange(new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>().Select(t => ((HostObjAttributes)t, "acoperis")));
        tipuri.AddRange(new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().Select(t => ((HostObjAttributes)t, "tavan")));

        j.Obiect().Cheie("lista");
        if (SLista(j, tipuri.Where(t => t.st.GetCompoundStructure() is not null), (w, x) =>
        {
            // The structure is fetched again here. The filter above already excluded types where
            // it is null.
            var cs = x.st.GetCompoundStructure()!;
            int corpI = cs.GetFirstCoreLayerIndex(), corpS = cs.GetLastCoreLayerIndex();
            w.Obiect()
             .Text("nume", x.st.Name)
             .Text("pentru", x.pentru)
             .Numar("grosime_m", Comenzi.M(cs.GetWidth()), 3)
             .Cheie("straturi").Lista();
            // Layers are not capped by Max. "miez" is true for indices from the first to the last
            // core layer, both included: with 5 layers and a core from 1 to 3, layers 1, 2 and 3
            // are core. "finisaj" is true for Finish1 and Finish2.
            for (int i = 0; i < cs.LayerCount; i++)
            {
                var f = cs.GetLayerFunction(i);
                w.Obiect()
                 .Text("material", (doc.GetElement(cs.GetMaterialId(i)) as Material)?.Name ?? "")
                 .Numar("grosime_m", Comenzi.M(cs.GetLayerWidth(i)), 3)
                 .Text("functie", f.ToString())
                 .Bool("miez", i >= corpI && i <= corpS)
                 .Bool("finisaj", f is MaterialFunctionAssignment.Finish1 or MaterialFunctionAssignment.Finish2);
                // "functie" is the enum name. "functie_cheie" is added only for functions that
                // FunctieCheie maps, such as structure or insulation, and is omitted for others.
                if (FunctieCheie(f) is { } fCheie)
                    w.Text("functie_cheie", fCheie);
                w.GataObiect();
            }
            w.GataLista().GataObiect();
        })) j.Bool("trunchiat", true);
        j.GataObiect();
    }

    /// <summary>
    /// Writes line patterns and then line styles. A pattern with no segments is reported as "plina"
    /// (solid). Otherwise it is "intrerupta" with every segment in millimetres, plus the dash/gap
    /// pairs from ScrieLiniuteSetare when the pattern allows them.
    /// </summary>
    private static void SLinii(Document doc, JsonScriitor j)
    {
        var pat = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))
            .Cast<LinePatternElement>().OrderBy(t => t.Name).ToList();
        j.Obiect().Cheie("lista");
        SLista(j, pat, (w, t) =>
        {
            var seg = t.GetLinePattern().GetSegments();
            w.Obiect().Text("nume", t.Name).Text("tip", seg.Count == 0 ? "plina" : "intrerupta");
            if (seg.Count > 0)
            {
                w.Cheie("liniute").Lista();
                foreach (var s in seg)
                    w.Obiect().Text("fel", s.Type.ToString()).Numar("lungime_mm", Comenzi.M(s.Length) * 1000, 2).GataObiect();
                w.GataLista();
                ScrieLiniuteSetare(w, seg);
            }
            w.GataObiect();
        });
        // stilurile de linie (subcategoriile categoriei Lines)
        var cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        // Line styles are the subcategories of the Lines category. If that category is missing, an
        // empty list is written. A missing projection weight becomes 0, an invalid colour becomes
        // "", and a pattern id that is not a LinePatternElement becomes "Solid".
        j.Cheie("stiluri");
        SLista(j, cat?.SubCategories.Cast<Category>().OrderBy(c => c.Name) ?? Enumerable.Empty<Category>(), (w, c) =>
            w.Obiect().Text("nume", c.Name)
             .Intreg("grosime", c.GetLineWeight(GraphicsStyleType.Projection) ?? 0)
             .Text("culoare", Culoare(c.LineColor) ?? "")
             .Text("tipar", (doc.GetElement(c.GetLinePatternId(GraphicsStyleType.Projection)) as LinePatternElement)?.Name ?? "Solid")
             .GataObiect());
        j.GataObiect();
    }

    /// <summary>Cheia pentru tipul unei valori de parametru.</summary>
    internal static string TipValoare(Definition? d)
    {
        try
        {
            // Data types not in CheiValori make FirstOrDefault return a null Cheie, which becomes
            // "text". So does a null definition. If GetDataType throws, the catch also falls back
            // to "text".
            var t = d?.GetDataType();
            return CheiValori.FirstOrDefault(x => x.Id == t).Cheie ?? "text";
        }
        catch { return "text"; }
    }

    /// <summary>Perechi linie/pauză, scrise doar când tiparul alternează strict
    /// linie și spațiu; punctul are lungimea 0.</summary>
    internal static void ScrieLiniuteSetare(JsonScriitor w, IList<LinePatternSegment> seg)
    {
        // Pairs exist only for a non-empty, even number of segments.
        if (seg.Count == 0 || seg.Count % 2 != 0) return;
        // Every even index must be a dash or dot and every odd index a space. Otherwise nothing is
        // written. For example, [Dash 3 mm, Space 1.5 mm, Dot, Space 1.5 mm] passes and gives
        // pairs (3, 1.5) and (0, 1.5).
        for (int i = 0; i < seg.Count; i += 2)
            if (seg[i].Type == LinePatternSegmentType.Space ||
                seg[i + 1].Type != LinePatternSegmentType.Space) return;
        w.Cheie("liniute_setare").Lista();
        // A dot always writes a line length of 0, whatever length it stores. Lengths here have 3
        // decimals, against 2 in the raw "liniute" list.
        for (int i = 0; i < seg.Count; i += 2)
            w.Obiect()
             .Numar("linie_mm", seg[i].Type == LinePatternSegmentType.Dot ? 0 : Comenzi.M(seg[i].Length) * 1000, 3)
             .Numar("pauza_mm", Comenzi.M(seg[i + 1].Length) * 1000, 3)
             .GataObiect();
        w.GataLista();
    }

    /// <summary>
    /// Lists fill patterns by name as solid or vector, and as model or drafting patterns by their
    /// target.
    /// </summary>
    private static void SHasuri(Document doc, JsonScriitor j)
    {
        var pat = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().OrderBy(x => x.Name).ToList();
        j.Obiect().Cheie("lista");
        SLista(j, pat, (w, x) =>
        {
            var p = x.GetFillPattern();
            w.Obiect().Text("nume", x.Name)
             .Text("tip", p.IsSolidFill ? "plina" : "vectoriala")
             .Text("fel", p.Target == FillPatternTarget.Model ? "model" : "desen")
             .GataObiect();
        });
        j.GataObiect();
    }

    /// <summary>
    /// Returns null for a missing or invalid id, and callers then omit the key or use "Solid". The
    /// solid pattern id returns the literal "Solid" instead of an element name. Other ids give the
    /// element's name, or null when the element does not resolve.
    /// </summary>
    internal static string? NumeTipar(Document doc, ElementId? id) =>
        id is null || id == ElementId.InvalidElementId ? null
        : id == LinePatternElement.GetSolidPatternId() ? "Solid"
        : doc.GetElement(id)?.Name;

    /// <summary>
    /// Treats a null id and the invalid id alike as "not set".
    /// </summary>
    private static bool Valid(ElementId? id) => id is not null && id != ElementId.InvalidElementId;

    /// <summary>Dacă suprascrierea nu schimbă nimic față de implicit.</summary>
    internal static bool EImplicita(OverrideGraphicSettings o) =>
        !(o.ProjectionLineColor?.IsValid ?? false) && o.ProjectionLineWeight <= 0 && !Valid(o.ProjectionLinePatternId)
        && !(o.CutLineColor?.IsValid ?? false) && o.CutLineWeight <= 0 && !Valid(o.CutLinePatternId)
        && !Valid(o.SurfaceForegroundPatternId) && !(o.SurfaceForegroundPatternColor?.IsValid ?? false)
        && !Valid(o.CutForegroundPatternId) && !(o.CutForegroundPatternColor?.IsValid ?? false)
        && !o.Halftone && o.Transparency == 0;

    /// <summary>Suprascrierea ca obiect (V/G, filtru, template): culoare de
    /// linie, hașură, semitonuri, transparență — numai ce e setat cu adevărat.</summary>
    internal static void ScrieSuprascriere(Document doc, OverrideGraphicSettings o, JsonScriitor w)
    {
        // Opens and closes its own object, so the caller only writes the key before the call.
        w.Obiect();
        // Each property is written only when it is actually set: colours only when valid, weights
        // only above 0, and line patterns only when NumeTipar resolves a name.
        if (Culoare(o.ProjectionLineColor) is { } c1) w.Text("culoare_linie", c1);
        if (o.ProjectionLineWeight > 0) w.Intreg("grosime_linie", o.ProjectionLineWeight);
        if (NumeTipar(doc, o.ProjectionLinePatternId) is { } t1) w.Text("tipar_linie", t1);
        if (Culoare(o.CutLineColor) is { } c2) w.Text("culoare_linie_taietura", c2);
        if (o.CutLineWeight > 0) w.Intreg("grosime_linie_taietura", o.CutLineWeight);
        if (NumeTipar(doc, o.CutLinePatternId) is { } t2) w.Text("tipar_linie_taietura", t2);
        // Surface and cut foreground patterns are written by element name. An id that no longer
        // resolves to an element writes nothing.
        if (Valid(o.SurfaceForegroundPatternId) && doc.GetElement(o.SurfaceForegroundPatternId) is { } hs) w.Text("hasura_suprafata", hs.Name);
        if (Culoare(o.SurfaceForegroundPatternColor) is { } c3) w.Text("culoare_suprafata", c3);
        if (Valid(o.CutForegroundPatternId) && doc.GetElement(o.CutForegroundPatternId) is { } ht) w.Text("hasura_taietura", ht.Name);
        if (Culoare(o.CutForegroundPatternColor) is { } c4) w.Text("culoare_taietura", c4);
        if (o.Halftone) w.Bool("semiton", true);
        // Transparency is written only above 0, matching EImplicita, which treats 0 as the
        // default.
        if (o.Transparency > 0) w.Intreg("transparenta", o.Transparency);
        w.GataObiect();
    }

    /// <summary>Categoriile de model și de adnotare.</summary>
    internal static IEnumerable<Category> CategoriiVG(Document doc) =>
        doc.Settings.Categories.Cast<Category>()
            .Where(c => c.CategoryType == CategoryType.Model || c.CategoryType == CategoryType.Annotation);

    /// <summary>
    /// Writes keys into an object the caller has already opened, and never opens or closes one
    /// itself. It makes one pass over model and annotation categories by name, collecting hidden
    /// ones and non-default overrides. It then writes hidden categories, view filters in their
    /// applied order, category overrides, and the phase filter.
    /// </summary>
    internal static void ScrieVG(Document doc, View v, JsonScriitor w)
    {
        var ascunse = new List<string>();
        var supr = new List<(string nume, OverrideGraphicSettings o)>();
        foreach (var c in CategoriiVG(doc).OrderBy(c => c.Name))
        {
            // Reading a category can throw for some view types. The try is per category, so such a
            // category is silently skipped and the rest continue.
            try
            {
                // Only categories the view can hide are checked for hidden state.
                if (v.CanCategoryBeHidden(c.Id) && v.GetCategoryHidden(c.Id)) ascunse.Add(c.Name);
                var o = v.GetCategoryOverrides(c.Id);
                if (o is not null && !EImplicita(o)) supr.Add((c.Name, o));
            }
            catch { /* categoria nu se poate citi pe acest tip de vedere */ }
        }

        w.Cheie("categorii_ascunse").Lista();
        foreach (var n in ascunse) w.Text(n);
        w.GataLista();

        w.Cheie("filtre").Lista();
        IList<ElementId> ord;
        // Views that do not support filters can throw here. The list is then treated as empty, and
        // "filtre" is written as [].
        try { ord = v.GetOrderedFilters(); } catch { ord = new List<ElementId>(); }
        foreach (var fid in ord)
        {
            // Ids that do not resolve to a ParameterFilterElement are skipped.
            if (doc.GetElement(fid) is not ParameterFilterElement f) continue;
            w.Obiect().Text("nume", f.Name).Bool("vizibil", v.GetFilterVisibility(fid));
            // An "suprascriere" object is added only when the filter's override differs from the
            // default. Otherwise only name and visibility appear.
            if (v.GetFilterOverrides(fid) is { } fo && !EImplicita(fo))
            {
                w.Cheie("suprascriere");
                ScrieSuprascriere(doc, fo, w);
            }
            w.GataObiect();
        }
        w.GataLista();

        // suprascrierile de categorie ale vederii
        w.Cheie("suprascrieri_categorii").Lista();
        foreach (var (nume, o) in supr)
        {
            w.Obiect().Text("categorie", nume).Cheie("suprascriere");
            ScrieSuprascriere(doc, o, w);
            w.GataObiect();
        }
        w.GataLista();

        // filtrul de fază al vederii
        var pid = v.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.AsElementId();
        // The "filtru_faza" key is always present. It holds the filter name when the view's
        // phase-filter parameter points to a PhaseFilter, and null in every other case.
        if (pid is not null && pid != ElementId.InvalidElementId && doc.GetElement(pid) is PhaseFilter pf)
            w.Text("filtru_faza", pf.Name);
        else
            w.Cheie("filtru_faza").Nul();
    }

    /// <summary>
    /// Lists the view templates by name with view type, scale, detail level and whether the active
    /// view uses them, and then the visibility/graphics data from ScrieVG inside each template's
    /// object.
    /// </summary>
    private static void SVederiModel(Document doc, JsonScriitor j)
    {
        // When there is no active view this is null, and every "activ" comes out false.
        var activ = doc.ActiveView?.ViewTemplateId;
        j.Obiect().Cheie("sabloane");
        SLista(j, new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.IsTemplate).OrderBy(v => v.Name),
            (w, v) =>
            {
                w.Obiect().Text("nume", v.Name).Text("pentru", v.ViewType.ToString());
                // Scale is written only when positive, since some view types report none.
                if (v.Scale > 0) w.Intreg("scara", v.Scale);
                w.Text("nivel_detaliu", v.DetailLevel.ToString())
                 .Bool("activ", activ == v.Id);
                ScrieVG(doc, v, w);
                w.GataObiect();
            });
        j.GataObiect();
    }

    /// <summary>
    /// Lists every parameter filter by name with its category names and its rules. A category id
    /// that does not resolve is written as "".
    /// </summary>
    private static void SSuprascrieri(Document doc, JsonScriitor j)
    {
        j.Obiect().Cheie("filtre");
        SLista(j, new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>().OrderBy(f => f.Name),
            (w, f) =>
            {
                w.Obiect().Text("nume", f.Name).Cheie("categorii").Lista();
                foreach (var cid in f.GetCategories())
                    w.Text(Category.GetCategory(doc, cid)?.Name ?? "");
                w.GataLista();
                ScrieReguli(doc, f, w);
                w.GataObiect();
            });
        j.GataObiect();
    }

    /// <summary>
    /// Phases are written in document order and phase filters in collector order, without sorting.
    /// The active view's phase and phase filter are written as display strings, and only when there
    /// is an active view.
    /// </summary>
    private static void SRenovare(Document doc, JsonScriitor j)
    {
        var v = doc.ActiveView;
        j.Obiect().Cheie("faze").Lista();
        foreach (Phase fz in doc.Phases) j.Text(fz.Name);
        j.GataLista().Cheie("filtre").Lista();
        foreach (PhaseFilter pf in new FilteredElementCollector(doc).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>())
            j.Text(pf.Name);
        j.GataLista();
        if (v is not null)
            j.Text("faza_vederii", v.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsValueString() ?? "")
             .Text("filtrul_activ", v.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.AsValueString() ?? "");
        j.GataObiect();
    }

    /// <summary>
    /// Lists the parameters bound in the document by definition name, with instance or type
    /// binding, shared flag, value type and bound categories.
    /// </summary>
    private static void SProprietati(Document doc, JsonScriitor j)
    {
        // partajați = din fișierul de parametri partajați; restul = de proiect
        var partajate = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
            .Cast<SharedParameterElement>().Select(p => p.Name));
        // The bindings map has the Definition as key and the Binding as value. The pairs are
        // copied into a list so they can be sorted.
        var it = doc.ParameterBindings.ForwardIterator();
        var liste = new List<(Definition? Def, Binding? Lg)>();
        it.Reset();
        while (it.MoveNext())
            liste.Add((it.Key, it.Current as Binding));
        j.Obiect().Cheie("parametri");
        // Sorting is by definition name, and a null name sorts first. "pe" is "instanta" only for
        // an InstanceBinding. Any other or null binding reports "tip".
        SLista(j, liste.OrderBy(x => x.Def?.Name), (w, x) =>
        {
            w.Obiect()
             .Text("nume", x.Def?.Name ?? "")
             .Text("pe", x.Lg is InstanceBinding ? "instanta" : "tip")
             .Bool("partajat", x.Def is not null && partajate.Contains(x.Def.Name))
             .Text("tip_valoare", TipValoare(x.Def))
             .Cheie("categorii").Lista();
            // Categories are listed only for element bindings. Otherwise the list stays empty.
            if (x.Lg is ElementBinding eb) foreach (Category c in eb.Categories) w.Text(c.Name);
            w.GataLista().GataObiect();
        });
        j.GataObiect();
    }

    /// <summary>
    /// Returns null when the table has no external reference, when the reference has no absolute
    /// path, or when anything along the way throws. Otherwise it returns the path as the user would
    /// see it.
    /// </summary>
    private static string? Cale(Func<ExternalFileReference> f)
    {
        try
        {
            var mp = f()?.GetAbsolutePath();
            return mp is null ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
        }
        catch { return null; }
    }

    /// <summary>
    /// Gives the Keynote and Assembly Code file paths, or "" when they are not set or cannot be
    /// read, plus a fixed note saying that classification sits on types.
    /// </summary>
    private static void SClasificari(Document doc, JsonScriitor j)
    {
        j.Obiect()
         .Text("keynote", Cale(() => KeynoteTable.GetKeynoteTable(doc).GetExternalFileReference()) ?? "")
         .Text("cod_asamblare", Cale(() => AssemblyCodeTable.GetAssemblyCodeTable(doc).GetExternalFileReference()) ?? "")
         .Text("nota", "în Revit clasificarea stă pe TIP: Assembly Code / OmniClass / Keynote (operația `clasificare`)")
         .GataObiect();
    }

    /// <summary>
    /// Groups loaded families by category name and drops families without a category. It lists each
    /// group sorted with family name and type count. The "familii" total counts every grouped
    /// family, including those cut off by the 80-per-category limit or by Max on categories.
    /// </summary>
    private static void SBiblioteci(Document doc, JsonScriitor j)
    {
        var pe = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
            .Where(f => f.FamilyCategory is not null)
            .GroupBy(f => f.FamilyCategory.Name).OrderBy(g => g.Key).ToList();
        j.Obiect().Intreg("familii", pe.Sum(g => g.Count())).Cheie("pe_categorii");
        SLista(j, pe, (w, g) =>
        {
            w.Obiect().Text("categorie", g.Key).Cheie("familii").Lista();
            // capac per categorie: 80 de familii
            foreach (var f in g.OrderBy(x => x.Name).Take(80))
                w.Obiect().Text("nume", f.Name).Intreg("tipuri", f.GetFamilySymbolIds().Count).GataObiect();
            w.GataLista().GataObiect();
        });
        j.GataObiect();
    }

    /// <summary>
    /// Needs an active view. Otherwise the InvalidOperationException is caught by Citeste and
    /// becomes this section's "eroare".
    /// </summary>
    private static void SStraturi(Document doc, JsonScriitor j)
    {
        var v = doc.ActiveView ?? throw new InvalidOperationException("nicio vedere activă");
        j.Obiect().Text("vedere", v.Name);
        // The template name is written only when the view has a template assigned. It is "" if
        // that id does not resolve to a View.
        if (v.ViewTemplateId != ElementId.InvalidElementId)
            j.Text("sablon", (doc.GetElement(v.ViewTemplateId) as View)?.Name ?? "");
        j.Cheie("categorii");
        // Lists model categories that accept bound parameters with their hidden state in the
        // active view. An exception from GetCategoryHidden ends the whole section as an error
        // entry.
        SLista(j, doc.Settings.Categories.Cast<Category>()
                .Where(c => c.CategoryType == CategoryType.Model && c.AllowsBoundParameters)
                .OrderBy(c => c.Name),
            (w, c) => w.Obiect().Text("nume", c.Name).Bool("ascunsa", v.GetCategoryHidden(c.Id)).GataObiect());
        j.GataObiect();
    }

    /// <summary>
    /// Returns the display name and, for built-in parameters, the enum name as a fixed key. A null
    /// or invalid id gives (null, null), and Regula then drops the rule.
    /// </summary>
    internal static (string? Nume, string? Bip) NumeParametru(Document doc, ElementId? pid)
    {
        if (pid is null || pid == ElementId.InvalidElementId) return (null, null);
        // Negative id values are built-in parameters, so the value is cast straight to
        // BuiltInParameter. If the localized label cannot be read, the enum name is used for both
        // parts.
        if (pid.Value < 0)
        {
            var bip = (BuiltInParameter)(int)pid.Value;
            string n;
            try { n = LabelUtils.GetLabelFor(bip); } catch { n = bip.ToString(); }
            return (n, bip.ToString()); // numele + cheia stabilă
        }
        // Positive ids are parameter elements. The definition name is preferred, then the element
        // name. An id that is not a ParameterElement yields (null, null).
        return ((doc.GetElement(pid) as ParameterElement)?.GetDefinition()?.Name
               ?? (doc.GetElement(pid) as ParameterElement)?.Name, null);
    }

    /// <summary>O regulă de filtru, gata de scris.</summary>
    private sealed record DateRegula(string Parametru, string? Bip, string Conditie, string? Fel, object? Valoare,
        double? Toleranta = null);

    /// <summary>Evaluatorii știuți și cheile condițiilor lor.</summary>
    private static readonly (Type T, string Cheie)[] EvaluatoriText =
    {
        (typeof(FilterStringEquals), "egal"), (typeof(FilterStringContains), "contine"),
        (typeof(FilterStringBeginsWith), "incepe_cu"), (typeof(FilterStringEndsWith), "se_termina_cu"),
        (typeof(FilterStringGreater), "mai_mare"), (typeof(FilterStringGreaterOrEqual), "mai_mare_egal"),
        (typeof(FilterStringLess), "mai_mic"), (typeof(FilterStringLessOrEqual), "mai_mic_egal"),
    };

    /// <summary>
    /// Numeric evaluators are shared by real, integer and element-id rules. They have no "contine",
    /// so an inverted numeric rule other than "egal" cannot be expressed and makes the filter
    /// complex.
    /// </summary>
    private static readonly (Type T, string Cheie)[] EvaluatoriNumar =
    {
        (typeof(FilterNumericEquals), "egal"), (typeof(FilterNumericGreater), "mai_mare"),
        (typeof(FilterNumericGreaterOrEqual), "mai_mare_egal"), (typeof(FilterNumericLess), "mai_mic"),
        (typeof(FilterNumericLessOrEqual), "mai_mic_egal"),
    };

    /// <summary>Descompune condițiile SI/SAU simple; reguli libere (inverse,
    /// evaluatori necunoscuți) folosesc vocabularul „complex".</summary>
    internal static void ScrieReguli(Document doc, ParameterFilterElement f, JsonScriitor w)
    {
        // The Inverse flag is always false when rules are added here, because Regula unwraps
        // FilterInverseRule itself.
        var reguli = new List<(FilterRule R, bool Inverse)>();
        var logica = "si"; // legătura regulilor: „si"/„sau"
        bool simplu = true;
        ElementFilter? filtru = null;
        // If the element filter cannot be read, the filter is written as complex.
        try { filtru = f.GetElementFilter(); } catch { simplu = false; }
        // A null filter keeps simplu true with no rules, so the output is "logica": "si" and an
        // empty "reguli".
        if (filtru is not null)
        {
            // Three shapes are accepted, all non-inverted. The first is a single parameter filter,
            // whose rules are joined with AND. The second is an AND of parameter filters, whose
            // rules are flattened. The third is an OR of parameter filters with exactly one rule
            // each. Anything else is complex. For example, an OR whose branches hold two rules
            // each cannot be flattened without losing grouping.
            if (filtru.Inverted) simplu = false;
            else if (filtru is ElementParameterFilter epf) reguli.AddRange(epf.GetRules().Select(r => (r, false)));
            else if (filtru is LogicalAndFilter laf)
                foreach (var inner in laf.GetFilters())
                    if (inner is ElementParameterFilter ip && !ip.Inverted) reguli.AddRange(ip.GetRules().Select(r => (r, false)));
                    else simplu = false;
            else if (filtru is LogicalOrFilter lof)
            {
                logica = "sau";
                foreach (var inner in lof.GetFilters())
                    if (inner is ElementParameterFilter ip && !ip.Inverted && ip.GetRules().Count == 1)
                        reguli.Add((ip.GetRules()[0], false));
                    else simplu = false;
            }
            else simplu = false;
        }

        // A single rule that Regula cannot express makes the whole filter complex, so no partial
        // rule list is ever written.
        var rx = new List<DateRegula>();
        foreach (var (r, inv) in reguli)
        {
            var rr = Regula(doc, r);
            if (rr is null) { simplu = false; break; }
            rx.Add(rr);
        }

        // "complex": true replaces both "logica" and "reguli".
        if (!simplu)
        {
            w.Bool("complex", true);
            return;
        }
        w.Text("logica", logica).Cheie("reguli").Lista();
        foreach (var r in rx) ScrieRegula(w, r);
        w.GataLista();
    }

    /// <summary>
    /// Converts one rule into a DateRegula, or null when its parameter, evaluator or inverse cannot
    /// be expressed.
    /// </summary>
    private static DateRegula? Regula(Document doc, FilterRule r)
    {
        bool inv = false;
        if (r is FilterInverseRule inverse)
        {
            inv = true;
            r = inverse.GetInnerRule();
        }
        ElementId pid;
        // If the rule parameter cannot be read, the rule is dropped.
        try { pid = r.GetRuleParameter(); } catch { return null; }
        string? conditie = null, fel = null;
        object? valoare = null;
        double? tol = null;
        // Has-value rules absorb the inversion by swapping to the opposite condition and clearing
        // inv, so the opposite-condition table below is not needed for them. Their value stays
        // null.
        if (r is HasValueFilterRule) { conditie = inv ? "nu_are_valoare" : "are_valoare"; inv = false; }
        else if (r is HasNoValueFilterRule) { conditie = inv ? "are_valoare" : "nu_are_valoare"; inv = false; }
        else if (r is FilterStringRule fs)
        {
            // Evaluators are matched by runtime type. An unknown evaluator leaves conditie null,
            // and the rule is rejected further down.
            conditie = EvaluatoriText.FirstOrDefault(x => x.T.IsInstanceOfType(fs.GetEvaluator())).Cheie;
            fel = "text"; valoare = fs.RuleString;
        }
        else if (r is FilterDoubleRule fd)
        {
            conditie = EvaluatoriNumar.FirstOrDefault(x => x.T.IsInstanceOfType(fd.GetEvaluator())).Cheie;
            // Real rules keep their epsilon, which ScrieRegula writes as "toleranta".
            fel = "real"; valoare = fd.RuleValue; tol = fd.Epsilon;
        }
        else if (r is FilterIntegerRule fi)
        {
            conditie = EvaluatoriNumar.FirstOrDefault(x => x.T.IsInstanceOfType(fi.GetEvaluator())).Cheie;
            // Integer values are stored as double so that ScrieRegula writes them as numbers.
            // Without the cast they would fall into the null branch.
            fel = "intreg"; valoare = (double)fi.RuleValue;
        }
        else if (r is FilterElementIdRule fe)
        {
            // Element-id rules use the numeric evaluators. The value is the element's name, or ""
            // when the id does not resolve.
            conditie = EvaluatoriNumar.FirstOrDefault(x => x.T.IsInstanceOfType(fe.GetEvaluator())).Cheie;
            fel = "element";
            // numele elementului, nu Id-ul; element lipsă → text gol
            var ne = doc.GetElement(fe.RuleValue);
            valoare = ne?.Name ?? "";
        }
        else return null;

        if (conditie is null) return null;
        // For example, an inverted string "contine" becomes "nu_contine", while an inverted
        // numeric "mai_mare" maps to null and rejects the rule.
        if (inv)
        {
            // regula inversă: doar condițiile cu opus cunoscut
            conditie = conditie switch
            {
                "egal" => "diferit", "contine" => "nu_contine", "incepe_cu" => "nu_incepe_cu",
                "se_termina_cu" => "nu_se_termina_cu", _ => null,
            };
            if (conditie is null) return null;
        }
        // A parameter without a resolvable name rejects the rule. The "bip" key is kept only for
        // built-in parameters.
        var (na, bip) = NumeParametru(doc, pid);
        return na is null ? null : new DateRegula(na, bip, conditie, fel, valoare, tol);
    }

    /// <summary>
    /// "valoare" is always present: a string, a number with up to 10 decimals, or null for
    /// has-value rules. "toleranta" appears only for real rules.
    /// </summary>
    private static void ScrieRegula(JsonScriitor w, DateRegula r)
    {
        w.Obiect().Text("parametru", r.Parametru);
        if (r.Bip is not null) w.Text("bip", r.Bip);
        w.Text("conditie", r.Conditie);
        if (r.Fel is not null) w.Text("fel", r.Fel);
        w.Cheie("valoare");
        if (r.Valoare is string s) w.Text(s);
        else if (r.Valoare is double d) w.Numar(d, 10);
        else w.Nul();
        if (r.Toleranta is { } tg) w.Numar("toleranta", tg, 10);
        w.GataObiect();
    }

    /// <summary>
    /// Lists model and annotation categories that have a projection line weight, ordered by
    /// category type and then name, with their subcategories, which are not capped. A category
    /// without a projection weight is left out even if its subcategories have one.
    /// </summary>
    private static void SStiluriObiecte(Document doc, JsonScriitor j)
    {
        j.Obiect().Cheie("categorii");
        var cat = CategoriiVG(doc).Where(c => c.GetLineWeight(GraphicsStyleType.Projection).HasValue)
            .OrderBy(c => c.CategoryType).ThenBy(c => c.Name);
        if (SLista(j, cat, (w, c) =>
        {
            w.Obiect();
            StilObiect(doc, c, w);
            w.Text("fel", c.CategoryType == CategoryType.Model ? "model" : "adnotare");
            w.Cheie("subcategorii").Lista();
            foreach (Category s in c.SubCategories.Cast<Category>().OrderBy(x => x.Name))
            {
                w.Obiect();
                StilObiect(doc, s, w);
                // A positive id marks a subcategory stored as an element rather than a built-in
                // one. It is flagged "proprie" only when the parent category allows adding
                // subcategories.
                if (s.Id.Value > 0 && c.CanAddSubcategory) w.Bool("proprie", true);
                w.GataObiect();
            }
            w.GataLista();
            w.GataObiect();
        })) j.Bool("trunchiat", true);
        j.GataObiect();
    }

    /// <summary>
    /// Missing line weights are written as JSON null, an invalid colour as "#000000", an unresolved
    /// pattern as "Solid", and a missing material as null. SLinii uses different fallbacks for the
    /// same data: 0 and "".
    /// </summary>
    private static void StilObiect(Document doc, Category c, JsonScriitor w)
    {
        w.Text("nume", c.Name);
        int? gp = c.GetLineWeight(GraphicsStyleType.Projection);
        int? gt = c.GetLineWeight(GraphicsStyleType.Cut);
        if (gp is { } a) w.Intreg("grosime_proiectie", a); else w.Cheie("grosime_proiectie").Nul();
        if (gt is { } b) w.Intreg("grosime_taietura", b); else w.Cheie("grosime_taietura").Nul();
        w.Text("culoare", Culoare(c.LineColor) ?? "#000000")
         .Text("tipar", NumeTipar(doc, c.GetLinePatternId(GraphicsStyleType.Projection)) ?? "Solid");
        if (c.Material is { } mat) w.Text("material", mat.Name); else w.Cheie("material").Nul();
    }
}
