using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

internal static partial class Tamplarie
{
    // Roluri de material deduse din numele parametrului sursă; câștigă primul
    // rol potrivit. Panoul și foaia se iau doar pentru uși.
    private static readonly (string Cheie, string[] Cuvinte, bool DoarUsa)[] RoluriMaterial =
    [
        ("gs_frame_mat", ["frame", "toc", "rama", "trim"], false),
        ("gs_glass_mat", ["glass", "glazing", "sticla", "geam"], false),
        ("gs_panel_mat", ["panel", "panou"], true),
        ("gs_leaf_mat", ["door", "leaf", "foaie", "usa"], true),
        ("gs_sash_mat", ["sash", "cercevea"], false),
    ];

    /// <summary>
    /// Scrie parametrii unei uși/ferestre: modul de deschidere (<c>gs_leaf_optype</c>)
    /// sau panourile IFC (<c>ifc_DoorPanel</c>/<c>ifc_WindowPanel</c> — doar pentru tipurile
    /// deduse fără ambiguitate), materiale pe roluri, dimensiuni de toc,
    /// performanțe. <paramref name="usa"/>: ușa, altfel fereastra.
    /// </summary>
    internal static void Scrie(JsonScriitor w, Document doc, FamilyInstance fi, bool usa)
    {
        var tip = fi.Symbol;
        // Marcajul instanței, altfel marcajul tipului.
        var cod = Comenzi.Param(fi, BuiltInParameter.ALL_MODEL_MARK);
        if (cod.Length == 0) cod = Comenzi.Param(tip, BuiltInParameter.ALL_MODEL_TYPE_MARK);
        if (cod.Length > 0) w.Text("id", cod);
        if (tip != null) w.Text("obiect", tip.FamilyName + " : " + tip.Name);
        w.Bool("oglindit", fi.Mirrored);
        if (fi.Host is Wall gazda) w.Numar("grosime_perete_m", Comenzi.M(gazda.Width), 3);

        var nume = Normal(tip?.FamilyName + " " + tip?.Name);
        // The instance comes before its type, so instance values win over type values in materials
        // and ratings.
        var surse = new[] { (Element)fi, tip }.Where(x => x != null).ToList<Element>();

        // Everything written until GataObiect goes inside "parametri".
        w.Cheie("parametri").Obiect();
        if (usa) Usa(w, nume);              // modul de deschidere sau panelul ifc pentru uși
        else Fereastra(w, nume);            // panelul ifc pentru ferestre (unde e clar)
        Materiale(w, doc, surse, usa);
        Dimensiuni(w, surse);
        Performante(w, surse);
        w.GataObiect();
    }

    // Modul de deschidere al foii, ca text; ușile de garaj/rulou rămân fără.
    private static void Usa(JsonScriitor w, string nume)
    {
        // Garage and rolling doors leave the method here, so they get neither gs_leaf_optype nor
        // ifc_DoorPanel.
        if (Are(nume, "overhead", "sectional", "garage", "garaj", "rolling", "rulou")) return;
        string tipPanel = null;
        if (Are(nume, "double acting", "dublu sens", "swing door")) tipPanel = "double acting";
        else if (Are(nume, "pocket", "in perete")) tipPanel = "pocket";
        else if (Are(nume, "sliding", "glisant", "culisant")) tipPanel = "sliding";
        else if (Are(nume, "bifold", "bi fold", "folding", "pliant")) tipPanel = "bifold";
        else if (Are(nume, "revolving", "rotativ")) tipPanel = "revolving";

        // Ușă dublă batantă: două panouri IFC de câte o jumătate, stânga și dreapta.
        var dublu = Are(nume, "double", "dubla", "dublu", "2 foi", "two leaf", "pair");
        // "double acting" also contains "double". Because its panel type is already set, it is not
        // written as a two-leaf door.
        if (tipPanel == null && dublu)
        {
            w.Cheie("ifc_DoorPanel").Lista()
                .Numar(0, 3).Numar(0.5, 3).Intreg(1).Intreg(1)
                .Numar(0, 3).Numar(0.5, 3).Intreg(1).Intreg(3)
                .GataLista();
            return;
        }
        // This is the fallback for plain doors. "door" and "usa" match most door family names.
        if (tipPanel == null && Are(nume, "single", "simpla", "flush", "panel", "door", "usa"))
            tipPanel = "side hung";
        if (tipPanel != null) w.Text("gs_leaf_optype", tipPanel);
    }

    // Codul de operare al panoului de fereastră, dedus din nume; fără potrivire
    // nu se scrie nimic. „double hung" conține el însuși „double", deci se scoate
    // înainte de a verifica dacă fereastra are două canate.
    private static void Fereastra(JsonScriitor w, string nume)
    {
        int enumOp;
        // The order of checks matters. "oscilobatant" and "rabatant" contain "batant", so tilt
        // and awning must be tested before casement.
        if (Are(nume, "double hung", "single hung", "ghilotina")) enumOp = 10;
        else if (Are(nume, "sliding", "glisant", "culisant")) enumOp = 9;
        else if (Are(nume, "tilt", "oscilobatant")) enumOp = 3;
        else if (Are(nume, "awning", "top hung", "rabatant")) enumOp = 6;
        else if (Are(nume, "casement", "batant")) enumOp = 1;
        else if (Are(nume, "hopper", "bottom hung", "basculant")) enumOp = 5;
        else if (Are(nume, "pivot")) enumOp = 8;
        else if (Are(nume, "fixed", "fix ", " fix", "fixa")) enumOp = 12;
        else return;
        var dublu = enumOp == 10 ? nume.Replace("double hung", "").Contains("double")
            : Are(nume, "double", "dbl", "dubla", "dublu", "2 panel", "2 canate", "twin");
        w.Cheie("ifc_WindowPanel").Lista();
        // Two panels share the same operation code and differ only in their last value. A single
        // panel uses 2.
        if (dublu)
            w.Numar(0, 3).Numar(0, 3).Intreg(enumOp).Intreg(1).Numar(0, 3).Numar(0, 3).Intreg(enumOp).Intreg(3);
        else
            w.Numar(0, 3).Numar(0, 3).Intreg(enumOp).Intreg(2);
        w.GataLista();
    }

    private static void Materiale(JsonScriitor w, Document doc, System.Collections.Generic.List<Element> surse, bool usa)
    {
        var deja = new System.Collections.Generic.HashSet<string>();
        foreach (var s in surse)
            foreach (Parameter p in s.Parameters)
            {
                if (p?.Definition == null || p.StorageType != StorageType.ElementId || !p.HasValue) continue;
                if (doc.GetElement(p.AsElementId()) is not Material mat) continue;
                // Normalizing lets "Frame_Material" match the keyword "frame" as "frame material".
                var sursa = Normal(p.Definition.Name);
                // Role order decides ties. "door frame material" normalizes to a name containing
                // both "frame" and "door", so it lands in gs_frame_mat, not gs_leaf_mat.
                foreach (var (cheie, cuvinte, doarUsa) in RoluriMaterial)
                {
                    // Each role is filled once, from the first parameter that claims it. Because
                    // of the break, one parameter fills at most one role.
                    if (deja.Contains(cheie) || (doarUsa && !usa) || !Are(sursa, cuvinte)) continue;
                    w.Text(cheie, mat.Name);
                    deja.Add(cheie);
                    break;
                }
            }
    }

    private static void Dimensiuni(JsonScriitor w, System.Collections.Generic.List<Element> surse)
    {
        var cautari = new (string Cheie, string[] Cuvinte)[]
        {
            ("gs_frame_width", ["frame width", "latime toc", "latimea tocului"]),
            ("gs_frame_thk", ["frame depth", "frame thickness", "adancime toc", "grosime toc"]),
            ("gs_glass_thk", ["glass thickness", "glazing thickness", "grosime geam", "grosime sticla"]),
        };
        foreach (var (cheie, cuvinte) in cautari)
        {
            var val = Cauta(surse, cuvinte, p => p.StorageType == StorageType.Double ? p.AsDouble() : double.NaN);
            // NaN marks a parameter that is not numeric. Zero and negative values are treated as
            // unset.
            if (!double.IsNaN(val) && val > 0) w.Numar(cheie, Comenzi.M(val), 4);
        }
    }

    private static void Performante(JsonScriitor w, System.Collections.Generic.List<Element> surse)
    {
        // Only a positive U value is used. It is written as Revit's formatted display string, not
        // as a number.
        var u = surse.Select(Compat.CoeficientU).FirstOrDefault(p => p != null && p.HasValue && p.AsDouble() > 0)
            ?.AsValueString();
        if (!string.IsNullOrWhiteSpace(u)) w.Text("gs_list_heattransfer", u);
        // Rezistența la foc: parametrul nativ, altfel un parametru găsit după nume.
        var fr = surse.Select(x => Comenzi.Param(x, BuiltInParameter.DOOR_FIRE_RATING))
            .FirstOrDefault(x => x.Length > 0);
        if (string.IsNullOrEmpty(fr))
            fr = Cauta(surse, ["fire rating", "rezistenta la foc", "ei "], Text);
        if (!string.IsNullOrWhiteSpace(fr)) w.Text("gs_list_firerating", fr);
        var ac = Cauta(surse, ["acoustic", "acustic", "stc", "rw"], Text);
        if (!string.IsNullOrWhiteSpace(ac)) w.Text("gs_list_acousticrating", ac);
    }

    private static string Text(Parameter p) => p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();

    // Valoarea primului parametru cu valoare al cărui nume conține unul dintre cuvinte, căutat pe
    // surse în ordine (instanța înaintea tipului); fără potrivire, valoarea implicită (0, null).
    private static T Cauta<T>(System.Collections.Generic.List<Element> surse, string[] cuvinte, System.Func<Parameter, T> valoare)
    {
        foreach (var s in surse)
            foreach (Parameter p in s.Parameters)
                // Un spațiu la coadă, ca „ei ” să prindă și numele care se termină în „EI”.
                if (p?.Definition != null && p.HasValue && Are(Normal(p.Definition.Name) + " ", cuvinte))
                    return valoare(p);
        return default!;
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so text must already have gone through Normal.
    /// </summary>
    private static bool Are(string text, params string[] cuvinte) =>
        cuvinte.Any(c => text.Contains(c, System.StringComparison.Ordinal));

    // Litere mici, cratimele și underscore-urile devin spații, fără diacritice.
    private static string Normal(string s) => (s ?? "").ToLowerInvariant()
        .Replace('-', ' ').Replace('_', ' ')
        .Replace('ă', 'a').Replace('â', 'a').Replace('î', 'i').Replace('ș', 's').Replace('ş', 's')
        .Replace('ț', 't').Replace('ţ', 't');
}
