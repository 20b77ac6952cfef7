/*
 * Runs viewer and editor commands against the open Revit model and returns each result as JSON
 * text built with JsonScriitor. The export commands write a floor plan or sheets (PDF, DXF or DWG)
 * and a 3D view (PNG) into folders under the temp path, and report the written paths. The other
 * commands select elements, start a Revit tool from a fixed key table, read linear dimensions as
 * point chains and values, and place temporary in-canvas markers. Marker control ids live in
 * static state: `_marcaje` holds manual markers and `_automate` holds automatic markers keyed by
 * GUID. FaraMarcaje hides both sets while an export runs, and StergeMarcaje removes both. Invalid
 * parameters throw before the model is changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BriveTro.Revit;

/// <summary>Actiuni de spectator/redactor executate pe firul UI: selectare, plansele, 3D,
/// cote, unelte, marcaje. Descopera modelul proaspat la fiecare apel.</summary>
static class Actiuni
{
    /// <summary>Plan PDF al etajului `etaj` (index din rezumat). Se prefera planul de nivel
    /// cu numele nivelului; fisierul se numeste „Plan &lt;nivel&gt;”.</summary>
    public static string PlanEtaj(Document doc, Dictionary<string, object?> p)
    {
        // `etaj` is a position in the list returned by Comenzi.Etajele; a missing or out-of-range
        // value throws before any view is searched.
        var etaje = Comenzi.Etajele(doc);
        var idx = JsonCititor.Intreg(p, "etaj") ?? throw new ArgumentException("da `etaj` (indexul din rezumat)");
        if (idx < 0 || idx >= etaje.Count)
            throw new ArgumentException("nu exista nivelul " + idx);
        var niv = etaje[idx];
        // The first pass wants a printable, non-template floor plan of this level whose name
        // equals the level name, ignoring case. Otherwise the second pass takes the shortest name:
        // for level "Parter" with plans "Parter - Mobilier" (17 chars) and "Parter copy" (11), it
        // picks "Parter copy". Equal lengths keep collector order because OrderBy is stable.
        var plan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan
                     && v.GenLevel != null && v.GenLevel.Id == niv.Id && v.CanBePrinted)
            .FirstOrDefault(v => string.Equals(v.Name, niv.Nume, StringComparison.OrdinalIgnoreCase))
            ?? new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan
                         && v.GenLevel != null && v.GenLevel.Id == niv.Id && v.CanBePrinted)
                .OrderBy(v => v.Name.Length).FirstOrDefault()
            ?? throw new InvalidOperationException("nivelul „" + niv.Nume + "” n-are niciun plan de nivel");
        // Writes to the same "planse" folder that IaPlanse uses.
        return VedereaCaPdf(doc, plan, "planse", "Plan " + niv.Nume, "planului", "plan_etaj");
    }

    /// <summary>O vedere ca PDF în %TEMP%\BriveTro\&lt;dosar&gt;, cu numele curățat; răspunsul
    /// plan_etaj și foaie, cu fișierul pe care îl urcă apoi legătura.</summary>
    internal static string VedereaCaPdf(Document doc, View vedere, string dosar, string nume, string ce, string comanda)
    {
        var dir = Path.Combine(Path.GetTempPath(), "BriveTro", dosar);
        Directory.CreateDirectory(dir);
        // Each character that is invalid in a file name becomes '_', e.g. "Plan A/B" becomes "Plan
        // A_B". This keeps `cale` identical to the name that the exporter is given.
        foreach (var c in Path.GetInvalidFileNameChars()) nume = nume.Replace(c, '_');
        var cale = Path.Combine(dir, nume + ".pdf");
        // Deleting any older file first means the existence check after the export can only pass
        // if this export wrote the file.
        if (File.Exists(cale)) File.Delete(cale);
        // One view with Combine = true gives a single PDF named from FileName.
        FaraMarcaje(doc, () => doc.Export(dir, new List<ElementId> { vedere.Id }, new PDFExportOptions
        {
            FileName = nume, Combine = true,
        }));
        if (!File.Exists(cale)) throw new IOException("Revit n-a scris PDF-ul " + ce);
        Jurnal.Scrie(comanda + ": „" + vedere.Name + "” ca PDF");
        // Same response shape as IaPlanse: a list with one file, an empty `erori` list, and the
        // view name.
        return new JsonScriitor().Obiect().Bool("exportat", true).Cheie("fisiere").Lista()
            .Obiect().Text("id", vedere.UniqueId).Text("nume", nume + ".pdf").Text("cale", cale).GataObiect()
            .GataLista().Cheie("erori").Lista().GataLista().Text("vedere", vedere.Name)
            .GataObiect().ToString();
    }

    /// <summary>Vedere 3D ca PNG (ExportImage). Nu merge intr-un proiect fara nicio
    /// vedere 3D: atunci nu exista nimic de randat.</summary>
    public static string Vedere3D(UIDocument uidoc, Dictionary<string, object?> p)
    {
        var doc = uidoc.Document;
        // Vederea 3D activa, daca exista, e cea aleasa.
        var activa = doc.ActiveView as View3D;
        // The order of preference is: the active non-template 3D view (not checked for
        // printability), then a printable view named "{3D}", then the first printable orthographic
        // view, then any printable view, which may be a perspective view.
        var aleasa = (activa != null && !activa.IsTemplate ? activa : null)
            ?? new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(x => !x.IsTemplate && x.CanBePrinted).ToList()
                .FirstOrDefault(x => x.Name == "{3D}")
            ?? new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(x => !x.IsTemplate && x.CanBePrinted).ToList()
                .FirstOrDefault(x => !x.IsPerspective)
            ?? new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(x => !x.IsTemplate && x.CanBePrinted);
        if (aleasa == null)
            throw new InvalidOperationException(
                "proiectul n-are nicio vedere 3D: deschide o data vederea 3D implicita (View > 3D View), apoi cere din nou");

        var dir = Path.Combine(Path.GetTempPath(), "BriveTro", "vedere3d");
        Directory.CreateDirectory(dir);
        // Old files are cleared so that the newest PNG found after the export is the one it wrote.
        // A file that cannot be deleted stays, and the error is ignored.
        foreach (var f in Directory.GetFiles(dir)) { try { File.Delete(f); } catch { } }
        var radacina = Path.Combine(dir, "Vedere 3D");
        // With FitDirection Horizontal, PixelSize sets the image width to 1600 pixels.
        var opt = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews,
            FilePath = radacina,
            ZoomType = ZoomFitType.FitToPage,
            PixelSize = 1600,
            ImageResolution = ImageResolution.DPI_150,
            FitDirection = FitDirectionType.Horizontal,
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
        };
        // ExportRange.SetOfViews exports only the views listed here.
        opt.SetViewsAndSheets(new List<ElementId> { aleasa.Id });
        doc.ExportImage(opt);
        // The PNG is found by the newest write time rather than by building a name from
        // `radacina`.
        var cale = Directory.GetFiles(dir, "*.png").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            ?? throw new IOException("Revit n-a scris imaginea vederii 3D");
        Jurnal.Scrie("vedere_3d: „" + aleasa.Name + "” ca PNG");
        // `nume` is always "Vedere 3D.png", while `cale` is the path of the file actually found.
        return new JsonScriitor().Obiect().Bool("exportat", true).Cheie("fisiere").Lista()
            .Obiect().Text("id", aleasa.UniqueId).Text("nume", "Vedere 3D.png").Text("cale", cale).GataObiect()
            .GataLista().Cheie("erori").Lista().GataLista().Text("vedere", aleasa.Name)
            .GataObiect().ToString();
    }

    /// <summary>
    /// Selects the elements whose UniqueIds are in `elemente` and can zoom to them. The response
    /// reports how many were selected, how many were not found, and whether the zoom happened.
    /// </summary>
    public static string Selecteaza(UIDocument uidoc, Dictionary<string, object?> p)
    {
        var doc = uidoc.Document;
        if (!(p.TryGetValue("elemente", out var eo) && eo is List<object?> guide))
            throw new ArgumentException("parametri invalizi: lipseste lista `elemente` (guid-uri)");
        // `adauga` counts only when it is explicitly true; `zoom` defaults to true when it is
        // absent.
        var adauga = JsonCititor.Bool(p, "adauga") == true;
        var zoom = JsonCititor.Bool(p, "zoom") ?? true;

        var ids = new List<ElementId>();
        int negasite = 0;
        foreach (var o in guide)
        {
            string? g = o as string;
            // Non-string entries, empty strings and UniqueIds no longer in the model are all
            // counted in `negasite`.
            var elem = g != null && g.Length > 0 ? doc.GetElement(g) : null;
            if (elem == null) { negasite++; continue; }
            ids.Add(elem.Id);
        }
        if (ids.Count == 0)
            throw new InvalidOperationException("niciunul dintre elemente nu mai e in model");

        // Union with the current selection drops duplicates; without `adauga` the selection is
        // replaced. `selectate` counts `ids` as given, so the same GUID sent twice counts 2.
        var finale = adauga
            ? uidoc.Selection.GetElementIds().Union(ids).ToList()
            : ids;
        uidoc.Selection.SetElementIds(finale);

        bool facutZoom = false;
        if (zoom)
        {
            // The zoom targets only the requested elements, not those already selected.
            var elems = ids.Select(i => doc.GetElement(i)).ToList();
            BriveTro.Revit.Atribute.AsiguraVederea(uidoc, elems);
            // The active view is read after AsiguraVederea, so SeVad checks whichever view is
            // active after that call.
            var view = uidoc.ActiveView;
            if (BriveTro.Revit.Atribute.SeVad(doc, view, elems))
            {
                // A failed ShowElements is logged and not rethrown; the selection stays and `zoom`
                // reports false.
                try { uidoc.ShowElements(ids); facutZoom = true; }
                catch (Exception ex) { Jurnal.Scrie("selecteaza: zoom nereusit: " + ex.Message); }
            }
            else Jurnal.Scrie("selecteaza: fara zoom, elementele nu se vad in vederea activa");
        }
        Jurnal.Scrie("selecteaza: " + ids.Count + " elemente" + (facutZoom ? ", zoom" : ""));
        return new JsonScriitor().Obiect().Intreg("selectate", ids.Count).Intreg("negasite", negasite)
            .Bool("zoom", facutZoom).GataObiect().ToString();
    }

    /// <summary>Porneste o unealta din Revit dintr-o lista scurta (cheie -> PostableCommand).
    /// PostCommand nu e blocant; cererea se refuza cand alta comanda e in lucru sau
    /// vederea curenta n-o accepta.</summary>
    public static string Unealta(UIApplication app, Dictionary<string, object?> p)
    {
        // The key is trimmed and lower-cased. A missing key becomes "", which is not in the table,
        // so the error lists every known key.
        var cheie = (JsonCititor.Text(p, "unealta") ?? "").Trim().ToLowerInvariant();
        if (!UnelteRevit.TryGetValue(cheie, out var pcn))
            throw new ArgumentException("unealta necunoscuta in Revit: „" + cheie + "”. Cunosc: " +
                                        string.Join(", ", UnelteRevit.Keys));
        // Table values are PostableCommand member names parsed at run time. A name that this
        // Revit's enum lacks gives NotSupportedException instead of failing at load.
        if (!Enum.TryParse(pcn, out PostableCommand comanda))
            throw new NotSupportedException("comanda Revit „" + pcn + "” nu exista in versiunea asta de Revit");
        var id = RevitCommandId.LookupPostableCommandId(comanda);
        if (id == null || !app.CanPostCommand(id))
            throw new InvalidOperationException("Revit nu poate porni acum „" + pcn +
                                                "” (alta comanda in lucru sau vederea nu o permite)");
        // PostCommand only queues the command, which runs after the current API call returns, so
        // `pornita` means queued, not finished.
        app.PostCommand(id);
        Jurnal.Scrie("unealta: " + cheie + " -> " + pcn);
        return new JsonScriitor().Obiect().Text("unealta", cheie).Text("comanda_revit", pcn)
            .Bool("pornita", true).GataObiect().ToString();
    }

    /// <summary>
    /// Maps a client key to a PostableCommand member name, kept as a string so Unealta can parse it
    /// per call.
    /// </summary>
    internal static readonly Dictionary<string, string> UnelteRevit = new()
    {
        // categorii
        ["perete"] = "Wall", ["perete_structural"] = "StructuralWall", ["usa"] = "Door", ["fereastra"] = "Window",
        ["stalp"] = "ArchitecturalColumn", ["stalp_structural"] = "StructuralColumn", ["grinda"] = "Beam",
        ["placa"] = "ArchitecturalFloor", ["placa_structurala"] = "StructuralFloor", ["acoperis"] = "RoofByFootprint",
        ["scara"] = "Stair", ["balustrada"] = "Railing",
        ["camera"] = "Room", ["separator_camera"] = "RoomSeparator", ["eticheta_camera"] = "RoomTag",
        ["arie"] = "Area", ["nivel"] = "Level", ["ax"] = "Grid", ["gol_perete"] = "WallOpening",
        ["text"] = "Text", ["cota"] = "AlignedDimension", ["cota_liniara"] = "LinearDimension",
        ["cota_nivel"] = "SpotElevation", ["hasura"] = "FilledRegion", ["linie"] = "DetailLine",
        ["linie_model"] = "ModelLine",
        // documentatie
        ["eticheta"] = "TagByCategory", ["eticheteaza_tot"] = "TagAllNotTagged", ["sectiune"] = "Section",
        ["detaliu"] = "Callout", ["tabel"] = "ScheduleOrQuantities", ["plan_etaj"] = "FloorPlan",
        ["proprietati_tip"] = "TypeProperties",
        // administrare bibliotecii / proiectului
        ["unitati"] = "ProjectUnits", ["info_proiect"] = "ProjectInformation", ["materiale"] = "Materials",
        ["stiluri_obiecte"] = "ObjectStyles", ["vizibilitate"] = "VisibilityOrGraphics",
        ["stiluri_linii"] = "LineStyles", ["grosimi_linii"] = "LineWeights", ["modele_hasura"] = "FillPatterns",
        ["parametri_proiect"] = "ProjectParameters", ["parametri_partajati"] = "SharedParameters",
        ["arii_volume"] = "AreaAndVolumeComputations",
    };

    /// <summary>
    /// Control ids of markers placed by Marcheaza; Sterge and StergeMarcaje remove them, and
    /// FaraMarcaje hides them during exports.
    /// </summary>
    private static readonly List<int> _marcaje = new();
    /// <summary>
    /// Holds the view of the latest Marcheaza call.
    /// </summary>
    private static ElementId _vedereMarcaje = ElementId.InvalidElementId;

    /// <summary>
    /// Keys are the colour names clients send. Unknown names become "galben" in both marking
    /// methods. Made on first use, so the class's other commands don't wait on WPF.
    /// </summary>
    private static Dictionary<string, System.Windows.Media.Color>? _culori;
    /// <summary>
    /// Imagine indexes this table directly, so every caller must pass one of these five keys; both
    /// marking methods fall back to "galben".
    /// </summary>
    private static Dictionary<string, System.Windows.Media.Color> Culori => _culori ??= new()
    {
        ["rosu"] = System.Windows.Media.Color.FromRgb(220, 38, 38),
        ["galben"] = System.Windows.Media.Color.FromRgb(234, 179, 8),
        ["verde"] = System.Windows.Media.Color.FromRgb(22, 163, 74),
        ["verde_fosforescent"] = System.Windows.Media.Color.FromRgb(57, 255, 20),
        ["galben_fosforescent"] = System.Windows.Media.Color.FromRgb(255, 240, 31),
    };

    /// <summary>
    /// UniqueId to control id for automatic markers, at most one per element. They are kept apart
    /// from `_marcaje`, so Sterge leaves them in place.
    /// </summary>
    private static readonly Dictionary<string, int> _automate = new();

    private static List<ViewSheet> Planse(Document doc)
    {
        // Placeholder sheets and templates are excluded. Ordinal sorting puts "A10" before "A2".
        return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder && !s.IsTemplate)
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// `nume` and `titlu` both carry the sheet name.
    /// </summary>
    public static string ListaPlanse(Document doc)
    {
        var planse = Planse(doc);
        var o = new JsonScriitor().Obiect().Cheie("planse").Lista();
        foreach (var s in planse)
            o.Obiect().Text("id", s.UniqueId).Text("ref", s.SheetNumber).Text("nume", s.Name)
                .Text("titlu", s.Name).GataObiect();
        return o.GataLista().Intreg("total", planse.Count).GataObiect().ToString();
    }

    /// <summary>Exporta in PDF/DXF/DWG pentru plansele primite ca GUID, sau pentru toate.</summary>
    public static string IaPlanse(Document doc, Dictionary<string, object?> p)
    {
        var toate = Planse(doc);
        List<ViewSheet> alese = toate;
        // A missing or empty `planse` list means all sheets. Non-string entries and GUIDs with no
        // matching sheet are dropped silently.
        if (p.TryGetValue("planse", out var po) && po is List<object?> guide && guide.Count > 0)
        {
            var cerute = new HashSet<string>(guide.OfType<string>());
            alese = toate.Where(s => cerute.Contains(s.UniqueId)).ToList();
        }
        // Also throws when the project has no sheets at all.
        if (alese.Count == 0) throw new InvalidOperationException("nicio plansa aleasa nu e in proiect");
        // The cap is applied after sorting: with 25 sheets and no list, only the first 20 by
        // number are exported, and the rest are not reported.
        alese = alese.Take(MaxPlansePeCerere).ToList();
        var format = (JsonCititor.Text(p, "format") ?? "").Trim().ToLowerInvariant();
        if (format.Length == 0) format = "pdf";
        if (format is not ("pdf" or "dxf" or "dwg"))
            throw new ArgumentException("`format`: pdf, dxf sau dwg");

        var dir = Path.Combine(Path.GetTempPath(), "BriveTro", "planse");
        Directory.CreateDirectory(dir);
        var o = new JsonScriitor().Obiect().Bool("exportat", true).Cheie("fisiere").Lista();
        var erori = new List<string>();
        foreach (var s in alese)
        {
            var nume = NumeFisier(s);
            var cale = Path.Combine(dir, nume + "." + format);
            // Each sheet has its own try block, so one failure is recorded in `erori` and the loop
            // goes on; `exportat` stays true even when every sheet fails.
            try
            {
                // Marcajele temporare se ascund cat dureaza exportul, ca sa nu ajunga
                // pe plansa, si se reafiseaza dupa.
                if (File.Exists(cale)) File.Delete(cale);
                var vederi = new List<ElementId> { s.Id };
                if (format == "pdf")
                    FaraMarcaje(doc, () => doc.Export(dir, vederi, new PDFExportOptions
                    {
                        FileName = nume, Combine = true,
                    }));
                else if (format == "dxf")
                    FaraMarcaje(doc, () => doc.Export(dir, nume, vederi, new DXFExportOptions()));
                else
                    // MergedViews aduna plansa si vederile puse pe ea intr-un singur model.
                    FaraMarcaje(doc, () => doc.Export(dir, nume, vederi, new DWGExportOptions { MergedViews = true }));
                // Revit poate returna true fara sa fi scris nimic: doar fisierul pe disc e dovada.
                if (!File.Exists(cale))
                    throw new IOException("Revit n-a scris fisierul " + Path.GetFileName(cale));
                o.Obiect().Text("id", s.UniqueId).Text("nume", nume + "." + format).Text("cale", cale)
                    .GataObiect();
            }
            catch (Exception ex) { erori.Add(s.SheetNumber + " " + s.Name + ": " + ex.Message); }
        }
        o.GataLista().Cheie("erori").Lista();
        foreach (var e in erori) o.Text(e);
        // Logs successes as the chosen count minus the error count.
        Jurnal.Scrie("ia_planse: " + (alese.Count - erori.Count) + " din " + alese.Count + " exportate");
        return o.GataLista().GataObiect().ToString();
    }

    /// <summary>Cotele din model: puncte (capetele segmentelor) + valorile masurate, cu etajul si
    /// vederea din care se citesc. „etaj” filtreaza pe etajul ales; „max” limiteaza raspunsul.</summary>
    public static string Cote(Document doc, Dictionary<string, object?> p)
    {
        // Nivel -> etaj (index), ca fiecare cota sa spuna de la ce etaj e.
        var etajDeNivel = Comenzi.Etajele(doc).ToDictionary(e => e.Id, e => e.Index);
        // Null means every level. Dimensions whose view is not a floor plan of a known level get
        // `etaj` -1, and are skipped whenever `etaj` is given, because null never equals a
        // requested index.
        var cerut = JsonCititor.Intreg(p, "etaj");
        // `max` is clamped to 1..2000 with a default of 300: 0 becomes 1 and 5000 becomes 2000.
        int max = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "max") ?? 300, 2000));
        var o = new JsonScriitor().Obiect().Cheie("cote").Lista();
        int scrise = 0; bool taiat = false;
        foreach (var d in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>())
        {
            // Cotele spot si cele fara drum Line se sar.
            if (d is SpotDimension || d.Curve is not Line drum) continue;
            int? niv = d.View is ViewPlan vp && vp.GenLevel != null && etajDeNivel.TryGetValue(vp.GenLevel.Id, out var i) ? i : (int?)null;
            if (cerut != null && niv != cerut) continue;
            // This check runs after the type and level filters, so `trunchiat` is true when
            // another matching dimension exists, even if that dimension would later be skipped for
            // lacking values.
            if (scrise >= max) { taiat = true; break; }

            // Puncte: fiecare segment are capetele lui in model; o cota simpla sta intre
            // cele doua puncte ale ei.
            var dirC = drum.Direction;

            var puncte = new List<XYZ>();
            var valori = new List<double>();
            var texte = new List<string>();
            // Each segment's Origin is treated as its midpoint. The first valued segment adds its
            // start and end points, and each later one adds only its end. For example, origin 1.5
            // with value 3 gives 0 and 3, then origin 4 with value 2 adds 5, giving [0, 3, 5].
            // Segments without a value are skipped.
            if (d.Segments.Size > 0)
            {
                bool prim = true;
                foreach (DimensionSegment sg in d.Segments)
                {
                    if (!sg.Value.HasValue) continue;
                    if (prim) { puncte.Add(sg.Origin - dirC * (sg.Value.Value / 2)); prim = false; }
                    puncte.Add(sg.Origin + dirC * (sg.Value.Value / 2));
                    valori.Add(Comenzi.M(sg.Value.Value));
                    // `texte` stays index-aligned with `valori` and uses "" where a segment has no
                    // override.
                    texte.Add(sg.ValueOverride ?? "");
                }
            }
            else if (d.Value.HasValue)
            {
                puncte.Add(d.Origin - dirC * (d.Value.Value / 2));
                puncte.Add(d.Origin + dirC * (d.Value.Value / 2));
                valori.Add(Comenzi.M(d.Value.Value)); texte.Add(d.ValueOverride ?? "");
            }
            // Dimensions with no measured value are skipped without counting toward `max`.
            if (valori.Count == 0) continue;

            o.Obiect().Text("guid", d.UniqueId).Intreg("etaj", niv ?? -1).Text("vedere", d.View?.Name ?? "");
            o.Cheie("puncte").Lista();
            // Only X and Y are written, with 4 decimals; Z is dropped.
            foreach (var pc in puncte) o.Lista().Numar(Comenzi.M(pc.X), 4).Numar(Comenzi.M(pc.Y), 4).GataLista();
            o.GataLista().Cheie("valori_m").Lista();
            foreach (var vm in valori) o.Numar(vm, 4);
            o.GataLista();
            // The `texte` key appears only when at least one override text is non-empty.
            if (texte.Any(t => t.Length > 0))
            {
                o.Cheie("texte").Lista();
                foreach (var t in texte) o.Text(t);
                o.GataLista();
            }
            o.GataObiect();
            scrise++;
        }
        Jurnal.Scrie("cote: " + scrise + (taiat ? " (taiat)" : ""));
        return o.GataLista().Bool("trunchiat", taiat).GataObiect().ToString();
    }

    /// <summary>Imaginea unui marcaj (cerc colorat, 24x24), creata o singura data pe disc.</summary>
    private static string Imagine(string nivel)
    {
        // Images are cached per colour name under LocalApplicationData. An existing file is
        // reused, so a changed colour in Culori does not reach images already on disk.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "marcaje");
        Directory.CreateDirectory(dir);
        var cale = Path.Combine(dir, nivel + ".bmp");
        if (File.Exists(cale)) return cale;
        // Draws a filled circle of radius 10 centred at (12, 12) with a 2-pixel white outline; at
        // 96 DPI one unit is one pixel.
        var vizual = new DrawingVisual();
        using (var dc = vizual.RenderOpen())
            dc.DrawEllipse(new SolidColorBrush(Culori[nivel]), new Pen(Brushes.White, 2),
                new System.Windows.Point(12, 12), 10, 10);
        var bmp = new RenderTargetBitmap(24, 24, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(vizual);
        var enc = new BmpBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using (var fs = File.Create(cale)) enc.Save(fs);
        return cale;
    }

    /// <summary>Pune marcaje colorate (doar vizuale) pe elemente, in vederea activa.</summary>
    public static string Marcheaza(UIDocument uidoc, Dictionary<string, object?> p)
    {
        var doc = uidoc.Document;
        var vedere = uidoc.ActiveView;
        if (!(p.TryGetValue("elemente", out var eo) && eo is List<object?> elemente))
            throw new ArgumentException("parametri invalizi: lipseste lista `elemente`");
        var tgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(doc);
        // Unless `adauga` is true, the earlier manual markers are removed first; automatic markers
        // are untouched.
        if (JsonCititor.Bool(p, "adauga") != true) Sterge(tgm);

        int marcate = 0, negasite = 0, inAfara = 0;
        foreach (var m in elemente.OfType<Dictionary<string, object?>>())
        {
            var elem = doc.GetElement(JsonCititor.Text(m, "guid") ?? "");
            if (elem == null) { negasite++; continue; }
            // An element with no bounding box in the active view is counted in `in_afara_vederii`
            // and gets no marker.
            var bb = elem.get_BoundingBox(vedere);
            if (bb == null) { inAfara++; continue; }
            var nivel = JsonCititor.Text(m, "nivel");
            if (nivel == null || !Culori.ContainsKey(nivel)) nivel = "galben";
            // The marker sits at the centre of the element's box in this view.
            var centru = (bb.Min + bb.Max) / 2;
            _marcaje.Add(tgm.AddControl(new InCanvasControlData(Imagine(nivel), centru), vedere.Id));
            marcate++;
        }
        _vedereMarcaje = vedere.Id;
        Jurnal.Scrie("marcheaza: " + marcate + " in vederea „" + vedere.Name + "”, " + inAfara + " in afara, " +
                     negasite + " negasite");
        return new JsonScriitor().Obiect().Intreg("marcate", marcate).Intreg("negasite", negasite)
            .Intreg("in_afara_vederii", inAfara).Text("vedere", vedere.Name)
            .Text("nota", "marcajele sint doar vizuale, in vederea activa; nu se salveaza in proiect")
            .GataObiect().ToString();
    }

    /// <summary>Marcaje automate, tinute separat pe GUID: cele din `curate` si cele reinnoite
    /// se scot intai, apoi se pun cele noi. Intoarce cate s-au pus.</summary>
    internal static int MarcheazaAutomat(UIDocument uidoc, List<(string, string)> marcaje, List<string> curate)
    {
        var doc = uidoc.Document;
        var vedere = uidoc.ActiveView;
        var tgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(doc);
        // Removes the marker of every GUID in `curate` and of every GUID about to be marked again,
        // so each element keeps at most one automatic marker. Removal errors are ignored.
        foreach (var guid in curate.Concat(marcaje.Select(m => m.Item1)))
        {
            if (_automate.TryGetValue(guid, out var ctrl))
            {
                try { tgm.RemoveControl(ctrl); } catch { }
                _automate.Remove(guid);
            }
        }
        int puse = 0;
        foreach (var (guid, nivel) in marcaje)
        {
            // A missing element or an empty bounding box is skipped. Its old marker was already
            // removed above, so the element ends up with none.
            var bb = doc.GetElement(guid)?.get_BoundingBox(vedere);
            if (bb == null) continue;
            var culoare = Culori.ContainsKey(nivel ?? "") ? nivel! : "galben";
            _automate[guid] = tgm.AddControl(new InCanvasControlData(Imagine(culoare), (bb.Min + bb.Max) / 2), vedere.Id);
            puse++;
        }
        return puse;
    }

    internal static int MarcheazaGuiduri(UIDocument uidoc, IEnumerable<string> guiduri, string nivel)
    {
        // Each GUID becomes a Marcheaza entry with the same colour. Because `adauga` is not
        // passed, Marcheaza clears the existing manual markers first.
        var elemente = guiduri.Select(g => (object?)new Dictionary<string, object?> { ["guid"] = g, ["nivel"] = nivel })
            .ToList();
        // An empty input returns 0 before any marker is touched.
        if (elemente.Count == 0) return 0;
        try
        {
            var rez = JsonCititor.Obiect(Marcheaza(uidoc, new Dictionary<string, object?> { ["elemente"] = elemente }));
            // The count is read back from the JSON text; any value that is not a double yields 0.
            return rez.TryGetValue("marcate", out var m) && m is double d ? (int)d : 0;
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as 0 markers, not rethrown.
            Jurnal.Eroare("marcaje.modificari", ex, null);
            return 0;
        }
    }

    /// <summary>Ascunde marcajele cat ruleaza `f` (de ex. un export) si le reafiseaza dupa.</summary>
    internal static T FaraMarcaje<T>(Document doc, Func<T> f)
    {
        var tgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(doc);
        // Snapshot of all manual and automatic marker ids taken before `f` runs.
        var toate = _marcaje.Concat(_automate.Values).ToList();
        foreach (var id in toate)
        {
            // Errors for ids that no longer exist are ignored.
            try { tgm.SetVisibility(id, false); } catch { }
        }
        try
        {
            return f();
        }
        finally
        {
            // Runs even if `f` throws. Every listed marker ends visible, whatever its visibility
            // was before.
            foreach (var id in toate)
            {
                try { tgm.SetVisibility(id, true); } catch { }
            }
        }
    }

    /// <summary>
    /// Removes only manual markers and empties `_marcaje`, even for ids whose removal failed.
    /// </summary>
    private static void Sterge(TemporaryGraphicsManager tgm)
    {
        foreach (var id in _marcaje)
        {
            try { tgm.RemoveControl(id); } catch { }
        }
        _marcaje.Clear();
    }

    public static string StergeMarcaje(Document doc)
    {
        var tgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(doc);
        // The count is taken before removal, so it includes markers whose removal failed.
        int sterse = _marcaje.Count + _automate.Count;
        Sterge(tgm);
        foreach (var id in _automate.Values)
        {
            try { tgm.RemoveControl(id); } catch { }
        }
        _automate.Clear();
        Jurnal.Scrie("sterge_marcaje: " + sterse);
        return new JsonScriitor().Obiect().Intreg("sterse", sterse).GataObiect().ToString();
    }

    /// <summary>
    /// Upper limit on sheets exported by one IaPlanse call.
    /// </summary>
    private const int MaxPlansePeCerere = 20;

    private static string NumeFisier(ViewSheet s)
    {
        // E.g. "A101" and "Plan parter" give "A101 Plan parter". Invalid characters become '_',
        // and the result is cut to 100 characters.
        var n = (s.SheetNumber + " " + s.Name).Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return n.Length > 100 ? n[..100] : n;
    }
}
