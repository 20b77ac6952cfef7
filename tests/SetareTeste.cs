/*
 * Tests the `setare` operation of `modifica` from start to finish. Each test opens a fresh project
 * through G and sends one or more setare operations as JSON written with apostrophes. It then
 * reads the Revit document directly to check the effect: levels, units, project info, site
 * location, materials, compound types, patterns, visibility, phases, parameters, families,
 * templates, filters and styles. J, Lot and S build the JSON text, and El and Numit turn result
 * nodes or names back into elements. Inside one batch, later operations may name things that
 * earlier ones created, so their order matters. The final theory sends single bad operations
 * through G.Eroare and only checks a fragment of the returned text.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;

namespace BriveTro.Revit.Teste;

/// <summary>`modifica` cu `tip: "setare"`: fiecare secțiune propusă, acceptată în chat și văzută în proiect.</summary>
public class SetareTeste
{
    /// <summary>
    /// One static G serves every test, but each test first calls G.ProiectNou() and works only on
    /// the document that call returns.
    /// </summary>
    static readonly Gazda G = Gazda.Una;

    /// <summary>
    /// Swaps every apostrophe for a double quote, so JSON can sit inside C# literals without
    /// escaping. For example, {'a':1} becomes {"a":1}. As a result, no value passed through here
    /// can contain a literal apostrophe, because it would also turn into a quote.
    /// </summary>
    static string J(string s) => s.Replace('\'', '"');
    /// <summary>
    /// Joins the operations with commas inside an operatii array, then runs J on the whole text.
    /// For example, two operations give {"operatii":[op1,op2]}. Because J runs after the join, each
    /// operation may still be written with apostrophes.
    /// </summary>
    static string Lot(string[] ops) => J("{'operatii':[" + string.Join(",", ops) + "]}");

    /// <summary>O operație de setare (JSON cu apostrofuri): secțiunea, acțiunea și restul cheilor.</summary>
    static string S(string sectiune, string actiune, string rest = "") =>
        $"{{'tip':'setare','sectiune':'{sectiune}','actiune':'{actiune}'{(rest.Length > 0 ? "," + rest : "")}}}";

    /// <summary>
    /// Reads the guid string from a result node and passes it to GetElement, which resolves
    /// UniqueId strings. The cast throws if the element belongs to another class. Because of the
    /// null-forgiving operators, a missing node or key surfaces as a NullReferenceException rather
    /// than a clean assertion failure.
    /// </summary>
    static T El<T>(Document doc, JsonNode? s) where T : Element => (T)doc.GetElement(s!["guid"]!.GetValue<string>());
    /// <summary>
    /// Single makes the test fail when no element, or more than one, of type T has this name. The
    /// string comparison is exact and case-sensitive.
    /// </summary>
    static T Numit<T>(Document doc, string nume) where T : Element => Model.Toate<T>(doc).Single(e => e.Name == nume);

    [Fact]
    public void EtajeleTrecInComenziDeNivel()
    {
        var doc = G.ProiectNou();
        // Result entry 0 is the node of the first and only operation; El turns it into the Level
        // that was created.
        var n = El<Level>(doc, G.Aplica(S("etaje", "nou", "'nume':'Etaj 1','inaltime':2.8"))[0]);
        Assert.Equal("Etaj 1", n.Name);
        // Elevation is in Revit internal units; multiplied by Model.Ft it must give back the 2.8
        // sent as inaltime, to six decimals.
        Assert.Equal(2.8, n.Elevation * Model.Ft, 6);
    }

    [Fact]
    public void UnitatileLungimiiSiAriei()
    {
        var doc = G.ProiectNou();
        // The decimal counts are expected to become accuracies of 10 to the minus n. So zecimale 1
        // gives 0.1 for length, and zecimale_arie 3 gives 0.001 for area.
        G.Aplica(S("unitati", "modifica", "'lucru':{'lungime':'cm','zecimale':1,'arie':'m2','zecimale_arie':3}"));
        var u = doc.GetUnits();
        Assert.Equal(UnitTypeId.Centimeters, u.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId());
        Assert.Equal(0.1, u.GetFormatOptions(SpecTypeId.Length).Accuracy, 9);
        Assert.Equal(0.001, u.GetFormatOptions(SpecTypeId.Area).Accuracy, 9);
    }

    [Fact]
    public void InformatiileProiectuluiSiUnCampNou()
    {
        var doc = G.ProiectNou();
        // The keys under valori are existing fields of ProjectInformation. The entry in
        // campuri_noi adds a field that did not exist, which is then read back by its label
        // through LookupParameter on the same element.
        var s = G.Aplica(S("info_proiect", "modifica",
            "'valori':{'Project Name':'Casa Pop','Client Name':'Ion Pop'},'campuri_noi':[{'eticheta':'Cod cadastral','valoare':'50123'}]"));
        var pi = doc.ProjectInformation;
        // The result guid must be the UniqueId of the single ProjectInformation element, so the
        // operation reports that element rather than a new one.
        Assert.Equal(pi.UniqueId, s[0]!["guid"]!.GetValue<string>());
        Assert.Equal(("Casa Pop", "Ion Pop"), (pi.Name, pi.ClientName));
        Assert.Equal("50123", pi.LookupParameter("Cod cadastral").AsString());
    }

    [Fact]
    public void LocatiaSiNordul()
    {
        var doc = G.ProiectNou();
        // The request uses degrees, minutes and metres. The asserts below expect the time zone as
        // 120 / 60 = 2 hours. Altitude and north angle are expected on the active project
        // location, not on SiteLocation.
        G.Aplica(S("locatie", "modifica", "'latitudine':45.5,'longitudine':-26,'fus_orar_minute':120,'oras':'Brașov','altitudine_m':600,'nord_grade':30"));
        var sl = doc.SiteLocation;
        // SiteLocation keeps angles in radians, so multiplying by 180/π brings back degrees; 45.5°
        // is stored as about 0.7941 rad.
        Assert.Equal(45.5, sl.Latitude * 180 / Math.PI, 9);
        Assert.Equal(-26, sl.Longitude * 180 / Math.PI, 9);
        Assert.Equal((2.0, "Brașov"), (sl.TimeZone, sl.PlaceName));
        // Elevation and Angle are read from the project position at the origin, which is where
        // altitudine_m and nord_grade are expected to land.
        var poz = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        Assert.Equal(600, poz.Elevation * Model.Ft, 6);
        Assert.Equal(30, poz.Angle * 180 / Math.PI, 9);
    }

    [Fact]
    public void CalcululCamerelor()
    {
        var doc = G.ProiectNou();
        // The value miez is expected to select CoreBoundary, and calcul_volume true to switch on
        // ComputeVolumes; only the Room boundary is checked.
        G.Aplica(S("calcul_zone", "modifica", "'contur_camere':'miez','calcul_volume':true"));
        var a = AreaVolumeSettings.GetAreaVolumeSettings(doc);
        Assert.True(a.ComputeVolumes);
        Assert.Equal(SpatialElementBoundaryLocation.CoreBoundary, a.GetSpatialElementBoundaryLocation(SpatialElementType.Room));
    }

    [Fact]
    public void UneltelePornescCuTipulCerut()
    {
        var doc = G.ProiectNou();
        // The batch order is required. Operation 0 sets the wall tool by thickness alone.
        // Operation 1 creates the roof compound type. Operation 2 names that roof type, so it only
        // resolves because operation 1 ran earlier in the same batch.
        var s = G.Aplica(S("implicite", "modifica", "'unealta':'perete','grosime':0.3"),
            S("compozite", "creeaza", "'nume':'Acoperis verde','invelitoare':true,'straturi':[{'grosime':0.25}]"),
            S("implicite", "modifica", "'unealta':'acoperis','nume_tip':'Acoperis verde'"));
        // For implicite with only grosime, result entry 0 is expected to be a WallType that is 0.3
        // wide after scaling by Model.Ft.
        var w = El<WallType>(doc, s[0]);
        Assert.Equal(0.3, w.Width * Model.Ft, 6);
        // GetDefaultElementTypeId shows that the wall type was also made the default for new
        // walls, not just created.
        Assert.Equal(w.Id, doc.GetDefaultElementTypeId(ElementTypeGroup.WallType));
        Assert.Equal(Numit<RoofType>(doc, "Acoperis verde").Id, doc.GetDefaultElementTypeId(ElementTypeGroup.RoofType));
    }

    [Fact]
    public void MaterialeNoiSchimbateSiSterse()
    {
        var doc = G.ProiectNou();
        // Operation 0 makes Beton C25 starting from Concrete (din). Operation 1 renames Default
        // Roof to Tigla. Operation 2 deletes Glass. The results keep that order, so s[1] is the
        // renamed material.
        var s = G.Aplica(S("materiale", "creeaza", "'nume':'Beton C25','din':'Concrete','culoare':'#808080','transparenta_procent':20,'conductivitate_W_mK':1.7,'hasura':'Sand','descriere':'fundatii'"),
            S("materiale", "modifica", "'nume':'Default Roof','nume_nou':'Tigla'"), S("materiale", "sterge", "'nume':'Glass'"));
        var m = El<Material>(doc, s[0]);
        // Hex 80 is 128, so #808080 must give a red channel of 128; transparenta_procent 20 is
        // stored unchanged as Transparency.
        Assert.Equal(("Beton C25", 128, 20), (m.Name, (int)m.Color.Red, m.Transparency));
        Assert.Equal("fundatii", m.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString());
        // The hasura name is resolved by exact name to a FillPatternElement, which must become the
        // surface foreground pattern.
        Assert.Equal(Numit<FillPatternElement>(doc, "Sand").Id, m.SurfaceForegroundPatternId);
        // Conductivity lives on a thermal asset inside the PropertySetElement that ThermalAssetId
        // points to, stored in internal units. It is converted back to W/(m·K) to compare with the
        // 1.7 requested.
        var termic = ((PropertySetElement)doc.GetElement(m.ThermalAssetId)).GetThermalAsset();
        Assert.Equal(1.7, UnitUtils.ConvertFromInternalUnits(termic.ThermalConductivity, UnitTypeId.WattsPerMeterKelvin), 6);
        Assert.Equal("Tigla", El<Material>(doc, s[1]).Name);
        // The delete is checked by name over all materials, so it passes only if no material
        // called Glass remains.
        Assert.DoesNotContain(Model.Toate<Material>(doc), x => x.Name == "Glass");
    }

    [Fact]
    public void TipCompusNouPentruPereti()
    {
        var doc = G.ProiectNou();
        // The layers are 0.02 + 0.3 + 0.08 = 0.4 thick in total. The first is marked finisaj, the
        // second has no flags, and the third gets functie termoizolatie.
        var w = El<WallType>(doc, G.Aplica(S("compozite", "creeaza",
            "'nume':'Zid 40','perete':true,'straturi':[{'material':'Default Wall','grosime':0.02,'finisaj':true},{'material':'Concrete','grosime':0.3},{'grosime':0.08,'functie':'termoizolatie'}]"))[0]);
        Assert.Equal("Zid 40", w.Name);
        var cs = w.GetCompoundStructure();
        Assert.Equal(0.4, cs.GetWidth() * Model.Ft, 6);
        // The assertion expects only the middle Concrete layer, index 1, inside the core; the
        // finish layer before it and the insulation after it lie outside.
        Assert.Equal((1, 1), (cs.GetFirstCoreLayerIndex(), cs.GetLastCoreLayerIndex()));
        Assert.Equal(MaterialFunctionAssignment.Insulation, cs.GetLayerFunction(2));
        // Deleting the type works here because no element uses it. The theory case that deletes
        // Generic - 200mm expects a refusal that counts 1 element.
        G.Aplica(S("compozite", "sterge", "'nume':'Zid 40'"));
        Assert.DoesNotContain(Model.Toate<WallType>(doc), t => t.Name == "Zid 40");
    }

    [Fact]
    public void TiparDeLinieNou()
    {
        var doc = G.ProiectNou();
        // Each liniute entry is expected to yield a dash and a space. Entry 6/2 gives Dash then
        // Space, and entry 0/2 gives Dot then Space, so there are four segments in all.
        var t = El<LinePatternElement>(doc, G.Aplica(S("linii", "creeaza", "'nume':'Ax 6-2','liniute':[{'linie_mm':6,'pauza_mm':2},{'linie_mm':0,'pauza_mm':2}]"))[0]);
        var seg = t.GetLinePattern().GetSegments();
        Assert.Equal(new[] { LinePatternSegmentType.Dash, LinePatternSegmentType.Space, LinePatternSegmentType.Dot, LinePatternSegmentType.Space },
            seg.Select(x => x.Type));
        // Segment lengths are internal; Model.Ft times 1000 must bring the first one back to the 6
        // given in linie_mm.
        Assert.Equal(6, seg[0].Length * Model.Ft * 1000, 6);
    }

    [Fact]
    public void HasuraCopiataDevineDeModel()
    {
        var doc = G.ProiectNou();
        // The copy starts from Diagonal up under a new name, and fel model is expected to set the
        // FillPattern target to Model.
        var h = El<FillPatternElement>(doc, G.Aplica(S("hasuri", "copiaza", "'nume':'Diagonala model','din':'Diagonal up','fel':'model'"))[0]);
        Assert.Equal(("Diagonala model", FillPatternTarget.Model), (h.Name, h.GetFillPattern().Target));
    }

    [Fact]
    public void StraturileAscundCategoriiInVedereaActiva()
    {
        var doc = G.ProiectNou();
        // The categories mix an exact name with a wildcard: Wall* has to match Walls, and only the
        // active view is expected to change.
        G.Aplica(S("straturi", "modifica", "'categorii':['Furniture','Wall*'],'ascuns':true"));
        var v = doc.ActiveView;
        Assert.True(v.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Furniture)));
        Assert.True(v.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Walls)));
        // Doors is a control case, showing that the wildcard and list hide only what they match.
        Assert.False(v.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Doors)));
    }

    [Fact]
    public void RenovareaDemoleazaPeretele()
    {
        var doc = G.ProiectNou();
        var w = Model.Perete(doc, 0, 0, 5, 0);
        // The wall is made before the batch so its UniqueId can go into guiduri. The same batch
        // then turns on the phase filter for the active view.
        G.Aplica(S("renovare", "modifica", $"'statut':'demolat','guiduri':['{w.UniqueId}']"), S("renovare", "activeaza_filtrul", "'filtru':'Show Demo + New'"));
        var faze = doc.Phases.Cast<Phase>().ToList();
        // doc.Phases is taken in document order. Demolat is expected to leave creation on the
        // first phase and set demolition to the last phase.
        Assert.Equal((faze[0].Id, faze[^1].Id), (w.CreatedPhaseId, w.DemolishedPhaseId));
        // The active phase filter is read through the VIEW_PHASE_FILTER parameter of the view and
        // compared with the filter found by exact name.
        Assert.Equal(Numit<PhaseFilter>(doc, "Show Demo + New").Id, doc.ActiveView.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).AsElementId());
    }

    [Fact]
    public void ParametruDeProiectPePereti()
    {
        var doc = G.ProiectNou();
        var w = Model.Perete(doc, 0, 0, 5, 0);
        // No tip_valoare is given, and the created parameter is expected to store a string. It is
        // expected on the wall instance but absent from the wall type.
        G.Aplica(S("proprietati", "creeaza", "'nume':'Rezistenta la foc','categorii':['Walls']"));
        var p = w.LookupParameter("Rezistenta la foc");
        Assert.Equal(StorageType.String, p.StorageType);
        Assert.Null(doc.GetElement(w.GetTypeId()).LookupParameter("Rezistenta la foc"));
        G.Aplica(S("proprietati", "sterge", "'nume':'Rezistenta la foc'"));
        // After sterge, the same wall instance no longer resolves the parameter, so the binding
        // was removed and not only emptied.
        Assert.Null(w.LookupParameter("Rezistenta la foc"));
    }

    [Fact]
    public void BibliotecaIncarcaFamiliileDinFolder()
    {
        var doc = G.ProiectNou();
        // A new temporary folder holds three .rfa files whose names are what the wildcard in the
        // request matches on.
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var n in new[] { "Scaun birou", "Scaun bar", "Masa" }) File.WriteAllText(Path.Combine(dir, n + ".rfa"), "familie");
        // Backslashes become forward slashes because a backslash inside a JSON string would start
        // an escape sequence and break the parse.
        var s = G.Aplica(S("biblioteci", "incarca", $"'folder':'{dir.Replace("\\", "/")}','nume':'Scaun*'"));
        // Family names are filtered to the folder's names and then sorted, so the check ignores
        // families already in the project and the order of loading. Scaun* must take both chairs
        // and leave out Masa.
        Assert.Equal(new[] { "Scaun bar", "Scaun birou" }, Model.Toate<Family>(doc).Select(f => f.Name).Where(n => n.StartsWith("Scaun") || n == "Masa").Order());
        // The atentie text of result 0 is expected to report the count of families loaded.
        Assert.Contains("Am încărcat 2 familii", s[0]!["atentie"]!.GetValue<string>());
    }

    [Fact]
    public void ImportulAduceMaterialeleCareLipsesc()
    {
        // A separate source project holds a material that the target lacks. It is saved as .rte
        // and closed, so the import can only read it from the file.
        var sursa = G.App.NewProjectDocument("");
        // The material is created inside InTranzactie because Revit refuses document changes
        // outside a transaction.
        Model.InTranzactie(sursa, () => Material.Create(sursa, "Caramida plina"));
        var cale = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Birou.rte");
        sursa.SaveAs(cale, new SaveAsOptions());
        // Passing false closes without saving again; SaveAs above has already written the file.
        sursa.Close(false);
        var doc = G.ProiectNou();
        var s = G.Aplica(S("import_atribute", "importa", $"'sursa':'{cale.Replace('\\', '/')}','tipuri':['materiale']"));
        // Assert.Single proves that the import added the material exactly once, with no duplicate.
        Assert.Single(Model.Toate<Material>(doc), m => m.Name == "Caramida plina");
        // The atentie text is expected to give a count for each imported kind, here one material.
        Assert.Contains("materiale: 1 aduse", s[0]!["atentie"]!.GetValue<string>());
    }

    [Fact]
    public void SablonulSeSalveazaCaRte()
    {
        var doc = G.ProiectNou();
        var dir = Directory.CreateTempSubdirectory().FullName;
        // After the template is saved, the file must exist under unde with the .rte extension
        // added to nume. The current document's PathName must also point to that file.
        G.Aplica(S("sablon", "salveaza", $"'nume':'Birou','unde':'{dir.Replace('\\', '/')}'"));
        Assert.True(File.Exists(Path.Combine(dir, "Birou.rte")));
        Assert.Equal(Path.Combine(dir, "Birou.rte"), doc.PathName);
    }

    [Fact]
    public void FiltrulDinSablonulDeVedereAscundePeretiiMarcati()
    {
        var doc = G.ProiectNou();
        var marcaje = new[] { "D1", "D2", "P1" };
        var pereti = marcaje.Select((m, i) => Model.Perete(doc, 0, i * 3, 5, i * 3)).ToList();
        // ToList forces the lazy Select to run, so every mark is set inside the transaction;
        // without it the Set calls would never run.
        Model.InTranzactie(doc, () => pereti.Select((w, i) => w.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set(marcaje[i])).ToList());
        // Collecting with the view id keeps only walls visible in the active view. The marks are
        // sorted so the comparisons do not depend on collector order.
        List<string> Vazuti() => new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(Wall))
            .Select(w => w.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString()).Order().ToList();

        // The filter takes categorii as a single string with the wildcard Wall?, plus a rule that
        // Mark begins with D. The template then hides that filter. The filter must exist before
        // the template names it, so its operation comes first.
        var s = G.Aplica(S("filtre", "creeaza", "'nume':'De demolat','categorii':'Wall?','reguli':[{'parametru':'Mark','conditie':'incepe_cu','valoare':'D'}]"),
            S("vederi_model", "creeaza", "'nume':'Plan curat','pentru':'FloorPlan','scara':50,'nivel_detaliu':'fine','filtre':[{'nume':'De demolat','vizibil':false}]"));
        var sablon = El<View>(doc, s[1]);
        Assert.Equal((true, 50, ViewDetailLevel.Fine), (sablon.IsTemplate, sablon.Scale, sablon.DetailLevel));
        // The template has been created but not applied to the active view, so all three walls are
        // still visible.
        Assert.Equal(new[] { "D1", "D2", "P1" }, Vazuti());

        // This batch narrows the rule to equal D1, changes the template's scale and then applies
        // the template. Because the edits come before aplica, the active view gets the updated
        // template.
        G.Aplica(S("filtre", "modifica", "'nume':'De demolat','reguli':[{'parametru':'Mark','conditie':'egal','valoare':'D1'}]"),
            S("vederi_model", "modifica", "'nume':'Plan curat','scara':100"), S("vederi_model", "aplica", "'sablon':'Plan curat'"));
        // The sablon object taken earlier reads the current state of the document, so its Scale
        // shows the later change to 100.
        Assert.Equal((sablon.Id, 100), (doc.ActiveView.ViewTemplateId, sablon.Scale));
        // With the rule now Mark equal to D1, only D1 is hidden; D2, which matched the old
        // begins-with rule, is visible again.
        Assert.Equal(new[] { "D2", "P1" }, Vazuti());

        G.Aplica(S("filtre", "sterge", "'nume':'De demolat'"));
        // Deleting the filter also removes its effect from the applied template, so all three
        // walls are visible once more.
        Assert.Equal(3, Vazuti().Count);
    }

    [Fact]
    public void StiluriDeObiectSiDeLinie()
    {
        var doc = G.ProiectNou();
        // A name with a slash creates a subcategory under Walls, while a bare name such as Doors
        // edits the category itself. The line-style colour is written without a leading #.
        G.Aplica(S("stiluri_obiecte", "creeaza", "'nume':'Walls/Contur gros','grosime_proiectie':5,'culoare':'#FF0000'"),
            S("stiluri_obiecte", "modifica", "'nume':'Doors','grosime_proiectie':3,'tipar':'Dash'"),
            S("stiluri_linie", "creeaza", "'nume':'Linie axe','grosime':2,'tipar':'Center','culoare':'0000FF'"));
        // Finds a subcategory of a built-in category by exact name; Single fails if it is missing
        // or duplicated.
        Category Sub(BuiltInCategory c, string nume) => Category.GetCategory(doc, c).SubCategories.Cast<Category>().Single(x => x.Name == nume);
        var contur = Sub(BuiltInCategory.OST_Walls, "Contur gros");
        // #FF0000 must give a red channel of 255, and grosime_proiectie 5 the projection line
        // weight.
        Assert.Equal((5, (byte)255), (contur.GetLineWeight(GraphicsStyleType.Projection), contur.LineColor.Red));
        var usi = Category.GetCategory(doc, BuiltInCategory.OST_Doors);
        Assert.Equal((3, Numit<LinePatternElement>(doc, "Dash").Id), (usi.GetLineWeight(GraphicsStyleType.Projection), usi.GetLinePatternId(GraphicsStyleType.Projection)));
        var axe = Sub(BuiltInCategory.OST_Lines, "Linie axe");
        // 0000FF without the # must still give a blue channel of 255, so the # prefix is optional
        // in the request.
        Assert.Equal((2, Numit<LinePatternElement>(doc, "Center").Id, (byte)255),
            (axe.GetLineWeight(GraphicsStyleType.Projection), axe.GetLinePatternId(GraphicsStyleType.Projection), axe.LineColor.Blue));
    }

    /// <summary>Ce refuză fiecare secțiune la propunere. În `rest`, DOSAR e un dosar care are deja „Birou.rte”,
    /// iar VEDERE e vederea activă (fără faze).</summary>
    [Theory]
    [InlineData("", "", "", "dă `sectiune`")]
    [InlineData("HideWorksharingDisplayMode", "modifica", "", "n-are echivalent în Revit")]
    [InlineData("zbor", "modifica", "", "secțiune necunoscută: „zbor”; în Revit se schimbă: etaje, filtre")]
    [InlineData("straturi", "creeaza", "", "știe în Revit: modifica (categoriile Revit sunt fixe")]
    [InlineData("etaje", "sterge", "", "știe doar „nou” și „modifica”")]
    [InlineData("unitati", "modifica", "'lucru':{'lungime':'yard'}", "`lungime`: metru, m")]
    [InlineData("unitati", "modifica", "'zecimale':9", "`zecimale_lungime` între 0 și 6")]
    [InlineData("unitati", "modifica", "", "dă `lucru`")]
    [InlineData("info_proiect", "modifica", "", "dă `valori`")]
    [InlineData("info_proiect", "modifica", "'valori':{'Culoare':'rosu'}", "n-are câmpul „Culoare” (adaugă-l cu `campuri_noi`)")]
    [InlineData("info_proiect", "modifica", "'campuri_noi':[{'valoare':'1'}]", "fiecare câmp nou are `eticheta`")]
    [InlineData("info_proiect", "modifica", "'campuri_noi':[{'eticheta':'Project Name'}]", "există deja: pune-l în `valori`")]
    [InlineData("locatie", "modifica", "'latitudine':91", "`latitudine` între -90 și 90")]
    [InlineData("locatie", "modifica", "'longitudine':-181", "`longitudine` între -180 și 180")]
    [InlineData("locatie", "modifica", "'fus_orar_minute':900", "`fus_orar_minute` între -840 și 840")]
    [InlineData("locatie", "modifica", "", "dă latitudine, longitudine")]
    [InlineData("calcul_zone", "modifica", "'contur_camere':'perete'", "`contur_camere`: finisaj, miez, ax, ax_miez")]
    [InlineData("calcul_zone", "modifica", "", "`calcul_volume` (true/false)")]
    [InlineData("implicite", "modifica", "'unealta':'scara','nume_tip':'x'", "`unealta` în Revit: perete, placa")]
    [InlineData("implicite", "modifica", "'unealta':'perete'", "dă `nume_tip` (numele exact, „Familie : Tip”) sau `grosime`")]
    [InlineData("implicite", "modifica", "'unealta':'text','grosime':0.2", "`grosime` merge doar la perete și placa")]
    [InlineData("implicite", "modifica", "'unealta':'text','nume_tip':'Arial'", "nu există tipul „Arial” pentru text")]
    [InlineData("materiale", "creeaza", "", "dă `nume`")]
    [InlineData("materiale", "creeaza", "'nume':'concrete'", "materialul „concrete” există deja")]
    [InlineData("materiale", "modifica", "'nume':'Lemn','culoare':'#000000'", "nu există materialul „Lemn”")]
    [InlineData("materiale", "modifica", "'nume':'Concrete'", "nimic de schimbat la „Concrete”")]
    [InlineData("materiale", "modifica", "'nume':'Concrete','nume_nou':'Glass'", "există deja un material „Glass”")]
    [InlineData("materiale", "creeaza", "'nume':'Lemn','culoare':'maro'", "culoarea „maro”: dă #RRGGBB")]
    [InlineData("materiale", "creeaza", "'nume':'Lemn','conductivitate_W_mK':0", "`conductivitate_W_mK` > 0")]
    [InlineData("materiale", "creeaza", "'nume':'Lemn','hasura':'Nisip'", "nu există hașura „Nisip”")]
    [InlineData("compozite", "creeaza", "'nume':'Zid'", "spune pentru ce e")]
    [InlineData("compozite", "creeaza", "'nume':'Generic - 200mm','perete':true", "există deja un tip „Generic - 200mm” la perete")]
    [InlineData("compozite", "creeaza", "'nume':'Zid','pentru':'perete'", "dă `straturi`")]
    [InlineData("compozite", "creeaza", "'nume':'Zid','perete':true,'straturi':[{'material':'Concrete'}]", "fiecare strat are `grosime` (m)")]
    [InlineData("compozite", "creeaza", "'nume':'Zid','perete':true,'straturi':[{'grosime':4}]", "grosimea unui strat între 0 și 3 m")]
    [InlineData("compozite", "creeaza", "'nume':'Zid','perete':true,'straturi':[{'grosime':0.2,'functie':'decor'}]", "`functie`: structura")]
    [InlineData("compozite", "creeaza", "'nume':'Zid','perete':true,'straturi':[{'grosime':0.2},'x']", "fiecare strat e un obiect")]
    [InlineData("compozite", "creeaza", "'nume':'Zid','perete':true,'straturi':[{'grosime':0.1,'miez':true},{'grosime':0.1},{'grosime':0.1,'miez':true}]", "unul lângă altul")]
    [InlineData("compozite", "creeaza", "'nume':'Zid','perete':true,'straturi':[{'grosime':0.002},{'grosime':0.002}]", "grosimea totală e prea mică")]
    [InlineData("compozite", "modifica", "'nume':'Zid','nume_nou':'Z'", "nu există tipul compus „Zid”")]
    [InlineData("compozite", "modifica", "'nume':'Generic - 200mm'", "dă `nume_nou` și/sau `straturi`")]
    [InlineData("compozite", "sterge", "'nume':'Generic - 200mm'", "e folosit de 1 elemente")]
    [InlineData("linii", "creeaza", "'nume':'dash'", "tiparul de linie „dash” există deja")]
    [InlineData("linii", "creeaza", "'nume':'Ax'", "linia plină e tiparul „Solid”")]
    [InlineData("linii", "creeaza", "'nume':'Ax','liniute':[{'linie_mm':3}]", "`pauza_mm` > 0")]
    [InlineData("linii", "modifica", "'nume':'Ax','nume_nou':'B'", "nu există tiparul de linie „Ax”")]
    [InlineData("linii", "modifica", "'nume':'Dash'", "dă `nume_nou` și/sau `liniute`")]
    [InlineData("hasuri", "copiaza", "'nume':'H','din':'Sand','fel':'3d'", "`fel`: model sau desen")]
    [InlineData("hasuri", "copiaza", "'nume':'H'", "dă `din`")]
    [InlineData("hasuri", "copiaza", "'nume':'sand','din':'Horizontal'", "hașura „sand” există deja")]
    [InlineData("hasuri", "modifica", "'nume':'Nisip','fel':'model'", "nu există hașura „Nisip”")]
    [InlineData("hasuri", "sterge", "'nume':'<Solid fill>'", "e umplerea plină a Revit-ului")]
    [InlineData("hasuri", "modifica", "'nume':'Sand'", "dă `nume_nou` și/sau `fel`")]
    [InlineData("straturi", "modifica", "'ascuns':true", "dă `nume` (categoria")]
    [InlineData("straturi", "modifica", "'nume':'Mobila*','ascuns':true", "nicio categorie nu se potrivește cu Mobila*")]
    [InlineData("straturi", "modifica", "'nume':'Walls'", "dă `ascuns`: true sau false")]
    [InlineData("renovare", "modifica", "'statut':'vechi','guiduri':['VEDERE']", "`statut`: existent, nou sau demolat")]
    [InlineData("renovare", "modifica", "'statut':'nou','guiduri':['VEDERE']", "niciunul dintre elemente nu are faze")]
    [InlineData("renovare", "activeaza_filtrul", "", "dă `filtru`")]
    [InlineData("renovare", "activeaza_filtrul", "'filtru':'Doar noi'", "nu există filtrul de fază „Doar noi”")]
    [InlineData("proprietati", "creeaza", "'nume':'Cost','tip_valoare':'bani'", "`tip_valoare`: text, lungime")]
    [InlineData("proprietati", "creeaza", "'nume':'Cost','categorii':['Mobila']", "nicio categorie care primește parametri nu se potrivește cu Mobila")]
    [InlineData("proprietati", "sterge", "'nume':'Cost'", "nu există parametrul de proiect „Cost”")]
    [InlineData("biblioteci", "incarca", "", "dă `fisier` (calea unui .rfa)")]
    [InlineData("biblioteci", "incarca", "'fisier':'DOSAR/Birou.rte'", "nu e o familie .rfa")]
    [InlineData("biblioteci", "incarca", "'fisiere':['DOSAR/Scaun.rfa']", "nu găsesc „DOSAR/Scaun.rfa”")]
    [InlineData("biblioteci", "incarca", "'folder':'DOSAR/mobila'", "nu găsesc folderul")]
    [InlineData("import_atribute", "importa", "", "dă `sursa`")]
    [InlineData("import_atribute", "importa", "'sursa':'DOSAR/Alt.rte'", "nu găsesc fișierul")]
    [InlineData("import_atribute", "importa", "'sursa':'DOSAR/Birou.rte','tipuri':['mobila']", "`tipuri`: materiale, linii, hasuri, compozite, sabloane_vedere")]
    [InlineData("sablon", "salveaza", "", "dă `nume` (fără extensie)")]
    [InlineData("sablon", "salveaza", "'nume':'a/b'", "caractere care nu merg")]
    [InlineData("sablon", "salveaza", "'nume':'Birou','unde':'DOSAR'", "Birou.rte”: dă `suprascrie`: true")]
    [InlineData("filtre", "creeaza", "", "dă `nume` (filtrul de vedere)")]
    [InlineData("filtre", "creeaza", "'nume':'F'", "dă `categorii`")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':['Walls','Mobila']", "categorii care nu se pot filtra sau nu există: Mobila")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','reguli':'Mark'", "`reguli` = [")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','logica':'xor','reguli':[{'parametru':'Mark'}]", "`logica`: si sau sau")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','reguli':[{'parametru':'Mark','conditie':'seamana'}]", "`conditie`: egal, diferit")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','reguli':[{'conditie':'egal'}]", "fiecare regulă are `parametru`")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','reguli':[{'parametru':'Culoare','conditie':'egal'}]", "nu găsesc parametrul „Culoare”")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','reguli':[{'bip':'CULOARE','conditie':'egal'}]", "`bip` „CULOARE” nu e un parametru Revit")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','reguli':[{'parametru':'Mark','conditie':'egal','valoare':'x','fel':'real'}]", "`valoare` e un număr")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','reguli':[{'parametru':'Mark','conditie':'contine','valoare':2}]", "„Contains” merge doar pe text")]
    [InlineData("filtre", "creeaza", "'nume':'F','categorii':'Walls','reguli':[{'parametru':'Mark','conditie':'egal','valoare':2,'fel':'data'}]", "`fel`: text, real, intreg sau element")]
    [InlineData("filtre", "modifica", "'nume':'F','categorii':'Walls'", "nu există filtrul „F”")]
    [InlineData("vederi_model", "creeaza", "", "dă `nume` (șablonul de vedere)")]
    [InlineData("vederi_model", "creeaza", "'nume':'S','pentru':'Schita'", "`pentru` = tipul vederii din Revit")]
    [InlineData("vederi_model", "creeaza", "'nume':'S','pentru':'Elevation'", "Revit face un șablon de vedere dintr-o vedere de tipul ăsta (Elevation)")]
    [InlineData("vederi_model", "creeaza", "'nume':'S','pentru':'FloorPlan','scara':0", "`scara` = N din 1:N")]
    [InlineData("vederi_model", "creeaza", "'nume':'S','pentru':'FloorPlan','nivel_detaliu':'mare'", "`nivel_detaliu`: Coarse, Medium sau Fine")]
    [InlineData("vederi_model", "creeaza", "'nume':'S','pentru':'FloorPlan','filtre':[{'vizibil':false}]", "fiecare filtru din șablon are `nume`")]
    [InlineData("vederi_model", "creeaza", "'nume':'S','pentru':'FloorPlan','filtre':[{'nume':'F'}]", "nu există filtrul „F”: fă-l întâi")]
    [InlineData("vederi_model", "creeaza", "'nume':'S','pentru':'FloorPlan','suprascrieri_categorii':[{'suprascriere':{}}]", "fiecare suprascriere are `categorie`")]
    [InlineData("vederi_model", "creeaza", "'nume':'S','pentru':'FloorPlan','suprascrieri_categorii':[{'categorie':'Walls','suprascriere':{'grosime_linie':20}}]", "`grosime_linie` = grosimea de linie Revit, 1-16")]
    [InlineData("vederi_model", "modifica", "'nume':'S','scara':50", "nu există șablonul de vedere „S”")]
    [InlineData("vederi_model", "aplica", "", "dă `sablon`")]
    [InlineData("stiluri_obiecte", "modifica", "", "dă `nume`: „Walls” sau „Walls/Common Edges”")]
    [InlineData("stiluri_obiecte", "modifica", "'nume':'Mobila/Sus'", "nu există categoria „Mobila”")]
    [InlineData("stiluri_obiecte", "creeaza", "'nume':'Walls'", "categoriile Revit sunt fixe")]
    [InlineData("stiluri_obiecte", "modifica", "'nume':'Walls/Contur','culoare':'#000000'", "nu există subcategoria „Walls/Contur”")]
    [InlineData("stiluri_obiecte", "modifica", "'nume':'Walls'", "dă grosime_proiectie, grosime_taietura, culoare, tipar și/sau material")]
    [InlineData("stiluri_obiecte", "modifica", "'nume':'Walls','tipar':'Zigzag'", "nu există tiparul de linie „Zigzag”")]
    [InlineData("stiluri_linie", "creeaza", "", "dă `nume` (stilul de linie)")]
    [InlineData("stiluri_linie", "modifica", "'nume':'Axe','grosime':2", "nu există stilul de linie „Axe”")]
    public void SetareaRefuzaParametriiLipsaSauGresiti(string sectiune, string actiune, string rest, string mesaj)
    {
        // Each case gets its own new project, so one refusal cannot leave state behind for the
        // next.
        var doc = G.ProiectNou();
        // The project always has one wall here; the case that deletes Generic - 200mm expects a
        // refusal that counts 1 element.
        Model.Perete(doc, 0, 0, 5, 0);
        // A temporary folder with forward slashes, so it can be put into JSON strings without
        // escapes.
        var dosar = Directory.CreateTempSubdirectory().FullName.Replace('\\', '/');
        // A Birou.rte file in this folder makes sablon salveaza refuse without suprascrie, and
        // makes biblioteci reject a file that is not .rfa.
        File.WriteAllText(Path.Combine(dosar, "Birou.rte"), "sablon");
        // The placeholders are replaced: DOSAR becomes the folder, and VEDERE becomes the UniqueId
        // of the active view, which has no phases, so renovare refuses it.
        rest = rest.Replace("DOSAR", dosar).Replace("VEDERE", doc.ActiveView.UniqueId);
        // An empty sectiune sends a bare {'tip':'setare'} with no section key, to test the
        // missing-section message.
        var op = sectiune.Length == 0 ? "{'tip':'setare'}" : S(sectiune, actiune, rest);
        // G.Eroare receives the action and a batch of one operation; its text is checked with
        // Contains, so each expected message only needs to be a fragment.
        var e = G.Eroare("modifica", Lot(new[] { op }));
        // The expected fragment gets the same DOSAR replacement, so messages that name the folder
        // can be matched.
        Assert.Contains(mesaj.Replace("DOSAR", dosar), e);
    }
}
