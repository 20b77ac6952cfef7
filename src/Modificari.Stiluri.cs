/*
 * Describes and applies object styles and line styles in a Revit document: Descrie* methods check
 * an operation's parameters and write its text into Descriere (and sometimes Atentie) without
 * changing the document, while Aplica* methods make the change. Both paths resolve the target
 * category the same way and share DescriereStil/AplicaStil for the style keys. The
 * _subcategoriiNoi set, when present, records subcategories created by earlier operations in the
 * same batch, so a later `modifica` on them is accepted before they exist in the document. The
 * remaining helpers read parameters, match wildcards and parse colours.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Collections.Generic;
using System.Linq;
using AutodeskColor = Autodesk.Revit.DB.Color;

namespace BriveTro.Revit
{
    internal static partial class Modificari
    {
        /// <summary>Categoria descrisă de un stil: primară („Walls”, „Door Hardware”) sau o subcategorie,
        /// „Walls/Common Edges”.</summary>
        private static (Category categorie, Category parinte, string numeSub) CategorieStil(Document doc, string nume)
        {
            // A whole-name match wins first, so a category whose own name contains '/' is never
            // split; only on a miss is the name read as "Parent/Sub".
            var categorii = Setari.CategoriiVG(doc).ToList();
            if (categorii.FirstOrDefault(x => string.Equals(x.Name, nume, System.StringComparison.OrdinalIgnoreCase)) is { } primara)
                return (primara, null, null);
            // i <= 0 covers both a missing slash and a leading slash ("/Edges"), since neither
            // gives a parent name.
            var i = nume.IndexOf('/');
            if (i <= 0)
                throw new System.ArgumentException($"nu există categoria „{nume}” (vezi secțiunea stiluri_obiecte; subcategoriile: „Categorie/Subcategorie”)");
            var p = categorii.FirstOrDefault(x => string.Equals(x.Name, nume.Substring(0, i), System.StringComparison.OrdinalIgnoreCase))
                ?? throw new System.ArgumentException($"nu există categoria „{nume.Substring(0, i)}”");
            var sub = nume.Substring(i + 1);
            // For "Walls/Common Edges" this returns (the Common Edges subcategory, Walls, "Common
            // Edges"); if the subcategory does not exist the first item is null but the parent and
            // name still come back, which is what creation needs.
            return (p.SubCategories.Cast<Category>()
                .FirstOrDefault(x => string.Equals(x.Name, sub, System.StringComparison.OrdinalIgnoreCase)), p, sub);
        }

        /// <summary>
        /// Each key present is validated by calling its converter (which throws on bad input) and
        /// adds one phrase; the result is empty when no style key is given, which callers treat
        /// differently for create and modify.
        /// </summary>
        private static List<string> DescriereStil(Document doc, Dictionary<string, object> p, Category c)
        {
            var f = new List<string>();
            if (D(p, "grosime_proiectie") is { } gp) f.Add($"grosimea {Grosime(gp, "grosime_proiectie")}");
            if (D(p, "grosime_taietura") is { } gt) f.Add($"în tăietură {Grosime(gt, "grosime_taietura")}");
            if (T(p, "culoare") is { } cul) { CuloareHex(cul); f.Add($"culoarea {cul}"); }
            if (T(p, "tipar") is { } tip) { IdTipar(doc, tip, propunere: true); f.Add($"linia „{tip}”"); }
            if (T(p, "material") is { } m) { MaterialStrat(doc, m); f.Add($"materialul „{m}”"); }
            return f;
        }

        private static void DescrieStilObiect(Document doc, Op o)
        {
            var p = o.P;
            var actiune = Act(o);
            var nume = T(p, "nume") ?? throw new System.ArgumentException("dă `nume`: „Walls” sau „Walls/Common Edges”");
            var (c, parinte, numeSub) = CategorieStil(doc, nume);
            if (actiune == "creeaza")
            {
                if (parinte is null)
                    throw new System.ArgumentException(
                        $"categoriile Revit sunt fixe: se fac doar subcategorii, „{nume}/Nume”");
                // A name is taken as existing if it is either in the document or already planned
                // by an earlier operation in this batch.
                if (c is not null || (_subcategoriiNoi?.Contains(nume) == true))
                    throw new System.ArgumentException($"subcategoria „{nume}” există deja: folosește `modifica`");
                if (!parinte.CanAddSubcategory)
                    throw new System.ArgumentException($"categoria „{parinte.Name}” nu primește subcategorii");
                var stil = DescriereStil(doc, p, null);
                o.Descriere = $"Subcategorie nouă „{numeSub}” la {parinte.Name}"
                    + (stil.Count > 0 ? ": " + string.Join(", ", stil) : "");
                _subcategoriiNoi?.Add(nume);
            }
            else
            {
                // Modifying is allowed for a subcategory that only exists as planned by an earlier
                // `creeaza` in the same batch.
                if (c is null && _subcategoriiNoi?.Contains(nume) != true)
                    throw new System.ArgumentException($"nu există subcategoria „{nume}” (vezi secțiunea stiluri_obiecte)");
                var f = DescriereStil(doc, p, c);
                if (f.Count == 0)
                    throw new System.ArgumentException("dă grosime_proiectie, grosime_taietura, culoare, tipar și/sau material");
                o.Descriere = $"Stilul de obiect „{nume}”: " + string.Join(", ", f);
                // A null cut line weight means the category has no cut style; the weight is
                // reported as skipped here and AplicaStil skips it the same way.
                if (c is not null && D(p, "grosime_taietura") is not null && c.GetLineWeight(GraphicsStyleType.Cut) is null)
                    o.Atentie = $"„{c.Name}” nu se taie în Revit: grosimea de tăietură se sare.";
            }
        }

        /// <summary>
        /// Only keys present in p are applied; absent keys leave the category's current value
        /// unchanged.
        /// </summary>
        private static void AplicaStil(Document doc, Dictionary<string, object> p, Category c)
        {
            if (D(p, "grosime_proiectie") is { } gp)
                c.SetLineWeight(Grosime(gp, "grosime_proiectie"), GraphicsStyleType.Projection);
            // The cut weight is written only when the category already has one, matching the
            // warning given while describing.
            if (D(p, "grosime_taietura") is { } gt && c.GetLineWeight(GraphicsStyleType.Cut) is not null)
                c.SetLineWeight(Grosime(gt, "grosime_taietura"), GraphicsStyleType.Cut);
            if (T(p, "culoare") is { } cul) c.LineColor = CuloareHex(cul);
            if (T(p, "tipar") is { } tip)
                c.SetLinePatternId(IdTipar(doc, tip, propunere: false), GraphicsStyleType.Projection);
            if (T(p, "material") is { } mat) c.Material = MaterialDupaNume(doc, mat);
        }

        private static void AplicaStilObiect(Document doc, Op o)
        {
            var p = o.P;
            var (categorie, parinte, numeSub) = CategorieStil(doc, T(p, "nume"));
            // Creation builds the subcategory from the parent and sub-name found by CategorieStil;
            // modification uses the category that lookup returned.
            var c = Act(o) == "creeaza" ? doc.Settings.Categories.NewSubcategory(parinte, numeSub) : categorie;
            if (c is null) throw new System.InvalidOperationException($"subcategoria „{T(p, "nume")}” nu există");
            AplicaStil(doc, p, c);
        }

        /// <summary>Categoria Lines, cu stilurile liniilor de detaliu.</summary>
        private static Category CategoriaLinii(Document doc)
            => Category.GetCategory(doc, BuiltInCategory.OST_Lines)
               ?? throw new System.InvalidOperationException("proiectul n-are categoria Lines");

        /// <summary>Un stil de linie Revit e o subcategorie a liniilor de detaliu.</summary>
        private static Category StilLinie(Document doc, string nume)
            => CategoriaLinii(doc).SubCategories.Cast<Category>()
                .FirstOrDefault(x => string.Equals(x.Name, nume, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>Grosimea unui stil de linie vine ca `grosime` și se aplică drept grosime de proiecție.</summary>
        private static Dictionary<string, object> GrosimeStilLinie(Dictionary<string, object> p)
        {
            // A copy is made so the operation's own parameter dictionary keeps its original keys.
            var d = new Dictionary<string, object>(p);
            // Only a double of at least 1 is copied; e.g. grosime 3.0 becomes grosime_proiectie
            // 3.0, while 0.5 or a non-double value is ignored and any grosime_proiectie already
            // given is left as is.
            if (d.TryGetValue("grosime", out var o) && o is double g && g >= 1)
                d["grosime_proiectie"] = o;
            // Both describing and applying go through here, so neither sees these two keys.
            d.Remove("grosime_taietura");   // n-are pentru tipurile de linie
            d.Remove("material");           // liniile de detaliu n-au materiale
            return d;
        }

        private static void DescrieStilLinie(Document doc, Op o)
        {
            var p = GrosimeStilLinie(o.P);
            var actiune = Act(o);
            var nume = T(p, "nume") ?? throw new System.ArgumentException("dă `nume` (stilul de linie)");
            var c = StilLinie(doc, nume);
            // The "Lines/" prefix keeps line-style names in the same set as object-style names
            // without clashing with them.
            var cheie = "Lines/" + nume;   // subcategoriile noi (act precedente) nu sunt în document
            // The description is built before the action is checked, so invalid colour, pattern or
            // weight values fail for both create and modify.
            var f = DescriereStil(doc, p, c);
            if (actiune == "creeaza")
            {
                if (c is not null || (_subcategoriiNoi?.Contains(cheie) == true))
                    throw new System.ArgumentException($"stilul de linie „{nume}” există deja: folosește `modifica`");
                o.Descriere = $"Stil de linie nou „{nume}”"
                    + (f.Count > 0 ? ": " + string.Join(", ", f) : "");
                _subcategoriiNoi?.Add(cheie);
            }
            else
            {
                if (c is null && _subcategoriiNoi?.Contains(cheie) != true)
                    throw new System.ArgumentException($"nu există stilul de linie „{nume}” (vezi secțiunea linii, `stiluri`)");
                if (f.Count == 0)
                    throw new System.ArgumentException("dă grosime, culoare și/sau tipar");
                o.Descriere = $"Stilul de linie „{nume}”: " + string.Join(", ", f);
            }
        }

        private static void AplicaStilLinie(Document doc, Op o)
        {
            var p = GrosimeStilLinie(o.P);
            var nume = T(p, "nume");
            // The Lines category is the parent of every line style, so a new style is a new
            // subcategory of it.
            var c = Act(o) == "creeaza"
                ? doc.Settings.Categories.NewSubcategory(CategoriaLinii(doc), nume)
                : StilLinie(doc, nume) ?? throw new System.InvalidOperationException($"stilul de linie „{nume}” nu există");
            AplicaStil(doc, p, c);
        }

        private static bool ESetare(string tip) => tip == "setare";
        private static string Sec(Op o) => (T(o.P, "sectiune") ?? "").ToLowerInvariant();
        private static string Act(Op o) => (T(o.P, "actiune") ?? "").ToLowerInvariant();
        /// <summary>
        /// A settings operation whose action starts with "sterge" (e.g. "sterge_filtru") is
        /// reported as a deletion; every other operation keeps its own type.
        /// </summary>
        private static string TipPentruPlan(Op o) => o.Tip == "setare" && Act(o).StartsWith("sterge") ? "sterge" : o.Tip;

        /// <summary>
        /// Returns null both when the key is missing and when its value is not a nested dictionary.
        /// </summary>
        private static Dictionary<string, object> Ob(Dictionary<string, object> p, string k)
            => p.TryGetValue(k, out var o) ? o as Dictionary<string, object> : null;
        private static List<string> Texte(Dictionary<string, object> p, string k)
        {
            // A single string becomes a one-item list even if blank; from a list, only non-blank
            // strings are kept and other items are dropped.
            if (!p.TryGetValue(k, out var v)) return new List<string>();
            if (v is string s) return new List<string> { s };
            return (v as List<object>)?.OfType<string>().Where(x => x.Trim().Length > 0).ToList() ?? new List<string>();
        }
        /// <summary>
        /// Wildcards are turned into a regex that must cover the whole name, ignoring case: "Wall*"
        /// matches "Walls" but not "Curtain Walls", and "?" stands for exactly one character. A
        /// null name is matched as "".
        /// </summary>
        private static bool Potriveste(string nume, string tipar)
            => System.Text.RegularExpressions.Regex.IsMatch(nume ?? "",
                "^" + System.Text.RegularExpressions.Regex.Escape(tipar).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static AutodeskColor CuloareHex(string s)
        {
            // The leading '#' is optional and exactly six hex digits are required, so "#FF8000"
            // gives red 255, green 128, blue 0, while a three-digit form is rejected.
            var m = System.Text.RegularExpressions.Regex.Match(s ?? "", "^#?([0-9a-fA-F]{2})([0-9a-fA-F]{2})([0-9a-fA-F]{2})$");
            if (!m.Success) throw new System.ArgumentException($"culoarea „{s}”: dă #RRGGBB");
            byte H(int i) => System.Convert.ToByte(m.Groups[i].Value, 16);
            return new AutodeskColor(H(1), H(2), H(3));
        }
        private static string Ignorate(Dictionary<string, object> p, params string[] chei)
        {
            // Only the listed keys actually present in p are named; with none present the result
            // is null, which Lipeste then drops.
            var l = chei.Where(p.ContainsKey).ToList();
            return l.Count > 0 ? "În Revit nu au echivalent și le-am lăsat: " + string.Join(", ", l) + "." : null;
        }
        /// <summary>
        /// Null or empty pieces are skipped so that no double spaces appear between the remaining
        /// ones.
        /// </summary>
        private static string Lipeste(params string[] t) => string.Join(" ", t.Where(x => !string.IsNullOrEmpty(x))).Trim();
    }
}
