using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BriveTro.Revit;

/// <summary>
/// Harta locului sub planul activ: imaginea hărții vine de la server pentru poziția reală a
/// proiectului (coordonatele comune ale originii modelului) și se pune ca imagine în fundalul
/// planului, centrată pe origine, la scară și cu nordul real.
/// </summary>
internal static class HartaSub
{
    /// <summary>Lățimea implicită a hărții și limitele ei, în metri.</summary>
    private const double LatimeImplicita = 300, LatimeMin = 10, LatimeMax = 5000;

    /// <summary>
    /// The download has to fit in the command's 45 s, together with placing the image.
    /// </summary>
    private const int TimpDescarcareMs = 30000;

    public static string Executa(UIDocument uidoc, Dictionary<string, object?> p)
    {
        var doc = uidoc.Document;
        if (uidoc.ActiveView is not ViewPlan plan || plan.IsTemplate)
            throw new InvalidOperationException("deschide planul sub care pun harta (vederea activă nu e un plan)");
        double latime = JsonCititor.TryDouble(p, "latime_m", out var l) ? l : LatimeImplicita;
        if (latime < LatimeMin || latime > LatimeMax)
            throw new ArgumentException("`latime_m` e între " + LatimeMin + " și " + LatimeMax + " (metri)");
        var sesiune = Legatura.Sesiune;
        if (sesiune.Length == 0) throw new InvalidOperationException("legatura cu brivetro.ro nu e deschisa");

        // The same reading as geo: the shared position of the model origin, and of a point
        // 100 ft along model X for the direction of the X axis.
        var loc = doc.ActiveProjectLocation
            ?? throw new InvalidOperationException("proiectul n-are locație (Project Location)");
        var poz = loc.GetProjectPosition(XYZ.Zero);
        var pozX = loc.GetProjectPosition(XYZ.BasisX * 100);
        if (!Fisiere.Georeferentiat(poz))
            throw new InvalidOperationException("proiectul nu e georeferențiat (coordonatele comune sunt 0, 0): "
                + "pune-i întâi coordonatele (modifica, georeferentiere), apoi cere harta");
        // The angle of model X from real east; the map, drawn with east along its width, is turned
        // back by it so that it lies on the real north.
        double rotatie = Math.Atan2(pozX.NorthSouth - poz.NorthSouth, pozX.EastWest - poz.EastWest);
        double est = Comenzi.M(poz.EastWest), nord = Comenzi.M(poz.NorthSouth);

        var date = Legatura.DescarcaCuCheia("/archicad/harta?sesiune=" + Uri.EscapeDataString(sesiune)
                + "&est=" + Text(est) + "&nord=" + Text(nord) + "&latime_m=" + Text(latime), TimpDescarcareMs);
        if (date is null || date.Length == 0)
            throw new InvalidOperationException("serverul n-a trimis harta");
        // Revit takes PNG and JPEG images; anything else is not a map.
        string ext = date.Length > 8 && date[0] == 0x89 && date[1] == 0x50 && date[2] == 0x4E && date[3] == 0x47 ? ".png"
            : date.Length > 3 && date[0] == 0xFF && date[1] == 0xD8 && date[2] == 0xFF ? ".jpg"
            : throw new InvalidOperationException("serverul n-a trimis o imagine");

        var dir = Path.Combine(Path.GetTempPath(), "BriveTro", "harta");
        Directory.CreateDirectory(dir);
        // The file name becomes the image type's name in the project.
        var fisier = Path.Combine(dir, "Harta Brivetro " + est.ToString("0", CultureInfo.InvariantCulture)
            + " " + nord.ToString("0", CultureInfo.InvariantCulture) + ext);
        File.WriteAllBytes(fisier, date);

        ImageInstance imagine;
        string? atentie = null;
        try
        {
            using var t = new Transaction(doc, "Brivetro: harta sub plan");
            t.Start();
            try
            {
                // Import keeps the image inside the project, so the temporary file can go.
                var tip = ImageType.Create(doc, new ImageTypeOptions(fisier, false, ImageTypeSource.Import));
                imagine = ImageInstance.Create(doc, plan, tip.Id, new ImagePlacementOptions(XYZ.Zero, BoxPlacement.Center));
                // The proportions stay locked, so the height follows the width.
                imagine.Width = UnitUtils.ConvertToInternalUnits(latime, UnitTypeId.Meters);
                imagine.DrawLayer = DrawLayer.Background;
                if (Math.Abs(rotatie) > 1e-9)
                {
                    try
                    {
                        ElementTransformUtils.RotateElement(doc, imagine.Id, Line.CreateUnbound(XYZ.Zero, XYZ.BasisZ), -rotatie);
                    }
                    catch (Exception ex)
                    {
                        // The map stays, only turned to the model axes; the answer says so.
                        atentie = "Revit n-a rotit imaginea (" + ex.Message + "): nordul hărții e pe axa Y a modelului, nu pe nordul real";
                    }
                }
                t.Commit();
            }
            finally
            {
                if (t.HasStarted() && !t.HasEnded()) t.RollBack();
            }
        }
        finally { try { File.Delete(fisier); } catch { } }

        Jurnal.Scrie("harta_sub: " + date.Length + " octeti sub „" + plan.Name + "”, " + Text(est) + " / " + Text(nord));
        var w = new JsonScriitor().Obiect().Bool("pusa", true).Text("id", imagine.UniqueId).Text("vedere", plan.Name)
            .Numar("est", est, 3).Numar("nord", nord, 3).Numar("latime_m", latime, 3)
            .Numar("rotatie_grade", atentie is null ? -rotatie * 180 / Math.PI : 0, 4)
            .Intreg("octeti", date.Length);
        if (atentie is not null) w.Text("atentie", atentie);
        return w.GataObiect().ToString();
    }

    private static string Text(double n) => n.ToString("0.###", CultureInfo.InvariantCulture);
}
