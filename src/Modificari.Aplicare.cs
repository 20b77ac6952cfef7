/*
 * Applies one queued edit to a Revit document by switching on the operation's type string and
 * calling the Revit API to move, create, retype or restyle elements, levels, units and view
 * settings. Each branch reads its inputs from the operation's parameter map, finds elements by
 * unique id and levels through the etaje list, and changes the document in place. No transaction
 * is opened here, so the caller must already have one running. The UniqueId of the created or
 * affected element is written back to o.Guid, and notes for the user go to o.Atentie. Type strings
 * not handled by name fall to the default branch, which passes them to sibling Aplica* methods of
 * this partial class.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace BriveTro.Revit;

internal static partial class Modificari
{
    /// <summary>
    /// Only the obiect branch catches anything, and it rethrows with its own message. Every other
    /// exception from helpers or the Revit API reaches the caller unchanged, and any edits already
    /// made in that branch stay in the open transaction.
    /// </summary>
    private static void Aplica(Document doc, List<Comenzi.Etaj> etaje, Op o)
    {
        var p = o.P;
        // Matching is by exact, case-sensitive string. A type that matches no case and no
        // predicate in the default branch does nothing and raises no error.
        switch (o.Tip)
        {
            case "muta": // move
            {
                var el = Element(doc, p, "guid");
                var dx = D(p, "dx") ?? 0;
                var dy = D(p, "dy") ?? 0;
                var dz = D(p, "dz") ?? 0;
                var rot = D(p, "rotire_grade") ?? 0;
                // The move is skipped when all three offsets are zero. It runs before the
                // rotation, and the rotation centre is not shifted by dx or dy.
                if (dx != 0 || dy != 0 || dz != 0)
                    ElementTransformUtils.MoveElement(doc, el.Id, new XYZ(Ft(dx), Ft(dy), Ft(dz)));
                if (rot != 0)
                {
                    // The centre's z is 0 because only its plan position matters for a vertical
                    // axis. Degrees become radians, so 90 turns into π/2, and a positive angle
                    // turns counterclockwise seen from above.
                    var c = new XYZ(Ft(D(p, "centru_x") ?? 0), Ft(D(p, "centru_y") ?? 0), 0);
                    ElementTransformUtils.RotateElement(doc, el.Id,
                        Line.CreateBound(c, c + XYZ.BasisZ), rot * Math.PI / 180);
                }
                break;
            }
            case "etaj": // rename / reelevate
            {
                // The Level is read fresh from the document by the id stored in etaje, and its
                // live Elevation is used below. The height in etaje serves only as the base of the
                // shift.
                var niv = (Level)doc.GetElement(etaje[JsonCititor.Intreg(p, "index")!.Value].Id);
                var nume = T(p, "nume");
                if (nume != null) niv.Name = nume;
                if (D(p, "inaltime") is { } c)
                {
                    // The shift is the new height minus the height recorded in etaje, not the live
                    // elevation. Going from 3 to 3.5 moves every level above this one (1e-6
                    // tolerance) by Ft(3.5) - Ft(3). ToList fixes the set before any
                    // elevation changes.
                    var delta = Ft(c) - Ft(etaje[JsonCititor.Intreg(p, "index")!.Value].Inaltime!.Value);
                    // Nivelurile de deasupra lui urcă.
                    foreach (var x in new FilteredElementCollector(doc).OfClass(typeof(Level))
                                 .Cast<Level>().Where(x => x.Elevation > niv.Elevation + 1e-6).ToList())
                        x.Elevation += delta;
                }
                // Guid is set to the level's UniqueId even when the op only renamed it.
                o.Guid = niv.UniqueId;
                break;
            }
            case "proprietate": // properties — orice parametru, după nume
            {
                // The parameter is found by its display name on the element. The raw JSON value
                // goes to SeteazaParametru, which handles any conversion to the parameter's
                // storage type.
                SeteazaParametru(Element(doc, p, "guid").LookupParameter(T(p, "proprietate")), p["valoare"]);
                break;
            }
            case "clasificare": // classification
            {
                var el = Element(doc, p, "guid");
                // ParamClasificare returns a tuple, and its first item is the parameter that
                // receives the class string.
                ParamClasificare(doc, el, T(p, "sistem")!).Item1.Set(T(p, "clasa"));
                break;
            }
            case "perete": // wall
            {
                // Both axis endpoints sit at the level's elevation, so the wall starts flat on
                // that level.
                var niv = Etaj(doc, etaje, p);
                var axa = Line.CreateBound(new XYZ(Ft(Cere(p, "x1")), Ft(Cere(p, "y1")), niv.Elevation),
                    new XYZ(Ft(Cere(p, "x2")), Ft(Cere(p, "y2")), niv.Elevation));
                // The document's default wall type is used unless grosime is given. In that case
                // TipPereteDupaGrosime may pick another type and explain any fallback through
                // scadereTip.
                var tip = doc.GetDefaultElementTypeId(ElementTypeGroup.WallType);
                string? scadereTip = null;
                if (D(p, "grosime") is { } gros)
                    tip = TipPereteDupaGrosime(doc, gros, tip, out scadereTip);
                // The base offset is 0, and the two false arguments leave the wall unflipped and
                // non-structural.
                var perete = Wall.Create(doc, axa, tip, niv.Id,
                    Ft(D(p, "inaltime") is { } h ? h : 3), 0, false, false);
                // Fără înălțime peretele primește 3 m, și i se spune omului.
                if (D(p, "inaltime") == null) scadereTip = (scadereTip + " Înălțimea nedată: am pus 3 m, legat de nivel.").Trim();
                o.Guid = perete.UniqueId;
                // An empty or whitespace-only note becomes null, so no warning is reported.
                o.Atentie = string.IsNullOrEmpty(scadereTip) ? null : scadereTip;
                break;
            }
            case "obiect": // instance — ancorată pe centru sau pe spate, la cerere
            {
                var niv = Etaj(doc, etaje, p);
                var sb = Biblioteca.Gaseste(doc, T(p, "obiect")!);
                // Revit needs a family symbol to be active before it can place an instance of it.
                if (!sb.IsActive) sb.Activate();
                var pct = new XYZ(Ft(Cere(p, "x")), Ft(Cere(p, "y")), niv.Elevation);
                FamilyInstance fi;
                // Families that must sit on a face or wall throw here. The error is rethrown with
                // the symbol's family and type names so the user can tell which one could not be
                // placed on a level.
                try { fi = doc.Create.NewFamilyInstance(pct, sb, niv, StructuralType.NonStructural); }
                catch (Exception e)
                {
                    throw new InvalidOperationException(
                        $"„{sb.FamilyName}: {sb.Name}” nu se poate pune liber pe nivel (e o familie pusă pe o față sau pe un perete): {e.Message}");
                }
                // The rotation happens before anchoring, about a vertical line through the
                // insertion point, so the bounding box read below already reflects it.
                if (D(p, "rotire_grade") is { } gr && gr != 0)
                    ElementTransformUtils.RotateElement(doc, fi.Id,
                        Line.CreateBound(pct, pct + XYZ.BasisZ), gr * Math.PI / 180);
                // With no anchor, or an unknown value, the family's own insertion point stays on
                // the requested point.
                var ancora = (T(p, "ancora") ?? "").ToLowerInvariant();
                if (ancora is "centru" or "spate")
                {
                    // Regenerate makes the bounding box reflect the just-placed and rotated
                    // instance.
                    doc.Regenerate();
                    var cutie = Comenzi.CutieLocala(fi);
                    if (cutie != null)
                    {
                        // In the box's local frame, X is always centred, Y is the far face for
                        // spate and the middle for centru, and Z is the bottom.
                        var local = new XYZ((cutie.Min.X + cutie.Max.X) / 2,
                            ancora == "spate" ? cutie.Max.Y : (cutie.Min.Y + cutie.Max.Y) / 2,
                            cutie.Min.Z);
                        // cutie.T maps that local point into model coordinates, which takes any
                        // rotation into account.
                        var mondial = cutie.T.OfPoint(local);
                        // Only the horizontal offset is used. If the anchor lands 0.5 east of pct,
                        // d is (-0.5, 0, 0) and the instance shifts back by that amount.
                        var d = new XYZ(pct.X - mondial.X, pct.Y - mondial.Y, 0);
                        if (d.GetLength() > 1e-9) ElementTransformUtils.MoveElement(doc, fi.Id, d);
                    }
                }
                o.Guid = fi.UniqueId;
                break;
            }
            case "grinda": // beam
            {
                var niv = Etaj(doc, etaje, p);
                // The beam axis is raised by the nivel offset above the level's elevation, or 0
                // when none is given.
                var z = niv.Elevation + Ft(D(p, "nivel") ?? 0);
                var axa = Line.CreateBound(new XYZ(Ft(Cere(p, "x1")), Ft(Cere(p, "y1")), z),
                    new XYZ(Ft(Cere(p, "x2")), Ft(Cere(p, "y2")), z));
                // No width or height is passed, so SimbolPotrivit chooses the framing symbol
                // itself, and its note is discarded.
                var sb = SimbolPotrivit(doc, BuiltInCategory.OST_StructuralFraming, null, null, out _);
                if (!sb.IsActive) sb.Activate();
                var gr = doc.Create.NewFamilyInstance(axa, sb, niv, StructuralType.Beam);
                // Offsets within 1e-6 of zero leave the beam's end-elevation parameters untouched.
                if (D(p, "nivel") is { } n && Math.Abs(n) > 1e-6)
                {
                    gr.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION)?.Set(Ft(n));
                    gr.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION)?.Set(Ft(n));
                }
                o.Guid = gr.UniqueId;
                // This note is always set, because the section comes from the chosen type and
                // cannot be asked for.
                o.Atentie = $"Am folosit grinda „{sb.FamilyName} : {sb.Name}”; secțiunea e a tipului.";
                break;
            }
            case "stalp": // column
            {
                var niv = Etaj(doc, etaje, p);
                var sb = SimbolPotrivit(doc, BuiltInCategory.OST_Columns, null, null, out var scadere);
                if (!sb.IsActive) sb.Activate();
                var c = doc.Create.NewFamilyInstance(
                    new XYZ(Ft(Cere(p, "x")), Ft(Cere(p, "y")), niv.Elevation), sb, niv, StructuralType.NonStructural);
                // The top level is set to the base level itself, so the top offset h becomes the
                // column's height above that level.
                if (D(p, "inaltime") is { } h)
                {
                    c.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(niv.Id);
                    c.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(Ft(h));
                }
                o.Guid = c.UniqueId;
                o.Atentie = scadere;
                break;
            }
            case "sterge": // erase
                // The element is found by the guid parameter and deleted by its id.
                doc.Delete(Element(doc, p, "guid").Id);
                break;
            case "incapere": // room
            {
                var niv = Etaj(doc, etaje, p);
                var pct = PunctCamera(p);
                // A room is placed at the point from PunctCamera. It bounds itself from
                // surrounding walls and separators.
                var r = doc.Create.NewRoom(niv, pct);
                var nume = T(p, "nume");
                if (nume != null) r.Name = nume;
                var nr = T(p, "numar");
                if (nr != null) r.Number = nr;
                if (D(p, "inaltime") is { } h)
                    r.LimitOffset = Ft(h);
                // Regenerate is needed before Area reflects the room's boundaries.
                doc.Regenerate();
                // A zero area means nothing encloses the point. The room is still created and
                // kept, and only a warning is set.
                if (r.Area <= 1e-9)
                    o.Atentie = "Camera nu e închisă de pereți acolo: Revit n-are de ce s-o delimiteze (aria 0). Desenează pereții sau separatoarele întâi.";
                o.Guid = r.UniqueId;
                break;
            }
            case "placa": // floor
            {
                var niv = Etaj(doc, etaje, p);
                var pcte = Puncte(p, niv.Elevation);
                var cont = new CurveLoop();
                // Each point links to the next, and the modulo closes the loop. Four points give
                // the edges 0-1, 1-2, 2-3 and 3-0.
                for (int i = 0; i < pcte.Count; i++)
                    cont.Append(Line.CreateBound(pcte[i], pcte[(i + 1) % pcte.Count]));
                var tip = doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType);
                string? scadereTip = null;
                if (D(p, "grosime") is { } gr)
                    tip = TipPlacaDupaGrosime(doc, gr, tip, out scadereTip);
                // The floor gets a single outer loop and no openings.
                var pl = Floor.Create(doc, new List<CurveLoop> { cont }, tip, niv.Id);
                if (D(p, "nivel") is { } n)
                    pl.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(Ft(n));
                o.Guid = pl.UniqueId;
                o.Atentie = scadereTip;
                break;
            }
            case "etaj_nou": // add level (+ plan view)
            {
                var fata = JsonCititor.Intreg(p, "fata_de");
                var sub = JsonCititor.Bool(p, "sub") == true;
                // The base is the fata_de index when given. Otherwise it is the first entry of
                // etaje for a level below, or the last one for a level above.
                int baza = fata ?? (sub ? 0 : etaje.Count - 1);
                var nivBaza = (Level)doc.GetElement(etaje[baza].Id);
                var h = Ft(D(p, "inaltime") is { } hh ? hh : 3);
                // The new elevation is the base elevation plus h, or minus h for sub. Without an
                // inaltime, h is Ft(3).
                var cota = nivBaza.Elevation + (sub ? -h : h);
                // Între cele existente: nivelurile de deasupra bazei urcă, de sus în jos.
                if (!sub)
                    foreach (var x in new FilteredElementCollector(doc).OfClass(typeof(Level))
                                 .Cast<Level>().Where(x => x.Elevation > nivBaza.Elevation + 1)
                                 .OrderByDescending(x => x.Elevation).ToList())
                        x.Elevation += h;
                // The level is created only after the upper levels are shifted, so it takes the
                // gap freed above the base.
                var niv = Level.Create(doc, cota);
                niv.Name = T(p, "nume");
                // The first floor-plan view family type is used. If the document has none, the
                // level gets no plan view.
                var vt = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
                if (vt != null)
                {
                    var plan = ViewPlan.Create(doc, vt.Id, niv.Id);
                    // Renaming can fail, for example when a view with that name already exists.
                    // The failure is ignored and the plan keeps Revit's default name.
                    try { plan.Name = niv.Name; } catch { }
                }
                o.Guid = niv.UniqueId;
                break;
            }
            case "unitati": // units — unitatea de lungime și zecimalele
            {
                // GetUnits returns a Units object that takes effect only when passed back through
                // SetUnits at the end of this branch.
                var u = doc.GetUnits();
                var lung = u.GetFormatOptions(SpecTypeId.Length);
                var cheie = (T(p, "lungime") ?? "").ToLowerInvariant();
                // A given lungime key is lowercased and looked up in Unitati. Otherwise the
                // current length unit is kept, or meters when the project uses the default.
                var ff = new FormatOptions(cheie.Length > 0 ? Unitati[cheie]
                    : (lung.UseDefault ? UnitTypeId.Meters : lung.GetUnitTypeId()));
                if (JsonCititor.Intreg(p, "zecimale") is { } zd)
                {
                    // The accuracy is 10 to the power of minus zecimale, so 2 decimals give 0.01.
                    var acor = Math.Pow(10, -zd);
                    // When Revit rejects that accuracy, the FormatOptions keep their default and
                    // the unit is still saved.
                    if (ff.IsValidAccuracy(acor)) ff.Accuracy = acor;
                    else o.Atentie = $"Revit nu acceptă {zd} zecimale pentru unitatea asta; am lăsat precizia implicită.";
                }
                u.SetFormatOptions(SpecTypeId.Length, ff);
                doc.SetUnits(u);
                break;
            }
            case "material": // material
            {
                var el = Element(doc, p, "guid");
                var m = MaterialDupaNume(doc, T(p, "material")!);
                // Walls, floors, roofs and other host objects take their material from the type's
                // layers, so SchimbaMaterialTip handles them and returns its own note.
                if (el is HostObject)
                {
                    o.Atentie = SchimbaMaterialTip(doc, el, m);
                }
                else
                {
                    // Întâi parametrul de material al instanței, altfel cel al tipului.
                    var pm = el.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)
                        ?? el.LookupParameter("Material");
                    // The parameter must be writable and store an ElementId, since a material is
                    // set by its id.
                    if (pm != null && !pm.IsReadOnly && pm.StorageType == StorageType.ElementId)
                    {
                        pm.Set(m.Id);
                    }
                    else
                    {
                        // The fallback writes the type's material parameter, which changes every
                        // instance of that type, so the warning says so.
                        var te = doc.GetElement(el.GetTypeId());
                        var ptip = te?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)
                            ?? te?.LookupParameter("Material");
                        if (ptip == null || ptip.IsReadOnly || ptip.StorageType != StorageType.ElementId)
                            throw new InvalidOperationException($"elementul {el.Id} n-are un parametru de material care se poate schimba");
                        ptip.Set(m.Id);
                        o.Atentie = $"Materialul e pe TIPUL „{te!.Name}”: s-a schimbat la toate elementele de acest tip.";
                    }
                }
                break;
            }
            case "tip_element": // type
            case "compozit": // composite
            {
                var el = Element(doc, p, "guid");
                // Both cases change the element's type. Only the parameter key holding the type
                // name differs: compozit or tip_nou.
                el.ChangeTypeId(TipDupaNume(doc, el, T(p, o.Tip == "compozit" ? "compozit" : "tip_nou")!).Id);
                break;
            }
            case "dimensiuni": // dimensions — grosimea (prin tip) și înălțimea peretelui
            {
                var el = Element(doc, p, "guid");
                // A thickness is reached by swapping the type. It applies only to walls and floors
                // and is silently ignored for other elements.
                if (D(p, "grosime") is { } gros)
                {
                    if (el is Wall pw) o.Atentie = SchimbaTipPerete(doc, pw, gros);
                    else if (el is Floor pf) o.Atentie = SchimbaTipPlaca(doc, pf, gros);
                }
                if (D(p, "inaltime") is { } h && el is Wall w)
                {
                    // When WALL_HEIGHT_TYPE holds a level, the wall's top is tied to that level
                    // and its unconnected height does not drive it, so the top offset is written
                    // instead.
                    var sus = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    if (sus != null && sus.AsElementId() != ElementId.InvalidElementId)
                        o.Atentie = (o.Atentie + " Peretele e legat sus de un nivel: am schimbat decalajul de sus, nu înălțimea liberă.").Trim();
                    var ph = w.get_Parameter(sus != null && sus.AsElementId() != ElementId.InvalidElementId
                        ? BuiltInParameter.WALL_TOP_OFFSET : BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    if (ph == null || ph.IsReadOnly)
                        throw new InvalidOperationException($"inaltimea peretelui {w.Id} nu se poate schimba direct");
                    // For a wall tied at the top, h ends up as the offset above the top level, not
                    // as the total height.
                    ph.Set(Ft(h));
                }
                break;
            }
            case "acoperis": // roof
            {
                var niv = Etaj(doc, etaje, p);
                var pp = Puncte(p, niv.Elevation);
                var cont = new CurveArray();
                // The footprint is closed the same way as the floor loop, with the last point
                // wrapping to the first.
                for (int i = 0; i < pp.Count; i++) cont.Append(Line.CreateBound(pp[i], pp[(i + 1) % pp.Count]));
                var tr = TipAcoperis(doc);
                // A null roof means Revit rejected the footprint, and the error explains the
                // contour rules.
                var rf = doc.Create.NewFootPrintRoof(cont, niv, tr, out _);
                if (rf == null) throw new InvalidOperationException("Revit n-a putut face acoperișul pe conturul dat (conturul trebuie să fie închis și să nu se intersecteze)");
                // The slope defaults to 30 degrees when panta_grade is missing.
                double pantaGrade = D(p, "panta_grade") ?? 30;
                double pantaRad = pantaGrade * Math.PI / 180;
                // Regenerate is needed before GetProfiles returns the roof's model curves.
                doc.Regenerate();
                var curbe = new List<ModelCurve>();
                foreach (ModelCurveArray rand in rf.GetProfiles())
                    foreach (ModelCurve mc in rand) if (mc != null) curbe.Add(mc);
                // Panta se pune doar pe latura cea mai apropiată de mijlocul primei laturi.
                var mijloc = (pp[0] + pp[1]) / 2;
                // The edge closest in plan to the midpoint of the first footprint edge carries the
                // slope. For the points (0,0), (10,0), (10,5) and (0,5), the midpoint is (5,0), so
                // the edge along y=0 is chosen.
                ModelCurve? sus = curbe.OrderBy(mc => DistOrizontal((mc.GeometryCurve as Line)!, mijloc)).FirstOrDefault();
                foreach (var mc in curbe)
                {
                    // Every other edge is set to define no slope, giving a single-slope roof. A
                    // zero slope leaves the roof flat.
                    bool panta = ReferenceEquals(mc, sus) && pantaRad > 1e-6;
                    rf.set_DefinesSlope(mc, panta);
                    // SlopeAngle takes rise over run, so 30 degrees is stored as tan 30°, about
                    // 0.577.
                    if (panta) rf.set_SlopeAngle(mc, Math.Tan(pantaRad));
                }
                o.Guid = rf.UniqueId;
                o.Atentie = $"Tipul acoperișului: „{tr.Name}”; grosimea și straturile sunt ale tipului.";
                break;
            }
            case "invelitoare": // boltă — arc extrudat pe lungimea axei
            {
                var niv = Etaj(doc, etaje, p);
                var a = new XYZ(Ft(Cere(p, "x1")), Ft(Cere(p, "y1")), niv.Elevation);
                var b = new XYZ(Ft(Cere(p, "x2")), Ft(Cere(p, "y2")), niv.Elevation);
                var axa = (b - a).Normalize();
                // perp is the axis turned 90 degrees in plan, which is the direction across the
                // vault.
                var perp = new XYZ(-axa.Y, axa.X, 0);
                double laj = Ft(Cere(p, "latime"));
                // Without sageata, the rise is a quarter of the width, so a width of 8 gives a
                // rise of 2 before conversion.
                double sag = D(p, "sageata") is { } ss ? Ft(ss) : Ft(Cere(p, "latime") / 4);
                var sv = a - perp * (laj / 2);
                var ss2 = a + perp * (laj / 2);
                // The arc starts at sv, ends at ss2, and passes through the apex raised above a,
                // so it spans the full width at the start of the axis.
                var varf = a + XYZ.BasisZ * sag;
                // NewReferencePlane2 needs a view, so a plan generated from this level is
                // required.
                var vp = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .FirstOrDefault(v => v.GenLevel != null && v.GenLevel.Id == niv.Id)
                    ?? throw new InvalidOperationException($"nivelul „{niv.Name}” n-are niciun plan (trebuie pentru planul de lucru al bolții)");
                // The plane holds both springing points and a point straight above sv. It is
                // vertical and lies across the axis.
                var pw = doc.Create.NewReferencePlane2(sv, ss2, sv + XYZ.BasisZ * 10, vp);
                // The time suffix tells apart planes made at different seconds, the id those made
                // in the same second.
                pw.Name = "Brivetro boltă " + DateTime.Now.ToString("HHmmss") + " " + pw.Id.Value;
                var arc = new CurveArray();
                arc.Append(Arc.Create(sv, ss2, varf));
                var tr = TipAcoperis(doc);
                double prof = a.DistanceTo(b);
                // The sign makes the extrusion run from a toward b, whichever way the plane's
                // normal points.
                int directie = pw.Normal.DotProduct(axa) >= 0 ? 1 : -1;
                // Bolta e un acoperiș extrudat pe arc.
                var bolta = doc.Create.NewExtrusionRoof(arc, pw, niv, tr, 0, directie * prof);
                o.Guid = bolta.UniqueId;
                o.Atentie = $"Bolta e un acoperiș extrudat pe arc (tipul „{tr.Name}”); planul de lucru „{pw.Name}” rămâne în model, lângă ea.";
                break;
            }
            case "georeferentiere": // georeferencing
            {
                // The model point x, y is tied to the easting and northing. The elevation and
                // rotation default to 0.
                Geo.Georeferentiaza(doc, Cere(p, "x"), Cere(p, "y"), Cere(p, "est"), Cere(p, "nord"),
                    D(p, "cota") ?? 0, D(p, "rotatie_grade") ?? 0);
                o.Atentie = "În Revit asta sunt coordonatele comune (shared) ale proiectului: " +
                    "Manage › Coordinates. Survey Point rămâne unde era pe desen.";
                break;
            }
            case "hasura": // surface pattern
            {
                var el = Element(doc, p, "guid");
                var h = HasuraDupaNume(doc, T(p, "hasura")!);
                // The override applies only in the active view. It is read, changed and written
                // back so that its other settings are kept.
                var ov = doc.ActiveView.GetElementOverrides(el.Id);
                ov.SetSurfaceForegroundPatternId(h.Id);
                ov.SetSurfaceForegroundPatternVisible(true);
                doc.ActiveView.SetElementOverrides(el.Id, ov);
                break;
            }
            case "zona": // numele și numărul încăperii
            {
                // The found element is cast to Room, and the name and number are changed only when
                // given.
                var r = Element(doc, p, "guid") as Room;
                var nume = T(p, "nume");
                if (nume != null) r!.Name = nume;
                var nr = T(p, "numar");
                if (nr != null) r!.Number = nr;
                break;
            }
            case "usa": // door
            case "fereastra": // window
            {
                var perete = Element(doc, p, "perete") as Wall;
                var axa = ((LocationCurve)perete!.Location!).Curve;
                var a0 = axa.GetEndPoint(0);
                var a1 = axa.GetEndPoint(1);
                // The position is measured along the straight line from the wall's start to its
                // end. On a wall from (0,0) to (10,0), a pozitie that converts to 2 lands at
                // (2,0).
                var poz = a0 + (a1 - a0).Normalize() * Ft(Cere(p, "pozitie"));
                var cat = o.Tip == "usa" ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
                string? scadere = null;
                FamilySymbol sb;
                // An explicit family name takes priority. Otherwise a symbol is matched by width
                // and height, and SimbolPotrivit's note is passed on.
                if (T(p, "obiect") is { } obiect)
                {
                    sb = Biblioteca.Gaseste(doc, obiect);
                }
                else
                {
                    sb = SimbolPotrivit(doc,
                        cat, D(p, "latime"), D(p, "inaltime"), out scadere);
                }
                if (!sb.IsActive) sb.Activate();
                var nivP = doc.GetElement(perete.LevelId) as Level;
                // The door or window is hosted in the wall, on the wall's own base level.
                var f = doc.Create.NewFamilyInstance(poz, sb, perete, nivP, StructuralType.NonStructural);
                if (D(p, "parapet") is { } parapet)
                    f.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(Ft(parapet));
                o.Guid = f.UniqueId;
                o.Atentie = scadere;
                break;
            }
            case "hasura_implicita": // default surface pattern
            {
                var h = HasuraDupaNume(doc, T(p, "hasura")!);
                var tips = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))
                    .Cast<FilledRegionType>().ToList();
                // An existing filled-region type whose foreground pattern already matches is
                // reused rather than duplicated.
                var ft = tips.FirstOrDefault(x => x.ForegroundPatternId == h.Id);
                if (ft == null)
                {
                    // The default filled-region type is duplicated when there is one, otherwise
                    // the first such type in the document.
                    var baza = (doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.FilledRegionType)) as FilledRegionType)
                        ?? tips.First();
                    var nume = $"Archa - {h.Name}";
                    int k = 2;
                    while (tips.Any(x => x.Name == nume)) nume = $"Archa - {h.Name} ({k++})";
                    ft = (FilledRegionType)baza.Duplicate(nume);
                    ft.ForegroundPatternId = h.Id;
                    o.Atentie = $"Am făcut tipul de regiune „{nume}” cu hașura „{h.Name}”.";
                }
                // The new or reused type becomes the default for new filled regions.
                doc.SetDefaultElementTypeId(ElementTypeGroup.FilledRegionType, ft.Id);
                o.Guid = ft.UniqueId;
                break;
            }
            case "strat": // layer
            case "vizibilitate": // visibility — categoria ascunsă sau arătată în vederea activă
            {
                var vedere = doc.ActiveView;
                // The category name is read from nume for strat and from categorie for
                // vizibilitate. The hidden state applies to the active view only.
                var categorie = CategorieDupaNume(doc, T(p, o.Tip == "strat" ? "nume" : "categorie")!);
                vedere.SetCategoryHidden(categorie.Id, JsonCititor.Bool(p, "ascuns")!.Value);
                break;
            }
            case "sablon_vedere": // view template
            case "combinatie_straturi": // layer combination
            {
                var vedere = doc.ActiveView;
                var nume = T(p, "nume");
                // FaraSablon decides whether the name means removing the template, in which case
                // InvalidElementId detaches the active view from any template.
                vedere.ViewTemplateId = FaraSablon(nume)
                    ? ElementId.InvalidElementId
                    : SablonDupaNume(doc, vedere, nume!).Id;
                break;
            }
            default:
                // The predicates are checked in order and the first match wins, so their order
                // matters if two of them accept the same type.
                if (EDoc(o.Tip)) { AplicaDoc(doc, etaje, o); }
                else if (ECota(o.Tip)) { AplicaCota(doc, etaje, o); }
                else if (EModel(o.Tip)) { AplicaModel(doc, etaje, o); }
                else if (EModel2(o.Tip)) { AplicaModel2(doc, etaje, o); }
                else if (ESetare(o.Tip)) { AplicaSetare(doc, etaje, o); }
                else if (EAxe(o.Tip)) { AplicaAxe(doc, etaje, o); }
                break;
        }
    }
}
