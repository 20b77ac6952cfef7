/*
 * Checks a pending model change and fills in its Romanian description (Descriere) and, for most
 * types, the UniqueId of the element it targets (Guid). DescrieModel2 switches on the operation
 * type, reads its parameters from the operation's dictionary, and throws ArgumentException when
 * required inputs are missing or inconsistent. DouaCamere resolves a named pair of rooms, and
 * PeretelDeMutat chooses the wall to move and its direction, either from an explicit guid or from
 * the one wall the two rooms share. Unrecognized types return without setting anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    /// <summary>
    /// Some helpers are called only so that their exceptions reject bad input; their results are
    /// discarded.
    /// </summary>
    private static void DescrieModel2(Document doc, List<Comenzi.Etaj> etaje, Op o)
    {
        var p = o.P;
        switch (o.Tip)
        {
            case "copiaza" or "multiplica":
            {
                var ls = Elemente(doc, p);
                // copiaza always uses 1. For multiplica, a missing or smaller numar is raised to
                // 1, so numar 0 gives one copy.
                int nr = o.Tip is "multiplica" ? Math.Max(1, JsonCititor.Intreg(p, "numar") ?? 1) : 1;
                o.P.TryGetValue("etaje", out object? e);
                // JSON numbers arrive as doubles and are truncated to level indices, so 2.0
                // becomes 2. Non-numeric entries are dropped. A missing list means copying by the
                // dx/dy offsets instead of onto other levels.
                var ets = e is List<object> le ? le.OfType<double>().Select(x => (int)x).ToList() : new List<int>();
                // Every index must fall inside the level list before it is used to look up
                // etaje[i].Nume in the description.
                if (ets.Any(i => i < 0 || i >= etaje.Count)) throw new ArgumentException("un etaj din `etaje` nu există");
                o.Guid = ls[0].UniqueId;
                o.Descriere = (o.Tip is "multiplica" ? $"{nr} copii în șir" : "Copie") + $" a {ls.Count}"
                    + (ls.Count == 1 ? " element" : " elemente")
                    + (ets.Count > 0 ? " pe " + string.Join(", ", ets.Select(i => "„" + etaje[i].Nume + "”")) : $", la {Nr(D(p, "dx") ?? 0)} m pe x și {Nr(D(p, "dy") ?? 0)} m pe y");
                return;
            }
            case "oglindeste" or "roteste":
            {
                var ls = Elemente(doc, p);
                o.Guid = ls[0].UniqueId;
                bool copie = JsonCititor.Bool(p, "copie") == true;
                if (o.Tip == "oglindeste")
                {
                    object? v;
                    // Only the shape is checked here, a list of exactly two items. The coordinates
                    // themselves are not validated.
                    if (!p.TryGetValue("axa", out v) || v is not List<object> a || a.Count != 2)
                        throw new ArgumentException("`axa` = [[x1, y1], [x2, y2]]");
                    o.Descriere = (copie ? "Copie în oglindă" : "Oglindește") + $" {ls.Count} elemente față de axa dată";
                    return;
                }
                // The angle is required and is treated as degrees. The centre is parsed only so
                // that a malformed value throws.
                double ang = D(p, "unghi") ?? throw new ArgumentException("dă `unghi` (grade)");
                p.TryGetValue("centru", out var c); _ = Punct(c, 0);
                o.Descriere = (copie ? "Copie rotită" : "Rotește") + $" {ls.Count} elemente cu {Nr(ang)}°";
                return;
            }
            case "scara_spirala":
            {
                var et = Etaj(doc, etaje, p);
                // A spiral stair needs a level above its base level, because the description names
                // both levels.
                var sus = NivelulDeSus(etaje, et) ?? throw new ArgumentException($"nivelul „{et.Name}” n-are niciun nivel deasupra");
                p.TryGetValue("centru", out var c); _ = Punct(c, 0);
                o.Descriere = "Scară elicoidală de pe „" + et.Name + "” pe „" + sus.Nume + "”, raza " + Nr(D(p, "raza") ?? 1.2) + " m, " + Nr(D(p, "unghi") ?? 360) + "°";
                return;
            }
            case "balustrada":
            {
                var nume = T(p, "scara");
                // A stair name selects a railing that follows that stair. Otherwise a plan railing
                // is described from the points on a level.
                if (nume is not null)
                {
                    var s = doc.GetElement(nume) as Stairs ?? throw new ArgumentException($"„{nume}” nu e o scară");
                    o.Guid = s.UniqueId;
                    o.Descriere = "Balustrade pe marginile scării (urcă cu treptele, legate de scară)";
                    return;
                }
                var et = Etaj(doc, etaje, p);
                var pct = PunctePlan(p, "puncte", 0);
                o.Descriere = $"Balustradă pe {pct.Count} puncte, nivelul „{et.Name}”" + (D(p, "la_cota") is double la ? ", la " + Nr(la) + " m" : "");
                return;
            }
            case "perete_cortina":
            {
                var et = Etaj(doc, etaje, p);
                var pct = PunctePlan(p, "puncte", 0);
                // The number of sides is the point count minus one, so 3 points give 2 "laturi".
                // The defaults are 3 m height, 1.2 m mullions and 1.5 m transoms.
                o.Descriere = $"Perete-cortină pe {pct.Count - 1} " + (pct.Count == 2 ? "latură" : "laturi")
                    + $", înalt de {Nr(D(p, "inaltime") ?? 3)} m, montanți la {Nr(D(p, "modul") ?? 1.2)} m și rigle la {Nr(D(p, "rand") ?? 1.5)} m, nivelul „{et.Name}”";
                return;
            }
            case "teren":
            {
                var et = Etaj(doc, etaje, p);
                // Only the point count is checked, which must be at least 3. The individual [x, y,
                // z] entries are not.
                if (!p.TryGetValue("puncte", out var o2) || o2 is not List<object> pc || pc.Count < 3)
                    throw new ArgumentException("`puncte` = cel puțin 3 puncte [x, y, z]");
                o.Descriere = $"Teren (Toposolid) din {pc.Count} puncte"
                    + (p.ContainsKey("contur") ? ", tăiat pe conturul dat" : "")
                    + $", față de nivelul „{et.Name}”";
                return;
            }
            case "muta_perete":
            {
                // The move direction is discarded here. The call still makes an unresolvable wall
                // or an invalid spre throw.
                var (zid, _, cam, cam2) = PeretelDeMutat(doc, etaje, p);
                o.Guid = zid.UniqueId;
                var d2 = Cere(p, "distanta");
                o.Descriere = $"Mută peretele {zid.Id}" + (cam is not null ? $" dintre „{NumeCamera(cam)}” și „{NumeCamera(cam2!)}”" : "")
                    + " cu " + Nr(d2) + " m" + (T(p, "spre") is string sp ? " spre " + sp : "");
                return;
            }
            case "uneste_incaperi":
            {
                var (a, b) = DouaCamere(doc, etaje, p);
                var zid = PeretiIntre(doc, a, b);
                // Merging needs at least one shared wall. All of the shared walls are reported as
                // deleted.
                if (zid.Count == 0) throw new ArgumentException($"„{NumeCamera(a)}” și „{NumeCamera(b)}” n-au niciun perete comun");
                o.Guid = a.UniqueId;
                o.Descriere = $"Unește „{NumeCamera(a)}” cu „{NumeCamera(b)}”: ȘTERGE {zid.Count}" + (zid.Count == 1 ? " perete" : " pereți") + $" dintre ele (cu golurile din ei) → o cameră „{T(p, "nume") ?? NumeCamera(a)}”";
                return;
            }
            case "desparte_incapere":
            {
                var r = Camera(doc, T(p, "incapere") ?? throw new ArgumentException("dă `incapere`"), p.ContainsKey("etaj") ? Etaj(doc, etaje, p) : null);
                // The orientation defaults to vertical and is compared in lowercase, so
                // "Orizontal" is accepted.
                string orientare = (T(p, "perete") ?? "vertical").ToLowerInvariant();
                if (orientare != "vertical" && orientare != "orizontal") throw new ArgumentException("`perete` = vertical sau orizontal");
                o.Guid = r.UniqueId;
                o.Descriere = "Desparte „" + NumeCamera(r) + "” cu un perete " + orientare
                    + (D(p, "la") is double la2 ? " la " + Nr(la2) + " m" : " la " + Nr((D(p, "proportie") ?? 0.5) * 100) + "%") + " → două camere";
                return;
            }
            case "reface_incaperi":
            {
                var et = Etaj(doc, etaje, p);
                o.Descriere = "Camerele de pe „" + et.Name + "”: în Revit urmează singure pereții; pun camere noi doar în regiunile închise fără cameră";
                return;
            }
            default: return;
        }
    }

    private static (Room, Room) DouaCamere(Document doc, List<Comenzi.Etaj> etaje, Dictionary<string, object> p)
    {
        // Exactly two entries are required, and each is cast to string, so a non-string entry
        // throws InvalidCastException.
        if (!p.TryGetValue("incaperi", out var v) || v is not List<object> l || l.Count != 2)
            throw new ArgumentException("`incaperi` = două nume");
        // The level is optional and is passed to Camera as null when etaj is absent.
        var et = p.ContainsKey("etaj") ? Etaj(doc, etaje, p) : null;
        return (Camera(doc, (string)l[0], et), Camera(doc, (string)l[1], et));
    }

    /// <summary>
    /// Returns the wall, the plan direction to move it in, and the two rooms. The rooms are null
    /// when the wall came from guid.
    /// </summary>
    private static (Wall, Autodesk.Revit.DB.XYZ, Room?, Room?) PeretelDeMutat(Document doc, List<Comenzi.Etaj> etaje, Dictionary<string, object> p)
    {
        Wall zid;
        Room? cam = null, cam2 = null;
        if (T(p, "guid") is not null)
            zid = Element(doc, p, "guid") as Wall ?? throw new ArgumentException("elementul nu e un perete");
        else
        {
            var (a, b) = DouaCamere(doc, etaje, p);
            cam = a; cam2 = b;
            var comune = PeretiIntre(doc, a, b);
            // With rooms, exactly one shared wall is required. Two or more make the caller supply
            // guid.
            zid = comune.Count == 1 ? comune[0] : throw new ArgumentException(comune.Count == 0 ? "camerele n-au un perete comun" : "camerele au " + comune.Count + " pereți comuni: dă `guid`");
        }
        var curba = zid.Location as LocationCurve ?? throw new ArgumentException("se mută doar pereții drepți");
        if (curba.Curve is not Line linie) throw new ArgumentException("se mută doar pereții drepți");
        // The wall direction is rotated 90° counter-clockwise in plan: direction (1,0,0) gives
        // normal (0,1,0), the left side when looking along the wall.
        var normala = new Autodesk.Revit.DB.XYZ(-linie.Direction.Y, linie.Direction.X, 0);
        string spre = (T(p, "spre") ?? "").ToLowerInvariant();
        Autodesk.Revit.DB.XYZ dir;
        if (spre == "stanga") dir = normala;
        else if (spre == "dreapta") dir = -normala;
        else
        {
            // spre is matched case-insensitively against the second room's name, then the first's,
            // and otherwise is looked up as a room name with no level filter.
            var c1 = cam is not null && string.Equals(NumeCamera(cam2!), T(p, "spre"), StringComparison.OrdinalIgnoreCase) ? cam2!
                   : cam is not null && string.Equals(NumeCamera(cam), T(p, "spre"), StringComparison.OrdinalIgnoreCase) ? cam
                   : Camera(doc, T(p, "spre") ?? throw new ArgumentException("dă `spre` (o cameră, stanga sau dreapta)"), null);
            var alta = (LocationPoint)c1.Location;
            // The sign of the projection of (room point − wall origin) onto the normal picks the
            // side. With normal (0,1,0), a room point 2 m above the wall gives +2, so the wall
            // moves along the normal. A zero projection also picks the normal.
            dir = (alta.Point - linie.Origin).DotProduct(normala) >= 0 ? normala : -normala;
        }
        return (zid, dir, cam, cam2);
    }
}
