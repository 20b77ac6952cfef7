/*
 * Tests for the `modifica` model operations, run against the shared Gazda instance. Each test
 * builds a fresh project, applies one JSON operation through `Una` or `G.Eroare`, and reads the
 * resulting elements back to check their geometry and the `guid` and `atentie` fields of the
 * answer. Lengths read from the project are multiplied by Ft before being compared with the metre
 * values written in the JSON. The `Model` helpers at the end open their own transaction, so tests
 * can call them in any order before applying an operation.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;

namespace BriveTro.Revit.Teste;

/// <summary>Operațiile de model ale lui `modifica`: propuse, aprobate în chat, apoi citite din proiect.</summary>
public class ModificaModelTeste
{
    /// <summary>
    /// The single Gazda instance that every test shares.
    /// </summary>
    static readonly Gazda G = Gazda.Una;
    const double Ft = Model.Ft;

    /// <summary>
    /// Lets the JSON be written with apostrophes instead of escaped quotes. Every apostrophe is
    /// swapped, including any inside a text value.
    /// </summary>
    static string Json(string s) => s.Replace('\'', '"');

    /// <summary>
    /// Applies a single operation and keeps only the first summary that `Aplica` returns.
    /// </summary>
    static JsonNode Una(string operatie) => G.Aplica(operatie)[0]!;
    static string Text(JsonNode s, string k) => s[k]!.GetValue<string>();

    /// <summary>
    /// The `is var` pattern always matches, so the `default` branch is never taken. An element
    /// whose Location is not a LocationCurve makes the cast throw.
    /// </summary>
    static (XYZ a, XYZ b) Capete(Element e) =>
        ((LocationCurve)e.Location).Curve is var c ? (c.GetEndPoint(0) * Ft, c.GetEndPoint(1) * Ft) : default;

    /// <summary>
    /// Compares to three decimal places, which absorbs rounding from the unit conversion and from
    /// tangents.
    /// </summary>
    static void Aproape(double asteptat, double valoare) => Assert.Equal(asteptat, valoare, 3);

    /// <summary>
    /// Adds a second level 3 above the first. Stairs need a level above their own, as the "n-are
    /// niciun nivel deasupra" cases show.
    /// </summary>
    static Document ProiectCuEtajSus()
    {
        var doc = G.ProiectNou();
        Model.EtajNou(doc, 3, "Etaj 1");
        return doc;
    }

    /// <summary>Dreptunghiul 8×4 m împărțit de un perete la x = 4: camera „A” la stânga, „B” la dreapta.</summary>
    static Document ProiectCuDouaCamere()
    {
        // The outline gives four walls and the partition is a fifth. `Toate<Wall>(doc).Last()`
        // relies on this order to find the partition.
        var doc = ProiectCuEtajSus();
        Model.Camera(doc, 8, 4);
        Model.Perete(doc, 4, 0, 4, 4);
        Model.MmCamera(doc, 2, 2, "A");
        Model.MmCamera(doc, 6, 2, "B");
        return doc;
    }

    [Fact]
    public void ScaraUrcaCuContratrepteleCeruteDeInaltime()
    {
        var doc = ProiectCuEtajSus();
        // The climb is 3 m with risers of at most 18 cm: 3 / 0.18 = 16.67, rounded up to 17.
        var s = Una("{'tip':'scara','x1':0,'y1':0,'x2':6,'y2':0,'latime':1.2}");
        var scara = Assert.Single(Model.Toate<Stairs>(doc));
        Assert.Equal(scara.UniqueId, Text(s, "guid"));
        // 3 m la cel mult 18 cm: 17 contratrepte; linia de 6 m dădea mai multe, deci rampa e scurtată
        Assert.Equal(17, scara.ActualRisersNumber);
        Assert.Contains("am scurtat rampa", Text(s, "atentie"));
        Aproape(1.2, ((StairsRun)doc.GetElement(scara.GetStairsRuns().First())).ActualRunWidth * Ft);
    }

    [Fact]
    public void AxeleNoiPrimescEtichetaSauUnSufix()
    {
        var doc = G.ProiectNou();
        // Both grids ask for label "A". The second one gets the suffix ".2", and the returned guid
        // points to the first grid.
        var s = Una("{'tip':'axe','axe':[{'x1':0,'y1':0,'x2':0,'y2':10,'eticheta':'A'},{'x1':5,'y1':0,'x2':5,'y2':10,'eticheta':'A'}]}");
        var axe = Model.Toate<Grid>(doc);
        Assert.Equal(new[] { "A", "A.2" }, axe.Select(a => a.Name));
        Assert.Equal(axe[0].UniqueId, Text(s, "guid"));
    }

    [Fact]
    public void FoaiaDeLucruDeseneazaLiniileTexteleSiAxele()
    {
        var doc = G.ProiectNou();
        Una("{'tip':'foaie_lucru','nume':'Detaliu','linii':[{'puncte':[[0,0],[1,0],[1,1]],'inchis':true}],"
            + "'texte':[{'punct':[0,2],'text':'nota','marime':2.5}],'axe':[{'x1':0,'y1':0,'x2':0,'y2':5,'eticheta':'1','capete':'ambele'}]}");
        // Only curves and texts owned by this drafting view are counted, so elements in other
        // views cannot skew the totals.
        var v = Assert.Single(Model.Toate<ViewDrafting>(doc), v => v.Name == "Detaliu");
        // triunghiul închis: 3 linii; axa: linia și câte o bulină la fiecare capăt
        var curbe = Model.Toate<DetailCurve>(doc).Where(c => c.OwnerViewId == v.Id).ToList();
        Assert.Equal(3 + 1 + 2, curbe.Count);
        Assert.Equal(2, curbe.Count(c => c.GeometryCurve is Arc));
        // The grid label appears at each end, and with `Order()` that gives "1", "1", "nota".
        Assert.Equal(new[] { "1", "1", "nota" }, Model.Toate<TextNote>(doc).Where(t => t.OwnerViewId == v.Id).Select(t => t.Text).Order());
    }

    [Fact]
    public void PeretiiPeConturAuFataInterioaraPeLinie()
    {
        var doc = G.ProiectNou();
        var s = Una("{'tip':'pereti','puncte':[[0,0],[6,0],[6,4],[0,4]],'grosime':0.2}");
        var pereti = Model.Toate<Wall>(doc);
        Assert.Equal(4, pereti.Count);
        // aliniere interior: axele ies în afară cu jumătate de grosime
        var (a, b) = Capete(pereti[0]);
        // The first wall runs from (0,0) to (6,0). Its axis is pushed 0.1 m outwards, so it starts
        // at (-0.1,-0.1) and ends at x = 6.1.
        Aproape(-0.1, a.X); Aproape(-0.1, a.Y); Aproape(6.1, b.X);
        // Each axis side grows by one thickness: 6.2 and 4.2 m, so the perimeter is 2 × 10.4 =
        // 20.8 m.
        Aproape(2 * (6.2 + 4.2), pereti.Sum(w => ((LocationCurve)w.Location).Curve.Length) * Ft);
        // No height was given, so the answer warns that the default 3 m was used.
        Assert.Contains("Înălțimea nedată: 3 m", Text(s, "atentie"));
    }

    [Fact]
    public void GolulInPlacaScadeAriaPlacii()
    {
        var doc = G.ProiectNou();
        var placa = Model.MmPlaca(doc, 6, 4);
        var s = Una("{'tip':'gol_placa','punct_in_placa':[3,3],'puncte':[[1,1],[2,1],[2,2],[1,2]]}");
        Assert.Equal(Assert.Single(Model.Toate<Opening>(doc)).UniqueId, Text(s, "guid"));
        // The 6 × 4 m slab is 24 m². Taking away the 1 × 1 m hole leaves 23 m².
        Aproape(23, placa.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble() * Ft * Ft);
    }

    [Fact]
    public void ScaraInLAreDouaRampeSiPodest()
    {
        var doc = ProiectCuEtajSus();
        // Three points give an L with two runs joined at a landing.
        var s = Una("{'tip':'scara_forma','puncte':[[0,0],[4,0],[4,4]],'latime':1}");
        var scara = Assert.Single(Model.Toate<Stairs>(doc));
        Assert.Equal(scara.UniqueId, Text(s, "guid"));
        Assert.Equal(2, scara.GetStairsRuns().Count);
        Assert.Single(Model.Toate<StairsLanding>(doc));
        Assert.Equal(17, scara.ActualRisersNumber);
        // Riser height × riser count must add up to exactly the 3 m gap between the levels.
        Aproape(3, scara.ActualRiserHeight * scara.ActualRisersNumber * Ft);
        Assert.Contains("17 contratrepte", Text(s, "atentie"));
    }

    [Fact]
    public void AcoperisulInPanteUrcaDupaPantaSiStreasina()
    {
        var doc = G.ProiectNou();
        // frontoane la capetele scurte: coama la 4 m de streașina lungă, la 30°, peste nivel + 3 m
        var s = Una("{'tip':'acoperis_pante','puncte':[[0,0],[10,0],[10,8],[0,8]],'panta_grade':30,'streasina':0.5,'nivel':3,"
            + "'frontoane':[{'x':0,'y':4000},{'x':10000,'y':4000}]}");
        var r = Assert.Single(Model.Toate<FootPrintRoof>(doc));
        Assert.Equal(r.UniqueId, Text(s, "guid"));
        var bb = r.get_BoundingBox(null);
        // The ridge is 4 m in from the long eave at 30°, so the top is 3 + 4·tan 30° ≈ 5.309, plus
        // the 0.3 the test adds.
        Aproape(3 + 4 * Math.Tan(Math.PI / 6) + 0.3, bb.Max.Z * Ft);
        // The 0.5 m overhang drops below the eave level: 3 − 0.5·tan 30° ≈ 2.711.
        Aproape(3 - 0.5 * Math.Tan(Math.PI / 6), bb.Min.Z * Ft);
        Aproape(-0.5, bb.Min.X * Ft);
        Assert.Contains("2 frontoane", Text(s, "atentie"));
    }

    [Fact]
    public void AcoperisulModificatIaPantaNoua()
    {
        var doc = G.ProiectNou();
        var r = Model.MmAcoperis(doc, 10, 8);
        // `etaj` 0 is enough to find the roof, and the answer still returns that roof's guid.
        var s = Una("{'tip':'acoperis_modifica','etaj':0,'panta_grade':45}");
        Assert.Equal(r.UniqueId, Text(s, "guid"));
        // At 45° the rise equals the horizontal run, so 4 m plus the same 0.3 as the sloped-roof
        // test.
        Aproape(4 + 0.3, r.get_BoundingBox(null).Max.Z * Ft);
    }

    [Fact]
    public void CopiaPeAltEtajUrcaPeNivelulLui()
    {
        var doc = ProiectCuEtajSus();
        var sus = Model.Etaj(doc, 1);
        // Gives the upper level a floor plan before the copy is made.
        Model.MmPlan(doc, sus);
        var w = Model.Perete(doc, 0, 0, 5, 0);
        var s = Una("{'tip':'copiaza','guiduri':['" + w.UniqueId + "'],'etaje':[1]}");
        // The copy is the only wall besides the original, and it sits on the level 3 m up.
        var copie = Assert.Single(Model.Toate<Wall>(doc), x => x.Id != w.Id);
        Assert.Equal(copie.UniqueId, Text(s, "guid"));
        Assert.Equal(sus.Id, copie.LevelId);
        Aproape(3, Capete(copie).a.Z);
    }

    [Fact]
    public void MultiplicaPuneCopiileLaPasiEgali()
    {
        var doc = G.ProiectNou();
        var w = Model.Perete(doc, 0, 0, 0, 4);
        var s = Una("{'tip':'multiplica','guiduri':['" + w.UniqueId + "'],'numar':3,'dx':2}");
        var copii = Model.Toate<Wall>(doc).Where(x => x.Id != w.Id).ToList();
        // Three copies spaced 2 m apart from x = 0 land at 2, 4 and 6. The returned guid is the
        // copy at x = 2.
        Assert.Equal(new[] { 2.0, 4, 6 }, copii.Select(c => Math.Round(Capete(c).a.X, 3)).Order());
        Assert.Equal(copii.First(c => Math.Abs(Capete(c).a.X - 2) < 1e-6).UniqueId, Text(s, "guid"));
    }

    [Fact]
    public void OglindireaMutaPeretelePesteAxa()
    {
        var doc = G.ProiectNou();
        var w = Model.Perete(doc, 1, 0, 1, 4);
        // Without `copie`, the mirror moves the wall itself. Reflecting x = 1 across the axis x =
        // 3 gives x = 5.
        Una("{'tip':'oglindeste','guiduri':['" + w.UniqueId + "'],'axa':[[3,0],[3,1]]}");
        Assert.Single(Model.Toate<Wall>(doc));
        Aproape(5, Capete(w).a.X);
        Aproape(5, Capete(w).b.X);
    }

    [Fact]
    public void RotireaCuCopieLasaOriginalulPeLoc()
    {
        var doc = G.ProiectNou();
        var w = Model.Perete(doc, 1, 0, 4, 0);
        // Rotating (1,0)–(4,0) by 90° about the origin gives (0,1)–(0,4), and the original stays
        // where it was.
        var s = Una("{'tip':'roteste','guiduri':['" + w.UniqueId + "'],'unghi':90,'centru':[0,0],'copie':true}");
        var copie = Assert.Single(Model.Toate<Wall>(doc), x => x.Id != w.Id);
        Assert.Equal(copie.UniqueId, Text(s, "guid"));
        Aproape(4, Capete(w).b.X);
        var (a, b) = Capete(copie);
        Aproape(0, a.X); Aproape(1, a.Y); Aproape(4, b.Y);
    }

    [Fact]
    public void ScaraSpiralaUrcaPeArculDat()
    {
        var doc = ProiectCuEtajSus();
        // arcul de 210° pe raza 1,2 m: 4,4 m de mers → 16 trepte de 28 cm, 17 contratrepte
        var s = Una("{'tip':'scara_spirala','centru':[2,2],'unghi':210,'latime':0.9}");
        var scara = Assert.Single(Model.Toate<Stairs>(doc));
        Assert.Equal(scara.UniqueId, Text(s, "guid"));
        Assert.Equal(17, scara.ActualRisersNumber);
        Aproape(0.9, ((StairsRun)doc.GetElement(scara.GetStairsRuns().Single())).ActualRunWidth * Ft);
        Assert.Contains("17 contratrepte", Text(s, "atentie"));
    }

    [Fact]
    public void BalustradaUrmeazaTraseulSauScara()
    {
        var doc = ProiectCuEtajSus();
        var s = Una("{'tip':'balustrada','puncte':[[0,0],[5,0],[5,3]],'la_cota':0.1}");
        var b = Assert.Single(Model.Toate<Railing>(doc));
        Assert.Equal(b.UniqueId, Text(s, "guid"));
        // The path is 5 m along x plus 3 m along y, 8 m in total.
        Aproape(8, b.GetPath().Sum(c => c.Length) * Ft);
        Aproape(0.1, b.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET).AsDouble() * Ft);

        // In its second form, the railing takes only the guid of an existing stair instead of a
        // path.
        var scara = Text(Una("{'tip':'scara','x1':0,'y1':2,'x2':4,'y2':2}"), "guid");
        Una("{'tip':'balustrada','scara':'" + scara + "'}");
        Assert.Equal(2, ((Stairs)doc.GetElement(scara)).GetAssociatedRailings().Count);
    }

    [Fact]
    public void PereteleCortinaAreGrilaCeruta()
    {
        var doc = G.ProiectNou();
        // Two segments give two curtain walls of one new type, named after its 1.5 m module and 2
        // m row.
        var s = Una("{'tip':'perete_cortina','puncte':[[0,0],[6,0],[6,3]],'inaltime':4,'modul':1.5,'rand':2}");
        var pereti = Model.Toate<Wall>(doc);
        Assert.Equal(2, pereti.Count);
        var tip = pereti[0].WallType;
        Assert.Equal("Archa cortină 1,5 x 2 m", tip.Name);
        Assert.All(pereti, w => Assert.Equal(tip.Id, w.WallType.Id));
        Aproape(1.5, tip.get_Parameter(BuiltInParameter.SPACING_LENGTH_VERT).AsDouble() * Ft);
        Aproape(4, pereti[1].get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble() * Ft);
        Assert.Equal(pereti[0].UniqueId, Text(s, "guid"));
    }

    [Fact]
    public void TerenulUrmeazaCotelePunctelor()
    {
        var doc = G.ProiectNou();
        // The corner heights are 0, 1, 2 and 0 m, so the top of the solid is the highest point at
        // 2 m.
        var s = Una("{'tip':'teren','puncte':[[0,0,0],[10,0,1],[10,10,2],[0,10,0]]}");
        var t = Assert.Single(Model.Toate<Toposolid>(doc));
        Assert.Equal(t.UniqueId, Text(s, "guid"));
        var bb = t.get_BoundingBox(null);
        Aproape(2, bb.Max.Z * Ft);
        Aproape(10, bb.Max.X * Ft);
    }

    [Fact]
    public void PeretelMutatSpreOCameraIntraInEa()
    {
        var doc = ProiectCuDouaCamere();
        // The partition is the last wall created, at x = 4.
        var w = Model.Toate<Wall>(doc).Last();
        var s = Una("{'tip':'muta_perete','incaperi':['A','B'],'distanta':1,'spre':'B'}");
        Assert.Equal(w.UniqueId, Text(s, "guid"));
        // Moving the partition 1 m towards B takes it from x = 4 to x = 5.
        Aproape(5, Capete(w).a.X);
        Assert.Contains("cel mult 4 m²", Text(s, "atentie"));
    }

    [Fact]
    public void CamereleUniteIauAriaAmandurora()
    {
        var doc = ProiectCuDouaCamere();
        var s = Una("{'tip':'uneste_incaperi','incaperi':['A','B'],'nume':'Living'}");
        // The partition is removed, so only the four outline walls remain and a single room spans
        // both halves.
        var r = Assert.Single(Model.Toate<SpatialElement>(doc).OfType<Room>());
        Assert.Equal(4, Model.Toate<Wall>(doc).Count);
        Assert.Equal(r.UniqueId, Text(s, "guid"));
        Assert.StartsWith("Living", r.Name);
        // The merged room measures 7.8 × 3.8 m inside the outline walls, about 29.64 m².
        Aproape(7.8 * 3.8, r.Area * Ft * Ft);
    }

    [Fact]
    public void DespartireaPuneUnPereteSiOCameraNoua()
    {
        var doc = ProiectCuEtajSus();
        Model.Camera(doc, 8, 4);
        Model.MmCamera(doc, 2, 2, "Mare");
        var s = Una("{'tip':'desparte_incapere','incapere':'Mare','proportie':0.25,'nume':['Mic','Rest']}");
        var perete = (Wall)doc.GetElement(Text(s, "guid"));
        Aproape(0.125, perete.Width * Ft);
        // The interior starts at x = 0.1 and is 7.8 m wide, so a quarter puts the new wall at 0.1
        // + 1.95 = 2.05.
        Aproape(0.1 + 7.8 * 0.25, Capete(perete).a.X);
        var camere = Model.Toate<SpatialElement>(doc).OfType<Room>().ToList();
        Assert.Equal(2, camere.Count);
        Assert.Contains(camere, r => r.Name.StartsWith("Rest") && r.Area > 0);
    }

    [Fact]
    public void RefacereaPuneCamereDoarUndeLipsesc()
    {
        var doc = ProiectCuEtajSus();
        Model.Camera(doc, 8, 4);
        Model.Perete(doc, 4, 0, 4, 4);
        Model.MmCamera(doc, 2, 2, "A");
        // Only the right half lacks a room, so exactly one room is added and both halves end up
        // with a positive area.
        var s = Una("{'tip':'reface_incaperi','etaj':0}");
        Assert.Equal(2, Model.Toate<SpatialElement>(doc).OfType<Room>().Count(r => r.Area > 0));
        Assert.StartsWith("1 camere noi", Text(s, "atentie"));
    }

    [Theory]
    [InlineData("{'tip':'scara','x1':0,'y1':0,'x2':0.5,'y2':0}", "cel puțin 1 m")]
    [InlineData("{'tip':'scara','x1':0,'y1':0,'x2':3,'y2':0,'etaj':1}", "n-are niciun nivel deasupra")]
    [InlineData("{'tip':'axe'}", "dă `axe`")]
    [InlineData("{'tip':'axe','axe':[{'x1':0,'y1':0,'x2':0}]}", "fiecare ax are `x1`")]
    [InlineData("{'tip':'axe','axe':[{'x1':0,'y1':0,'x2':0,'y2':5,'eticheta':'ABCDEFG'}]}", "cel mult 6 caractere")]
    [InlineData("{'tip':'axe','axe':[{'x1':0,'y1':0,'x2':0,'y2':5,'capete':'mijloc'}]}", "`capete` e inceput")]
    [InlineData("{'tip':'foaie_lucru'}", "dă `nume`")]
    [InlineData("{'tip':'foaie_lucru','nume':'D','linii':[{'puncte':[[0,0]]}]}", "cel puțin 2 puncte")]
    [InlineData("{'tip':'foaie_lucru','nume':'D','texte':[{'punct':[0,0],'text':'x','marime':60}]}", "`marime` e în mm")]
    [InlineData("{'tip':'pereti','puncte':[[0,0],[5,0],[5,5]],'aliniere':'sus'}", "`aliniere` = interior")]
    [InlineData("{'tip':'pereti','puncte':[[0,0],[5,0]],'aliniere':'interior'}", "doar pe contur închis")]
    [InlineData("{'tip':'pereti','puncte':[[0,0]]}", "`puncte` = cel puțin 2")]
    [InlineData("{'tip':'gol_placa','puncte':[[1,1],[2,1],[2,2]]}", "dă `guid` (placa)")]
    [InlineData("{'tip':'gol_placa','punct_in_placa':[1,1],'puncte':[[1,1],[2,1]]}", "cel puțin 3 puncte")]
    [InlineData("{'tip':'scara_forma','puncte':[[0,0],[1,0],[1,1],[0,1],[0,2]]}", "3 (în L) sau 4 (în U)")]
    [InlineData("{'tip':'scara_forma','puncte':[[0,0],[4,0]],'etaj':1}", "n-are niciun nivel deasupra")]
    [InlineData("{'tip':'acoperis_pante','puncte':[[0,0],[4,0]]}", "cel puțin 3 puncte")]
    [InlineData("{'tip':'acoperis_modifica','guid':'#zid'}", "nu e un acoperiș în ape")]
    [InlineData("{'tip':'acoperis_modifica','etaj':0}", "n-are acoperiș în ape")]
    [InlineData("{'tip':'copiaza','dx':1}", "dă `guiduri` sau `selectia`")]
    [InlineData("{'tip':'copiaza','guiduri':['#zid'],'etaje':[5]}", "un etaj din `etaje` nu există")]
    [InlineData("{'tip':'multiplica','guiduri':['nu-exista'],'numar':2}", "nu mai e în model")]
    [InlineData("{'tip':'multiplica','selectia':true}", "selecția e goală")]
    [InlineData("{'tip':'roteste','guiduri':['#zid'],'centru':[0,0]}", "dă `unghi`")]
    [InlineData("{'tip':'oglindeste','guiduri':['#zid'],'axa':[[0,0]]}", "`axa` = [[x1, y1], [x2, y2]]")]
    [InlineData("{'tip':'scara_spirala','centru':[0,0],'etaj':1}", "n-are niciun nivel deasupra")]
    [InlineData("{'tip':'balustrada','scara':'#zid'}", "nu e o scară")]
    [InlineData("{'tip':'teren','puncte':[[0,0,0],[1,0,0]]}", "cel puțin 3 puncte [x, y, z]")]
    [InlineData("{'tip':'muta_perete','guid':'#camera','distanta':1}", "nu e un perete")]
    [InlineData("{'tip':'muta_perete','incaperi':['A'],'distanta':1}", "`incaperi` = două nume")]
    [InlineData("{'tip':'muta_perete','incaperi':['A','B'],'distanta':1}", "dă `spre`")]
    [InlineData("{'tip':'uneste_incaperi','incaperi':['A','Hol']}", "nu găsesc camera „Hol”")]
    [InlineData("{'tip':'desparte_incapere'}", "dă `incapere`")]
    [InlineData("{'tip':'desparte_incapere','incapere':'A','perete':'diagonal'}", "vertical sau orizontal")]
    public void OperatiileRefuzaParametriiGresiti(string op, string mesaj)
    {
        // Every case starts from the two-room project, so `#zid` and `#camera` always have a wall
        // and a spatial element to point to.
        var doc = ProiectCuDouaCamere();
        var zid = Model.Toate<Wall>(doc)[0].UniqueId;
        var camera = Model.Toate<SpatialElement>(doc)[0].UniqueId;
        // Swaps the placeholders for real UniqueIds before quoting. The error must hold both the
        // general refusal and the message for that case.
        var e = G.Eroare("modifica", Json("{'operatii':[" + op.Replace("#zid", zid).Replace("#camera", camera) + "]}"));
        Assert.Contains("nu propun nimic", e);
        Assert.Contains(mesaj, e);
    }
}

public static partial class Model
{
    /// <summary>
    /// Builds the four sides of an l × a rectangle from the origin. The `% 4` closes the loop by
    /// joining the last corner back to the first.
    /// </summary>
    static List<Curve> MmDreptunghi(double l, double a)
    {
        var p = new[] { P(0, 0), P(l, 0), P(l, a), P(0, a) };
        return Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList();
    }

    /// <summary>
    /// Divides by Ft to go from metres to the project's units, then names the room placed on
    /// `Etaj(doc)` at that point.
    /// </summary>
    public static Room MmCamera(Document doc, double x, double y, string nume) => InTranzactie(doc, () =>
    {
        var r = doc.Create.NewRoom(Etaj(doc), new UV(x / Ft, y / Ft));
        r.Name = nume;
        return r;
    });

    /// <summary>
    /// A floor of the default floor type with an l × a outline on `Etaj(doc)`.
    /// </summary>
    public static Floor MmPlaca(Document doc, double l, double a) => InTranzactie(doc, () =>
        Floor.Create(doc, new[] { CurveLoop.Create(MmDreptunghi(l, a)) }, doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType), Etaj(doc).Id));

    /// <summary>
    /// Uses the first RoofType the collector finds and discards the `out` list of model curves.
    /// </summary>
    public static FootPrintRoof MmAcoperis(Document doc, double l, double a) => InTranzactie(doc, () =>
    {
        var contur = new CurveArray();
        MmDreptunghi(l, a).ForEach(contur.Append);
        return doc.Create.NewFootPrintRoof(contur, Etaj(doc), new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>().First(), out _);
    });

    /// <summary>
    /// Creates a floor plan for the given level from the first floor-plan view family type.
    /// </summary>
    public static ViewPlan MmPlan(Document doc, Level niv) => InTranzactie(doc, () => ViewPlan.Create(doc,
        new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan).Id, niv.Id));
}
