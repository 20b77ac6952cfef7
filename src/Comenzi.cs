/*
 * Turns a command name plus JSON parameter text into a JSON string that describes the active Revit
 * project. Executa answers "context" even when no project is open, and it sends the two template
 * commands to SablonRte. Every other command needs an open document: Executa parses the parameters
 * once and dispatches by name, and an unknown name throws NotSupportedException. Etajele sorts
 * levels by elevation into floor records, and their level-id-to-index map lets IndexEtaj tag each
 * element with a floor. Rezumat and Elemente build their output with JsonScriitor, and
 * ScrieElement picks the fields for each element from its runtime type, converting feet to metres
 * through M and M2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace BriveTro.Revit;

// Dispatcher-ul comenzilor Revit trimise de proxy.
internal static partial class Comenzi {
    /// <summary>
    /// MaxZone caps the rooms Rezumat writes and is the upper bound for "max" in Elemente.
    /// MaxProprietati caps user parameters per element. MaxValoare truncates parameter text and is
    /// also the default "max" in Elemente.
    /// </summary>
    const int MaxZone = 2000, MaxProprietati = 40, MaxValoare = 200;
    /// <summary>
    /// Index is the position in elevation order and Cota is in metres. Inaltime is the gap to the
    /// next level up in metres, and it stays null for the topmost level.
    /// </summary>
    internal sealed class Etaj {
        public int Index; public ElementId Id; public string Nume; public double Cota; public double? Inaltime;
    }
    /// <summary>
    /// Each category appears in exactly one entry, so the first match in NumeTip is the only one.
    /// The array order also fixes the key order of numar_pe_tipuri in Rezumat.
    /// </summary>
    static readonly (string Tip, BuiltInCategory[] Cat)[] Tipuri = new[] {
        ("ziduri", new[] { BuiltInCategory.OST_Walls }),
        ("stalpi", new[] { BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns }),
        ("ferestre", new[] { BuiltInCategory.OST_Windows }),
        ("usi", new[] { BuiltInCategory.OST_Doors }),
        ("pardoseli", new[] { BuiltInCategory.OST_Floors }),
        ("acoperise", new[] { BuiltInCategory.OST_Roofs }),
        ("scari", new[] { BuiltInCategory.OST_Stairs }),
        ("incaperi", new[] { BuiltInCategory.OST_Rooms }),
        ("grinzi", new[] { BuiltInCategory.OST_StructuralFraming }),
        ("obiecte", new[] { BuiltInCategory.OST_GenericModel }),
        ("trasee", new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_CableTray }),
        ("adnotari", new[] { BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_WindowTags, BuiltInCategory.OST_FabricAreaTags }),
        ("regiuni", new[] { BuiltInCategory.OST_DetailComponents, BuiltInCategory.OST_Lines }),
    };

    /// <summary>
    /// Returns "altele" for a null element, an element without a category, or a category not listed
    /// in Tipuri.
    /// </summary>
    internal static string NumeTip(Element e)
    {
        var cat = e?.Category; if (cat is null) return "altele";
        var bic = cat.BuiltInCategory;
        // categoria componentelor de detaliu are si alte familii decat regiunile
        // pline, iar in categoria liniilor intra doar elementele de tip curba
        if (bic == BuiltInCategory.OST_DetailComponents && e is not FilledRegion) return "altele";
        if (bic == BuiltInCategory.OST_Lines && e is not CurveElement) return "altele";
        // Linear scan over Tipuri; for example, a structural column matches the second entry and
        // returns "stalpi".
        foreach (var (nume, cats) in Tipuri) if (cats.Contains(bic)) return nume;
        return "altele";
    }

    // ---- internu' Revit -> metri / metri patrati ----

    internal static double M(double picioare) => double.IsNaN(picioare) || double.IsInfinity(picioare)
        ? double.NaN : UnitUtils.ConvertFromInternalUnits(picioare, UnitTypeId.Meters);
    /// <summary>
    /// Works like M but converts areas to square metres. NaN or infinite input gives NaN instead of
    /// being converted.
    /// </summary>
    internal static double M2(double picioare2) => double.IsNaN(picioare2) || double.IsInfinity(picioare2)
        ? double.NaN : UnitUtils.ConvertFromInternalUnits(picioare2, UnitTypeId.SquareMeters);

    public static string Executa(UIApplication app, string fel, string parametriJson)
    {
        var uidoc = app.ActiveUIDocument;
        // Handled before the document check, so it also works when no project is open.
        if (fel == "context") return Context(uidoc);

        // The template commands are also routed before the null-document check, with their own
        // parameter parsing.
        if (fel == "sablon_urca" || fel == "_sablon_deschide")
        {
            Dictionary<string, object> sp;
            // Blank parameter text counts as an empty object, and a parser FormatException becomes
            // ArgumentException, so bad input surfaces as a single error type.
            try { sp = JsonCititor.Obiect(string.IsNullOrWhiteSpace(parametriJson) ? "{}" : parametriJson); }
            catch (FormatException) { throw new ArgumentException("parametri invalizi"); }
            return fel == "sablon_urca"
                ? SablonRte.PregatesteUrcarea(app, sp)
                : SablonRte.DeschideDescarcat(app, sp);
        }

        // All commands below this point read the active document.
        if (uidoc is null) throw new InvalidOperationException("niciun proiect deschis in Revit");

        Dictionary<string, object> p;
        try { p = JsonCititor.Obiect(string.IsNullOrWhiteSpace(parametriJson) ? "{}" : parametriJson); }
        catch (FormatException) { throw new ArgumentException("parametri invalizi"); }

        // Each arm returns the JSON string built by its helper, and any other name throws
        // NotSupportedException naming the command.
        return fel switch
        {
            "rezumat" => Rezumat(uidoc.Document, p),
            "elemente" => Elemente(uidoc, p),
            "selecteaza" => Actiuni.Selecteaza(uidoc, p),
            "unealta" => Actiuni.Unealta(app, p),
            "planse" => Actiuni.ListaPlanse(uidoc.Document),
            "ia_planse" => Actiuni.IaPlanse(uidoc.Document, p),
            "marcheaza" => Actiuni.Marcheaza(uidoc, p),
            "sterge_marcaje" => Actiuni.StergeMarcaje(uidoc.Document),
            "modifica" => Modificari.Executa(uidoc, p),
            "atribute" => Atribute.Citeste(uidoc.Document, p),
            "preferinte" => Atribute.Preferinte(uidoc.Document),
            "arata" => Atribute.Arata(uidoc, p),
            "plan" => Plan.Propune(uidoc.Document, p),
            "plan_incheie" => Plan.Incheie(p),
            "fisiere" => Fisiere.Cauta(uidoc.Document, p),
            "deschide" => Fisiere.Deschide(app, p),
            "importa" => Fisiere.Importa(uidoc.Document, p),
            "geo" => Geo.Citeste(uidoc.Document),
            "plan_etaj" => Actiuni.PlanEtaj(uidoc.Document, p),
            "cote" => Actiuni.Cote(uidoc.Document, p),
            "materiale" => Cantitati.Materiale(uidoc, p),
            "contururi" => Geo.Contururi(uidoc.Document, p),
            "suprafete" => Suprafete.Executa(uidoc, p),
            "foi" => Foi.Lista(uidoc.Document),
            "planse_detalii" => PlanseDetalii.Citeste(uidoc.Document, p),
            "setari" => Setari.Citeste(uidoc.Document, p),
            "foaie" => Foi.Exporta(uidoc.Document, p),
            "biblioteca" => Biblioteca.Cauta(uidoc.Document, p),
            "vedere_3d" => Actiuni.Vedere3D(uidoc, p),
            "parcela" => Parcele.Cauta(uidoc, p),
            "desen_pdf" => DesenPdf.Executa(uidoc, p),
            "harta_sub" => HartaSub.Executa(uidoc, p),
            "export_ifc" => Bim.ExportIfc(uidoc.Document, p),
            _ => throw new NotSupportedException("comanda necunoscuta: " + fel),
        };
    }

    /// <summary>
    /// Sorts on raw elevation in feet, so Index follows height order. Example: levels at 0, 3.0 and
    /// 6.5 m get indexes 0, 1, 2 and heights 3.0, 3.5 and null. Each height is the difference of
    /// internal elevations, converted afterwards.
    /// </summary>
    internal static List<Etaj> Etajele(Document doc)
    {
        var niveluri = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).ToList();
        var etaje = new List<Etaj>();
        for (var i = 0; i < niveluri.Count; i++)
            etaje.Add(new Etaj { Index = i, Id = niveluri[i].Id, Nume = niveluri[i].Name, Cota = M(niveluri[i].Elevation),
                Inaltime = i + 1 < niveluri.Count ? M(niveluri[i + 1].Elevation - niveluri[i].Elevation) : (double?)null });
        return etaje;
    }

    static void ScrieEtaj(JsonScriitor w, Etaj e)
    {
        // Writes one floor object, leaving out inaltime_m for the top floor.
        w.Obiect().Intreg("index", e.Index).Text("nume", e.Nume).Numar("cota_m", e.Cota, 3);
        if (e.Inaltime.HasValue) w.Numar("inaltime_m", e.Inaltime.Value, 3);
        w.GataObiect();
    }

    /// <summary>
    /// Returns false for a null id, an invalid id, or an id missing from the map. Callers read i
    /// only when it returns true.
    /// </summary>
    static bool Gasit(ElementId id, Dictionary<ElementId, int> indexe, out int i)
    {
        i = -1;
        return id is not null && id != ElementId.InvalidElementId && indexe.TryGetValue(id, out i);
    }

    /// <summary>
    /// Indexul etajului elementului: nivelul lui, altfel parametrul de nivel al celor fara LevelId
    /// (scari, balustrade, grinzi, stalpi), altfel nivelul gazdei; -1 cand nu e niciunul din lista.
    /// </summary>
    internal static int IndexEtaj(Element e, Dictionary<ElementId, int> indexe)
    {
        // The element's own level wins, then the four level parameters in order, then the host's
        // level.
        if (Gasit(e.LevelId, indexe, out int i)) return i;
        foreach (var bip in new[] { BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM,
                     BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM })
            if (Gasit(e.get_Parameter(bip)?.AsElementId(), indexe, out i)) return i;
        // Matches only family instances whose Host is not null.
        if (e is FamilyInstance { Host: { } gazda } && Gasit(gazda.LevelId, indexe, out i)) return i;
        return -1;
    }

    /// <summary>
    /// With no document the output keeps the same keys: an empty proiect, a null dosar_daltelor and
    /// a zero selection.
    /// </summary>
    static string Context(UIDocument? uidoc)
    {
        // Key order is proiect, dosar_daltelor, then either a zero selection or etaj_activ, vedere
        // and selectie.
        var w = new JsonScriitor().Obiect();
        w.Cheie("proiect").Obiect();
        if (uidoc is not null)
        {
            var doc = uidoc.Document;
            // An unsaved document has no path, so it gets an empty nume together with nesalvat
            // true.
            w.Text("nume", string.IsNullOrEmpty(doc.PathName) ? "" : doc.Title)
             .Bool("nesalvat", string.IsNullOrEmpty(doc.PathName))
             .Bool("worksharing", doc.IsWorkshared);
        }
        w.GataObiect();
        w.Cheie("dosar_daltelor").Nul();

        if (uidoc is null)
        {
            // Returns early with total 0 and an empty pe_tipuri object, keeping the same shape as
            // the normal output.
            w.Cheie("selectie").Obiect().Intreg("total", 0).Cheie("pe_tipuri").Obiect().GataObiect().GataObiect();
            return w.GataObiect().ToString();
        }

        var document = uidoc.Document;
        var vedere = document.ActiveView;
        var etaje = Etajele(document);
        // etaj_activ is written only when the view has a level that appears in the floor list.
        var nivel = vedere?.GenLevel;
        if (nivel is not null)
        {
            var etaj = etaje.FirstOrDefault(x => x.Id == nivel.Id);
            if (etaj is not null) { w.Cheie("etaj_activ"); ScrieEtaj(w, etaj); }
        }
        if (vedere is not null)
            w.Cheie("vedere").Obiect().Text("tip", NumeVedere(vedere.ViewType)).Text("nume", vedere.Name).Text("ref", "").GataObiect();

        // The ordinal SortedDictionary emits type keys in a stable order. Example: two walls and a
        // door give {"usi":1,"ziduri":2}.
        var pe = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var ids = uidoc.Selection.GetElementIds();
        foreach (var id in ids)
        {
            // GetElement may return null, and NumeTip then counts the element as "altele".
            var e = document.GetElement(id);
            var tip = NumeTip(e);
            pe[tip] = pe.TryGetValue(tip, out int n) ? n + 1 : 1;
        }
        w.Cheie("selectie").Obiect().Intreg("total", ids.Count).Cheie("pe_tipuri").Obiect();
        foreach (var kv in pe) w.Intreg(kv.Key, kv.Value);
        w.GataObiect().GataObiect();
        return w.GataObiect().ToString();
    }

    /// <summary>
    /// Floor, ceiling, area and engineering plans all map to "plan", and any unlisted view type
    /// maps to "alta".
    /// </summary>
    static string NumeVedere(ViewType t) => t switch
    {
        ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.AreaPlan or ViewType.EngineeringPlan => "plan",
        ViewType.Section => "sectiune", ViewType.Elevation => "fatada", ViewType.Detail => "detaliu",
        ViewType.DrawingSheet => "plansa (layout)", ViewType.ThreeD => "3D", ViewType.Schedule => "tabel",
        ViewType.DraftingView => "foaie de lucru",
        _ => "alta",
    };

    /// <summary>
    /// Writes etaje, regula_arie, zone, zone_trunchiat, placi_pe_etaje and numar_pe_tipuri, in that
    /// order.
    /// </summary>
    static string Rezumat(Document doc, Dictionary<string, object> p)
    {
        // Floor areas are summed only on request, and without it placi_pe_etaje is an empty list.
        bool placi = JsonCititor.Bool(p, "placi") ?? false;
        var etaje = Etajele(doc);
        var indexe = etaje.ToDictionary(e => e.Id, e => e.Index);
        var w = new JsonScriitor().Obiect();

        w.Cheie("etaje").Lista();
        foreach (var e in etaje) ScrieEtaj(w, e);
        w.GataLista();

        var incaperi = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().OfType<Room>().ToList();
        w.Text("regula_arie", RegulaArie(doc));
        w.Cheie("zone").Lista();
        // Only the first MaxZone rooms are written, and zone_trunchiat reports whether more
        // existed. A room with no matching floor gets etaj -1.
        foreach (var r in incaperi.Take(MaxZone))
        {
            w.Obiect().Intreg("etaj", IndexEtaj(r, indexe)).Text("guid", r.UniqueId);
            ScrieZona(w, r); w.GataObiect();
        }
        w.GataLista();
        w.Bool("zone_trunchiat", incaperi.Count > MaxZone);

        // Keys sort ascending, so floor slabs without a floor accumulate under -1 and are listed
        // first.
        var placiPe = new SortedDictionary<int, double>();
        if (placi)
            foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType())
            {
                var a = e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                if (a is null) continue;
                var i = IndexEtaj(e, indexe);
                // Sums per floor in square metres; for example, slabs of 50 and 30 m² on floor 1
                // give 80.
                placiPe[i] = (placiPe.TryGetValue(i, out double s) ? s : 0) + M2(a.AsDouble());
            }
        w.Cheie("placi_pe_etaje").Lista();
        foreach (var kv in placiPe) w.Obiect().Intreg("etaj", kv.Key).Numar("arie_bruta_m2", kv.Value, 2).GataObiect();
        w.GataLista();

        // Every type starts at zero, so each key is written even when the model has none of it.
        var tipuri = Tipuri.ToDictionary(t => t.Tip, t => 0);
        // One collector spans every category in Tipuri. Detail components that are not filled
        // regions and lines that are not curve elements come back as "altele" and are not counted.
        foreach (var e in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(Tipuri.SelectMany(t => t.Cat).ToList())).WhereElementIsNotElementType())
        {
            var tip = NumeTip(e);
            if (tipuri.ContainsKey(tip)) tipuri[tip]++;
        }
        w.Cheie("numar_pe_tipuri").Obiect();
        foreach (var (nume, _) in Tipuri) w.Intreg(nume, tipuri[nume]);
        w.GataObiect();
        return w.GataObiect().ToString();
    }

    /// <summary>
    /// Names the wall face to which room areas are measured. An unknown enum value or any exception
    /// gives an empty string.
    /// </summary>
    static string RegulaArie(Document doc)
    {
        try
        {
            return AreaVolumeSettings.GetAreaVolumeSettings(doc)
                .GetSpatialElementBoundaryLocation(SpatialElementType.Room) switch
            {
                SpatialElementBoundaryLocation.Finish => "fata finita a peretilor",
                SpatialElementBoundaryLocation.Center => "axul peretilor",
                SpatialElementBoundaryLocation.CoreBoundary => "fata miezului peretilor",
                SpatialElementBoundaryLocation.CoreCenter => "axul miezului peretilor",
                _ => "",
            };
        }
        catch { }
        return "";
    }

    /// <summary>
    /// String parameters are read raw, and others are read through AsValueString, which formats
    /// them in the document's units. A null element, a missing parameter, a valueless parameter or
    /// a null result gives "".
    /// </summary>
    internal static string Param(Element e, BuiltInParameter bip)
    {
        var p = e?.get_Parameter(bip);
        if (p is null || !p.HasValue) return "";
        var v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        return v ?? "";
    }

    /// <summary>
    /// The category comes from the department, or from occupancy when the department is empty. An
    /// unplaced room (no Location) stops after neplasata with no measurements. A room with area of
    /// at most 1e-9 is flagged neinchisa but still gets its measurements.
    /// </summary>
    static void ScrieZona(JsonScriitor w, Room r)
    {
        w.Text("nume", Param(r, BuiltInParameter.ROOM_NAME)).Text("numar", r.Number ?? "");
        var categorie = Param(r, BuiltInParameter.ROOM_DEPARTMENT);
        if (categorie.Length == 0) categorie = Param(r, BuiltInParameter.ROOM_OCCUPANCY);
        if (categorie.Length > 0) w.Text("categorie", categorie);
        if (r.Location is null) { w.Bool("neplasata", true); return; }
        if (r.Area <= 1e-9) w.Bool("neinchisa", true);
        w.Numar("arie_m2", M2(r.Area), 2).Numar("perimetru_m", M(r.Perimeter), 3)
         .Numar("inaltime_m", M(r.UnboundedHeight), 3);
    }

    /// <summary>
    /// Returns the first listed parameter that has a value with Double storage, in internal units.
    /// It returns NaN otherwise, including for a null element.
    /// </summary>
    internal static double ParamLungime(Element e, params BuiltInParameter[] bips)
    {
        foreach (var bip in bips)
        {
            var p = e?.get_Parameter(bip);
            if (p is not null && p.HasValue && p.StorageType == StorageType.Double) return p.AsDouble();
        }
        return double.NaN;
    }

    // parametrii nativi de latime si inaltime ai usilor, ferestrelor si familiilor, in ordinea incercarii
    internal static readonly BuiltInParameter[]
        Latimi = { BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM },
        Inaltimi = { BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM };

    /// <summary>
    /// Latimea (latime = true) sau inaltimea nativa, in unitati interne: intai instanta, apoi tipul
    /// ei; NaN cand familia n-are cota.
    /// </summary>
    internal static double LatimeSauInaltime(Element e, bool latime)
    {
        var v = ParamLungime(e, latime ? Latimi : Inaltimi);
        // Only family instances fall back to their type (Symbol).
        return double.IsNaN(v) && e is FamilyInstance fi ? ParamLungime(fi.Symbol, latime ? Latimi : Inaltimi) : v;
    }

    /// <summary>
    /// Writes the common fields, then the fields for the element's runtime type, then
    /// classifications and optional properties. With tamplarie set, doors and windows get
    /// Tamplarie.Scrie output and lose their obiect and perete keys.
    /// </summary>
    static void ScrieElement(JsonScriitor w, Document doc, Element e, Dictionary<ElementId, int> indexe, bool proprietati, bool tamplarie = false)
    {
        var tip = NumeTip(e);
        w.Obiect().Text("guid", e.UniqueId).Text("tip", tip).Intreg("etaj", IndexEtaj(e, indexe));

        // Curve-located elements write begC/endC endpoints, and point-located ones write x/y. Z is
        // dropped in both cases.
        if (e.Location is LocationCurve lc && lc.Curve.IsBound)
        {
            var a = lc.Curve.GetEndPoint(0); var b = lc.Curve.GetEndPoint(1);
            w.Cheie("begC").Obiect().Numar("x", M(a.X), 3).Numar("y", M(a.Y), 3).GataObiect();
            w.Cheie("endC").Obiect().Numar("x", M(b.X), 3).Numar("y", M(b.Y), 3).GataObiect();
        }
        else if (e.Location is LocationPoint lp)
            w.Numar("x", M(lp.Point.X), 3).Numar("y", M(lp.Point.Y), 3);

        // The bounding box is taken in model coordinates (null view) and written as min and max
        // per axis, in metres.
        var bbox = e.get_BoundingBox(null);
        if (bbox is not null)
            w.Cheie("cutie_m").Obiect()
             .Cheie("x").Lista().Numar(M(bbox.Min.X), 3).Numar(M(bbox.Max.X), 3).GataLista()
             .Cheie("y").Lista().Numar(M(bbox.Min.Y), 3).Numar(M(bbox.Max.Y), 3).GataLista()
             .Cheie("z").Lista().Numar(M(bbox.Min.Z), 3).Numar(M(bbox.Max.Z), 3).GataLista()
             .GataObiect();

        switch (e)
        {
            case Room r:
                ScrieZona(w, r); break;
            case FilledRegion fr:
                ScrieRegiune(w, doc, fr); break;
            case CurveElement ce:
                ScrieCurba(w, ce.GeometryCurve); break;
            case Wall z:
            {
                w.Text("compozit", z.WallType?.Name ?? "");
                if (z.WallType is not null)
                    w.Text("functie", z.WallType.Function == WallFunction.Exterior ? "exterior"
                        : z.WallType.Function == WallFunction.Interior ? "interior"
                        : z.WallType.Function.ToString().ToLowerInvariant());
                // Length comes from the location curve and height from the user height parameter;
                // each is NaN when missing.
                w.Numar("lungime_m", z.Location is LocationCurve lcw ? M(lcw.Curve.Length) : double.NaN, 3)
                 .Numar("grosime_m", M(z.Width), 3)
                 .Numar("inaltime_m", M(ParamLungime(z, BuiltInParameter.WALL_USER_HEIGHT_PARAM)), 3);
                ScrieFetePerete(w, z);
                break;
            }
            case Stairs st:
                w.Numar("inaltime_treapta_m", M(st.ActualRiserHeight), 3)
                 .Numar("latime_treapta_m", M(st.ActualTreadDepth), 3)
                 .Intreg("trepte", st.ActualRisersNumber);
                // Uses the widest run; with no runs, DefaultIfEmpty makes the result NaN.
                var lat = st.GetStairsRuns().Select(id => doc.GetElement(id)).OfType<StairsRun>()
                    .Select(x => x.ActualRunWidth).DefaultIfEmpty(double.NaN).Max();
                w.Numar("latime_m", M(lat), 3).Numar("inaltime_totala_m", M(st.Height), 3);
                break;
            case Floor fl:
            {
                // Instance thickness first, then the type's default thickness.
                var grosime = ParamLungime(fl, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                if (double.IsNaN(grosime)) grosime = ParamLungime(doc.GetElement(fl.GetTypeId()), BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM);
                w.Numar("grosime_m", M(grosime), 3);
                w.Text("compozit", doc.GetElement(fl.GetTypeId())?.Name ?? "");
                var pa = fl.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                if (pa is not null) w.Numar("arie_m2", M2(pa.AsDouble()), 2);
                break;
            }
            case FamilyInstance fi:
                // Other family instances are dispatched by their NumeTip name, and names not
                // listed here add nothing.
                if (tip == "usi" || tip == "ferestre")
                {
                    w.Numar("latime_m", M(LatimeSauInaltime(fi, true)), 3)
                     .Numar("inaltime_m", M(LatimeSauInaltime(fi, false)), 3)
                     .Numar("parapet_m", M(ParamLungime(fi, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)), 3);
                    if (tamplarie) Tamplarie.Scrie(w, doc, fi, tip == "usi");
                    if (fi.Symbol is not null && !tamplarie) w.Text("obiect", fi.Symbol.FamilyName + ": " + fi.Symbol.Name);
                    if (fi.Host is Wall hz && !tamplarie) w.Text("perete", hz.UniqueId);
                    ScriePozitieGol(w, doc, fi);
                }
                else if (tip == "obiecte") ScrieObiect(w, fi);
                else if (tip == "grinzi")
                    w.Numar("lungime_m", fi.Location is LocationCurve lcg ? M(lcg.Curve.Length) : double.NaN, 3);
                else if (tip == "stalpi")
                {
                    // Column height is the vertical extent of its bounding box.
                    var cutieStalp = fi.get_BoundingBox(null);
                    if (cutieStalp is not null) w.Numar("inaltime_m", M(cutieStalp.Max.Z - cutieStalp.Min.Z), 3);
                }
                break;
            case RoofBase rf:
            {
                // Same instance-then-type thickness fallback as for floors.
                var grosime = ParamLungime(rf, BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM);
                if (double.IsNaN(grosime)) grosime = ParamLungime(doc.GetElement(rf.GetTypeId()), BuiltInParameter.ROOF_ATTR_DEFAULT_THICKNESS_PARAM);
                w.Numar("grosime_m", M(grosime), 3);
                w.Text("compozit", doc.GetElement(rf.GetTypeId())?.Name ?? "");
                break;
            }
        }

        // Applies to every element, whatever branch ran above.
        ScrieClasificari(w, doc, e);
        if (proprietati) ScrieProprietati(w, e);
        w.GataObiect();
    }

    /// <summary>
    /// Tessellates each boundary loop and skips the last point of each curve, since it repeats the
    /// next curve's start. Points within 1e-6 of the previous one are also skipped, and loops with
    /// fewer than 3 points are dropped. The largest loop counts as outer and is written first, and
    /// the area is the outer area minus all others. Example: 10 m² outer with a 2 m² hole gives 8.
    /// </summary>
    static void ScrieRegiune(JsonScriitor w, Document doc, FilledRegion fr)
    {
        var loops = new List<List<XYZ>>();
        int curbeArc = 0;
        foreach (var loop in fr.GetBoundaries())
        {
            var puncte = new List<XYZ>();
            foreach (var cv in loop)
            {
                if (cv is not Line) curbeArc++;
                var pct = cv.Tessellate();
                for (var i = 0; i < pct.Count - 1; i++)
                    if (puncte.Count == 0 || puncte[^1].DistanceTo(pct[i]) > 1e-6) puncte.Add(pct[i]);
            }
            if (puncte.Count >= 3) loops.Add(puncte);
        }
        var arii = loops.Select(ArieInel).ToList();
        // Stays -1 when no loop survives; with equal areas, IndexOf picks the first one.
        var ext = arii.Count > 0 ? arii.IndexOf(arii.Max()) : -1;
        w.Cheie("contururi").Lista();
        // OrderBy is stable, so the non-outer loops keep their boundary order.
        foreach (var i in Enumerable.Range(0, loops.Count).OrderBy(k => k == ext ? 0 : 1))
        {
            w.Lista();
            foreach (var p in loops[i]) w.Lista().Numar(M(p.X), 3).Numar(M(p.Y), 3).GataLista();
            w.GataLista();
        }
        w.GataLista().Bool("inchis", loops.Count > 0);
        if (ext >= 0) w.Numar("arie_m2", M2(arii[ext] - arii.Where((_, k) => k != ext).Sum()), 3);
        if (curbeArc > 0) w.Intreg("arce_in_contur", curbeArc);
        w.Text("hasura", doc.GetElement(fr.GetTypeId())?.Name ?? "");
    }
    /// <summary>
    /// Shoelace formula with the closing edge taken by modulo, and the absolute value makes winding
    /// direction irrelevant. Example: square (0,0),(2,0),(2,2),(0,2) sums 0+4+4+0=8, giving 4.
    /// </summary>
    static double ArieInel(List<XYZ> q)
    {
        double s = 0;
        for (var i = 0; i < q.Count; i++)
        {
            var a = q[i]; var b = q[(i + 1) % q.Count];
            s += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(s) / 2;
    }

    /// <summary>
    /// Lines write start, end and length. Arcs write centre and radius, and unbound arcs are also
    /// marked cerc. Other curves write only their length, and a null curve writes nothing.
    /// </summary>
    static void ScrieCurba(JsonScriitor w, Curve c)
    {
        if (c is Line l)
        {
            var a = l.GetEndPoint(0); var b = l.GetEndPoint(1);
            w.Cheie("inceput").Lista().Numar(M(a.X), 3).Numar(M(a.Y), 3).GataLista();
            w.Cheie("capat").Lista().Numar(M(b.X), 3).Numar(M(b.Y), 3).GataLista();
            w.Numar("lungime_m", M(l.Length), 3);
            return;
        }
        if (c is Arc arc)
        {
            w.Cheie("centru").Lista().Numar(M(arc.Center.X), 3).Numar(M(arc.Center.Y), 3).GataLista();
            w.Numar("raza_m", M(arc.Radius), 3);
            if (!arc.IsBound) { w.Bool("cerc", true); return; }
        }
        else if (c is not null) w.Numar("lungime_m", M(c.Length), 3);
    }

    /// <summary>
    /// Applies only to straight walls of nonzero length. n is the left perpendicular of the
    /// direction in XY, flipped to agree with the wall's Orientation so that ext points outward.
    /// The exterior face is offset dExt along ext, and the interior face sits one thickness further
    /// in. Example: thickness 0.3 with dExt 0.15 puts the faces at +0.15 and -0.15.
    /// </summary>
    static void ScrieFetePerete(JsonScriitor w, Wall z)
    {
        if (z.Location is not LocationCurve lc || lc.Curve is not Line) return;
        var a = lc.Curve.GetEndPoint(0); var b = lc.Curve.GetEndPoint(1);
        if (a.DistanceTo(b) < 1e-6) return;
        var grosime = z.Width;
        var dir = (b - a).Normalize();
        var n = new XYZ(-dir.Y, dir.X, 0);
        // normala spre exterior: vine din orientarea peretelui
        var ext = z.Orientation.DotProduct(n) < 0 ? -n : n;
        var dExt = Geo.DinExterior(z, grosime);
        w.Cheie("inceput").Lista().Numar(M(a.X), 3).Numar(M(a.Y), 3).GataLista();
        w.Cheie("capat").Lista().Numar(M(b.X), 3).Numar(M(b.Y), 3).GataLista();
        w.Cheie("fete_m").Lista();
        foreach (var d in new[] { dExt, dExt - grosime })
        {
            var pa = a + ext * d; var pb = b + ext * d;
            w.Lista().Lista().Numar(M(pa.X), 3).Numar(M(pa.Y), 3).GataLista()
             .Lista().Numar(M(pb.X), 3).Numar(M(pb.Y), 3).GataLista().GataLista();
        }
        w.GataLista();
    }

    static void ScriePozitieGol(JsonScriitor w, Document doc, FamilyInstance fi)
    {
        // Reads the rooms on each side in the last phase of doc.Phases, or the phase-less
        // properties when there are no phases. Any exception leaves both sides null.
        Room? ra = null, rb = null;
        try
        {
            var fa = doc.Phases.Size > 0 ? doc.Phases[doc.Phases.Size - 1] : null;
            ra = fa is not null ? fi.get_FromRoom(fa) : fi.FromRoom;
            rb = fa is not null ? fi.get_ToRoom(fa) : fi.ToRoom;
        }
        catch { }
        var aceasiZona = ra is not null && rb is not null && ra.Id == rb.Id;
        if (aceasiZona) rb = null;
        var n = (ra is not null ? 1 : 0) + (rb is not null ? 1 : 0);
        // Two distinct rooms give "interioara", one gives "exterioara", and none gives
        // "necunoscuta". The same room on both sides also gives "necunoscuta", adds aceeasi_zona
        // and is listed once.
        w.Text("pozitie", aceasiZona ? "necunoscuta" : n switch { 2 => "interioara", 1 => "exterioara", _ => "necunoscuta" });
        if (aceasiZona) w.Bool("aceeasi_zona", true);
        w.Cheie("intre_incaperi").Lista();
        foreach (var r in new[] { ra, rb })
            if (r is not null)
            {
                var nm = Param(r, BuiltInParameter.ROOM_NAME);
                // Each entry is "number name", or just the name when the number is empty.
                w.Text(string.IsNullOrEmpty(r.Number) ? nm : r.Number + " " + nm);
            }
        w.GataLista();
    }

    static void ScrieObiect(JsonScriitor w, FamilyInstance fi)
    {
        if (fi.Symbol is not null) w.Text("obiect", fi.Symbol.FamilyName + ": " + fi.Symbol.Name);
        if (fi.Location is not LocationPoint lp) return;
        w.Cheie("pozitie").Lista().Numar(M(lp.Point.X), 3).Numar(M(lp.Point.Y), 3).GataLista();
        // Converts radians to degrees and normalises to [0, 360); values above 359.95 become 0 so
        // they are not written as 360.0. Example: -90° becomes 270.
        var grade = lp.Rotation * 180.0 / Math.PI % 360;
        if (grade < 0) grade += 360;
        if (grade > 359.95) grade = 0;
        w.Numar("rotire_grade", grade, 1);
        var cutie = CutieLocala(fi);
        if (cutie is null) return;
        // a_m and b_m come from the symbol's own box, so they are the object's sizes before
        // rotation.
        w.Numar("a_m", M(cutie.Max.X - cutie.Min.X), 3).Numar("b_m", M(cutie.Max.Y - cutie.Min.Y), 3);
    }

    /// <summary>
    /// Min and Max are in symbol coordinates, and T maps them into the model.
    /// </summary>
    internal sealed class Locala { public XYZ Min = null!, Max = null!; public Transform T = null!; }
    /// <summary>
    /// Returns the box of the first geometry instance with positive X extent; otherwise, or on any
    /// exception, it returns null.
    /// </summary>
    internal static Locala? CutieLocala(FamilyInstance fi)
    {
        try
        {
            foreach (var go in fi.get_Geometry(new Options()))
                if (go is GeometryInstance gi)
                {
                    var bb = gi.GetSymbolGeometry()?.GetBoundingBox();
                    if (bb is not null && bb.Max.X > bb.Min.X)
                        return new Locala { Min = bb.Min, Max = bb.Max, T = gi.Transform };
                }
        }
        catch { }
        return null;
    }

    // clasificarile de industrie ale tipului: OmniClass, Uniformat/Assembly
    // Code, Keynote
    static void ScrieClasificari(JsonScriitor w, Document doc, Element e)
    {
        // Codes are read from the element's type. When the type is null, Param returns "" and only
        // the instance keynote can be written. No key is written when nothing is found.
        var tip = doc.GetElement(e.GetTypeId());
        var lista = new List<(string sistem, string cod, string nume)>();
        var oc = Param(tip, BuiltInParameter.OMNICLASS_CODE);
        if (oc.Length > 0) lista.Add(("OmniClass", oc, Param(tip, BuiltInParameter.OMNICLASS_DESCRIPTION)));
        var ac = Param(tip, BuiltInParameter.UNIFORMAT_CODE);
        if (ac.Length > 0) lista.Add(("Assembly Code", ac, Param(tip, BuiltInParameter.UNIFORMAT_DESCRIPTION)));
        // cheia de pe instanta are prioritate, altfel se ia cea a tipului
        var k = Param(e, BuiltInParameter.KEYNOTE_PARAM);
        if (k.Length == 0) k = Param(tip, BuiltInParameter.KEYNOTE_PARAM);
        if (k.Length > 0) lista.Add(("Keynote", k, ""));
        if (lista.Count == 0) return;
        w.Cheie("clasificari").Lista();
        foreach (var (sistem, cod, nume) in lista)
            w.Obiect().Text("sistem", sistem).Text("cod", cod).Text("nume", nume).GataObiect();
        w.GataLista();
    }

    /// <summary>
    /// Keeps only parameters that are not built in and have a nonblank value. Values longer than
    /// MaxValoare are cut and end with an ellipsis, and collection stops at MaxProprietati, in the
    /// element's parameter order.
    /// </summary>
    static void ScrieProprietati(JsonScriitor w, Element e)
    {
        var lista = new List<(string, string)>();
        foreach (Parameter p in e.Parameters)
        {
            if (p?.Definition is null || !p.HasValue) continue;
            if (p.Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID) continue;
            var v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            if (string.IsNullOrWhiteSpace(v)) continue;
            if (v.Length > MaxValoare) v = v[..MaxValoare] + "…";
            lista.Add((p.Definition.Name, v));
            if (lista.Count >= MaxProprietati) break;
        }
        if (lista.Count == 0) return;
        w.Cheie("proprietati").Lista();
        foreach (var (nume, v) in lista) w.Obiect().Text("nume", nume).Text("valoare", v).GataObiect();
        w.GataLista();
    }

    static string Elemente(UIDocument uidoc, Dictionary<string, object> p)
    {
        var doc = uidoc.Document;
        // proprietati defaults to the value of doarSel, so selection requests include properties
        // unless told otherwise.
        bool doarSel = JsonCititor.Bool(p, "doar_selectia") ?? true;
        int? etaj = JsonCititor.Intreg(p, "etaj");
        // Example: "max" missing gives 200, 5000 is clamped to 2000, and 0 is raised to 1.
        int max = Math.Max(1, Math.Min(MaxZone, JsonCititor.Intreg(p, "max") ?? MaxValoare));
        bool proprietati = JsonCititor.Bool(p, "proprietati") ?? doarSel;
        bool tamplarie = JsonCititor.Bool(p, "tamplarie") ?? false;

        var tipuri = new HashSet<string>(StringComparer.Ordinal);
        // Type names not present in Tipuri are silently ignored.
        if (p.TryGetValue("tipuri", out var vt) && vt is List<object?> lt)
            foreach (var x in lt.OfType<string>()) if (Tipuri.Any(y => y.Tip == x)) tipuri.Add(x);
        List<string>? guiduri = p.TryGetValue("guiduri", out var vg) && vg is List<object?> lg ? lg.OfType<string>().ToList() : null;

        IEnumerable<Element> sursa;
        if (guiduri is { Count: > 0 })
        {
            // Looks elements up by UniqueId and skips GUIDs that match nothing. doarSel is reset
            // only for the sursa label, after proprietati has already been fixed.
            sursa = guiduri.Select(x => doc.GetElement(x)).Where(x => x is not null).ToList()!;
            doarSel = false;
        }
        else if (doarSel)
        {
            sursa = uidoc.Selection.GetElementIds().Select(doc.GetElement).Where(x => x is not null).ToList()!;
        }
        else
        {
            // Filter mode needs at least one type, since the categories come from the requested
            // types.
            if (tipuri.Count == 0) throw new ArgumentException("fara selectie trebuie dat cel putin un tip");
            // un singur colector pe document, nu cate unul per tip
            var categorii = Tipuri.Where(x => tipuri.Contains(x.Tip)).SelectMany(x => x.Cat).ToList();
            // The collector is enumerated lazily by the loop below.
            sursa = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(categorii))
                .WhereElementIsNotElementType();
        }

        // indexul de etaj se calculeaza o singura data
        var indexe = Etajele(doc).ToDictionary(e => e.Id, e => e.Index);
        var w = new JsonScriitor().Obiect();
        w.Cheie("elemente").Lista();
        int total = 0, scrise = 0;
        foreach (var e in sursa)
        {
            // The type is checked again because categories are broader than type names; for
            // example, detail components that are not filled regions come back as "altele".
            if (tipuri.Count > 0 && !tipuri.Contains(NumeTip(e))) continue;
            if (etaj.HasValue && IndexEtaj(e, indexe) != etaj.Value) continue;
            // Matches keep being counted after max is reached, so potrivite is the full count and
            // trunchiat shows the cut.
            total++;
            if (scrise >= max) continue;
            ScrieElement(w, doc, e, indexe, proprietati, tamplarie);
            scrise++;
        }
        w.GataLista().Intreg("potrivite", total).Bool("trunchiat", total > scrise)
         .Text("sursa", guiduri is { Count: > 0 } ? "guiduri" : doarSel ? "selectia" : "filtru");
        return w.GataObiect().ToString();
    }
}
