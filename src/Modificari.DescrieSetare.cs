/*
 * Checks one requested Revit settings change and fills the operation object with a Romanian
 * description (Descriere), an optional warning (Atentie) and, where one element is targeted, its
 * UniqueId (Guid). The section and action come from Sec and Act. They are checked against
 * FaraEchivalent, for sections with no Revit counterpart, and against ActiuniSetare, for the
 * actions allowed per section. DescrieSablon then gets a chance to handle the request. If it does
 * not, a switch on the section validates that section's fields and builds its text. The shared
 * sets _materialeNoi, _compoziteNoi and _tipareNoi record names created by earlier operations.
 * _compoziteNoi is read back in the `implicite` case, so a composite created earlier counts as
 * known there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    /// <summary>
    /// Reports every invalid request by throwing ArgumentException with a message meant for the
    /// user. The etaje parameter is not read in this method.
    /// </summary>
    private static void DescrieSetare(Autodesk.Revit.DB.Document doc,
        List<Comenzi.Etaj> etaje, Op o)
    {
        // P is a string-keyed dictionary of the request fields; every case reads its inputs from
        // it through T (text), D (number), Ob (nested object) and JsonCititor.
        var p = o.P;
        var s = Sec(o);
        var oAct = Act(o);

        // An empty section fails here, before either table lookup runs.
        if (s.Length == 0) throw new ArgumentException("dă `sectiune` (vezi daltelor_revit_setari)");
        // FaraEchivalent is checked before ActiuniSetare, so a section that exists elsewhere but
        // has no Revit counterpart gets its specific explanation instead of "unknown section".
        if (FaraEchivalent.TryGetValue(s, out var nuEste))
            throw new ArgumentException($"„{s}” n-are echivalent în Revit: {nuEste}");
        if (!ActiuniSetare.TryGetValue(s, out var actiuni))
            throw new ArgumentException($"secțiune necunoscută: „{s}”; în Revit se schimbă: etaje, " +
                string.Join(", ", ActiuniSetare.Keys));
        // The action must be one the section allows; for `straturi` the message adds that Revit
        // categories cannot be created or deleted.
        if (!actiuni.Contains(oAct))
            throw new ArgumentException($"„{s}” știe în Revit: {string.Join(", ", actiuni)}" +
                (s == "straturi" ? " (categoriile Revit sunt fixe: nu se fac și nu se șterg)" : ""));
        // When DescrieSablon returns true it has handled the request, and the switch below is
        // skipped entirely.
        if (DescrieSablon(doc, o)) return;

        switch (s)
        {
            case "unitati":
            {
                // Unit fields may be nested under `lucru`; without that object the top-level
                // fields are read instead.
                var l = Ob(p, "lucru") ?? p;
                var ture = new List<string>();
                // Each entry of UnitatiSetari pairs a quantity key with its allowed unit names,
                // which are compared in lower case. An unknown unit throws and lists the allowed
                // ones.
                foreach (var (cheie, map) in UnitatiSetari)
                {
                    var u = (T(l, cheie) ?? "").ToLowerInvariant();
                    if (u.Length > 0 && !map.ContainsKey(u))
                        throw new ArgumentException($"`{cheie}`: {string.Join(", ", map.Keys)}");
                    // The decimals come from `zecimale_<key>`, and only length falls back to plain
                    // `zecimale`. For example, {"lungime":"m","zecimale":2} gives "lungime m cu 2
                    // zecimale", and {"zecimale_arie":1} alone gives "arie (aceeași) cu 1
                    // zecimale".
                    var z = JsonCititor.Intreg(l, $"zecimale_{cheie}")
                        ?? (cheie == "lungime" ? JsonCititor.Intreg(l, "zecimale") : null);
                    // A missing value (null) passes this pattern; only a given value outside 0..6
                    // throws.
                    if (z is < 0 or > 6) throw new ArgumentException($"`zecimale_{cheie}` între 0 și 6");
                    if (u.Length > 0 || z != null) ture.Add($"{cheie} {(u.Length > 0 ? u : "(aceeași)")}" +
                        (z != null ? $" cu {z} zecimale" : ""));
                }
                // Nothing is accepted unless at least one quantity has a unit or a decimal count.
                if (ture.Count == 0) throw new ArgumentException(
                    "dă `lucru`: {\"lungime\": \"m\", \"zecimale_lungime\": 2, \"arie\": \"m2\", ...}");
                o.Descriere = $"Unitățile proiectului: {string.Join(", ", ture)}";
                // The warning looks for `calcul` or `cote` in the top-level fields, not inside
                // `lucru`.
                o.Atentie = p.ContainsKey("calcul") || p.ContainsKey("cote")
                    ? "În Revit unitățile cotelor sunt pe tipul cotei (Type Properties > Units Format), iar ariile din tabele pe tabel; am schimbat doar unitățile proiectului."
                    : null;
                break;
            }

            case "info_proiect":
            {
                var valori = Ob(p, "valori") ?? [];
                // `campuri_noi` counts only when it is a list; entries that are not objects are
                // dropped silently by OfType.
                var noi = p.TryGetValue("campuri_noi", out var bn) && bn is List<object> ln
                    ? ln.OfType<Dictionary<string, object?>>().ToList()
                    : [];
                // At least one existing value or one new field is required.
                if (valori.Count == 0 && noi.Count == 0) throw new ArgumentException(
                    "dă `valori` {eticheta sau cheia: valoarea} și/sau `campuri_noi` [{eticheta, valoare}]");
                var pi = doc.ProjectInformation;
                var ture = new List<string>();
                foreach (var (cheie, valoare) in valori)
                {
                    // ParamProiect resolves the label or key to a parameter; an unknown name is
                    // sent to `campuri_noi` instead.
                    var par = ParamProiect(pi, cheie) ?? throw new ArgumentException(
                        $"Project Information n-are câmpul „{cheie}” (adaugă-l cu `campuri_noi`)");
                    // Read-only parameters are computed by Revit and are rejected.
                    if (par.IsReadOnly) throw new ArgumentException(
                        $"„{par.Definition.Name}” se calculează singur în Revit (doar citire)");
                    // The old value is shown as raw text for string parameters and as Revit's
                    // formatted value otherwise. The new value is formatted with the invariant
                    // culture, so a decimal prints with a dot.
                    ture.Add($"{par.Definition.Name}: „{(par.StorageType == StorageType.String ? par.AsString() : par.AsValueString())}” → " +
                        $"„{Convert.ToString(valoare, System.Globalization.CultureInfo.InvariantCulture)}”");
                }
                foreach (var nou in noi)
                {
                    var eticheta = T(nou, "eticheta") ?? throw new ArgumentException("fiecare câmp nou are `eticheta`");
                    // A new field must not clash with an existing one; an existing name belongs in
                    // `valori`.
                    if (ParamProiect(pi, eticheta) != null) throw new ArgumentException(
                        $"câmpul „{eticheta}” există deja: pune-l în `valori`");
                    ture.Add($"câmp nou „{eticheta}” = „{T(nou, "valoare")}”");
                }
                // Project Information is a single element, so its UniqueId identifies the target
                // for every change in this case.
                o.Guid = pi.UniqueId;
                o.Descriere = $"Project Information: {string.Join("; ", ture)}";
                break;
            }

            case "locatie":
            {
                var ture = new List<string>();
                // Latitude is limited to ±90 and longitude to ±180. Each given value adds one
                // phrase, shown with up to five decimals.
                if (D(p, "latitudine") is { } la) { if (Math.Abs(la) > 90) throw new ArgumentException("`latitudine` între -90 și 90"); ture.Add($"latitudinea {la:0.#####}°"); }
                if (D(p, "longitudine") is { } lo) { if (Math.Abs(lo) > 180) throw new ArgumentException("`longitudine` între -180 și 180"); ture.Add($"longitudinea {lo:0.#####}°"); }
                if (D(p, "altitudine_m") is { } al) ture.Add($"altitudinea {Nr(al)} m");
                if (D(p, "nord_grade") is { } nord) ture.Add($"nordul real la {nord:0.##}° față de nordul proiectului");
                // The time-zone offset is in minutes, within ±840, and is shown in hours. For
                // example, 330 prints "UTC+5.5" and -150 prints "UTC-2.5"; zero gets the plus
                // sign.
                if (D(p, "fus_orar_minute") is { } fo) { if (Math.Abs(fo) > 840) throw new ArgumentException("`fus_orar_minute` între -840 și 840"); ture.Add($"fusul orar UTC{(fo >= 0 ? "+" : "")}{fo / 60:0.##}"); }
                if (T(p, "oras") is { } oras) ture.Add($"locul „{oras}”");
                // A request with none of the six location fields is rejected.
                if (ture.Count == 0) throw new ArgumentException(
                    "dă latitudine, longitudine, altitudine_m, nord_grade, fus_orar_minute și/sau oras");
                o.Descriere = $"Locația proiectului: {string.Join(", ", ture)}";
                // Lipeste joins the optional notes into one warning: a rotation note when the
                // north angle is given, and a Sun Settings note when Ignorate reports the
                // daylight-saving or sun-time fields.
                o.Atentie = Lipeste(
                    D(p, "nord_grade") is not null
                        ? "Nordul se rotește în jurul originii proiectului (ca Rotate True North); modelul rămâne pe loc." : null,
                    Ignorate(p, ["ora_de_vara", "data_ora_soare"]) is { } ora
                        ? $"{ora} Ora pentru însorire se pune în Sun Settings." : null);
                break;
            }

            case "calcul_zone":
            {
                var contur = (T(p, "contur_camere") ?? "").ToLowerInvariant();
                // The room-boundary choice must be a key of ConturCamere; an empty value means it
                // is left unchanged.
                if (contur.Length > 0 && !ConturCamere.ContainsKey(contur))
                    throw new ArgumentException($"`contur_camere`: {string.Join(", ", ConturCamere.Keys)}");
                var volume = JsonCititor.Bool(p, "calcul_volume");
                // At least one of the two supported switches is required; `calcul_volume` is null
                // when it is absent.
                if (contur.Length == 0 && volume == null) throw new ArgumentException(
                    "în Revit se schimbă `calcul_volume` (true/false) și `contur_camere` (finisaj, miez, ax, ax_miez)");
                // The comma appears only when both parts are present. For example, contur "miez"
                // with volumes false gives "Calculul camerelor: ariile măsurate la miez, volumele
                // necalculate".
                o.Descriere = $"Calculul camerelor:" +
                    $"{(contur.Length > 0 ? $" ariile măsurate la {contur}" : "")}" +
                    (volume != null ? $"{(contur.Length > 0 ? "," : "")} volumele {(volume.Value ? "calculate" : "necalculate")}" : "");
                // Any area-reduction fields produce only a warning pointing to Area Plans or a
                // parameter.
                o.Atentie = Ignorate(p, ["reduceri", "scade_peretii", "scade_stalpii"])
                    is { } red ? $"{red} Revit n-are reducerea ariei sub o înălțime: o faci cu un plan de arii (Area Plan) sau cu un parametru." : null;
                break;
            }

            case "implicite":
            {
                var unealta = (T(p, "unealta") ?? "").ToLowerInvariant();
                // The tool must be a GrupeImplicite key or one of the two family tools, usa and
                // fereastra.
                if (!GrupeImplicite.ContainsKey(unealta) && unealta is not ("usa" or "fereastra"))
                    throw new ArgumentException($"`unealta` în Revit: {string.Join(", ", GrupeImplicite.Keys)}, usa, fereastra");
                // `compozit` is accepted as an alias when `nume_tip` is absent.
                var tip = T(p, "nume_tip") ?? T(p, "compozit");
                var grosime = D(p, "grosime");
                if (tip == null && grosime == null) throw new ArgumentException(
                    $"dă `nume_tip` (numele exact, „Familie : Tip”)" +
                    (unealta is "perete" or "placa" ? " sau `grosime`" : ""));
                // TipImplicit is called for a named type except when that name was created as a
                // composite earlier in the batch and the tool is a composite class. With a null
                // _compoziteNoi the `?.Contains` yields null, so the call still happens. A
                // thickness alone is limited to walls and floors.
                if (tip != null && (_compoziteNoi?.Contains(tip) != true
                    || !ClaseCompozit.Contains(unealta))) TipImplicit(doc, unealta, tip);
                else if (tip == null && unealta is not ("perete" or "placa")) throw new ArgumentException("`grosime` merge doar la perete și placa");

                // The thickness is multiplied by 100 for the centimetre text; for example, 0.25
                // prints "25 cm".
                o.Descriere = $"Unealta „{unealta}” pornește cu " + (tip != null ? $"tipul „{tip}”"
                    : $"tipul de {Nr(grosime!.Value * 100)} cm (îl fac dacă lipsește)");
                o.Atentie = Ignorate(p, ["strat", "inaltime", "material", "categorie", "hasura"]) is { } rest
                    ? $"{rest} În Revit materialul și grosimea țin de TIP." : null;
                break;
            }

            case "materiale":
            {
                var nume = T(p, "nume") ?? throw new ArgumentException("dă `nume`");
                // Material names are matched without regard to letter case, both here and in the
                // rename check below.
                var exista = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Material))
                    .Cast<Autodesk.Revit.DB.Material>()
                    .FirstOrDefault(m => string.Equals(m.Name, nume, StringComparison.OrdinalIgnoreCase));
                if (oAct == "creeaza")
                {
                    if (exista != null)
                        throw new ArgumentException($"materialul „{nume}” există deja: folosește `modifica`");
                    // `din` names an optional source material whose copy is mentioned in the
                    // description.
                    var din = T(p, "din");
                    var sursa = din != null ? MaterialDupaNume(doc, din) : null;
                    o.Descriere = $"Material nou „{nume}”" + (sursa != null ? $", copie după „{sursa.Name}”" : "")
                        + DescriereMaterial(p);
                    // The name is recorded so later operations in the same batch can refer to the
                    // material before it exists.
                    _materialeNoi?.Add(nume);
                }
                else
                {
                    if (exista == null) throw new ArgumentException(
                        $"nu există materialul „{nume}” (vezi daltelor_revit_setari, secțiunea materiale)");
                    o.Guid = exista.UniqueId;
                    // Deletion breaks out early, so HasuriMaterial and the ignored-field warning
                    // below run only for create and modify.
                    if (oAct == "sterge")
                    {
                        o.Descriere = $"ȘTERG materialul „{exista.Name}”: straturile și elementele care îl foloseau rămân cu materialul categoriei (By Category)";
                        break;
                    }
                    var nn = T(p, "nume_nou");
                    // The clash test skips the material itself, so a rename that changes only
                    // letter case is allowed.
                    if (nn != null && new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Material))
                        .Any(m => m.Id != exista.Id && string.Equals(m.Name, nn, StringComparison.OrdinalIgnoreCase)))
                        throw new ArgumentException($"există deja un material „{nn}”");
                    var desc = DescriereMaterial(p);
                    // A modify request must carry a new name or at least one described property.
                    if (nn == null && desc.Length == 0) throw new ArgumentException($"nimic de schimbat la „{exista.Name}”");
                    o.Descriere = $"Materialul „{exista.Name}”" + (nn != null ? $": numele devine „{nn}”" : "") + desc;
                }
                HasuriMaterial(doc, p);
                o.Atentie = Ignorate(p, ["creion_hasura", "creion_fundal", "suprafata", "prioritate", "id"]);
                break;
            }

            case "compozite":
            {
                var nume = T(p, "nume") ?? throw new ArgumentException("dă `nume`");
                if (oAct == "creeaza")
                {
                    // PentruCompozit gives the target classes (wall, floor and so on); the
                    // duplicate-name check runs for each of them.
                    var clase = PentruCompozit(p, true);
                    foreach (var clasa in clase)
                        if (TipuriCompuse(doc, clasa).Any(t => string.Equals(t.Name, nume, StringComparison.OrdinalIgnoreCase)))
                            throw new ArgumentException($"există deja un tip „{nume}” la {clasa}: folosește `modifica`");
                    // Layers are validated against the wall class when wall is among the targets,
                    // otherwise against the first class.
                    var straturi = Straturi(doc, p, clase.Contains("perete") ? "perete" : clase[0]);
                    o.Descriere = $"Tip compus nou „{nume}” ({string.Join(", ", clase)}), {DescriereStraturi(straturi)}";
                    _compoziteNoi?.Add(nume);
                    break;
                }
                // One name may match types in several classes; their instance counts are added
                // together.
                var tipuri = CompoziteDupaNume(doc, nume, PentruCompozit(p, false));
                var folosit = tipuri.Sum(t => Instante(doc, t.Id));
                // The first matching type stands for the whole operation.
                o.Guid = tipuri[0].UniqueId;
                if (oAct == "sterge")
                {
                    // Deletion is refused while any instance uses the type, because Revit would
                    // delete those elements along with it.
                    if (folosit > 0) throw new ArgumentException(
                        $"„{nume}” e folosit de {folosit} elemente: Revit le-ar șterge cu tot cu tip. Schimbă-le întâi tipul (`tip_element`)");
                    o.Descriere = $"ȘTERG tipul compus „{nume}” ({string.Join(", ", tipuri.Select(t => Clasa(t)))}), nefolosit";
                    break;
                }
                var nn = T(p, "nume_nou");
                // Without a `straturi` field, desc stays null and the layers are left alone; with
                // one, they are checked against the class of the first type.
                var desc = p.ContainsKey("straturi") ? DescriereStraturi(Straturi(doc, p, Clasa(tipuri[0]))) : null;
                if (nn == null && desc == null) throw new ArgumentException("dă `nume_nou` și/sau `straturi`");
                o.Descriere = $"Tipul compus „{nume}”" + (nn != null ? $": numele devine „{nn}”" : "")
                    + (desc != null ? $"{(nn != null ? ", " : ": ")}{desc}" : "")
                    + (desc != null && folosit > 0 ? $" (cele {folosit} elemente care îl folosesc își schimbă grosimea)" : "");
                break;
            }

            case "linii":
            {
                var nume = T(p, "nume") ?? throw new ArgumentException("dă `nume`");
                var tipar = TiparLinie(doc, nume);
                if (oAct == "creeaza")
                {
                    if (tipar != null) throw new ArgumentException($"tiparul de linie „{nume}” există deja");
                    // Liniute returns null when no dashes are given; a new pattern needs them,
                    // since solid lines use Revit's built-in pattern.
                    var liniute = Liniute(p) ?? throw new ArgumentException(
                        "linia plină e tiparul „Solid” din Revit: dă `liniute` [{\"linie_mm\": 6, \"pauza_mm\": 1.5}, ...]");
                    o.Descriere = $"Tipar de linie nou „{nume}”: {DescriereLiniute(liniute)}";
                    // Recorded so later operations can use the pattern before it exists.
                    _tipareNoi?.Add(nume);
                    break;
                }
                if (tipar == null) throw new ArgumentException($"nu există tiparul de linie „{nume}” (vezi secțiunea linii)");
                o.Guid = tipar.UniqueId;
                if (oAct == "sterge")
                {
                    o.Descriere = $"ȘTERG tiparul de linie „{nume}”: liniile și stilurile care îl foloseau trec pe Solid";
                    break;
                }
                var nn = T(p, "nume_nou");
                var noi = Liniute(p);
                // A modify request needs a new name, new dashes, or both.
                if (nn == null && noi == null) throw new ArgumentException("dă `nume_nou` și/sau `liniute`");
                o.Descriere = $"Tiparul de linie „{nume}”" + (nn != null ? $": numele devine „{nn}”" : "")
                    + (noi != null ? $"{(nn != null ? ", " : ": ")}{DescriereLiniute(noi)}" : "");
                break;
            }

            case "hasuri":
            {
                var nume = T(p, "nume") ?? throw new ArgumentException("dă `nume`");
                var fel = (T(p, "fel") ?? "").ToLowerInvariant();
                // `fel` is optional; when present it must be model or desen.
                if (fel.Length > 0 && fel is not ("model" or "desen"))
                    throw new ArgumentException("`fel`: model sau desen");
                if (oAct == "copiaza")
                {
                    // Copying needs a source pattern, found by HasuraDupaNume, while the new name
                    // is checked with HasuraExacta.
                    var sursa = HasuraDupaNume(doc, T(p, "din") ?? throw new ArgumentException("dă `din` (hașura de pornire)"));
                    if (HasuraExacta(doc, nume) != null) throw new ArgumentException($"hașura „{nume}” există deja");
                    o.Descriere = $"Hașură nouă „{nume}”, copie după „{sursa.Name}”" + (fel.Length > 0 ? $", de {fel}" : "");
                }
                else
                {
                    var hasura = HasuraExacta(doc, nume) ?? throw new ArgumentException(
                        $"nu există hașura „{nume}” (vezi secțiunea hasuri)");
                    // Revit's solid fill is rejected for both modify and delete.
                    if (hasura.GetFillPattern().IsSolidFill) throw new ArgumentException(
                        $"„{nume}” e umplerea plină a Revit-ului: nu se schimbă și nu se șterge");
                    o.Guid = hasura.UniqueId;
                    if (oAct == "sterge") o.Descriere = $"ȘTERG hașura „{nume}”: materialele și regiunile care o foloseau rămân fără hașură";
                    else
                    {
                        var nn = T(p, "nume_nou");
                        if (nn == null && fel.Length == 0) throw new ArgumentException("dă `nume_nou` și/sau `fel`");
                        o.Descriere = $"Hașura „{nume}”" + (nn != null ? $": numele devine „{nn}”" : "")
                            + (fel.Length > 0 ? $"{(nn != null ? ", " : ": ")}devine de {fel}" : "");
                    }
                }
                // The scale warning is added whenever `fel` is given, including on a copy.
                o.Atentie = Lipeste(Ignorate(p, ["taietura", "desen", "acoperire"]),
                    fel.Length > 0 ? "O hașură de model se măsoară în metri pe clădire, una de desen în mm pe hârtie: verifică desimea." : null);
                break;
            }

            case "straturi":
            {
                var vedere = doc.ActiveView ?? throw new ArgumentException("nicio vedere activă");
                // TintaVizibilitate picks the active view or the view template that controls it,
                // and the description says which one.
                var tinta = TintaVizibilitate(doc, vedere);
                var cat = CategoriiDupa(doc, p);
                // `ascuns` is required; a missing value throws instead of defaulting.
                var ascunde = JsonCititor.Bool(p, "ascuns") ?? throw new ArgumentException("dă `ascuns`: true sau false");
                // At most 12 category names are listed. For example, 15 categories print 12 names
                // and "și încă 3".
                o.Descriere = $"{(ascunde ? "Ascund" : "Arăt")} în " +
                    (tinta.IsTemplate ? $"șablonul de vedere „{tinta.Name}” (al vederii active)" : $"vederea „{tinta.Name}”") +
                    " categoriile: " + string.Join(", ", cat.Take(12).Select(c => c.Name)) +
                    (cat.Count > 12 ? $" și încă {cat.Count - 12}" : "");
                o.Atentie = Lipeste(tinta.IsTemplate ? "Vederea activă e condusă de un șablon: schimbarea se vede în toate vederile cu șablonul ăsta." : null,
                    Ignorate(p, ["blocat", "wireframe", "grup_intersectie", "nume_nou"]));
                break;
            }

            case "vederi_model":
            {
                // The template name comes from `sablon`, or else from `nume`.
                var sablon = SablonVedere(doc, T(p, "sablon") ?? T(p, "nume") ?? throw new ArgumentException("dă `sablon` (numele din secțiunea vederi_model)"));
                var vizat = VedereDupaNume(doc, T(p, "vedere"));
                // The Guid is the view that receives the template, not the template itself.
                o.Guid = vizat.UniqueId;
                o.Descriere = $"Vederea „{vizat.Name}” ia șablonul „{sablon.Name}”";
                break;
            }

            case "renovare":
            {
                var vedere = doc.ActiveView ?? throw new ArgumentException("nicio vedere activă");
                if (oAct == "activeaza_filtrul")
                {
                    var fp = FiltruFaza(doc, T(p, "filtru") ?? throw new ArgumentException(
                        "dă `filtru` (vezi secțiunea renovare)"));
                    var pf = vedere.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);     // în ActiveView
                    // A read-only phase-filter parameter means the view's template controls it, so
                    // the change is refused.
                    if (pf != null && pf.IsReadOnly) throw new ArgumentException(
                        $"filtrul de fază al vederii „{vedere.Name}” e ținut de șablonul ei");
                    o.Descriere = $"Vederea „{vedere.Name}” arată cu filtrul de fază „{fp.Name}”";
                }
                else
                {
                    var rol = (T(p, "statut") ?? "").ToLowerInvariant();
                    if (rol is not ("existent" or "nou" or "demolat"))
                        throw new ArgumentException("`statut`: existent, nou sau demolat");
                    // Only elements whose phases can be modified are kept; annotations and views
                    // are filtered out here.
                    var lor = Elemente(doc, p).Where(e => e.ArePhasesModifiable()).ToList();
                    if (lor.Count == 0) throw new ArgumentException(
                        "niciunul dintre elemente nu are faze (adnotările și vederile n-au)");
                    o.Guid = lor[0].UniqueId;
                    var faze = doc.Phases.Cast<Autodesk.Revit.DB.Phase>().ToList();
                    // Existing elements are described with the first phase in doc.Phases; new and
                    // demolished ones use the active view's phase.
                    o.Descriere = $"{lor.Count} elemente devin {rol} (" +
                        (rol == "existent" ? $"făcute în faza „{faze[0].Name}”"
                         : rol == "nou" ? $"făcute în faza vederii, „{FazaVederii(doc, vedere).Name}”"
                         : $"existente, demolate în faza „{FazaVederii(doc, vedere).Name}”") + ")";
                    // With fewer than two phases, existing and new cannot be told apart, so the
                    // warning applies except for `nou`.
                    if (faze.Count < 2 && rol != "nou")
                        o.Atentie = "Proiectul are o singură fază: existent și nou nu se deosebesc. Fazele se adaugă în Manage > Phases.";
                }
                break;
            }

            case "proprietati":
            {
                var nume = T(p, "nume") ?? throw new ArgumentException("dă `nume`");
                var exista = ParametruProiect(doc, nume);
                if (oAct == "creeaza")
                {
                    if (exista != null) throw new ArgumentException($"parametrul „{nume}” există deja");
                    // The value type defaults to text. `lista` is accepted outside TipuriValoare,
                    // and the warning below says it is made as text.
                    var valoare = (T(p, "tip_valoare") ?? "text").ToLowerInvariant();
                    if (!TipuriValoare.ContainsKey(valoare) && valoare != "lista")
                        throw new ArgumentException($"`tip_valoare`: {string.Join(", ", TipuriValoare.Keys)}, lista");
                    var cat = CategoriiParametru(doc, p);
                    // `pe` must equal "tip" exactly to mean a type parameter; any other value
                    // means instance.
                    o.Descriere = $"Parametru de proiect nou „{nume}” ({valoare}, pe " +
                        (T(p, "pe") == "tip" ? "tip" : "instanță") + ") pe " +
                        (Texte(p, "categorii").Count > 0 ? string.Join(", ", cat.Cast<Category>().Select(c => c.Name))
                            : $"toate categoriile de model ({cat.Size})");
                    o.Atentie = Lipeste(
                        valoare == "lista" ? $"Revit n-are parametri cu listă de valori: l-am făcut text; valorile permise " +
                                             $"({string.Join(", ", Texte(p, "valori"))}) le scrii în descriere sau într-un tabel-cheie (Key Schedule)." : null,
                        Ignorate(p, ["grup", "implicit"]));
                    break;
                }
                // Every action other than creeaza reaches this point and is described as deleting
                // the parameter with all its values.
                if (exista == null) throw new ArgumentException($"nu există parametrul de proiect „{nume}” (vezi secțiunea proprietati)");
                o.Guid = exista.UniqueId;
                o.Descriere = $"ȘTERG parametrul de proiect „{nume}” cu valorile lui de pe toate elementele";
                break;
            }

            case "biblioteci":
            {
                var cai = FisiereFamilii(p);
                // One file is shown with its extension; several are listed by name only, up to 8,
                // with an ellipsis after that.
                o.Descriere = $"Încarc {(cai.Count == 1 ? $"familia „{Path.GetFileName(cai[0])}”" : $"{cai.Count} familii: " + string.Join(", ", cai.Take(8).Select(Path.GetFileNameWithoutExtension)) + (cai.Count > 8 ? "…" : ""))}" +
                    (JsonCititor.Bool(p, "suprascrie") == true ? " (cele deja încărcate se înlocuiesc)" : " (cele deja încărcate rămân cum sunt)");
                break;
            }

            case "import_atribute":
            {
                var sursa = T(p, "sursa") ?? throw new ArgumentException(
                    "dă `sursa` = calea unui .rvt sau .rte (șablonul biroului)");
                // The source may be a file on disk or a document that is already open.
                if (!File.Exists(sursa) && !DocumentDeschis(doc, sursa, out _))
                    throw new ArgumentException($"nu găsesc fișierul „{sursa}”");
                var tipuri = Texte(p, "tipuri");
                // Every requested kind must be a TipuriImport key; an empty list means all kinds.
                if (tipuri.Where(t => !TipuriImport.ContainsKey(t)).ToList() is { Count: > 0 } gresite)
                    throw new ArgumentException($"`tipuri`: {string.Join(", ", TipuriImport.Keys)}");
                o.Descriere = $"Aduc din „{Path.GetFileName(sursa)}”: " +
                    (tipuri.Count == 0 ? "materialele, liniile, hașurile, tipurile compuse, șabloanele de vedere, filtrele, tipurile de text și de cote" : string.Join(", ", tipuri)) +
                    (Texte(p, "nume").Count > 0 ? $", doar cele care se potrivesc cu {string.Join(", ", Texte(p, "nume"))}" : "") +
                    "; ce există deja cu același nume rămâne neatins";
                // The warning is added only when `suprascrie` is true, because existing items are
                // left as they are.
                o.Atentie = JsonCititor.Bool(p, "suprascrie") == true
                    ? "Revit nu suprascrie prin API ce există deja (folosește Manage > Transfer Project Standards > Overwrite); le-am lăsat." : null;
                break;
            }

            case "sablon":
            {
                // Workshared projects are refused; the user must save the template from Revit
                // after detaching.
                if (doc.IsWorkshared) throw new ArgumentException(
                    "proiectul e partajat (worksharing): șablonul se salvează din Revit, cu Save As > Template, după detașare");
                var cale = CaleSablon(p);
                // An existing file at the target path is overwritten only when `suprascrie` is
                // explicitly true.
                if (File.Exists(cale) && JsonCititor.Bool(p, "suprascrie") != true)
                    throw new ArgumentException($"există deja „{cale}”: dă `suprascrie`: true sau alt `nume`");
                o.Descriere = $"Salvez proiectul ca șablon „{cale}” (Save As .rte). NU se anulează cu Ctrl+Z, " +
                    "iar DUPĂ salvare fișierul deschis E șablonul: proiectele noi pornesc din el cu File > New > Project > Browse";
                break;
            }
        }
    }
}
