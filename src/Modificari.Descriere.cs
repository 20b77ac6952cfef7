/*
 * Checks the parameters of one requested model change and turns them into an Op that carries a
 * Romanian description of that change. Descrie normalizes the operation name, lets Traduce rewrite
 * it, then switches on it. Each case looks up the elements, levels, types or views it needs. It
 * throws ArgumentException with a Romanian message on the first missing or invalid input, and
 * otherwise fills Descriere and, where one element is targeted, Guid. Names no case handles go to
 * the DescrieDoc … DescrieAxe helpers in a fixed order, and the level index is filled in last if
 * no step set it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace BriveTro.Revit;

static partial class Modificari
{
   /// <summary>
   /// Returns the Op for parameter map p, using etaje as the level list that `fata_de` and `index`
   /// count into. Any validation failure leaves as an ArgumentException, so no partly filled Op is
   /// returned.
   /// </summary>
   static Op Descrie(Document doc, List<Comenzi.Etaj> etaje, Dictionary<string, object?> p)
   {
      // A missing `tip` becomes the empty string. Trimming and invariant lowercasing let " Muta "
      // match the "muta" case. An empty name reaches the default branch and is reported as unknown
      // unless one of the predicates there accepts it.
      var tip = (T(p, "tip") ?? "").Trim().ToLowerInvariant();

      // Traduce runs before the Op is built, so op.Tip and the switch both see the name as it
      // stands after Traduce has had the chance to change it through ref.
      Traduce(doc, etaje, p, ref tip);

      // P is given the same dictionary instance p, not a copy, so values read or added through p
      // are the ones op.P holds.
      var op = new Op { Tip = tip, P = p };

      switch (tip)
      {
         // --- camere ------------------------------------------------------------

         case "zona":
         {
            // The `as Room` cast turns any non-room element into null, so a wall passed as `guid`
            // is rejected with the room message.
            var camera = Element(doc, p, "guid") as Room
               ?? throw new ArgumentException("elementul nu e o camera (Room)");
            var nume = T(p, "nume");
            var numar = T(p, "numar");
            // At least one of name and number is required. Either one alone is accepted, and the
            // text adds only the clauses for the values given.
            if (nume is null && numar is null)
               throw new ArgumentException("da `nume` si/sau `numar`");
            op.Guid = camera.UniqueId;
            op.Descriere = $"Camera „{camera.Name}” ({camera.Number})"
               + (nume is not null ? $": numele devine „{nume}”" : "")
               + (numar is not null ? $", numărul devine „{numar}”" : "");
            break;
         }

         // --- un parametru oarecare ----------------------------------------------

         case "proprietate":
         {
            var elem = Element(doc, p, "guid");
            var prop = T(p, "proprietate")
               ?? throw new ArgumentException("lipseste `proprietate`");
            // LookupParameter matches by parameter name, so `proprietate` must be the name as the
            // element shows it. The read-only check then refuses computed or locked values before
            // any description is built.
            var par = elem.LookupParameter(prop)
               ?? throw new ArgumentException($"elementul nu are parametrul „{prop}”");
            if (par.IsReadOnly)
               throw new ArgumentException($"parametrul „{prop}” nu se poate schimba (e calculat sau blocat)");
            // ContainsKey is used instead of reading the value, so an explicit null `valoare`
            // still counts as given. The text prints the value with the invariant culture, so a
            // decimal shows with a dot.
            if (!p.ContainsKey("valoare"))
               throw new ArgumentException("lipseste `valoare`");
            op.Guid = elem.UniqueId;
            op.Descriere = $"{elem.Category?.Name ?? "Element"} {elem.Id}: „{prop}” devine „{Convert.ToString(p["valoare"], CultureInfo.InvariantCulture)}”";
            break;
         }

         // --- mutarea unui element ----------------------------------------------

         case "muta":
         {
            var elem = Element(doc, p, "guid");
            if (elem.Pinned) throw new ArgumentException("elementul e fixat (pinned)");
            // Missing offsets and rotation default to 0, and only a request where all four are 0
            // is refused. A request with just rotire_grade 90 passes and is described with a zero
            // offset plus the rotation clause.
            var dx = D(p, "dx") ?? 0;
            var dy = D(p, "dy") ?? 0;
            var dz = D(p, "dz") ?? 0;
            var rot = D(p, "rotire_grade") ?? 0;
            if (dx == 0 && dy == 0 && dz == 0 && rot == 0)
               throw new ArgumentException("nimic de mutat");
            op.Guid = elem.UniqueId;
            op.Descriere = $"{elem.Category?.Name ?? "Element"} {elem.Id}: mutat cu ({Nr(dx)}; {Nr(dy)}; {Nr(dz)}) m"
               + (rot != 0 ? $", rotit {Nr(rot)}°" : "");
            break;
         }

         // --- schimba tipul sau grosimea unui element ---------------------------

         case "dimensiuni":
         {
            var elem = Element(doc, p, "guid");
            op.Guid = elem.UniqueId;
            var grosime = D(p, "grosime");
            var inaltime = D(p, "inaltime");
            if (grosime is null && inaltime is null)
               throw new ArgumentException("da `grosime` si/sau `inaltime`");
            // The checks run in this order: some value given, element is a wall or floor, height
            // only on walls. A floor with only inaltime therefore fails on the third check. For a
            // wall given both values, the thickness clause takes ": " and the height clause ", ";
            // with inaltime alone, the height clause takes ": ".
            if (elem is not Wall && elem is not Floor)
               throw new ArgumentException("in Revit schimb dimensiunile doar la pereti si placi");
            if (inaltime is not null && elem is not Wall)
               throw new ArgumentException("inaltimea se schimba doar la pereti");
            op.Descriere = (elem is Wall ? "Peretele " : "Placa ") + elem.Id
               + (grosime is not null ? $": grosimea {Nr(grosime.Value)} m (tipul potrivit)" : "")
               + (inaltime is not null ? $"{(grosime is not null ? ", " : ": ")}înălțimea {Nr(inaltime.Value)} m" : "");
            break;
         }

         // --- elemente noi -------------------------------------------------------

         case "perete":
         {
            // All four coordinates go through Cere before the level is resolved. The same Cere
            // calls are repeated in the text only to format the endpoints.
            Cere(p, "x1"); Cere(p, "y1"); Cere(p, "x2"); Cere(p, "y2");
            var etaj = Etaj(doc, etaje, p);
            op.Descriere = $"Perete nou de la ({Nr(Cere(p, "x1"))}; {Nr(Cere(p, "y1"))}) la ({Nr(Cere(p, "x2"))}; {Nr(Cere(p, "y2"))}), nivelul „{etaj.Name}”"
               + (D(p, "grosime") is double g ? $", grosime {Nr(g)} m" : "")
               + (D(p, "inaltime") is double h ? $", înălțime {Nr(h)} m" : "");
            break;
         }

         // --- usi si ferestre ---------------------------------------------------

         case "usa":
         case "fereastra":
         {
            // `perete` names the host wall and is resolved the same way as `guid` elsewhere. Any
            // element that is not a Wall fails the cast.
            var perete = Element(doc, p, "perete") as Wall
               ?? throw new ArgumentException("`perete` nu e un perete");
            // Only walls located by a straight Line are accepted. This excludes arc walls and
            // walls without a location curve.
            if (perete.Location is not LocationCurve loc || loc.Curve is not Line)
               throw new ArgumentException("golurile se pun doar in pereti drepti");
            var pozitie = Cere(p, "pozitie");
            // pozitie is measured from the curve's start and must lie in [0, lungime], ends
            // included. On a wall whose lungime is 5, 5 is accepted and 5.01 is refused, with the
            // length shown in the message.
            var lungime = Comenzi.M(loc.Curve.Length);
            if (pozitie < 0 || pozitie > lungime)
               throw new ArgumentException($"`pozitie` iese din perete (lungime {Nr(lungime)} m)");
            var obiect = T(p, "obiect");
            // When `obiect` is given, the loaded type must exist and Biblioteca.TipPiesa must
            // classify it as the same kind as the operation, so a window type cannot be placed
            // through `usa`.
            if (obiect is not null)
            {
               var simbol = Biblioteca.Gaseste(doc, obiect)
                  ?? throw new ArgumentException($"nu găsesc tipul „{obiect}” în familiile încărcate (daltelor_revit_biblioteca)");
               if (Biblioteca.TipPiesa(simbol) != (tip == "usa" ? "usa" : "fereastra"))
                  throw new ArgumentException($"„{obiect}” nu e {(tip == "usa" ? "o ușă" : "o fereastră")}");
            }
            op.Descriere = $"{(tip == "usa" ? "Ușă" : "Fereastră")} nouă în peretele {perete.Id}, la {Nr(pozitie)} m de capătul de început"
               + (T(p, "obiect") is string o ? $", tipul „{o}”" : "")
               + (D(p, "latime") is double l ? $", lățime {Nr(l)} m" : "")
               + (D(p, "parapet") is double prag ? $", parapet {Nr(prag)} m" : "");
            break;
         }

         case "stalp":
         {
            Cere(p, "x"); Cere(p, "y");
            var etaj = Etaj(doc, etaje, p);
            op.Descriere = $"Stâlp nou în ({Nr(Cere(p, "x"))}; {Nr(Cere(p, "y"))}), nivelul „{etaj.Name}”";
            break;
         }

         case "placa":
         {
            var etaj = Etaj(doc, etaje, p);
            // Puncte is called with 0, and the only thing the text shows of the contour is how
            // many points it returned.
            var pct = Puncte(p, 0);
            op.Descriere = $"Placă nouă pe un contur de {pct.Count} puncte, nivelul „{etaj.Name}”"
               + (D(p, "grosime") is double g ? $", grosime {Nr(g)} m" : "");
            break;
         }

         case "incapere":
         {
            var etaj = Etaj(doc, etaje, p);
            // Whether `punct` was supplied is captured before PunctCamera(p) runs. The text relies
            // on that flag to say whether the room goes at the given point or in the middle of the
            // contour.
            var punctDat = p.ContainsKey("punct");
            PunctCamera(p);
            op.Descriere = $"Cameră nouă „{T(p, "nume") ?? "Cameră"}”"
               + (T(p, "numar") is string n ? $" ({n})" : "")
               + $", nivelul „{etaj.Name}"
               + (punctDat ? "”, în punctul dat" : "”, în mijlocul conturului dat")
               + " (Revit o delimitează de pereții existenți)";
            break;
         }

         case "obiect":
         {
            var familie = T(p, "obiect")
               ?? throw new ArgumentException("lipseste `obiect` (id-ul sau numele din daltelor_revit_biblioteca)");
            var simbol = Biblioteca.Gaseste(doc, familie)
               ?? throw new ArgumentException($"nu găsesc tipul „{familie}” în familiile încărcate (daltelor_revit_biblioteca)");
            var piesa = Biblioteca.TipPiesa(simbol);
            // Doors and windows are refused here even when found, because they need a host wall
            // and go through the usa / fereastra case.
            if (piesa is "usa" or "fereastra")
               throw new ArgumentException("ușile și ferestrele se pun cu operația usa / fereastra și `obiect`, într-un perete");
            // Only an explicit true for `clic` is refused. False or absent goes on to require x
            // and y.
            if (JsonCititor.Bool(p, "clic") == true)
               throw new ArgumentException("în Revit obiectul nu se pune cu clic: dă `x` și `y`, sau `incapere` (și `langa`)");
            var x = Cere(p, "x"); var y = Cere(p, "y");
            var etaj = Etaj(doc, etaje, p);
            var rot = D(p, "rotire_grade") ?? 0;
            // ancora is compared lowercased. Only "spate" and "centru" add a clause; any other
            // value leaves the anchor unmentioned.
            var ancora = (T(p, "ancora") ?? "").ToLowerInvariant();
            op.Descriere = $"Obiect nou „{simbol.FamilyName}: {simbol.Name}” în ({Nr(x)}; {Nr(y)}), nivelul „{etaj.Name}”"
               + (rot != 0 ? $", rotit {Nr(rot)}°" : "")
               + (ancora == "spate" ? ", cu spatele în punctul dat" : ancora == "centru" ? ", cu mijlocul în punctul dat" : "");
            break;
         }

         case "sterge":
         {
            var elem = Element(doc, p, "guid");
            // Pinned elements are refused for deletion, as they are for `muta`.
            if (elem.Pinned) throw new ArgumentException("elementul e fixat (pinned)");
            op.Guid = elem.UniqueId;
            op.Descriere = $"ȘTERGE {elem.Category?.Name ?? "elementul"} {elem.Id} ({elem.Name})";
            break;
         }

         case "etaj_nou":
         {
            var nume = T(p, "nume")
               ?? throw new ArgumentException("dă `nume` pentru nivelul nou");
            // Level names are compared case-insensitively, so "Etaj 2" clashes with an existing
            // "etaj 2".
            if (etaje.Any(x => string.Equals(x.Nume, nume, StringComparison.OrdinalIgnoreCase)))
               throw new ArgumentException($"există deja nivelul „{nume}”");
            // Height defaults to 3.0 and must lie in (0, 30]: 0 is refused and 30 is accepted.
            var inaltime = D(p, "inaltime") ?? 3.0;
            if (inaltime <= 0 || inaltime > 30)
               throw new ArgumentException("`inaltime` între 0 și 30 m");
            var sub = JsonCititor.Bool(p, "sub") == true;
            // Without `fata_de`, the reference level is the first one for `sub` and the last one
            // otherwise; with four levels and no `sub`, fata is 3. An empty etaje makes the
            // default -1, which the range check refuses.
            var fata = JsonCititor.Intreg(p, "fata_de") ?? (sub ? 0 : etaje.Count - 1);
            if (fata < 0 || fata >= etaje.Count)
               throw new ArgumentException($"nu există nivelul {fata}");
            // Counts levels strictly higher than the reference, with a 1e-6 tolerance so levels at
            // the reference's own elevation are left out. Only a level added above the reference
            // mentions these levels moving up.
            var deasupra = etaje.Count(x => x.Cota > etaje[fata].Cota + 1e-6);
            op.Descriere = $"Nivel nou „{nume}”, {(sub ? "sub nivelul" : "deasupra nivelului")} „{etaje[fata].Nume}”, la {Nr(inaltime)} m"
               + (!sub && deasupra > 0 ? $"; cele {deasupra} niveluri de deasupra urcă cu {Nr(inaltime)} m" : "")
               + " (cu planul lui de nivel)";
            break;
         }

         case "etaj":
         {
            var idx = JsonCititor.Intreg(p, "index") ?? throw new ArgumentException("dă `index` (din daltelor_revit_rezumat)");
            if (idx < 0 || idx >= etaje.Count) throw new ArgumentException($"nu există nivelul {idx}");
            var nume = T(p, "nume");
            var inaltime = D(p, "inaltime");
            if (nume is null && inaltime is null)
               throw new ArgumentException("dă `nume` și/sau `inaltime`");
            // A level whose Inaltime is null cannot be given a height. When both checks pass, the
            // text shows old → new and gives the shift of the levels above as their difference: 3
            // → 3.5 gives 0.5, and a lower height gives a negative shift.
            if (inaltime is not null && etaje[idx].Inaltime is null)
               throw new ArgumentException("ultimul nivel n-are înălțime în Revit (nu e nimic deasupra lui)");
            if (inaltime is not null && (inaltime <= 0 || inaltime > 30))
               throw new ArgumentException("`inaltime` între 0 și 30 m");
            // op.Etaj is set here, so the final ??= keeps this index instead of looking one up.
            op.Etaj = idx;
            op.Descriere = $"Nivelul „{etaje[idx].Nume}”"
               + (nume is not null ? $": numele devine „{nume}”" : "")
               + (inaltime is not null ? $"{(nume is not null ? ", " : ": ")}înălțimea {Nr(etaje[idx].Inaltime!.Value)} → {Nr(inaltime.Value)} m (nivelurile de deasupra se mută cu {Nr(inaltime.Value - etaje[idx].Inaltime!.Value)} m)" : "");
            break;
         }

         case "unitati":
         {
            // `lungime` is lowercased and must be a key of Unitati. An absent value counts as
            // empty, and the text then says the units stay the same.
            var lung = (T(p, "lungime") ?? "").ToLowerInvariant();
            var zec = JsonCititor.Intreg(p, "zecimale");
            if (lung.Length == 0 && zec is null)
               throw new ArgumentException("dă `lungime` (m, dm, cm, mm, ft) și/sau `zecimale`");
            if (lung.Length > 0 && !Unitati.ContainsKey(lung))
               throw new ArgumentException("`lungime`: m, dm, cm, mm sau ft");
            // The pattern is false for null, so an absent `zecimale` passes; only given values
            // outside 0..6 are refused.
            if (zec is < 0 or > 6)
               throw new ArgumentException("`zecimale` între 0 și 6");
            op.Descriere = $"Unitățile de lungime ale proiectului: {(lung.Length > 0 ? lung : "aceleași")}"
               + (zec is null ? "" : $", cu {zec} zecimale");
            break;
         }

         // --- materialul unui element ----------------------------------------

         case "material":
         {
            var elem = Element(doc, p, "guid");
            var mat = MaterialDupaNume(doc, T(p, "material")
               ?? throw new ArgumentException("dă `material` (numele din daltelor_revit_atribute materiale)"));
            // In Revit materialul unui perete/placa se stabileste in tipul lor.
            if (elem is HostObject h)
               StratUnic(doc, h);
            op.Guid = elem.UniqueId;
            op.Descriere = $"{elem.Category?.Name ?? "Element"} {elem.Id}: materialul devine „{mat.Name}”"
               + (elem is HostObject ? " (în Revit materialul peretelui / plăcii e al TIPULUI: folosesc sau fac un tip cu acest material)" : "");
            break;
         }

         // --- tipul elementului ---------------------------------------------------

         case "tip_element":
         case "compozit":
         {
            var elem = Element(doc, p, "guid");
            // The name is read from `compozit` or from `tip_nou`, depending on which operation
            // name was used, and TipDupaNume resolves it against the element. The current type
            // name interpolates as empty if the element has no type.
            var nume = T(p, tip == "compozit" ? "compozit" : "tip_nou")
               ?? throw new ArgumentException($"dă `{(tip == "compozit" ? "compozit" : "tip_nou")}` (numele tipului)");
            var tipNou = TipDupaNume(doc, elem, nume);
            op.Guid = elem.UniqueId;
            op.Descriere = $"{elem.Category?.Name ?? "Element"} {elem.Id}: tipul „{doc.GetElement(elem.GetTypeId())?.Name}” devine „{tipNou.Name}”";
            break;
         }

         // --- codul de clasificare ------------------------------------------------

         case "clasificare":
         {
            var elem = Element(doc, p, "guid");
            var clasa = T(p, "clasa") ?? throw new ArgumentException("dă `clasa` (codul, de pildă 23.30.20.17)");
            // ParamClasificare returns the parameter to write and the system label for the text;
            // `sistem` may be absent.
            var (par, sistem) = ParamClasificare(doc, elem, T(p, "sistem"));
            var tipU = doc.GetElement(elem.GetTypeId());
            op.Guid = elem.UniqueId;
            // When the chosen parameter belongs to the element's type rather than to the element,
            // the text warns that every element of that type changes.
            op.Descriere = $"{elem.Category?.Name ?? "Element"} {elem.Id}: {sistem} devine „{clasa}”"
               + (tipU is not null && par.Element.Id == tipU.Id ? $" (e pe TIP: se schimbă la toate elementele de tipul „{tipU.Name}”)" : "");
            break;
         }

         // --- o grinda noua -------------------------------------------------------

         case "grinda":
         {
            var x1 = Cere(p, "x1"); var y1 = Cere(p, "y1"); var x2 = Cere(p, "x2"); var y2 = Cere(p, "y2");
            // Length is measured as |dx| + |dy|, not as a straight line. From (0; 0) to (0.03;
            // 0.01) the sum is 0.04, so the beam is refused.
            if (Math.Abs(x2 - x1) + Math.Abs(y2 - y1) < 0.05)
               throw new ArgumentException("grinda e prea scurtă");
            var etaj = Etaj(doc, etaje, p);
            // SimbolPotrivit is called only for its effect and its out value is discarded, so the
            // structural framing type lookup runs before the text is built.
            SimbolPotrivit(doc, BuiltInCategory.OST_StructuralFraming, null, null, out _);
            op.Descriere = $"Grindă nouă de la ({Nr(x1)}; {Nr(y1)}) la ({Nr(x2)}; {Nr(y2)}), nivelul „{etaj.Name}”"
               + (D(p, "nivel") is double n ? $", la {Nr(n)} m față de nivel" : "");
            break;
         }

         // --- un acoperis nou -----------------------------------------------------

         case "acoperis":
         {
            var etaj = Etaj(doc, etaje, p);
            var nrPuncte = Puncte(p, 0).Count;
            // Slope defaults to 30°, and both 0 and 75 are accepted.
            var panta = D(p, "panta_grade") ?? 30;
            if (panta is < 0 or > 75)
               throw new ArgumentException("`panta_grade` între 0 și 75");
            op.Descriere = $"Acoperiș nou pe un contur de {nrPuncte} puncte, nivelul „{etaj.Name}”, panta {Nr(panta)}° pe latura dintre primele două colțuri (streașina)";
            break;
         }

         // --- o invelitoare (bolta) noua -----------------------------------------

         case "invelitoare":
         {
            var x1 = Cere(p, "x1"); var y1 = Cere(p, "y1"); var x2 = Cere(p, "x2"); var y2 = Cere(p, "y2");
            var latime = Cere(p, "latime");
            // The axis uses the same |dx| + |dy| measure as grinda, here with a 0.5 limit that
            // also applies to latime.
            if (Math.Abs(x2 - x1) + Math.Abs(y2 - y1) < 0.5 || latime < 0.5)
               throw new ArgumentException("axa și `latime` trebuie să aibă cel puțin 0,5 m");
            var etaj = Etaj(doc, etaje, p);
            // Without `sageata`, the rise is a quarter of the span: latime 6 gives 1.5.
            var sageata = D(p, "sageata") ?? latime / 4;
            op.Descriere = $"Învelitoare (boltă) nouă pe axa ({Nr(x1)}; {Nr(y1)}) → ({Nr(x2)}; {Nr(y2)}), deschiderea {Nr(latime)} m, săgeata {Nr(sageata)} m, nivelul „{etaj.Name}”";
            break;
         }

         // --- coordonatele proiectului pe teren (Stereo '70) ---------------------

         case "georeferentiere":
         {
            var x = Cere(p, "x"); var y = Cere(p, "y");
            var est = Cere(p, "est"); var nord = Cere(p, "nord");
            const double MinEst = 100000, MaxEst = 1000000, MinNord = 200000, MaxNord = 800000;
            // Each coordinate is checked against its own band. When either one is out, the message
            // adds the inversion hint if nord fits the east band and est fits the north band. For
            // example, est 450000 with nord 900000 fails on nord and gets the hint.
            if (est is < MinEst or > MaxEst || nord is < MinNord or > MaxNord)
               throw new ArgumentException($"Est = {Nr(est)}, Nord = {Nr(nord)} nu cad în România în Stereo '70"
                  + (nord is >= MinEst and <= MaxEst && est is >= MinNord and <= MaxNord ? " (par INVERSATE: în inventar X e NORDUL, Y e ESTUL)" : ""));
            op.Descriere = $"Coordonatele proiectului (Stereo '70): punctul ({Nr(x)}; {Nr(y)}) din model devine Est {Nr(est)}, Nord {Nr(nord)}, cota {Nr(D(p, "cota") ?? 0)} m"
               + ((D(p, "rotatie_grade") is double rot && Math.Abs(rot) > 1e-9)
                  ? $", axa X rotită {Nr(rot)}° față de Est" : "");
            break;
         }

         // --- vizibilitatea categoriilor in vederea activa ----------------------

         case "strat":
         case "vizibilitate":
         {
            var vedere = doc.ActiveView ?? throw new ArgumentException("nu e nicio vedere activă");
            // The category name is read from `nume` for `strat` and from `categorie` for
            // `vizibilitate`.
            var cat = CategorieDupaNume(doc, T(p, tip == "strat" ? "nume" : "categorie")
               ?? throw new ArgumentException("dă `categorie` (de pildă Furniture, Walls)"));
            // `ascuns` must be given as a boolean; leaving it out raises the message rather than
            // taking a default.
            var ascuns = JsonCititor.Bool(p, "ascuns")
               ?? throw new ArgumentException("dă `ascuns`: true sau false");
            // A view that has a template is refused before the category is checked. The message
            // carries the sablon_vedere request that removes the template.
            if (vedere.ViewTemplateId != ElementId.InvalidElementId)
               throw new ArgumentException($"vederea „{vedere.Name}” are un șablon ({doc.GetElement(vedere.ViewTemplateId)?.Name}) care ține vizibilitatea: scoate-l cu {{\"tip\": \"sablon_vedere\", \"nume\": \"fără\"}} sau alege alt șablon");
            if (!vedere.CanCategoryBeHidden(cat.Id))
               throw new ArgumentException($"categoria „{cat.Name}” nu se poate ascunde în vederea „{vedere.Name}”");
            op.Descriere = $"În vederea „{vedere.Name}”: categoria „{cat.Name}” {(ascuns ? "se ASCUNDE" : "se arată")}"
               + (JsonCititor.Bool(p, "blocat") == true ? " (în Revit categoriile nu se blochează; doar vizibilitatea)" : "");
            break;
         }

         case "sablon_vedere":
         case "combinatie_straturi":
         {
            var vedere = doc.ActiveView ?? throw new ArgumentException("nu e nicio vedere activă");
            var nume = T(p, "nume")
               ?? throw new ArgumentException("dă `nume` (șablonul de vedere sau „fără”)");
            // FaraSablon decides whether nume asks to remove the template. Removal is refused on a
            // view that has none; otherwise SablonDupaNume must resolve the named template for
            // this view.
            if (FaraSablon(nume))
            {
               if (vedere.ViewTemplateId == ElementId.InvalidElementId)
                  throw new ArgumentException($"vederea „{vedere.Name}” n-are șablon");
               op.Descriere = $"Vederea „{vedere.Name}” rămâne FĂRĂ șablon (era „{doc.GetElement(vedere.ViewTemplateId)?.Name}”): vizibilitatea se schimbă de acum în vedere";
            }
            else
            {
               var sablon = SablonDupaNume(doc, vedere, nume);
               op.Descriere = $"Vederea „{vedere.Name}” primește șablonul „{sablon.Name}”";
            }
            break;
         }

         // --- o hasura pe o suprafata (grafica suprascrisa in vedere) -----------

         case "hasura":
         {
            var elem = Element(doc, p, "guid");
            var vedere = doc.ActiveView ?? throw new ArgumentException("nu e nicio vedere activă");
            var hasura = HasuraDupaNume(doc, T(p, "hasura")
               ?? throw new ArgumentException("dă `hasura` (din daltelor_revit_atribute hasuri)"));
            op.Guid = elem.UniqueId;
            // The text marks the hatch as a graphic override in the active view, leaving the
            // element's type unchanged.
            op.Descriere = $"{elem.Category?.Name ?? "Element"} {elem.Id}: hașura „{hasura.Name}” pe suprafață, în vederea „{vedere.Name}” (suprascriere de grafică, nu schimbă tipul)";
            break;
         }

         // --- hasura implicita a regiunii hasurate (Filled Region) ---------------

         case "hasura_implicita":
         {
            var hasura = HasuraDupaNume(doc, T(p, "hasura")
               ?? throw new ArgumentException("dă `hasura` (din daltelor_revit_atribute hasuri)"));
            // Only fill patterns whose target is Drafting pass; a model pattern is refused with a
            // message naming it.
            if (hasura.GetFillPattern().Target != FillPatternTarget.Drafting)
               throw new ArgumentException($"„{hasura.Name}” e o hașură de MODEL; regiunile hașurate (Filled Region) folosesc hașuri de DESEN");
            op.Descriere = $"Regiunea hașurată (Filled Region) implicită va avea hașura „{hasura.Name}”: pornește unealta cu daltelor_revit_unealta(\"hasura\")";
            break;
         }

         // --- o scara dreapta -----------------------------------------------------

         case "scara":
         {
            var x1 = Cere(p, "x1"); var y1 = Cere(p, "y1");
            var x2 = Cere(p, "x2"); var y2 = Cere(p, "y2");
            // Unlike grinda, the run is measured as a straight line. From (0; 0) to (0.6; 0.6) it
            // is about 0.85 m, so it is refused.
            if (Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) < 1)
               throw new ArgumentException("linia scării trebuie să aibă cel puțin 1 m");
            var etaj = Etaj(doc, etaje, p);
            // NivelulDeSus must find a level above the base one. The rise shown is sus.Cota minus
            // the base level's Elevation passed through Comenzi.M.
            var sus = NivelulDeSus(etaje, etaj)
               ?? throw new ArgumentException($"nivelul „{etaj.Name}” n-are niciun nivel deasupra: scara n-are unde urca");
            op.Descriere = $"Scară dreaptă nouă de la ({Nr(x1)}; {Nr(y1)}) la ({Nr(x2)}; {Nr(y2)}), de pe „{etaj.Name}” pe „{sus.Nume}” ({Nr(sus.Cota - Comenzi.M(etaj.Elevation))} m)"
               + (D(p, "latime") is double l ? $", lățimea rampei {Nr(l)} m" : "") + "; treptele le calculează Revit din tipul scării";
            break;
         }

         default:
            // Names no case matched are offered to the predicates in this order. The first one
            // that accepts the name fills the Op in place; if none does, the operation is unknown.
            if (EDoc(tip)) DescrieDoc(doc, etaje, op);
            else if (ECota(tip)) DescrieCota(doc, etaje, op);
            else if (EModel(tip)) DescrieModel(doc, etaje, op);
            else if (EModel2(tip)) DescrieModel2(doc, etaje, op);
            else if (ESetare(tip)) DescrieSetare(doc, etaje, op);
            else if (EAxe(tip)) DescrieAxe(doc, etaje, op);
            else throw new ArgumentException($"operatie necunoscuta: {tip}");
            break;
      }

      // Only cases that left Etaj null get an index from IndexNivel, so the index set by the
      // `etaj` case is kept.
      op.Etaj ??= IndexNivel(doc, etaje, op, p);
      return op;
   }
}
