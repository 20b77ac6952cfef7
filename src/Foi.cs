using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

/// <summary>Foile de lucru (vederile de desen, Drafting Views): lista lor și una dintre ele
/// ca PDF, pe drumul planșelor (fișierul îl urcă apoi legătura).</summary>
internal static class Foi
{
    /// <summary>
    /// Templates are not drafting views one can open, so they are left out. Names sort without
    /// regard to case.
    /// </summary>
    private static List<ViewDrafting> Toate(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
            .Where(v => !v.IsTemplate)
            .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>foi: foile de lucru ale proiectului, cu id-ul (UniqueId) pe care îl cere foaie.</summary>
    public static string Lista(Document doc)
    {
        var foi = Toate(doc);
        var o = new JsonScriitor().Obiect().Cheie("foi").Lista();
        foreach (var v in foi)
            o.Obiect().Text("id", v.UniqueId).Text("nume", v.Name).GataObiect();
        return o.GataLista().Intreg("total", foi.Count).GataObiect().ToString();
    }

    /// <summary>foaie: foaia de lucru `foaie` (id-ul din foi sau numele ei) ca PDF.</summary>
    public static string Exporta(Document doc, Dictionary<string, object?> p)
    {
        var cerut = (JsonCititor.Text(p, "foaie") ?? "").Trim();
        if (cerut.Length == 0) throw new ArgumentException("dă `foaie` (id-ul sau numele din foi)");
        var foi = Toate(doc);
        // The id wins; a name is matched whole, ignoring case.
        var foaie = foi.FirstOrDefault(v => v.UniqueId == cerut)
            ?? foi.FirstOrDefault(v => string.Equals(v.Name, cerut, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("nu există foaia de lucru „" + cerut + "” (vezi foi)");
        if (!foaie.CanBePrinted)
            throw new InvalidOperationException("foaia de lucru „" + foaie.Name + "” nu se poate tipări");

        // The name is cut at 100 characters, as the sheets' file names are.
        var nume = foaie.Name.Length > 100 ? foaie.Name[..100] : foaie.Name;
        return Actiuni.VedereaCaPdf(doc, foaie, "foi", nume, "foii de lucru", "foaie");
    }
}
