/*
 * Applies one model edit to a Revit document, chosen by the operation's Tip. It can add railings,
 * curtain walls and toposolids, move a wall, merge, split or re-create rooms, and rotate, mirror
 * or copy elements. Each branch reads its inputs from the dictionary o.P, changes the model,
 * usually stores a representative element's UniqueId in o.Guid, and collects notes for the user
 * that are joined into o.Atentie at the end. TipCortina serves the curtain-wall branch by reusing
 * or duplicating a curtain wall type named after its grid spacing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    /// <summary>
    /// If Tip matches no branch, nothing changes. The oglindeste and reface_incaperi branches never
    /// assign o.Guid, so it keeps whatever value it had before.
    /// </summary>
    private static void AplicaModel2(Document doc, List<Comenzi.Etaj> etaje, Op o)
    {
        var p = o.P; var atentie = new List<string>(); string tip = o.Tip;

        // ── scări și balustrade: în același loc, și care nu se pot ──
        if (tip is "balustrada")
        {
            // Takes the first railing type the collector returns and throws if the project has
            // none.
            var tipBara = new FilteredElementCollector(doc).OfClass(typeof(RailingType)).FirstElementId();
            if (tipBara == ElementId.InvalidElementId)
                throw new InvalidOperationException("proiectul n-are niciun tip de balustradă");
            string sid = T(p, "scara");
            if (sid != null)                                // după scară: urmează firul treptelor
            {
                // The string overload of GetElement looks the element up by UniqueId; the cast
                // throws if that element is not a Stairs.
                var scara = (Stairs)doc.GetElement(sid);
                var deja = scara.GetAssociatedRailings();
                // If Revit already placed railings from the stair type, the first of them is
                // reported and none are added.
                if (deja.Count > 0)
                {
                    o.Guid = doc.GetElement(deja.First()).UniqueId;
                    atentie.Add("Scara are deja " + deja.Count + (deja.Count == 1 ? " balustradă" : " balustrade")
                                + " (le pune Revit din tipul scării): n-am adăugat altele.");
                }
                else
                {
                    var ids = Railing.Create(doc, scara.Id, tipBara, RailingPlacementPosition.Treads);
                    o.Guid = ids.Count > 0 ? doc.GetElement(ids.First()).UniqueId : null;
                    // Only the presence of "laturi" is checked; its value is never read.
                    if (p.ContainsKey("laturi")) atentie.Add("Revit pune balustrada pe ambele margini ale scării; una se șterge din Revit dacă nu trebuie");
                }
            }
            else                                            // pe un traseu de puncte
            {
                var niv = Etaj(doc, etaje, p);
                var puncte = PunctePlan(p, "puncte", niv.Elevation);
                bool inchis = JsonCititor.Bool(p, "inchis") ?? false;
                var curbe = new List<Curve>();
                // An open path of n points yields n-1 segments, and a closed one adds the segment
                // from the last point back to the first through the modulo. For example, 4 points
                // with inchis give segments 0→1, 1→2, 2→3 and 3→0.
                for (int i = 0; i < puncte.Count - 1 + (inchis ? 1 : 0); i++)
                    curbe.Add(Line.CreateBound(puncte[i], puncte[(i + 1) % puncte.Count]));
                var b = Railing.Create(doc, CurveLoop.Create(curbe), tipBara, niv.Id);
                // The height offset is set only when "la_cota" is given; the ?. skips it if the
                // railing lacks that parameter.
                if (D(p, "la_cota") is { } cota)
                    b.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET)?.Set(Ft(cota));
                o.Guid = b.UniqueId;
            }
        }

        // ── perete-cortină: câte un perete pe fiecare segment al traseului ──
        else if (tip is "perete_cortina")
        {
            var niv = Etaj(doc, etaje, p);
            var puncte = PunctePlan(p, "puncte", niv.Elevation);
            // The module defaults to 1.20 and the row to 1.50 when not given.
            var tipC = TipCortina(doc, D(p, "modul") ?? 1.20, D(p, "rand") ?? 1.50, atentie);
            // Each consecutive pair of points becomes its own wall, so 3 points give 2 walls. The
            // ??= keeps the first wall's UniqueId unless o.Guid was already set.
            for (int i = 0; i < puncte.Count - 1; i++)
            {
                // The height defaults to 3.0, with a base offset of 0, no flip, and
                // non-structural.
                var l = Wall.Create(doc, Line.CreateBound(puncte[i], puncte[i + 1]), tipC.Id, niv.Id, Ft(D(p, "inaltime") ?? 3.0), 0, false, false);
                o.Guid ??= l.UniqueId;
            }
        }

        // ── teren: Toposolid din puncte, opțional pe un contur ──
        else if (tip is "teren")
        {
            var niv = Etaj(doc, etaje, p);
            // Each point is [x, y] or [x, y, z]. z is added to the level elevation only when the
            // third item is a double, and the casts throw if x or y are not doubles.
            var puncte = ((List<object>)p["puncte"]).OfType<List<object>>()
                .Select(c => new XYZ(Ft((double)c[0]), Ft((double)c[1]), niv.Elevation + (c.Count > 2 && c[2] is double z ? Ft(z) : 0))).ToList();
            var tip2 = new FilteredElementCollector(doc).OfClass(typeof(ToposolidType)).FirstElementId();
            if (tip2 == ElementId.InvalidElementId)
                throw new InvalidOperationException("proiectul n-are niciun tip de teren (Toposolid)");
            Toposolid ts;
            if (p.ContainsKey("contur"))
            {
                var contur = PunctePlan(p, "contur", niv.Elevation);
                // The contour is always closed: the last point is joined back to the first.
                var bucla = CurveLoop.Create([.. Enumerable.Range(0, contur.Count).Select(i => (Curve)Line.CreateBound(contur[i], contur[(i + 1) % contur.Count]))]);
                // With a contour, the loop bounds the toposolid and the points shape it; without
                // one, only the points are passed.
                ts = Toposolid.Create(doc, [bucla], puncte, tip2, niv.Id);
            }
            else ts = Toposolid.Create(doc, puncte, tip2, niv.Id);
            o.Guid = ts.UniqueId;
        }

        // ── mută peretele perpendicular pe axa lui ──
        else if (tip is "muta_perete")
        {
            var (perete, normala, vecina, vecina2) = PeretelDeMutat(doc, etaje, p);
            double d = Cere(p, "distanta");
            // The length is read before the move; it feeds the area estimate in the note.
            double lungime = Comenzi.M(((LocationCurve)perete.Location).Curve.Length);
            ElementTransformUtils.MoveElement(doc, perete.Id, normala * Ft(d));
            // The estimate is distance times wall length, so 0.3 m on a 4 m wall changes each room
            // by at most 1.2 m².
            if (vecina is not null) atentie.Add($"Ariile de dinainte: „{NumeCamera(vecina)}” {Nr(Comenzi.M2(vecina.Area))} m², „{NumeCamera(vecina2)}” {Nr(Comenzi.M2(vecina2.Area))} m²; camera spre care s-a mutat peretele scade cu cel mult {Nr(d * lungime)} m² ({Nr(d)} m × {Nr(lungime)} m), cealaltă crește cu atât. Cifrele exacte: archa_revit_rezumat.");
            o.Guid = perete.UniqueId;
        }

        // ── unește două camere: pereții dintre ele și a doua cameră dispar ──
        else if (tip is "uneste_incaperi")
        {
            // rezista is kept and invinsa is removed along with the walls between them.
            var (rezista, invinsa) = DouaCamere(doc, etaje, p);
            var peretii = PeretiIntre(doc, rezista, invinsa);
            // The name is read before the room is deleted, because the note below still needs it.
            string nume2 = NumeCamera(invinsa);
            foreach (var w in peretii) doc.Delete(w.Id);
            doc.Delete(invinsa.Id);
            string nume = T(p, "nume");
            if (nume != null) rezista.Name = nume;
            // Regenerate so that rezista.Area reflects the merged boundary.
            doc.Regenerate();
            atentie.Add($"„{nume2}” a intrat în „{NumeCamera(rezista)}”: {Nr(Comenzi.M2(rezista.Area))} m².");
            o.Guid = rezista.UniqueId;
        }

        // ── desparte o cameră cu un perete de-a curmezișul ei; de cealaltă parte, o cameră nouă ──
        else if (tip is "desparte_incapere")
        {
            var cam = Camera(doc, T(p, "incapere"), p.ContainsKey("etaj") ? Etaj(doc, etaje, p) : null);
            var niv = (Level)doc.GetElement(cam.LevelId);
            var cutie = cam.get_BoundingBox(null);
            // Any value other than "vertical" produces a horizontal wall.
            bool vertical = (T(p, "perete") ?? "vertical").ToLowerInvariant() == "vertical";
            double latime = vertical ? cutie.Max.X - cutie.Min.X : cutie.Max.Y - cutie.Min.Y;
            // "la" is an absolute offset from the bounding box's minimum edge. Otherwise the
            // offset is a fraction of the width, defaulting to 0.5; for example, a 4 m width with
            // proportie 0.25 puts the wall 1 m from the minimum side.
            double pozitie = D(p, "la") is { } la ? Ft(la) : latime * (D(p, "proportie") ?? 0.5);
            XYZ capat1, capat2;
            if (vertical)
            {
                // The wall spans the whole bounding box, edge to edge, at the level's elevation.
                double x = cutie.Min.X + pozitie;
                capat1 = new XYZ(x, cutie.Min.Y, niv.Elevation);
                capat2 = new XYZ(x, cutie.Max.Y, niv.Elevation);
            }
            else
            {
                double y = cutie.Min.Y + pozitie;
                capat1 = new XYZ(cutie.Min.X, y, niv.Elevation);
                capat2 = new XYZ(cutie.Max.X, y, niv.Elevation);
            }
            var tipP = TipPereteExact(doc, D(p, "grosime") ?? 0.125, out string nota);
            if (nota != null) atentie.Add(nota);
            // Falls back to 3.0 when the room reports no positive unbounded height.
            double inaltime = cam.UnboundedHeight > 0 ? cam.UnboundedHeight : Ft(3.0);
            var perete = Wall.Create(doc, Line.CreateBound(capat1, capat2), tipP.Id, niv.Id, inaltime, 0, false, false);
            // Regenerate so the new wall counts as a boundary before the second room is placed.
            doc.Regenerate();
            var centru = ((LocationPoint)cam.Location).Point;
            var mijloc = (capat1 + capat2) / 2;
            var directie = vertical ? XYZ.BasisX : XYZ.BasisY;
            // A non-negative dot product puts the old room's location point on the positive side,
            // so the new room goes the opposite way.
            var spre = (centru - mijloc).DotProduct(directie) >= 0 ? -directie : directie;
            // The seed point lies at least Ft(0.5) from the wall, or a quarter of the width if
            // that is larger.
            var punct = mijloc + spre * Math.Max(Ft(0.5), latime / 4);
            var noua = doc.Create.NewRoom(niv, new UV(punct.X, punct.Y));
            // Names are applied only when "nume" is a list of exactly two. The first goes to the
            // original room and the second to the new one.
            if (p.TryGetValue("nume", out var n) && n is List<object> { Count: 2 } numele)
            {
                cam.Name = (string)numele[0];
                noua.Name = (string)numele[1];
            }
            doc.Regenerate();
            atentie.Add($"„{NumeCamera(cam)}” {Nr(Comenzi.M2(cam.Area))} m², „{NumeCamera(noua)}” {Nr(Comenzi.M2(noua.Area))} m²; ușa camerei fără ieșire o pui cu `usa` pe `punct`.");
            o.Guid = perete.UniqueId;
        }

        // ── camere noi în regiunile închise fără cameră ale nivelului, ca din meniu ──
        else if (tip is "reface_incaperi")
        {
            var niv = Etaj(doc, etaje, p);
            // Uses the last phase in collector order, and the phase-less overload if the project
            // has none.
            var faza = new FilteredElementCollector(doc).OfClass(typeof(Phase)).Cast<Phase>().LastOrDefault();
            doc.Regenerate();                                       // limitele pereților: proaspete
            var noi = faza is null ? doc.Create.NewRooms2(niv) : doc.Create.NewRooms2(niv, faza);
            var noiIds = noi.ToList();
            doc.Regenerate();
            // Loops over a copy because noiIds shrinks inside the loop; new rooms with no area are
            // deleted.
            foreach (var id in noiIds.ToList())
                if (doc.GetElement(id) is Room r0 && r0.Area <= 0) { doc.Delete(id); noiIds.Remove(id); }
            // This lists every zero-area room on the level, including older ones, but the note
            // shows at most 8 names.
            var neinchise = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>().Where(r => r.LevelId == niv.Id && r.Area <= 0)
                .Select(NumeCamera).ToList();
            atentie.Add($"{noiIds.Count} camere noi în regiunile fără cameră"
                        + (neinchise.Count > 0 ? $"; neînchise (fără arie): {string.Join(", ", neinchise.Take(8))}" : "") + ".");
        }

        else if (tip is "roteste")
        {
            var piesele = Elemente(doc, p).Select(e => e.Id).ToList();
            // The rotation axis is vertical and passes through the "centre" point.
            var axa = Autodesk.Revit.DB.Line.CreateBound(Punct(p["centru"], 0), Punct(p["centru"], 0) + XYZ.BasisZ);
            // Degrees become radians, so 90 gives π/2; a missing angle means no rotation.
            double radiani = (D(p, "unghi") ?? 0) * Math.PI / 180;
            // With copie, the elements are duplicated in place and only the copies are rotated, so
            // the originals stay put.
            if (JsonCititor.Bool(p, "copie") == true) piesele = ElementTransformUtils.CopyElements(doc, piesele, XYZ.Zero).ToList();
            ElementTransformUtils.RotateElements(doc, piesele, axa, radiani);
            o.Guid = doc.GetElement(piesele[0]).UniqueId;
        }
        else if (tip is "oglindeste")
        {
            var piesele = Elemente(doc, p).Select(e => e.Id).ToList();
            var axa = (List<object>)p["axa"];       // [[x,y],[x,y]]: oglinda pe dreapta lor
            var a = Punct(axa[0], 0); var d = (Punct(axa[1], 0) - a).Normalize();
            // The normal is d turned 90° in plan, so the plane holds the axis line and the
            // vertical. For example, d = (1,0,0) gives the normal (0,1,0), which mirrors across
            // the horizontal line through a.
            var plan = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(new XYZ(-d.Y, d.X, 0), a);
            ElementTransformUtils.MirrorElements(doc, piesele, plan, JsonCititor.Bool(p, "copie") ?? false);
        }
        else if (tip is "multiplica" or "copiaza")
        {
            var ids = Elemente(doc, p).Select(e => e.Id).ToList();
            o.Guid = null;                           // descrierea a pus sursa; aici intră prima copie
            // The numbers in "etaje" are cast to int and used as indexes into etaje; entries that
            // are not doubles are ignored.
            var la_niveluri = p.TryGetValue("etaje", out var ce) && ce is List<object> caf
                ? caf.OfType<double>().Select(x => (int)x).ToList() : [];
            if (la_niveluri.Count > 0)               // pe alte etaje, prin planurile nivelurilor
            {
                // The source level is taken from the first element only.
                var niv = doc.GetElement(ids[0]).LevelId;
                var plan2 = PlanulNivelului(doc, (Level)doc.GetElement(niv))
                            ?? throw new InvalidOperationException("nivelul elementelor n-are plan");
                foreach (int k in la_niveluri)
                {
                    var planK = PlanulNivelului(doc, (Level)doc.GetElement(etaje[k].Id))
                                ?? throw new InvalidOperationException("nivelul " + k + " n-are plan");
                    // The identity transform keeps the plan position, so the copies land in the
                    // same XY place on each target level.
                    var out2 = ElementTransformUtils.CopyElements(plan2, ids, planK, Transform.Identity, new CopyPasteOptions());
                    o.Guid ??= doc.GetElement(out2.First()).UniqueId;
                }
            }
            else
            {
                // Only multiplica reads "numar", clamped to at least 1; copiaza always makes one
                // copy.
                int num = o.Tip == "multiplica" ? Math.Max(1, JsonCititor.Intreg(p, "numar") ?? 1) : 1;
                double vx = D(p, "dx") ?? 0, vy = D(p, "dy") ?? 0;
                var vector = new XYZ(Ft(vx), Ft(vy), 0);   // m → ft
                // Copy i is shifted by i times the vector, so dx 2 with numar 3 places copies at
                // 2, 4 and 6.
                for (int i = 1; i <= num; i++)
                {
                    var copii = ElementTransformUtils.CopyElements(doc, ids, vector * i);
                    o.Guid ??= doc.GetElement(copii.First()).UniqueId;
                }
            }
        }

        // When there are no notes, o.Atentie is left unchanged.
        if (atentie.Count > 0) o.Atentie = string.Join(" ", atentie);
    }

    /// <summary>
    /// Returns a curtain wall type whose name encodes the module and row, reusing a type with that
    /// exact name if one exists. Otherwise it duplicates the first curtain type found. Throws if
    /// the project has no curtain types.
    /// </summary>
    private static WallType TipCortina(Document doc, double modul, double rand, List<string> atentie)
    {
        var cortine = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
            .Where(t => t.Kind == WallKind.Curtain).ToList();
        if (cortine.Count == 0)
            throw new InvalidOperationException("proiectul n-are niciun tip de perete-cortină");
        string nume = $"Archa cortină {Nr(modul)} x {Nr(rand)} m";
        var existent = cortine.FirstOrDefault(t => t.Name == nume);
        if (existent is not null) return existent;
        var nou = (WallType)cortine.First().Duplicate(nume);
        // If setting the grid fails, a note is added but the duplicated type is still returned.
        try
        {
            nou.get_Parameter(BuiltInParameter.SPACING_LAYOUT_VERT)?.Set(1);
            nou.get_Parameter(BuiltInParameter.SPACING_LENGTH_VERT)?.Set(Ft(modul));
            nou.get_Parameter(BuiltInParameter.SPACING_LAYOUT_HORIZ)?.Set(1);
            nou.get_Parameter(BuiltInParameter.SPACING_LENGTH_HORIZ)?.Set(Ft(rand));
        }
        catch (Exception e)
        {
            atentie.Add("grila cortinei n-a putut fi pusă: " + e.Message);
        }
        // This note is only added when a new type was created; a reused type returns earlier
        // without it.
        atentie.Add($"Tip nou „{nume}”, copiat din „{cortine.First().Name}” (montanții și panourile sunt ale lui).");
        return nou;
    }
}
