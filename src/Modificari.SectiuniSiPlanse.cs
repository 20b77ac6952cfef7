using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveTro.Revit;

internal static partial class Modificari
{
	static void AplicaDoc(Document doc, List<Comenzi.Etaj> etaje, Op o)
	{
		var p = o.P;
		switch (o.Tip)
		{
			case "cartus": AplicaCartus(doc, o); break;

			case "sectiune":
			{
				var (a, b) = Linie(p);
				var dreapta = (T(p, "priveste") ?? "stanga").ToLowerInvariant() == "dreapta";
				var vv = Sectiune(doc, etaje, a, b, dreapta, Ft(D(p, "adancime") ?? 20));
				vv.Name = NumeLiber(doc, T(p, "nume") ?? "Secțiunea " + (T(p, "id") ?? "A-A"));
				o.Guid = vv.UniqueId;
				break;
			}

			case "fatada":
			{
				var (a, b) = Linie(p);
				var n = (b - a).Normalize();
				var perp = new XYZ(-n.Y, n.X, 0);
				// perp is the left normal of a→b; any value other than "dreapta" looks left.
				var priv = (T(p, "priveste") ?? "stanga").ToLowerInvariant() == "dreapta" ? -perp : perp;
				var vv = Fatada(doc, etaje, (a + b) / 2, priv, Ft(D(p, "adancime") ?? 30));
				vv.Name = NumeLiber(doc, T(p, "nume") ?? "Fațada " + T(p, "id"));
				o.Guid = vv.UniqueId;
				break;
			}

			case "fatade": // cele 4 fațade, în jurul conturului pereților
			{
				var b = Cutie(doc, BuiltInCategory.OST_Walls);
				var dep = Ft(D(p, "departare") ?? 3);
				var cx = (b.Min.X + b.Max.X) / 2;
				var cy = (b.Min.Y + b.Max.Y) / 2;
				var lx = b.Max.X - b.Min.X; var ly = b.Max.Y - b.Min.Y;
				foreach (var (nume, punct, priv, adanc) in new[]
				{
					("Fațada Sud",   new XYZ(cx, b.Min.Y - dep, 0), XYZ.BasisY,  ly + 2 * dep),
					("Fațada Nord",  new XYZ(cx, b.Max.Y + dep, 0), -XYZ.BasisY, ly + 2 * dep),
					("Fațada Vest",  new XYZ(b.Min.X - dep, cy, 0), XYZ.BasisX,  lx + 2 * dep),
					("Fațada Est",   new XYZ(b.Max.X + dep, cy, 0), -XYZ.BasisX, lx + 2 * dep),
				})
				{
					var vv = Fatada(doc, etaje, punct, priv, adanc);
					vv.Name = NumeLiber(doc, nume);
					// Only the first facade, the south one, sets the returned id.
					o.Guid ??= vv.UniqueId;
				}
				break;
			}

			case "vedere_noua":
			{
				var baza = Vedere(doc, etaje, p["vedere"], true, out _) as ViewPlan
					?? throw new InvalidOperationException("`vedere_noua` se face doar din planul unui nivel");
				// Same view type and level as the source plan.
				var nou = ViewPlan.Create(doc, baza.GetTypeId(), baza.GenLevel.Id);
				nou.Name = NumeLiber(doc, T(p, "nume"));
				var scara = JsonCititor.Intreg(p, "scara") ?? 100;
				// o vedere fără șablon își ia scara, cu șablonul nu se mai poate
				try { nou.Scale = scara; }
				catch { o.Atentie = "Scara vederii e ținută de șablonul ei de vedere (View Template)."; }
				if (JsonCititor.Bool(p, "arata_acoperisurile") == true)
					try
					{
						// tăietura la 50 m (sus la 60 m), fundul pe nivelul de dedesubt,
						// adâncimea nelimitată — acoperișurile intră în intervalul vederii
						var r = nou.GetViewRange();
						r.SetOffset(PlanViewPlane.TopClipPlane, Ft(60));
						r.SetOffset(PlanViewPlane.CutPlane, Ft(50));
						// The bottom is taken on the level below, at offset 0.
						r.SetLevelId(PlanViewPlane.BottomClipPlane, PlanViewRange.LevelBelow);
						r.SetOffset(PlanViewPlane.BottomClipPlane, 0);
						r.SetLevelId(PlanViewPlane.ViewDepthPlane, PlanViewRange.Unlimited);
						nou.SetViewRange(r);
					}
					catch (Exception ex) { o.Atentie = (o.Atentie + " Intervalul vederii n-a putut fi pus pentru acoperișuri: " + ex.Message).Trim(); }
				o.Guid = nou.UniqueId;
				break;
			}

			case "plansa":
			{
				var master = Cartus(doc, T(p, "master"));
				var pl = ViewSheet.Create(doc, master?.Id ?? ElementId.InvalidElementId);
				pl.Name = T(p, "nume");
				// Without `numar`, Revit's own sheet number stays.
				if (T(p, "numar") is string nr) pl.SheetNumber = nr;
				o.Guid = pl.UniqueId;
				// Regenerate before the title block fields of the new sheet are written.
				doc.Regenerate();
				ScrieInCartus(doc, pl, "titlu", pl.Name);
				ScrieInCartus(doc, pl, "nr_plansa", pl.SheetNumber);
				ScrieInCartus(doc, pl, "data", DateTime.Now.ToString("dd.MM.yyyy"));
				break;
			}

			case "desen":
			{
				var pl = Plansa(doc, T(p, "plansa")) ?? throw new InvalidOperationException("planșa „" + T(p, "plansa") + "” nu există");
				var baza = Vedere(doc, etaje, p["vedere"], true, out _);
				var atent = new List<string>();
				// A view can be placed on one sheet only.
				if (!Viewport.CanAddViewToSheet(doc, pl.Id, baza.Id))
				{
					// o vedere stă pe o singură planșă: altfel se pune o copie a ei
					// (dependentă, dacă se poate), cu scara și decuparea ei
					var dup = baza.Duplicate(baza.CanViewBeDuplicated(ViewDuplicateOption.AsDependent)
						? ViewDuplicateOption.AsDependent : ViewDuplicateOption.Duplicate);
					var copie = (View)doc.GetElement(dup);
					copie.Name = NumeLiber(doc, baza.Name + " - " + pl.SheetNumber);
					atent.Add("„" + baza.Name + "” era deja pe o planșă: am pus o copie, „" + copie.Name + "”");
					baza = copie;
				}
				if (JsonCititor.Intreg(p, "scara") is int s && s > 0 && baza.Scale != s)
					try { baza.Scale = s; } catch { atent.Add("scara e ținută de șablonul vederii: a rămas 1:" + baza.Scale); }

				Decupeaza(doc, baza, p, atent);

				// Taken before the viewport is created, so the scale goes into the title block
				// only for the first drawing.
				var prima = pl.GetAllViewports().Count == 0;
				var vp = Viewport.Create(doc, pl.Id, baza.Id, Pozitie(doc, pl, p));
				if (prima) ScrieInCartus(doc, pl, "scara", "1:" + baza.Scale);
				o.Guid = vp.UniqueId;
				// un desen mai mare decât planșa iese decupat la tipărire — spune-o
				try
				{
					doc.Regenerate();
					var cad = vp.GetBoxOutline(); var fc = pl.Outline;
					// The viewport box is compared with the sheet outline on each axis separately.
					if (cad.MaximumPoint.X - cad.MinimumPoint.X > fc.Max.U - fc.Min.U
						|| cad.MaximumPoint.Y - cad.MinimumPoint.Y > fc.Max.V - fc.Min.V)
						atent.Add("desenul la 1:" + baza.Scale + " e mai mare decât planșa: alege o scară mai mică sau un format mai mare");
				}
				catch { /* verificarea e doar informativă */ }

				if (atent.Count > 0) o.Atentie = string.Join("; ", atent);
				break;
			}
		}
	}

	// cota de jos: 2 m sub cel mai jos etaj; cea de sus: 12 m peste cel mai înalt
	static double CotaJos(List<Comenzi.Etaj> etaje)
		=> Ft((etaje.Count > 0 ? etaje.Min(e => e.Cota) : 0) - 2);

	static double CotaSus(List<Comenzi.Etaj> etaje)
		=> Ft((etaje.Count > 0 ? etaje.Max(e => e.Cota) : 0) + 12);

	// cutia tuturor elementelor categoriei (fără tipuri), în coordonatele modelului; null dacă nu e niciunul
	static BoundingBoxXYZ? Cutie(Document doc, BuiltInCategory cat)
	{
		BoundingBoxXYZ? b = null;
		foreach (var e in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType())
		{
			var c = e.get_BoundingBox(null);
			if (c == null) continue;
			b ??= new BoundingBoxXYZ { Min = c.Min, Max = c.Max };
			b.Min = new XYZ(Math.Min(b.Min.X, c.Min.X), Math.Min(b.Min.Y, c.Min.Y), Math.Min(b.Min.Z, c.Min.Z));
			b.Max = new XYZ(Math.Max(b.Max.X, c.Max.X), Math.Max(b.Max.Y, c.Max.Y), Math.Max(b.Max.Z, c.Max.Z));
		}
		return b;
	}

	// SECȚIUNE: un ViewSection cu cutia de tăiere pusă pe linie
	static ViewSection Sectiune(Document doc, List<Comenzi.Etaj> etaje, XYZ a, XYZ b, bool dreapta, double adancime)
	{
		// secțiunea se privește spre STÂNGA liniei din plan; „dreapta” o întoarce
		var stanga = (b - a).Normalize();
		if (dreapta) stanga = -stanga;
		var t = Transform.Identity;
		t.Origin = (a + b) / 2;
		t.BasisX = stanga;                       // X-ul e de-a lungul liniei
		t.BasisY = XYZ.BasisZ;                   // Y-ul vederii e verticala modelului
		// For a line along +X this is (0,-1,0); the section looks along -Z of its box, i.e. toward
		// +Y, the left side of the line.
		t.BasisZ = stanga.CrossProduct(XYZ.BasisZ); // Z-ul e perpendicular pe linie

		var cutie = new BoundingBoxXYZ
		{
			Transform = t,
			// lățimea = lungimea liniei, înălțimea între cota de jos și cea de sus,
			// adâncimea în spatele liniei
			Min = new XYZ(-a.DistanceTo(b) / 2, CotaJos(etaje), -adancime),
			Max = new XYZ(a.DistanceTo(b) / 2, CotaSus(etaje), 0),
		};
		return ViewSection.CreateSection(doc,
			TipVedere(doc, ViewFamily.Section).Id, cutie);
	}

	// FAȚADĂ: marker de fațadă + vederea creată pe el
	static View Fatada(Document doc, List<Comenzi.Etaj> etaje, XYZ punct, XYZ priv, double adancime)
	{
		var plan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
			.FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
			?? throw new InvalidOperationException("fațada cere un plan de nivel în proiect");

		var marker = ElevationMarker.CreateElevationMarker(doc,
			TipVedere(doc, ViewFamily.Elevation).Id, punct, 100);
		var sv = marker.CreateElevation(doc, plan.Id, 0);
		// Regenerate before reading the new view's direction below.
		doc.Regenerate();

		// rotim markerul până vederea privește spre PRIV
		var v = -sv.ViewDirection;
		// Signed angle from v to priv: atan2 of their cross product (z) and their dot product. For
		// v = (1,0) and priv = (0,1) it gives +π/2, a 90° counter-clockwise turn about the
		// vertical through punct.
		var ang = Math.Atan2(v.X * priv.Y - v.Y * priv.X, v.X * priv.X + v.Y * priv.Y);
		if (Math.Abs(ang) > 1e-6)
			ElementTransformUtils.RotateElement(doc, marker.Id, Line.CreateBound(punct, punct + XYZ.BasisZ), ang);

		// The far-clip parameter may be missing or read-only; failures are ignored.
		try { sv.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)?.Set(adancime); } catch { }
		return sv;
	}

	// unde stă desenul pe planșă: poziția cerută sau, dacă lipsește,
	// centrul planșei, ridicat deasupra cartușului
	static XYZ Pozitie(Document doc, ViewSheet s, Dictionary<string, object> p)
	{
		var f = s.Outline;
		// `pozitie: [[x, y]]` — în mm, de la colțul din stânga-jos al planșei
		if (p.TryGetValue("pozitie", out var po) && po is List<object> ps && ps.Count > 0
			&& ps[0] is List<object> pv && pv.Count >= 2 && pv[0] is double x && pv[1] is double y)
			return new XYZ(f.Min.U + Mm(x), f.Min.V + Mm(y), 0);

		// cu un cartuș DALTELOR pe planșă, centrul urcă cu jumătate din banda lui de 87 mm
		var jos = new FilteredElementCollector(doc, s.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
			.OfType<FamilyInstance>().Any(t => t.Symbol != null
				&& t.Symbol.FamilyName.StartsWith("DALTELOR", StringComparison.OrdinalIgnoreCase)) ? Ft(0.087) : 0;
		// Adding jos inside the average raises the centre by half of it, 43.5 mm.
		return new XYZ((f.Min.U + f.Max.U) / 2, (f.Min.V + jos + f.Max.V) / 2, 0);
	}

	// `decupare: [[x1, y1], [x2, y2]]` — colțurile, în metri, ale zonei din plan care intră în desen;
	// fără cheie vederea rămâne cum e. Ce nu merge se spune în `atent`, nu oprește desenul.
	static void Decupeaza(Document doc, View v, Dictionary<string, object> p, List<string> atent)
	{
		if (!p.TryGetValue("decupare", out var dc) || dc == null) return;
		if (dc is not List<object> colturi || colturi.Count != 2)
		{
			atent.Add("`decupare` = [[x1, y1], [x2, y2]] în metri: vederea a rămas cum era");
			return;
		}
		if (v is not ViewPlan)
		{
			atent.Add("decuparea după puncte din plan merge doar pe planuri: „" + v.Name + "” a rămas cum era");
			return;
		}
		try
		{
			XYZ a = Punct(colturi[0]), b = Punct(colturi[1]);
			// colțurile trec în coordonatele cutiei vederii; adâncimea ei (Z) rămâne cum e
			var cutie = v.CropBox;
			var inv = cutie.Transform.Inverse;
			XYZ la = inv.OfPoint(a), lb = inv.OfPoint(b);
			cutie.Min = new XYZ(Math.Min(la.X, lb.X), Math.Min(la.Y, lb.Y), cutie.Min.Z);
			cutie.Max = new XYZ(Math.Max(la.X, lb.X), Math.Max(la.Y, lb.Y), cutie.Max.Z);
			v.CropBoxActive = true;
			v.CropBox = cutie;
		}
		catch (Exception ex) { atent.Add("decuparea vederii n-a mers: " + ex.Message); }
	}

	/// <summary>Tipurile care sunt elemente de model.</summary>
	static bool EModel(string tip) => Array.IndexOf(TipuriModel, tip) >= 0;

	/// <summary>Scările: dreaptă, după formă și spirală.</summary>
	static bool EScara(string tip) => tip == "scara" || tip == "scara_forma" || tip == "scara_spirala";

	/// <summary>`setare` → „etaje” devine comandă de nivel; o ușă sau o fereastră
	/// dată doar prin `punct` primește peretele drept de sub el și poziția pe el.</summary>
	static void Traduce(Document doc, List<Comenzi.Etaj> etaje, Dictionary<string, object> p, ref string tip)
	{
		// Floor settings are translated and returned before the door and window handling.
		if (tip == "setare" && string.Equals(T(p, "sectiune"), "etaje", StringComparison.OrdinalIgnoreCase))
		{
			var act = (T(p, "actiune") ?? "").ToLowerInvariant();
			if (act == "nou") { tip = "etaj_nou"; p["tip"] = tip; }
			else if (act == "modifica") { tip = "etaj"; p["tip"] = tip; }
			else throw new ArgumentException("în Revit, `setare` → „etaje” știe doar „nou” și „modifica” (ștergerea unui nivel o faci în Revit)");
			return;
		}
		if (tip == "usa" || tip == "fereastra")
		{
			// An explicit `perete` is kept; the wall is searched only when just `punct` is given.
			if (!p.ContainsKey("perete") && p.ContainsKey("punct"))
			{
				var niv = Etaj(doc, etaje, p);
				var punct = Punct(p["punct"], niv.Elevation);
				Wall perete = null;
				var distMin = double.MaxValue;
				var pozitie = 0.0;
				foreach (var w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
					.Where(x => x.LevelId == niv.Id))
				{
					// Only walls with a straight location line are considered.
					if (w.Location is not LocationCurve lc || lc.Curve is not Line ln) continue;
					var start = ln.GetEndPoint(0);
					var dir = (ln.GetEndPoint(1) - start).Normalize();
					var lungime = (punct - start).DotProduct(dir);
					// Points whose projection falls beyond either end of the wall line are
					// skipped.
					if (lungime < 0 || lungime > ln.Length) continue;
					var dist = Math.Abs((punct - start).DotProduct(new XYZ(-dir.Y, dir.X, 0)));
					// The point must lie within half the wall width plus 5 cm; the closest such
					// wall wins.
					if (dist <= w.Width / 2 + Ft(0.05) && dist < distMin)
					{
						distMin = dist;
						perete = w;
						pozitie = lungime;
					}
				}
				if (perete == null)
					throw new ArgumentException("niciun perete drept prin punctul ("
						+ Nr(Comenzi.M(punct.X)) + "; " + Nr(Comenzi.M(punct.Y))
						+ ") pe nivelul „" + niv.Name + "”");
				p["perete"] = perete.UniqueId;
				p["pozitie"] = Comenzi.M(pozitie);
			}
		}
	}

	/// <summary>Punctele [x, y] de la `cheie` (cel puțin 2), la cota z.</summary>
	static List<XYZ> PunctePlan(Dictionary<string, object> p, string cheie, double z)
	{
		if (!p.TryGetValue(cheie, out var v) || v is not List<object> lista || lista.Count < 2)
			throw new ArgumentException("`" + cheie + "` = cel puțin 2 puncte [x, y]");
		return lista.Select(x => Punct(x, z)).ToList();
	}

	/// <summary>Aria cu SEMN (formula pantofarului) — plus = trigonometric.</summary>
	static double ArieSemn(List<XYZ> pts)
	{
		double a = 0;
		for (int i = 0; i < pts.Count; i++)
		{
			var p = pts[i]; var q = pts[(i + 1) % pts.Count];
			// Shoelace term. The square (0,0),(1,0),(1,1),(0,1) sums to 2, giving area +1
			// counter-clockwise.
			a += p.X * q.Y - q.X * p.Y;
		}
		return a / 2;
	}

	/// <summary>Decalează un contur, închis sau deschis, cu d: pozitiv = spre stânga
	/// fiecărei laturi (spre interior pe un contur trigonometric).</summary>
	static List<XYZ> Decaleaza(List<XYZ> pts, bool inchis, double d)
	{
		// A zero offset returns a copy, never the same list.
		if (Math.Abs(d) < 1e-9) return pts.ToList();
		var n = pts.Count;
		// A closed contour of n points has n edges; an open one has n-1.
		var laturi = inchis ? n : n - 1;

		// fiecare latură deplasată cu d spre stânga ei
		var off = new List<(XYZ Pt, XYZ Dir)>();
		for (int i = 0; i < laturi; i++)
		{
			var a = pts[i]; var b = pts[(i + 1) % n];
			var dir = (b - a).Normalize();
			var spre = new XYZ(-dir.Y, dir.X, 0);
			off.Add((a + spre * d, dir));
		}

		var outPts = new List<XYZ>();
		for (int i = 0; i < n; i++)
		{
			// An open contour's ends have only one edge each, so they are offset perpendicular to
			// that edge, not joined.
			if (!inchis && i == 0) outPts.Add(off[0].Pt); // capătul de început al unui contur deschis
			else if (!inchis && i == n - 1)
				// capătul de final: deplasat perpendicular pe ultima latură
				outPts.Add(pts[n - 1] + new XYZ(-off[laturi - 1].Dir.Y, off[laturi - 1].Dir.X, 0) * d);
			else outPts.Add(Intersectie(off[(i - 1 + laturi) % laturi], off[i % laturi]));
		}
		return outPts;
	}

	// grosimi: tipurile DEJA DISPONIBILE în doc; mai întâi EXACT aceeași grosime —
	// un tip NOU doar dacă nu există deloc, numit după grosime ca să rămână refolosibil
	static WallType TipPereteExact(Document doc, double g, out string atentie)
	{
		atentie = null;
		// doar tipurile de bază (Basic Wall)
		var tipuri = new FilteredElementCollector(doc).OfClass(typeof(WallType))
			.Cast<WallType>().Where(t => t.Kind == WallKind.Basic).ToList();

		// Widths are compared in metres, within Toleranta.
		var gasit = tipuri.FirstOrDefault(t => Math.Abs(Comenzi.M(t.Width) - g) < Toleranta);
		if (gasit != null) return gasit;

		var nume = "Daltelor perete " + Nr(g * 100) + " cm";
		// A type already named for this thickness is reused even if its width no longer matches.
		var refolosit = tipuri.FirstOrDefault(t => t.Name == nume);
		if (refolosit != null) return refolosit;

		// tip nou: copia tipului implicit de perete, cu grosimea adusă la g
		var baza = (doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.WallType)) as WallType)
			?? tipuri.First();
		var nou = (WallType)baza.Duplicate(nume);
		var cs = nou.GetCompoundStructure();
		var h = Ft(g);
		if (cs.LayerCount == 1) cs.SetLayerWidth(0, h);
		else
		{
			// diferența de grosime se pune pe cel mai gros strat; dacă acesta ar
			// rămâne prea subțire, structura devine un singur strat portant
			var idx = Enumerable.Range(0, cs.LayerCount).OrderByDescending(i => cs.GetLayerWidth(i)).First();
			// The thickest layer absorbs the difference. Layers 0.20 + 0.05 with target 0.30 make
			// the thick one 0.25.
			var grosime = cs.GetLayerWidth(idx) + (h - cs.GetWidth());
			// At 1 cm or less the layer is dropped and a single structural layer of width h is
			// used.
			if (grosime > Ft(0.01)) cs.SetLayerWidth(idx, grosime);
			else cs = CompoundStructure.CreateSingleLayerCompoundStructure(
				MaterialFunctionAssignment.Structure, h, cs.GetMaterialId(idx));
		}
		nou.SetCompoundStructure(cs);
		atentie = "Tip nou de perete „" + nume + "”, copiat din „" + baza.Name + "”.";
		return nou;
	}
}
