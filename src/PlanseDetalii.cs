using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace BriveTro.Revit;
/// <summary>
/// Plansele unui fisier ca le-ar pune un coordonator in manifest — id + ref + nume,
/// formatul paginii si dimensiunile blocului titlu, vederile aflate pe fiecare plansa
/// (cu scara si pozitia pe etaj) si listele/schedule-urile care au plecat acolo.
/// Citirea e pur informativa: nimic din model nu se modifica.
/// </summary>
internal static class PlanseDetalii
{
    /// <summary>
    /// Caps how many sheets are written. It counts only sheets that pass the "planse" filter, so a
    /// filtered request is limited to 200 of its own matches.
    /// </summary>
    const int MaxPlanse = 200;

    /// <summary>Tipul unei vederi in limba protocolului (la fel i-am spune omului).</summary>
    internal static string Tip(View v)
    {
        // Any type not listed maps to "altul", and Vederi drops every view with that type, so
        // adding a case here adds views to the "vederi" lists.
        switch (v.ViewType)
        {
            case ViewType.FloorPlan:
            case ViewType.CeilingPlan:
            case ViewType.AreaPlan:
            case ViewType.EngineeringPlan:
                return "etaj";
            case ViewType.Section: return "sectiune";
            case ViewType.Elevation: return "fatada";
            case ViewType.Detail: return "detaliu";
            case ViewType.DraftingView: return "foaie_lucru";
            case ViewType.ThreeD:
                return (v is View3D v3 && v3.IsPerspective) ? "perspectiva" : "axonometrie";
            case ViewType.Walkthrough: return "camera";
            case ViewType.Schedule:
            case ViewType.PanelSchedule:
            case ViewType.ColumnSchedule:
                return "lista";
            case ViewType.Legend: return "legenda";
            default: return "altul";
        }
    }

    /// <summary>Formatul (A4/A3/A2/A1/A0, orientarea) in iesirea lui care se recunoaste: "841x594" -> "A1 orizontal".</summary>
    static string Format(double x, double y)
    {
        (string, double, double)[] seturi =
        {
            ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297),
        };
        // The tolerance is 3 mm either way and sizes are tried from A0 down, so the first match
        // wins. For example, 841x594 matches A1 (594, 841) with x on the long side, giving "A1
        // orizontal".
        foreach (var (nume, w, h) in seturi)
        {
            if (Math.Abs(x - h) < 3 && Math.Abs(y - w) < 3) return nume + " orizontal";
            if (Math.Abs(x - w) < 3 && Math.Abs(y - h) < 3) return nume + " vertical";
        }
        // Any size more than 3 mm from every listed size falls here, including custom title
        // blocks.
        return "nestandard";
    }

    /// <summary>Lungime din picioare Revit in mm, cu o zecimala: 0.325 -> 99.1.</summary>
    static double Mm(double picioare) =>
        double.IsNaN(picioare) ? double.NaN : Math.Round(Comenzi.M(picioare) * 10000) / 10;

    /// <summary>Indexul etajului viewplan-ului (GenLevel), daca e in lista de etaje.</summary>
    static int? Etaj(View v, Dictionary<ElementId, int> indexe) =>
        v is ViewPlan vp && vp.GenLevel != null && indexe.TryGetValue(vp.GenLevel.Id, out var i) ? i : (int?)null;

    public static string Citeste(Document doc, Dictionary<string, object?> p)
    {
        var plansele = new HashSet<string>();
        // Holds sheet UniqueIds. A missing or empty list means every sheet, and entries that are
        // not strings are ignored.
        if (p.TryGetValue("planse", out var o) && o is List<object?> lista)
            foreach (var id in lista.OfType<string>()) plansele.Add(id);

        var indexe = Comenzi.Etajele(doc).ToDictionary(e => e.Id, e => e.Index);
        // Placeholder and template sheets are left out. Ordering by sheet number, ignoring case,
        // keeps the output order stable between calls.
        var toate = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder && !s.IsTemplate)
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();
        // blocul titlu al fiecarei planse (primul gasit pe ea)
        var famPePlansete = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()
            .OfType<FamilyInstance>()
            .GroupBy(t => t.OwnerViewId).ToDictionary(g => g.Key, g => g.First());
        // Revision schedules that live inside title blocks are excluded, so only schedules placed
        // on the sheet are listed.
        var schedulesPePlansete = new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
            .Where(t => !t.IsTitleblockRevisionSchedule)
            .GroupBy(t => t.OwnerViewId).ToDictionary(g => g.Key, g => g.ToList());

        var w = new JsonScriitor().Obiect().Cheie("planse").Lista();
        int asezate = 0;
        foreach (ViewSheet s in toate)
        {
            if (plansele.Count > 0 && !plansele.Contains(s.UniqueId)) continue;
            // The counter stops at MaxPlanse + 1, so the extra sheet is never written and the
            // check after the loop can tell that the list was truncated.
            if (++asezate > MaxPlanse) break;
            // "nume" and "titlu" both carry the sheet name.
            w.Obiect().Text("id", s.UniqueId).Text("ref", s.SheetNumber).Text("nume", s.Name).Text("titlu", s.Name);
            if (famPePlansete.TryGetValue(s.Id, out var fam))
            {
                // blocul de titlu: latimea x inaltimea lui in mm (Revit le tine in picioare: la scara unu,
                // un A1 orizontal = 841 mm x 594 mm), si de unde a venit
                var lat = Mm(Comenzi.ParamLungime(fam, BuiltInParameter.SHEET_WIDTH));
                var inalt = Mm(Comenzi.ParamLungime(fam, BuiltInParameter.SHEET_HEIGHT));
                // Size and format are written only when both parameters were read; a missing one
                // comes back as NaN from Mm. The format is worked out from the rounded millimetre
                // values.
                if (!double.IsNaN(lat) && !double.IsNaN(inalt))
                    w.Numar("latime_mm", lat, 1).Numar("inaltime_mm", inalt, 1).Text("format", Format(lat, inalt));
                if (fam.Symbol != null) w.Text("master", fam.Symbol.FamilyName + " : " + fam.Symbol.Name);
            }
            w.Cheie("desene").Lista();
            foreach (ElementId idvp in s.GetAllViewports())
            {
                // Viewports whose element or view cannot be resolved are skipped without writing
                // anything.
                var vp = doc.GetElement(idvp) as Viewport;
                if (vp == null) continue;
                if (!(doc.GetElement(vp.ViewId) is View vedere)) continue;
                var tip = Tip(vedere);
                w.Obiect().Text("id", vp.UniqueId);
                // Scale is written only when it is positive.
                if (vedere.Scale > 0) w.Intreg("scara", vedere.Scale);
                w.Text("nume", vedere.Name).Text("numar", Comenzi.Param(vp, BuiltInParameter.VIEWPORT_DETAIL_NUMBER))
                    .Text("tip", tip).Text("vedere_id", vedere.UniqueId)
                    // schita-regie contract: sursa e vederea, nu planseta
                    .Text("sursa", vedere.Name).Text("sursa_ref", "").Text("sursa_tip", tip);
                var etaj = Etaj(vedere, indexe);
                if (etaj.HasValue) w.Intreg("etaj", etaj.Value);
                w.GataObiect();
            }
            if (schedulesPePlansete.TryGetValue(s.Id, out var scheds))
                foreach (var st in scheds)
                {
                    // If the schedule view cannot be found, the instance's own name is used and
                    // "vedere_id" is left empty.
                    var sp = doc.GetElement(st.ScheduleId) as View; // ScheduleSheetInstance.ScheduleId e tot un ElementId
                    w.Obiect().Text("id", st.UniqueId).Text("nume", sp?.Name ?? st.Name).Text("numar", "")
                        .Text("tip", "lista").Text("vedere_id", sp?.UniqueId ?? "")
                        .Text("sursa", sp?.Name ?? "").Text("sursa_ref", "").Text("sursa_tip", "lista").GataObiect();
                }
            // Closes "desene" and then the sheet object, in the order they were opened.
            w.GataLista().GataObiect();
        }
        // "total" is the count of every sheet in the model, before the id filter and the cap.
        w.GataLista().Intreg("total", toate.Count);
        if (asezate > MaxPlanse) w.Bool("trunchiat", true);
        // The views go into the same root object, so this call must come before that object is
        // closed.
        Vederi(doc, w, indexe);
        return w.GataObiect().ToString();
    }

    /// <summary>
    /// Toate vederile desenabile ale modelului (coordonatorul se orienteaza dupa ele cand omul
    /// spune „vederea de la …”, „planul primului etaj”), cu scara si un martor de continut:
    /// numar de pereti si acoperisuri (pe plan), numar de cote (pe etaje, sectiuni si fatade).
    /// Si view_map-ul invers: pe ce etaj e un desen pe plansa.
    /// </summary>
    static void Vederi(Document doc, JsonScriitor w, Dictionary<ElementId, int> indexe)
    {
        // Keeps printable views only, leaving out templates, sheets and schedules. Sorting by type
        // text and then by name groups the output by kind.
        var vederi = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && v.CanBePrinted && !(v is ViewSheet) && !(v is ViewSchedule))
            .Where(v => Tip(v) != "altul")
            .OrderBy(v => Tip(v)).ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // martorii de continut: un singur parcurs per categorie, grupat pe etaj
        Dictionary<ElementId, int> PeNivel(BuiltInCategory c) =>
            new FilteredElementCollector(doc).OfCategory(c).WhereElementIsNotElementType()
                .GroupBy(r => r.LevelId).ToDictionary(g => g.Key, g => g.Count());
        // Counts are per level, taken in one pass over the model. Every plan on the same level
        // reports the same number, whatever its crop or visibility.
        var peretiPeVedere = PeNivel(BuiltInCategory.OST_Walls);   // pe plan, pereti aflati in vedere = pe etajul ei
        var acoperisuriPeVedere = PeNivel(BuiltInCategory.OST_Roofs);
        var cotePeVedere = new FilteredElementCollector(doc).OfClass(typeof(Dimension)).WhereElementIsNotElementType()
            .GroupBy(d => d.OwnerViewId).ToDictionary(g => g.Key, g => g.Count());

        int Cote(View v) => cotePeVedere.TryGetValue(v.Id, out var n) ? n : 0;

        w.Cheie("vederi").Lista();
        foreach (View v in vederi)
        {
            var tip = Tip(v);
            w.Obiect().Text("id", v.UniqueId).Text("tip", tip).Text("nume", v.Name)
                .Text("ref", Comenzi.Param(v, BuiltInParameter.VIEWPORT_DETAIL_NUMBER));  // pe plansa: numarul ei de desen
            // The floor and the wall and roof counts appear together, and only for a plan whose
            // level is in the floor index.
            if (v is ViewPlan plan && plan.GenLevel != null && indexe.TryGetValue(plan.GenLevel.Id, out var etaj))
                w.Intreg("etaj", etaj)
                    .Intreg("pereti", peretiPeVedere.TryGetValue(plan.GenLevel.Id, out var np) ? np : 0)
                    .Intreg("acoperisuri", acoperisuriPeVedere.TryGetValue(plan.GenLevel.Id, out var nr) ? nr : 0);
            // Ceiling and area plans also map to "etaj", so they get a dimension count too.
            if (tip == "etaj" || tip == "sectiune" || tip == "fatada")
            {
                var n = Cote(v);
                if (n >= 0) w.Intreg("cote", n);
            }
            w.GataObiect();
        }
        w.GataLista();
        // view_map invers: pe ce etaj (pe plan) e desenul asezat pe plansa — ce vede omul e “planul primului etaj/VD…”
        w.Cheie("vederi_view_map").Lista();
        // Lists the same views again, with their floor and scale.
        foreach (View v in vederi)
        {
            w.Obiect().Text("id", v.UniqueId).Text("tip", Tip(v)).Text("nume", v.Name);
            var etaj = Etaj(v, indexe);
            if (etaj.HasValue) w.Intreg("etaj", etaj.Value);
            if (v.Scale > 0) w.Intreg("scara", v.Scale);
            w.GataObiect();
        }
        w.GataLista();
    }
}
