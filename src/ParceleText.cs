/*
 * Classifies layer names and normalises parcel texts, mostly by removing diacritics, uppercasing,
 * then splitting into words or trimming leading labels. FaraDiacritice is the first step for layer
 * roles, cadastral numbers and administrative-unit names; Tokeni and PoateFiNumeUat work on the
 * raw text. The static separator array, prefix array and prefix set are only read, never changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BriveTro.Revit;

/// <summary>Textele parcelelor: rolul stratului după nume + normarea numărului cadastral și a numelui unității
/// administrative.</summary>
internal static class ParceleText
{
    // Separatorii de cuvinte din textele de pe plan.
    internal static readonly char[] SeparatoriText = { ' ', ',', ';', '(', ')', ':', '\n', '\r', '\t' };

    internal static string FaraDiacritice(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // FormD splits a letter such as ă into a base letter plus a combining mark, the loop drops
        // the marks, and FormC recomposes what is left.
        string d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    internal static string[] CuvinteStrat(string? nume)
    {
        string n = FaraDiacritice(nume ?? "").ToUpperInvariant();
        var sb = new StringBuilder(n.Length);
        // Every character that is not a letter or digit becomes a space, so "Parcele_CAD-2" yields
        // PARCELE, CAD and 2.
        foreach (char c in n) sb.Append(char.IsLetterOrDigit(c) && c != '_' ? c : ' ');
        return sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    internal static bool Incepe(string[] cuvinte, params string[] prefixe)
    {
        foreach (string c in cuvinte)
            foreach (string p in prefixe)
                if (c.StartsWith(p, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <param name="exclus">Strat exclus — construcții/clădiri.</param>
    /// <param name="uat">Strat municipal/administrativ.</param>
    /// <param name="preferat">Strat preferat la pondere egală — parcele cadastrale.</param>
    internal static void Rol(string? nume, out bool exclus, out bool uat, out bool preferat)
    {
        string[] c = CuvinteStrat(nume);
        // Matching is by word prefix, so CONSTRUCTII or CLADIRI set exclus, while ADM and IE must
        // be whole words; preferat is false whenever exclus or uat is set.
        exclus = Incepe(c, "CONSTRUC", "CLADIR");
        uat = Incepe(c, "UAT", "ADMIN") || Array.IndexOf(c, "ADM") >= 0;
        preferat = !exclus && !uat && (Incepe(c, "IMOBIL", "PARCEL", "TEREN", "CADASTR") || Array.IndexOf(c, "IE") >= 0);
    }

    private static readonly string[] PrefixeNumar = { "CADASTRAL", "NUMARUL", "NUMAR", "TOPO", "TOP", "CAD", "NR", "IE", "CF" };

    /// <summary>"nr. cad. 12345/1 (X)" -> "12345/1"; restul rămâne în <paramref name="restul"/>.</summary>
    internal static string NormNumar(string? s, out string restul)
    {
        s = FaraDiacritice(s?.Trim()).ToUpperInvariant();
        bool prefix = true;
        // Each pass strips leading non-alphanumerics, then at most one label; e.g. "NR. CAD.
        // 12345/1 (X)" loses NR, ". ", CAD and ". " to leave "12345/1 (X)". A label is removed
        // only if a non-letter follows it, and longer labels are listed before shorter ones they
        // start with (NUMARUL before NUMAR, TOPO before TOP).
        while (prefix && s.Length > 0)
        {
            prefix = false;
            int k = 0;
            while (k < s.Length && !char.IsLetterOrDigit(s[k])) k++;
            if (k > 0) { s = s.Substring(k); prefix = true; }
            foreach (string p in PrefixeNumar)
                if (s.StartsWith(p, StringComparison.Ordinal) && s.Length > p.Length && !char.IsLetter(s[p.Length]))
                { s = s.Substring(p.Length); prefix = true; break; }
        }
        // Spaces around / or - are removed so "12345 / 1" stays one token; the first token is the
        // number and the rest joins into restul, then trailing punctuation is cut, e.g. "12345/1."
        // gives "12345/1".
        s = Regex.Replace(s, @"\s*([/\-])\s*", "$1").Trim();
        var parti = s.Split(SeparatoriText, StringSplitOptions.RemoveEmptyEntries);
        s = parti.Length > 0 ? parti[0] : "";
        restul = parti.Length > 1 ? string.Join(" ", parti.Skip(1)).Trim() : "";
        int end = s.Length;
        while (end > 0 && !char.IsLetterOrDigit(s[end - 1])) end--;
        return s.Substring(0, end);
    }

    private static readonly HashSet<string> PrefixeUat = new(StringComparer.Ordinal)
        { "MUNICIPIUL", "MUN", "ORASUL", "ORAS", "OR", "COMUNA", "COM", "JUDETUL", "JUD" };

    internal static string NormUat(string? s)
    {
        s = FaraDiacritice(s ?? "").ToUpperInvariant();
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        var words = sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 1 && PrefixeUat.Contains(words[0])) words.RemoveAt(0);
        return string.Join(" ", words);
    }

    internal static void Tokeni(string s, List<string> iesire)
    {
        // The output list is cleared first; tokens are uppercased and each is added once, in
        // first-seen order.
        iesire.Clear();
        var cur = new StringBuilder();
        foreach (char c in s)
        {
            if (Array.IndexOf(SeparatoriText, c) >= 0) { Adauga(); continue; }
            cur.Append(c);
        }
        Adauga();
        void Adauga() { if (cur.Length > 0) { var t = cur.ToString().ToUpperInvariant(); if (!iesire.Contains(t)) iesire.Add(t); cur.Clear(); } }
    }

    /// <summary>Un text de pe plan poate fi un nume de UAT (cel puțin o literă, nicio cifră).</summary>
    internal static bool PoateFiNumeUat(string? s)
    {
        bool litera = false;
        foreach (char c in s ?? "")
        {
            // Any digit rejects at once; null, empty or letterless text returns false.
            if (char.IsDigit(c)) return false;
            if (char.IsLetter(c)) litera = true;
        }
        return litera;
    }
}
