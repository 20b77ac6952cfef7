/*
 * Keeps one pre-approved work plan for the open project, so that AI edits falling inside it need
 * no fresh question. Propune stores a proposal and returns it; a second Propune call carrying that
 * proposal id and a chat consent starts it through Porneste. Both paths validate through Citeste.
 * Every batch of edits is checked by Acopera against the active plan's types, levels, element
 * budget and expiry. Numara counts successful steps, and Incheie, Opreste or expiry clear the
 * plan. Proposals and the active plan live in static state shared by all callers, and only one
 * plan is ever active at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveTro.Revit;

// === PLAN APROBAT ===
//
// Planul e un angajament EXPLICIT: AI-ul il propune inainte sa faca
// si omul il aproba in chat — „Da, fa asta. N-ai nevoie sa ma mai intrebi".
// Sub el, AI-ul nu mai cere acordul pentru ce INTRA in plan: are scopul scris
// in fata si stie exact ce e permis — tipurile, nivelurile, numarul de elemente
// si durata. Ce iese de acolo cade inapoi pe intrebare. Pe
// `sterge', planul NU scuteste de confirmarea omului — stergerea se cere
// separat, niciodata implicita.
//
// La terminare, AI-ul il inchide cu un raport; `info' arata planul activ.
internal static class Plan
{
    // Implicitele de aici sint si bariera unei buclari scapate intr-un plan: e
    // mai usor sa intrebi al 51-lea element decit sa-l opresti dupa ce a iesit.
    private const int MaxElementeImplicit = 50;
    /// <summary>
    /// Hard ceilings: whatever the request asks, Citeste clamps the element count to 200 and the
    /// duration to 120 minutes.
    /// </summary>
    private const int MaxElementeLimita = 200;
    private const int MinuteImplicit = 30;
    private const int MinuteLimita = 120;

    // Propunerea asteapta omul in chat. Fara confirmare se stinge — un plan uitat
    // nu ramine deschis pentru un „da" venit dupa trei ore.
    private const int ValabilaMinute = 10;

    // --- Starea propriu-zisa -----------------------------------------------

    private sealed class Stare
    {
        /// <summary>
        /// A "p" followed by 12 hex characters, set by Porneste; Acopera, Numara and Incheie must
        /// receive exactly this value.
        /// </summary>
        public string Id = null!;
        public string Titlu = null!;

        // Cheia proiectului pentru care a fost aprobat planul.
        public string Document = null!;
        /// <summary>
        /// Operation keys already checked against Tipuri, with "sterge" rejected by Citeste.
        /// </summary>
        public HashSet<string> Tipuri = null!;

        // Gol = pe toate nivelurile.
        public HashSet<int> Etaje = null!;
        /// <summary>
        /// Budget counted per operation in Acopera, while Folosite grows by the element count
        /// Numara is given.
        /// </summary>
        public int MaxElemente;
        public int Folosite;
        public int Pasi;
        /// <summary>
        /// UTC moment after which Acopera, Incheie, Descriere and Opreste all treat the plan as
        /// gone.
        /// </summary>
        public DateTime Expira;
    }

    /// <summary>
    /// Null when no plan is active; a non-null but expired value is cleared lazily by Acopera or
    /// Opreste.
    /// </summary>
    private static Stare? _activ;

    // Se compara dupa PathName + Title.
    private static string Cheie(Autodesk.Revit.DB.Document doc) => doc.PathName + "|" + doc.Title;

    /// <summary>
    /// Pending proposals keyed by their 8-character id, holding the raw request, its UTC expiry and
    /// the project key. Every access goes through a lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, (Dictionary<string, object> P, DateTime Expira, string Cheie)> _propuneri = new();

    // --- Propunerea ---------------------------------------------------------

    // Fara `propunere`: planul se valideaza si asteapta omul. Cu `propunere`
    // si acordul dat in chat: planul porneste.
    public static string Propune(Autodesk.Revit.DB.Document doc, Dictionary<string, object> p)
    {
        // A non-empty `propunere` switches this call from proposing to approving; the remaining
        // fields of `p` are then ignored in favour of the stored request.
        string? aproba = JsonCititor.Text(p, "propunere");
        if (!string.IsNullOrEmpty(aproba))
        {
            // The consent value must be exactly "chat"; any other value, or a missing one, refuses
            // activation before the proposal is even looked up.
            if (JsonCititor.Text(p, "acord") != "chat")
                throw new InvalidOperationException("planul se aproba doar in chat");
            Dictionary<string, object> r;
            lock (_propuneri)
            {
                if (!_propuneri.TryGetValue(aproba, out var pr) || pr.Expira < DateTime.UtcNow)
                    throw new InvalidOperationException("propunerea de plan " + aproba + " nu mai e valabila; propune din nou");
                // The proposal is removed before the project check. An approval sent from another
                // project therefore consumes it, and a new proposal is needed.
                _propuneri.Remove(aproba);
                if (pr.Cheie != Cheie(doc))
                    throw new InvalidOperationException("planul e pentru alt proiect decit cel deschis acum");
                r = pr.P;
            }
            return Porneste(doc, r);
        }

        // Validates now, so a faulty plan fails before it reaches the human; only the text shown
        // to the human is kept from this result.
        var (info, titlu, _, _, _, _) = Citeste(doc, p);
        // Short id: the first 8 hex characters of a new Guid.
        var id = Guid.NewGuid().ToString("N")[..8];
        lock (_propuneri)
        {
            // Curat la fiecare propunere, nu doar la aprobare — altfel un AI care
            // propune si nu asteapta umple memoria pe termen nelimitat.
            foreach (var vechi in _propuneri.Where(z => z.Value.Expira < DateTime.UtcNow).Select(z => z.Key).ToList())
                _propuneri.Remove(vechi);
            // The stored request is the raw dictionary, not the parsed result, so Porneste parses
            // it again at approval.
            _propuneri[id] = (p, DateTime.UtcNow.AddMinutes(ValabilaMinute), Cheie(doc));
        }

        Jurnal.Scrie("plan: propunere " + id);
        return new JsonScriitor()
            .Obiect()
            .Bool("aprobat", false)
            .Text("propunere", id)
            .Intreg("valabila_minute", ValabilaMinute)
            .Text("text_pentru_om", info)
            .GataObiect().ToString();
    }

    // Validarea comuna, pentru propunere si pentru activare: ce se accepta si
    // cum se citeste.
    private static (string Info, string Titlu, HashSet<string> Tipuri, HashSet<int> Etaje, int MaxElemente, int Minute) Citeste(
        Autodesk.Revit.DB.Document doc, Dictionary<string, object> p)
    {
        var titlu = Taie(JsonCititor.Text(p, "titlu"), 120);
        var cerere = Taie(JsonCititor.Text(p, "cererea_omului"), 300);
        if (titlu.Length == 0)
            throw new ArgumentException("planul are nevoie de `titlu`");
        if (cerere.Length == 0)
            throw new ArgumentException("planul are nevoie de `cererea_omului`: ce a cerut omul, cuvant cu cuvant");

        // Only non-blank string entries count. For example, ["a", "  ", 3] leaves one step, and
        // each step is cut to 200 characters.
        var pasi = p.TryGetValue("pasi", out var lp) && lp is List<object> ps
            ? ps.OfType<string>().Where(x => x.Trim().Length > 0).Select(x => Taie(x, 200)).ToList()
            : new List<string>();
        if (pasi.Count == 0)
            throw new ArgumentException("planul are nevoie de `pasi`: ce vei face, pe rind, in cuvinte pentru om");

        var tipuri = new HashSet<string>();
        if (p.TryGetValue("tipuri", out var lt) && lt is List<object> ts)
            foreach (var x in ts.OfType<string>())
            {
                // Rejected here and again in Acopera, so deletion cannot enter a plan either at
                // proposal or during execution.
                if (x == "sterge")
                    throw new ArgumentException("stergerea nu intra intr-un plan: cere-o separat, cu `modifica`");
                if (!Tipuri.ContainsKey(x))
                    throw new ArgumentException("tip necunoscut in plan: " + x + " (merg: " + string.Join(", ", Tipuri.Keys) + ")");
                tipuri.Add(x);
            }
        if (tipuri.Count == 0)
            throw new ArgumentException("planul are nevoie de `tipuri`");

        // Levels are addressed by their position in this list, and that position is validated
        // against its current length.
        var niveluri = Comenzi.Etajele(doc);
        var etaje = new HashSet<int>();
        if (p.TryGetValue("etaje", out var le) && le is List<object> es)
            foreach (var e in es.OfType<double>())
            {
                // JSON numbers arrive as doubles and are truncated: 2.7 becomes level 2, while
                // -0.5 becomes 0 and passes the check. Non-numeric entries are skipped.
                var i = (int)e;
                if (i < 0 || i >= niveluri.Count)
                    throw new ArgumentException("nivelul " + i + " nu exista in model");
                etaje.Add(i);
            }

        // Missing values take the defaults, and the rest are clamped to 1..limit. For example, 500
        // becomes 200, 0 becomes 1, and an absent value becomes 50.
        var max = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "max_elemente") ?? MaxElementeImplicit, MaxElementeLimita));
        var minute = Math.Max(1, Math.Min(JsonCititor.Intreg(p, "minute") ?? MinuteImplicit, MinuteLimita));

        var info = "AI-ul propune un plan: „" + titlu + "”\n"
                 + "Ce ai cerut: „" + cerere + "”\n\n"
                 + "Pașii:\n";
        // The human sees at most 12 steps; with 15 steps the text shows 1–12 followed by "și încă
        // 3".
        for (var i = 0; i < pasi.Count && i < 12; i++)
            info += "  " + (i + 1) + ". " + pasi[i] + "\n";
        if (pasi.Count > 12)
            info += "  ... și încă " + (pasi.Count - 12) + "\n";
        info += "\nCât timp planul e activ, AI-ul face fără să te mai întrebe:\n"
              + "  • " + string.Join(", ", tipuri.Select(t => Tipuri[t])) + "\n"
              + "  • " + (etaje.Count == 0 ? "pe toate nivelurile"
                          : (etaje.Count == 1 ? "doar pe nivelul " : "doar pe nivelurile ")
                            + string.Join(", ", etaje.OrderBy(x => x).Select(i => i + " (" + niveluri[i].Nume + ")"))) + "\n"
              + "  • cel mult " + max + " elemente, timp de " + minute + " minute\n";
        info += "\nCe iese din plan te întreabă din nou. "
              + "Ștergerile cer mereu confirmarea ta. "
              + "Fiecare pas se anulează cu Ctrl+Z în Revit.";
        return (info, titlu, tipuri, etaje, max, minute);
    }

    // Omul a aprobat in chat → planul devine hotarirea lui, nu a AI-ului.
    private static string Porneste(Autodesk.Revit.DB.Document doc, Dictionary<string, object> p)
    {
        // Re-reads the stored request against the document open at approval, so a level that has
        // since disappeared fails activation here.
        var (_, titlu, tipuri, etaje, max, minute) = Citeste(doc, p);
        // A new approval overwrites the current plan; the old one's counters are only logged here
        // as replaced, not reported.
        if (_activ != null)
            Jurnal.Scrie("plan " + _activ.Id + ": inlocuit de un plan nou");
        // Folosite and Pasi start at zero, and the duration counts from approval, not from the
        // proposal.
        _activ = new Stare
        {
            Id = "p" + Guid.NewGuid().ToString("N")[..12],
            Titlu = titlu,
            Tipuri = tipuri,
            Etaje = etaje,
            MaxElemente = max,
            Expira = DateTime.UtcNow.AddMinutes(minute),
            Document = Cheie(doc),
        };
        Jurnal.Scrie("plan " + _activ.Id + ": aprobat in chat (" + tipuri.Count + " tipuri, " + max + " elemente, " + minute + " minute)");
        Bulina.Anunta("Plan aprobat: „" + titlu + "”, " + minute + " minute. Îl oprești din Brivetro › Starea legăturii.");

        // The returned types and sorted levels are the values the caller must stay within for
        // Acopera to accept a batch.
        var j = new JsonScriitor()
            .Obiect()
            .Bool("aprobat", true)
            .Text("plan", _activ.Id)
            .Intreg("minute", minute)
            .Intreg("max_elemente", max)
            .Cheie("tipuri").Lista();
        foreach (var t in tipuri) j.Text(t);
        j.GataLista().Cheie("etaje").Lista();
        foreach (var i in etaje.OrderBy(x => x)) j.Intreg(i);
        return j.GataLista().GataObiect().ToString();
    }

    // Verifica daca planul activ acopera un lot de operari.
    internal static bool Acopera(Autodesk.Revit.DB.Document doc, string id,
        IList<(string Tip, int? Etaj)> ops, out string? motiv)
    {
        motiv = null;
        // Expiry is checked first and clears the plan, so an expired plan returns this specific
        // reason once; later calls fall through to "no longer active".
        if (_activ != null && DateTime.UtcNow >= _activ.Expira)
        {
            // Un plan uitat nu tine pe vecie drept de a face orice.
            Jurnal.Scrie("plan " + _activ.Id + ": a expirat (" + _activ.Folosite + " elemente, " + _activ.Pasi + " pasi)");
            _activ = null;
            motiv = "planul aprobat a expirat";
            return false;
        }
        // The id must match and the project key must match the document passed in, so switching
        // projects suspends the plan without clearing it.
        if (_activ == null || _activ.Id != id || _activ.Document != Cheie(doc))
        {
            motiv = "planul nu mai e activ";
            return false;
        }

        // Verifica tot lotul INAINTE, ca un plan depasit nu taie o coada de lot.
        foreach (var (tip, etaj) in ops)
        {
            if (tip == "sterge")
            {
                // Mereu partea omului: un plan nu e o carte alba pe stergeri.
                motiv = "ștergerea cere mereu confirmarea ta";
                return false;
            }
            if (!_activ.Tipuri.Contains(tip))
            {
                motiv = (Tipuri.TryGetValue(tip, out var nume) ? nume : tip) + " nu erau în plan";
                return false;
            }
            // An operation with no level (null) passes the level filter, and an empty level set
            // allows every level.
            if (_activ.Etaje.Count > 0 && etaj is int e && !_activ.Etaje.Contains(e))
            {
                motiv = "nivelul " + e + " nu era în plan";
                return false;
            }
        }
        // Checked after every operation passes, so a batch is accepted or refused whole. For
        // example, with 45 used, a batch of 6 and a limit of 50, 51 > 50 refuses all six.
        if (_activ.Folosite + ops.Count > _activ.MaxElemente)
        {
            motiv = "s-ar depăși cele " + _activ.MaxElemente + " elemente aprobate";
            return false;
        }
        return true;
    }

    // Contorizeaza un pas reusit al planului.
    internal static void Numara(string id, int elemente)
    {
        // A count for a replaced or cleared plan is silently dropped; expiry is not checked here.
        if (_activ == null || _activ.Id != id) return;
        _activ.Folosite += elemente;
        _activ.Pasi++;
    }

    // --- Cursul planului ----------------------------------------------------

    // AI-ul inchide planul cu un raport.
    public static string Incheie(Dictionary<string, object> p)
    {
        var id = JsonCititor.Text(p, "plan");
        // The plan is not cleared when expired here; it stays until Acopera or Opreste clears it.
        if (_activ == null || _activ.Id != id || DateTime.UtcNow >= _activ.Expira)
            return new JsonScriitor().Obiect().Bool("incheiat", false).Text("motiv", "planul nu mai e activ (s-a incheiat, a expirat sau omul l-a oprit)").GataObiect().ToString();

        // The state is copied to a local before clearing, so the report still reads its counters.
        var stare = _activ;
        _activ = null;

        Jurnal.Scrie("plan " + stare.Id + ": incheiat de AI (" + stare.Folosite + " elemente, " + stare.Pasi + " pasi)");
        Bulina.Anunta("Planul „" + stare.Titlu + "” s-a încheiat: " + stare.Pasi + " pași, " + stare.Folosite + " elemente.");

        // Raportul, cu exact ce s-a facut.
        return new JsonScriitor()
            .Obiect()
            .Bool("incheiat", true)
            .Intreg("elemente_folosite", stare.Folosite)
            .Intreg("pasi_facuti", stare.Pasi)
            .GataObiect().ToString();
    }

    // Pentru `info`: planul activ, pe scurt.
    internal static string Descriere()
    {
        var s = _activ;
        if (s == null || DateTime.UtcNow >= s.Expira) return "";
        // The remaining time is the whole minutes plus one: 4.3 minutes left shows 5, and 0.2
        // shows 1.
        return "„" + s.Titlu + "”: " + s.Pasi + " pași făcuți, " + s.Folosite + " din " + s.MaxElemente + " elemente, mai are " + ((int)(s.Expira - DateTime.UtcNow).TotalMinutes + 1) + " minute.";
    }

    // Omul opreste planul.
    internal static bool Opreste()
    {
        // Returns true only for a plan still within its time; an expired plan is cleared too but
        // reports false.
        var avut = _activ != null && DateTime.UtcNow < _activ.Expira;
        if (avut) Jurnal.Scrie("plan " + _activ!.Id + ": oprit de om (" + _activ.Folosite + " elemente, " + _activ.Pasi + " pasi)");
        _activ = null;
        return avut;
    }

    private static string Taie(string? s, int max)
    {
        s = (s ?? "").Trim();
        // When shortened, the ellipsis is added past the limit, so the result is max + 1
        // characters long.
        return s.Length <= max ? s : s[..max] + "…";
    }

    // Tipurile de operari care pot intra intr-un plan, cu numele pentru om.
    internal static readonly Dictionary<string, string> Tipuri = new()
    {
        ["perete"] = "pereți noi",
        ["usa"] = "uși noi",
        ["fereastra"] = "ferestre noi",
        ["stalp"] = "stâlpi noi",
        ["placa"] = "plăci noi",
        ["incapere"] = "camere noi",
        ["zona"] = "numele și numărul camerelor",
        ["proprietate"] = "parametrii elementelor",
        ["muta"] = "mutarea și rotirea elementelor",
        ["dimensiuni"] = "grosimi și înălțimi",
        ["etaj_nou"] = "niveluri noi",
        ["etaj"] = "numele și înălțimea nivelurilor",
        ["unitati"] = "unitățile de lucru",
        ["material"] = "materialul elementelor",
        ["tip_element"] = "tipul elementelor",
        ["compozit"] = "tipul pereților și plăcilor",
        ["clasificare"] = "clasificarea elementelor",
        ["georeferentiere"] = "coordonatele proiectului (Stereo '70)",
        ["vizibilitate"] = "vizibilitatea categoriilor în vedere",
        ["strat"] = "vizibilitatea categoriilor în vedere",
        ["sablon_vedere"] = "șablonul vederii",
        ["combinatie_straturi"] = "șablonul vederii",
        ["hasura"] = "hașura elementelor (în vedere)",
        ["hasura_implicita"] = "hașura implicită a regiunilor",
        ["grinda"] = "grinzi noi",
        ["scara"] = "scări noi",
        ["acoperis"] = "acoperișuri noi",
        ["invelitoare"] = "învelitori (bolți) noi",
        ["obiect"] = "obiecte noi din familiile încărcate",
        ["sectiune"] = "secțiuni noi",
        ["fatada"] = "fațade noi",
        ["fatade"] = "fațade noi",
        ["vedere_noua"] = "vederi noi",
        ["plansa"] = "planșe noi",
        ["desen"] = "desene pe planșe",
        ["cartus"] = "cartușul RO (familia de title block)",
        ["text"] = "texte",
        ["eticheta"] = "etichete",
        ["cota"] = "cote",
        ["cota_grosime"] = "cote de grosime",
        ["cota_nivel"] = "cote de nivel",
        ["cotare_plan"] = "cotarea planurilor",
        ["cotare_vedere"] = "cotele secțiunilor și fațadelor",
        ["umplere"] = "regiuni hașurate noi (Filled Region)",
        ["axe"] = "axe (Grid) noi",
        ["foaie_lucru"] = "vederi de desen (Drafting) noi și desenul din ele",
        ["pereti"] = "pereți noi (contur sau lanț)",
        ["gol_placa"] = "goluri în plăci",
        ["scara_forma"] = "scări noi (dreaptă, L, U)",
        ["acoperis_pante"] = "acoperișuri în ape",
        ["copiaza"] = "copii",
        ["multiplica"] = "copii în șir",
        ["oglindeste"] = "oglindiri",
        ["roteste"] = "rotiri",
        ["scara_spirala"] = "scări elicoidale",
        ["balustrada"] = "balustrade",
        ["perete_cortina"] = "pereți-cortină",
        ["teren"] = "terenul",
        ["muta_perete"] = "mutarea pereților dintre camere",
        ["uneste_incaperi"] = "unirea camerelor",
        ["desparte_incapere"] = "despărțirea camerelor",
        ["reface_incaperi"] = "camerele din regiunile închise",
        ["acoperis_modifica"] = "pantele și frontoanele acoperișului",
        ["setare"] = "setările proiectului",
    };
}
