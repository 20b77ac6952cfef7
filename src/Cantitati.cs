using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BriveTro.Revit;

/// <summary>
/// Cantitatile de materiale ale elementelor structurale ale modelului: unde exista,
/// <b>stratificat</b>. Un perete din BCA+intonach+vopsea devine TREI randuri (volum per strat), nu
/// volumul brut o data.
///
/// Volumul pe material vine de la API (`Element.GetMaterialVolume`) si se imparte pe straturile
/// cu acel material dupa latimea lor (`CompoundStructureLayer.Width`); unde API-ul nu da volumul
/// materialului, volumul brut al elementului se repartizeaza pe straturi dupa latime.
/// </summary>
internal static class Cantitati {
    /// <summary>Tip de element -> categorii Revit.</summary>
    private static readonly (string tip, BuiltInCategory[] cat)[] Feluri = {
        ("stalpi",     new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns }),
        ("grinzi",     new[] { BuiltInCategory.OST_StructuralFraming }),
        ("pereti",     new[] { BuiltInCategory.OST_Walls }),
        ("plansee",    new[] { BuiltInCategory.OST_Floors }),
        ("acoperisuri", new[] { BuiltInCategory.OST_Roofs }),
    };

    /// <summary>"Materiale" — volume pe material si strat.<br/>
    /// Parametri: p["doar_selectia"] (bool — restrange la selectia Revit curenta:
    /// nimic selectat -> eroare, sa nu intoarca tot modelul ca si cum ar fi selectia),
    /// p["tipuri"] (lista — vezi Feluri, plus "invelitori" pentru acoperisurile prin extrudare;
    /// implicit toate), p["etaj"] (index de nivel), p["max"] (intreg 1..20000).</summary>
    public static string Materiale(UIDocument uidoc, Dictionary<string, object?> p) {
        Document doc = uidoc.Document;
        HashSet<ElementId>? filtru = JsonCititor.Bool(p, "doar_selectia") == true
            ? new HashSet<ElementId>(uidoc.Selection.GetElementIds())
            : null;
        if (filtru is { Count: 0 }) throw new ArgumentException("nimic selectat in Revit: selecteaza elementele (sau cere fara `doar_selectia`)");
        // Non-string entries are ignored. A missing or empty list keeps all types.
        HashSet<string>? tipuri = p.TryGetValue("tipuri", out var t) && t is List<object?> lt && lt.Count > 0
            ? new HashSet<string>(lt.OfType<string>())
            : null;
        int? etaj = JsonCititor.Intreg(p, "etaj");
        // A missing max gives 20000. Out-of-range values are clamped, e.g. 0 gives 1 and 50000
        // gives 20000.
        int limita = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "max") ?? 20000, 20_000));
        Dictionary<ElementId, int> indexe = Comenzi.Etajele(doc).ToDictionary(e => e.Id, e => e.Index);
        int? Etajul(Element e) => e.LevelId is { } niv && indexe.TryGetValue(niv, out int i) ? i : (int?)null;
        static double M3(double ft3) => UnitUtils.ConvertFromInternalUnits(ft3, UnitTypeId.CubicMeters);

        JsonScriitor js = new JsonScriitor()
            .Obiect()
            .Cheie("elemente").Lista();
        int emise = 0;
        bool trunchiat = false;
        foreach ((string tip, BuiltInCategory[] cat) in Feluri) {
            foreach (Element f in new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(cat.ToList()))
                .WhereElementIsNotElementType()) {
                // Extrusion roofs are reported as "invelitori", so a tipuri filter must name that
                // value to include them.
                string tipK = tip == "acoperisuri" && f is ExtrusionRoof ? "invelitori" : tip;
                if (tipuri is not null && !tipuri.Contains(tipK)) continue;
                // Elements without a level, or whose level is not in Etajele, never match an etaj
                // filter.
                if (etaj.HasValue && Etajul(f) != etaj) continue;
                if (filtru is not null && !filtru.Contains(f.Id)) continue;
                // Only Basic walls are kept. Skipped walls don't count toward the limit.
                if (f is Wall w && w.WallType.Kind != WallKind.Basic) continue;   // doar pereti simpli
                // Checked after the filters, so only matching elements count toward the limit.
                // trunchiat is set only when at least one more matching element exists.
                if (emise >= limita) { trunchiat = true; break; }
                List<(string mat, double volum, double? grosime)> randuri = Straturi(doc, f, M3);
                // etaj is -1 when the element's level is not among Etajele.
                js.Obiect()
                    .Text("guid", f.UniqueId)
                    .Text("tip", tipK)
                    .Intreg("etaj", Etajul(f) ?? -1);
                if (doc.GetElement(f.GetTypeId()) is { } t2) {
                    js.Text("compozit", (t2 is FamilySymbol fs ? fs.FamilyName + " : " : "") + t2.Name);
                }
                js.Cheie("straturi").Lista();
                foreach ((string mat, double volum, double? grosime) in randuri) {
                    js.Obiect().Text("material", mat).Numar("volum_m3", volum, 4);
                    if (grosime is { } gr) js.Numar("grosime_m", gr, 4);
                    js.GataObiect();
                }
                js.GataLista().GataObiect();
                emise++;
            }
            // The break above leaves only the inner collector loop. This one stops the remaining
            // categories too.
            if (trunchiat) break;
        }
        Jurnal.Scrie("materiale: " + emise + " elemente" + (trunchiat ? " (taiat)" : ""));
        // Closes the "elemente" list before the flag is added to the outer object.
        return js.GataLista().Bool("trunchiat", trunchiat).GataObiect().ToString()!;
    }

    /// <summary>Elemente cu structura compusa: volumul fiecarui material se imparte pe straturile
    /// lui dupa latime, cu grosimea stratului. Celelalte elemente: un rand pe material, cu volumul
    /// lui si fara grosime. Lipsa materialului ramane vizibila ca "(fără material)".</summary>
    private static List<(string mat, double volum, double? grosime)> Straturi(Document doc, Element e,
        Func<double, double> m3) {
        string Nume(ElementId id) => id == ElementId.InvalidElementId ? "(fără material)"
            : doc.GetElement(id) is Autodesk.Revit.DB.Material m ? m.Name : "";
        var rezultat = new List<(string, double, double?)>();
        CompoundStructure? structura = doc.GetElement(e.GetTypeId())
            is HostObjAttributes ho ? ho.GetCompoundStructure() : null;
        if (structura is { LayerCount: > 0 }) {
            // Layers of width up to 1e-9 are dropped, so they get no row and add nothing to
            // totalLatime.
            var straturi = structura.GetLayers().Where(s => s.Width > 1e-9).ToList();
            double bruteFt = e.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0;
            double totalLatime = straturi.Sum(s => s.Width);
            // Grouped by material because GetMaterialVolume gives the element's whole volume for
            // that material. It is split once across all layers of that material, not counted once
            // per layer.
            foreach (IGrouping<ElementId, CompoundStructureLayer> grup in straturi.GroupBy(s => s.MaterialId)) {
                double volumGrup;
                try {
                    // An invalid material id goes straight to the width-based fallback below.
                    if (grup.Key == ElementId.InvalidElementId) throw new ArgumentException();
                    volumGrup = m3(e.GetMaterialVolume(grup.Key));
                } catch (Exception) {
                    // fara volum pe material: volumul brut, repartizat pe straturi dupa latime
                    volumGrup = totalLatime > 0 ? m3(bruteFt) * grup.Sum(s => s.Width) / totalLatime : 0;
                }
                double latimeGrup = grup.Sum(s => s.Width);
                foreach (CompoundStructureLayer s in grup) {
                    rezultat.Add((Nume(grup.Key),
                        latimeGrup > 0 ? volumGrup * s.Width / latimeGrup : 0,
                        Comenzi.M(s.Width)));
                }
            }
            return rezultat;
        }
        foreach (ElementId id in e.GetMaterialIds(false)) {
            double v;
            // Materials whose volume query throws are skipped.
            try { v = m3(e.GetMaterialVolume(id)); } catch (Exception) { continue; }
            // Volumes up to 1e-9 m³ are omitted.
            if (v > 1e-9) rezultat.Add((Nume(id), v, null));
        }
        return rezultat;
    }
}
