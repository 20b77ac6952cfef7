// BriveTro.Revit/Biblioteca.cs — caută tipurile de familii încărcate în proiect,
// după categorie și după cuvintele din cerere.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace BriveTro.Revit
{
    /// <summary>
    /// Collects the family types loaded in the document from a fixed table of placeable categories,
    /// each tagged with a kind (obiect, lampa, usa, fereastra), and wraps them as Piesa entries
    /// with folded copies of their names. Cauta reads the request, builds that catalog and, when
    /// neither `id` nor keywords are given, returns a per-category count map. Otherwise it scores
    /// every entry against the keywords and writes the best matches, with their sizes, as JSON.
    /// Gaseste turns a previously returned UniqueId or name back into a type. Pliaza and Contine
    /// are the text helpers behind all matching.
    /// </summary>
    internal static class Biblioteca
    {
        // Câte rezultate vin implicit, fără `max`.
        private const int MaxImplicit = 12;
        // Câte poate cere cineva, peste asta nu-și mai bagă nasul nimeni.
        private const int MaxLimita = 50;

        // Categoriile de piese plasabile.
        private static readonly (BuiltInCategory Cat, string Tip)[] Categorii =
        {
            (BuiltInCategory.OST_Furniture, "obiect"),
            (BuiltInCategory.OST_FurnitureSystems, "obiect"),
            (BuiltInCategory.OST_Casework, "obiect"),
            (BuiltInCategory.OST_PlumbingFixtures, "obiect"),
            (BuiltInCategory.OST_SpecialityEquipment, "obiect"),
            (BuiltInCategory.OST_GenericModel, "obiect"),
            (BuiltInCategory.OST_Entourage, "obiect"),
            (BuiltInCategory.OST_Planting, "obiect"),
            (BuiltInCategory.OST_ElectricalEquipment, "obiect"),
            (BuiltInCategory.OST_MechanicalEquipment, "obiect"),
            (BuiltInCategory.OST_LightingFixtures, "lampa"),
            (BuiltInCategory.OST_LightingDevices, "lampa"),
            (BuiltInCategory.OST_Doors, "usa"),
            (BuiltInCategory.OST_Windows, "fereastra"),
        };

        // Restabilește prin id sau nume o piesă propusă înainte.
        internal static FamilySymbol? Gaseste(Document doc, string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            // The id is first tried as a UniqueId; only a FamilySymbol result is accepted, and any
            // other element falls through to the name search.
            if (doc.GetElement(id) is FamilySymbol s)
                return s;

            // For the name search, the id is folded and compared with each folded "family: type"
            // name across all categories; the first equal one wins, so duplicate names resolve to
            // whichever the collector yields first.
            var pliat = Pliaza(id);
            return Catalog(doc, "toate").FirstOrDefault(p => p.NumePliat == pliat)?.S;
        }

        /// <summary>
        /// Clasificarea unei piese găsite în model, pe categoria sa,
        /// cu harta din <see cref="Categorii"/>.
        /// </summary>
        internal static string TipPiesa(FamilySymbol s)
        {
            // A null symbol or category gives a null category, which matches no table entry, so
            // the result is "".
            var cat = s?.Category?.BuiltInCategory;
            foreach (var (c, tip) in Categorii)
                if (c == cat)
                    return tip;
            return "";
        }

        /// <param name="p">
        /// `tip`: obiect, lampa, usa, fereastra, luminator (alias pentru fereastra) sau toate; `cauta`:
        /// cuvintele cheie (aceleași ca la trimit); `id`: un
        /// UniqueId dintr-un răspuns anterior; `max`: câte rezultate.
        /// </param>
        public static string Cauta(Document doc, Dictionary<string, object?> p)
        {
            var tip = JsonCititor.Text(p, "tip");
            if (string.IsNullOrEmpty(tip))
                tip = "toate";
            // The alias is rewritten before validation so that it passes the check below.
            if (tip == "luminator")
                tip = "fereastra";
            string[] tipurile = { "toate", "obiect", "lampa", "usa", "fereastra" };
            if (!tipurile.Contains(tip))
                throw new ArgumentException("`tip` e obiect, lampa, usa, fereastra, luminator sau toate");

            // The limit is clamped to 1..50, with 12 when absent: max=200 gives 50, max=-3 gives
            // 1.
            var max = Math.Max(1,
                Math.Min(JsonCititor.Intreg(p, "max") ?? MaxImplicit, MaxLimita));
            var id = JsonCititor.Text(p, "id");
            var cautate = new List<string>();
            // `cauta` may be a single string or a list; non-string list items and any other value
            // type are ignored.
            if (p.TryGetValue("cauta", out var cv))
            {
                if (cv is string sv)
                    cautate.Add(sv);
                else if (cv is List<object?> lv)
                    cautate.AddRange(lv.OfType<string>());
            }
            // Keywords are folded, and empty or duplicate ones are dropped, so "Scaun" and
            // "scaun," count once.
            cautate = cautate.Select(Pliaza).Where(t => t.Length > 0).Distinct().ToList();

            var catalog = Catalog(doc, tip);
            // `incarcate` reports the catalog size for the chosen kind, before any keyword
            // filtering.
            var w = new JsonScriitor().Obiect()
                .Intreg("incarcate", catalog.Count);

            // Fără nimic, se întoarce mapa bibliotecii, nu zece bucăți.
            if (string.IsNullOrEmpty(id) && cautate.Count == 0)
            {
                w.Cheie("categorii").Lista();
                // In browsing mode, groups by category name, largest first, and keeps at most 60
                // groups.
                foreach (var dosar in catalog.GroupBy(x => x.Dosar).OrderByDescending(g => g.Count()).Take(60))
                {
                    w.Obiect()
                        .Text("dosar", dosar.Key)
                        .Intreg("obiecte", dosar.Count())
                        .GataObiect();
                }
                Jurnal.Scrie($"biblioteca: {catalog.Count} tipuri, fara cautare");
                return w.GataLista().GataObiect().ToString();
            }

            var potrivite = new List<Piesa>();
            var idPliat = Pliaza(id ?? "");
            foreach (var s in catalog)
            {
                // With an id, keywords are ignored: only an exact UniqueId or folded full-name
                // match is kept, with a fixed score of 100.
                if (!string.IsNullOrEmpty(id))
                {
                    if (s.S.UniqueId == id || s.NumePliat == idPliat)
                    {
                        s.Scor = 100;
                        potrivite.Add(s);
                    }
                    continue;
                }
                var scor = 0;
                // Only the type name is folded here, without the family part that NumePliat
                // carries.
                var tipPliat = Pliaza(s.S.Name);
                foreach (var t in cautate)
                {
                    var la = Contine(tipPliat, t);
                    // Numele tipului cântărește cel mai mult, apoi
                    // categoria; cel mai slab, familia.
                    var punct = la == 2 ? 6 : la == 1 ? 4 : 0;
                    // Category, then family, are consulted only when the type name misses, so each
                    // keyword adds at most one value: 6, 4, 3 or 1. For example, keywords "masa"
                    // and "rot" on type "Masa rotunda" give 6 + 4 = 10.
                    if (punct == 0)
                        punct = Contine(s.DosarPliat, t) > 0 ? 3
                            : Contine(s.FamiliePliata, t) > 0 ? 1 : 0;
                    scor += punct;
                }
                // Entries with no keyword hit at all are left out.
                if (scor > 0)
                {
                    s.Scor = scor;
                    potrivite.Add(s);
                }
            }

            // Ties on score go to the shorter full name, then to ordinal name order, so the output
            // order is stable.
            potrivite = potrivite.OrderByDescending(x => x.Scor)
                .ThenBy(x => x.Nume.Length)
                .ThenBy(x => x.Nume, StringComparer.Ordinal)
                .ToList();

            // `potrivite` counts all matches, not only the ones returned.
            w.Intreg("potrivite", potrivite.Count)
                .Cheie("rezultate").Lista();
            // Marimile se citesc numai pentru ce se intoarce: fara asta,
            // pentru doua rezultate se atingeau cate zeci de piese.
            foreach (var s in potrivite.Take(max))
            {
                w.Obiect()
                    .Text("nume", s.Nume)
                    .Text("id", s.S.UniqueId)
                    .Text("tip", s.Tip)
                    // `dosar` e numele vechi; `subtip` e cel din trimit.
                    .Text("subtip", s.Dosar)
                    .Text("dosar", s.Dosar);
                // Marime gives NaN for a side it cannot find; that key is then omitted.
                var (la, ad) = Marime(s.S, s.Tip);
                if (!double.IsNaN(la)) w.Numar("a", la, 3);
                if (!double.IsNaN(ad)) w.Numar("b", ad, 3);
                w.GataObiect();
            }
            // `trunchiat` is true when more matches existed than `max` allowed.
            w.GataLista().Bool("trunchiat", potrivite.Count > max);

            Jurnal.Scrie($"biblioteca: {catalog.Count} tipuri, {potrivite.Count} potrivite");
            return w.GataObiect().ToString();
        }

        private static List<Piesa> Catalog(Document doc, string tip)
        {
            // "toate" takes every table category; any other kind takes only its own rows, for
            // example lampa takes two categories.
            var filtru = new ElementMulticategoryFilter(
                Categorii.Where(c => tip == "toate" || c.Tip == tip)
                    .Select(c => c.Cat).ToList());

            var lista = new List<Piesa>();
            // Only types (FamilySymbol) are collected, not placed instances.
            foreach (var raw in new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .WherePasses(filtru)
                .Cast<FamilySymbol>())
            {
                // Numele ca „familie: tip”.
                var nume = raw.FamilyName + ": " + raw.Name;
                // The category's display name serves as the grouping ("dosar"); it is empty when
                // the type has no category.
                var dosar = raw.Category?.Name ?? "";
                // The folded strings are computed once per catalog build, so the per-keyword
                // comparisons reuse them.
                lista.Add(new Piesa
                {
                    S = raw,
                    Nume = nume,
                    Tip = TipPiesa(raw),
                    Dosar = dosar,
                    NumePliat = Pliaza(nume),
                    FamiliePliata = Pliaza(raw.FamilyName),
                    DosarPliat = Pliaza(dosar),
                });
            }
            return lista;
        }

        /// <summary>
        /// One catalog entry; Scor is written by Cauta during scoring, and a new catalog is built
        /// on every call.
        /// </summary>
        private sealed class Piesa
        {
            public FamilySymbol S = null!;
            public string Nume = "";
            public string Tip = "";
            public string Dosar = "";
            public string NumePliat = "";
            public string FamiliePliata = "";
            public string DosarPliat = "";
            public int Scor;
        }

        private static (double, double) Marime(FamilySymbol s, string tip)
        {
            if (tip == "usa" || tip == "fereastra")
            {
                // Doors and windows take both sides from Comenzi.LatimeSauInaltime, with true and
                // then false, each passed through Comenzi.M.
                return (Comenzi.M(Comenzi.LatimeSauInaltime(s, true)),
                        Comenzi.M(Comenzi.LatimeSauInaltime(s, false)));
            }
            // Pentru restul: laturile parametrilor obișnuiți.
            var a = Dimensiune(s, "Width", "Lățime", "Latime", "Length", "Lungime");
            // The first side tries width names before length names; the second side tries only
            // depth names.
            var b = Dimensiune(s, "Depth", "Adâncime", "Adancime");
            return (a, b);
        }

        private static double Dimensiune(FamilySymbol s, params string[] nume)
        {
            foreach (var n in nume)
            {
                var p = s.LookupParameter(n);
                // A parameter is skipped if it is missing, empty, not a Double, or not above 1e-6;
                // the first name that passes wins, and NaN means none did.
                if (p != null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                    return Comenzi.M(p.AsDouble());
            }
            return double.NaN;
        }

        internal static string Pliaza(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            var sb = new StringBuilder();
            // FormD splits accented letters into a base letter plus NonSpacingMark characters,
            // which are dropped; other non-alphanumerics become spaces, and the result is
            // lowercased with runs of spaces collapsed. For example, "Ușă: Dublă-90" becomes "usa
            // dubla 90".
            var normal = s.Normalize(NormalizationForm.FormD);
            foreach (char c in normal)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
            }
            return string.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// 2 — cuvântul întreg,
        /// 1 — o bucată dintr-un cuvânt,
        /// 0 — nu se regăsește.
        /// </summary>
        private static int Contine(string text, string t)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(t))
                return 0;
            // The search is ordinal, because both strings are already folded to lowercase without
            // diacritics.
            var loc = text.IndexOf(t, StringComparison.Ordinal);
            if (loc < 0)
                return 0;
            while (loc >= 0)
            {
                // A word boundary is a space or a string edge, which is reliable because Pliaza
                // leaves single spaces between words.
                bool stanga = loc == 0 || text[loc - 1] == ' ';
                bool dreapta = loc + t.Length == text.Length || text[loc + t.Length] == ' ';
                if (stanga && dreapta)
                    return 2; // cuvântul întreg, nu o bucată dintr-altul
                // The search continues past a partial hit, so "scaunel scaun" with "scaun" fails
                // at 0 (followed by 'e'), then finds 8 and returns 2.
                loc = text.IndexOf(t, loc + 1, StringComparison.Ordinal);
            }
            // The text was found only inside longer words.
            return 1;
        }
    }
}
