/*
 * Revit calls OnStartup once, which records the Revit version, sets up the helper classes, builds
 * the "Brivetro" ribbon tab with four buttons, registers the assistant dockable pane and hooks
 * three events before finally starting the connection, while OnShutdown unhooks those events and
 * stops everything. The four command classes are run by Revit from those buttons, each in a
 * read-only transaction. They toggle the pane, save a new key and restart the connection, show the
 * connection state with extra choices, or disconnect. The view-activation and document-close
 * handlers keep Legatura's current project in step with what the user has open. State is shared
 * through static members such as Legatura and PanouAsistent.Instanta.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BriveTro.Revit;

/// <summary>Brivetro pentru Revit: tab-ul din Ribbon, panoul de chat și legătura cu
/// brivetro.ro, cu același cont ca pe site și ca în Archicad.</summary>
public class Aplicatia : IExternalApplication
{
    private const string Tab = "Brivetro";

    /// <summary>
    /// An exception in any step is logged and returns Result.Failed, but steps already done before
    /// it are not undone here.
    /// </summary>
    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            // Actualizare reads the leading digits of this string as the Revit year, so a
            // VersionNumber of "2024" followed by " (build …)" yields 2024; it is set first so
            // that the log line and later steps see it.
            Legatura.VersiuneRevit = $"{app.ControlledApplication.VersionNumber} " +
                                     $"(build {app.ControlledApplication.VersionBuild})";
            Jurnal.Scrie($"pornire: Revit {Legatura.VersiuneRevit}, add-in {Legatura.VersiuneAddin}");
            Executor.Initializeaza();
            Bulina.Porneste(app);
            // This creates the update ExternalEvent, which must happen in a Revit API context such
            // as startup, and it deletes a leftover ".vechi" dll from an earlier update.
            Actualizare.Initializeaza();
            // The Revit API throws if a tab with this name already exists, and the catch then
            // turns that into Result.Failed.
            app.CreateRibbonTab(Tab);
            // Each button names this assembly path and a command's full type name, which Revit
            // uses to find and run that class on click.
            var dll = typeof(Aplicatia).Assembly.Location;
            var panel = app.CreateRibbonPanel(Tab, Tab);
            panel.AddItem(new PushButtonData(
                    "daltelor_asistent", "Asistentul\nDaltelor-ai", dll, typeof(ComandaAsistent).FullName)
            { ToolTip = "Chatul Brivetro, în Revit: întreabă despre Cod, normative și modelul deschis.",
              LongDescription = "Același chat ca în cont.brivetro.ro și în Archicad, cu același cont. " +
                "Un clic îl deschide, al doilea îl închide.",
              LargeImage = Imagine("sigla32.png"), Image = Imagine("sigla16.png") });
            // The three buttons are stacked vertically in one column next to the large assistant
            // button.
            panel.AddStackedItems(
                new PushButtonData("daltelor_conectare", "Conectare", dll, typeof(ComandaConectare).FullName)
                { ToolTip = "Cheia Brivetro a contului tău (din cont.brivetro.ro). E aceeași ca în Archicad." },
                new PushButtonData("daltelor_deconectare", "Deconectare", dll, typeof(ComandaDeconectare).FullName)
                { ToolTip = "Închide legătura cu brivetro.ro. Cheia rămâne salvată." },
                new PushButtonData("daltelor_stare", "Starea legăturii", dll, typeof(ComandaStare).FullName)
                { ToolTip = "Dacă Revit e conectat la brivetro.ro și ce face legătura." });
            // Dockable panes must be registered during OnStartup; the commands and handlers below
            // refer to the same Id and Instanta.
            app.RegisterDockablePane(PanouAsistent.Id, "Asistentul Brivetro", PanouAsistent.Instanta);
            app.DockableFrameVisibilityChanged += PanouVizibil;
            // la schimbarea vederii active: panoul pornește dacă e afișat, iar proiectul
            // curent ajunge la legătură
            app.ViewActivated += ViewActivat;
            app.ControlledApplication.DocumentClosed += DocumentInchis;
            // The connection starts only after every handler is hooked, so no view or close event
            // is missed once it runs.
            Legatura.Porneste();
            return Result.Succeeded;
        }
        catch (Exception e)
        {
            Jurnal.Scrie("pornire esuata: " + e);
            return Result.Failed;
        }
    }

    /// <summary>Iconița, încorporată ca resursă în dll-ul add-in-ului;
    /// fără ea, butonul rămâne fără imagine.</summary>
    private static ImageSource? Imagine(string nume)
    {
        try
        {
            // The resource name is "BriveTro.Revit.Resurse." plus the file name; if it doesn't
            // match an embedded resource the stream is null and the button gets no image.
            var s = typeof(Aplicatia).Assembly.GetManifestResourceStream("BriveTro.Revit.Resurse." + nume);
            if (s is null) return null;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = s;
            // OnLoad reads the whole image during EndInit, so the bitmap no longer depends on the
            // stream afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();   // utilizabilă și din alte fire
            return bmp;
        }
        catch (Exception e)
        {
            Jurnal.Scrie("iconita " + nume + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Event handlers are detached before the connection stops, Executor is stopped before Legatura
    /// and released only after it, and an exception skips the remaining steps but still returns
    /// Succeeded.
    /// </summary>
    public Result OnShutdown(UIControlledApplication app)
    {
        try
        {
            app.ViewActivated -= ViewActivat;
            Bulina.Opreste();
            Actualizare.Elibereaza();
            app.DockableFrameVisibilityChanged -= PanouVizibil;
            app.ControlledApplication.DocumentClosed -= DocumentInchis;
            Executor.Opreste();
            Legatura.Opreste(laRevedere: true);
            Executor.Elibereaza();
            Jurnal.Scrie("oprire");
        }
        catch (Exception e) { Jurnal.Eroare("oprire", e); }
        return Result.Succeeded;
    }

    /// <summary>Panoul pornește când e afișat.</summary>
    private static void PanouVizibil(object? sender, DockableFrameVisibilityChangedEventArgs e)
    {
        // Only this pane being shown matters; hiding it or other panes changing does nothing.
        if (e.PaneId == PanouAsistent.Id && e.DockableFrameShown)
            PanouAsistent.Instanta.Porneste();
    }

    private static void ViewActivat(object? sender, ViewActivatedEventArgs e)
    {
        // dacă panoul e deja afișat, pornește și el
        try
        {
            // Porneste is reached here on every view activation while the pane is shown, as well
            // as from PanouVizibil and ComandaAsistent, so it runs many times per session;
            // failures are only logged.
            if (sender is UIApplication ua && ua.GetDockablePane(PanouAsistent.Id).IsShown())
                PanouAsistent.Instanta.Porneste();
        }
        catch (Exception ex) { Jurnal.Eroare("panou.pornire", ex); }
        // ViewActivated vine și pentru familiile deschise în editor: ele nu sunt proiectul curent
        var d = e.Document;
        // For an unsaved document PathName is empty, so "(proiect nesalvat)" is sent as the name
        // along with an empty path.
        if (d is null || d.IsFamilyDocument) return;
        Legatura.ProiectCurent(
            string.IsNullOrEmpty(d.PathName) ? "(proiect nesalvat)" : d.Title, d.PathName);
    }

    private static void DocumentInchis(object? sender, DocumentClosedEventArgs e)
    {
        // doar când n-a mai rămas niciun document deschis, proiectul curent se golește
        if (sender is Autodesk.Revit.ApplicationServices.Application rapp && rapp.Documents.IsEmpty)
            Legatura.ProiectCurent("", "");
    }
}

/// <summary>Butonul din Ribbon: deschide/închide panoul.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class ComandaAsistent : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string mesaj, ElementSet elemente)
    {
        var pane = data.Application.GetDockablePane(PanouAsistent.Id);
        // A second click hides the pane; otherwise the pane is started before it is shown.
        if (pane.IsShown()) pane.Hide();
        else
        {
            PanouAsistent.Instanta.Porneste();
            pane.Show();
        }
        return Result.Succeeded;
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class ComandaConectare : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string mesaj, ElementSet elemente)
    {
        // The saved key is passed only so the dialog can say one already exists; null means the
        // user cancelled or left the box empty.
        var text = DialogCheie.Cere(Cheie.Citeste());
        if (text is null) return Result.Cancelled;
        var cheie = Cheie.DinText(text);
        // The check is ordinal and case-sensitive: "MX_…" fails, and "mx_abc" is rejected because
        // it has 6 characters, fewer than 12.
        if (!cheie.StartsWith("mx_", StringComparison.Ordinal) || cheie.Length < 12)
        {
            TaskDialog.Show("Brivetro", "Asta nu arată a cheie Brivetro. Lipește cheia (începe cu mx_) " +
                "sau tot linkul conectorului din cont.brivetro.ro.");
            return Result.Failed;
        }
        if (!Cheie.Scrie(cheie))
        {
            TaskDialog.Show("Brivetro", "Windows n-a salvat cheia în Credential Manager.");
            return Result.Failed;
        }
        // The connection is stopped and started again, so it restarts even when it was already
        // running.
        Legatura.Opreste(laRevedere: true);
        Legatura.Porneste();
        TaskDialog.Show("Brivetro", "Cheia e salvată. Revit se conectează la brivetro.ro; " +
                                    "starea o vezi la „Starea legăturii”.");
        return Result.Succeeded;
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class ComandaStare : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string mesaj, ElementSet elemente)
    {
        // An empty description means there is no plan, and then the "stop plan" link is not
        // offered.
        var plan = Plan.Descriere();
        var d = new TaskDialog("Brivetro")
        {
            MainInstruction = "Legătura: " + Legatura.Stare,
            MainContent = $"Add-in {Legatura.VersiuneAddin}, Revit {Legatura.VersiuneRevit}\n" +
                          $"Dosarul: {(Legatura.Dosar.Length > 0 ? Legatura.Dosar : "nelegat")}" +
                          (plan.Length > 0 ? $"\nPlanul AI-ului: {plan}" : "") +
                          $"\n\nJurnal: {Jurnal.Cale}",
            CommonButtons = TaskDialogCommonButtons.Close,
        };
        if (plan.Length > 0)
            d.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Oprește planul AI-ului",
                "De acum orice schimbare îți cere din nou acordul în chat.");
        // The link label follows Bulina's current state, and choosing it toggles that state.
        d.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
            Bulina.Ascunsa ? "Arată bulina Daltelor" : "Ascunde bulina Daltelor",
            "Cercul cu bufnița din colțul ferestrei Revit: un clic deschide chatul.");
        var ales = d.Show();
        // The confirmation appears only when Plan.Opreste reports success; closing the dialog does
        // nothing.
        if (ales == (TaskDialogResult)TaskDialogCommandLinkId.CommandLink2 && Plan.Opreste())
            TaskDialog.Show("Brivetro", "Planul AI-ului e oprit.");
        else if (ales == (TaskDialogResult)TaskDialogCommandLinkId.CommandLink3)
            Bulina.Comuta();
        return Result.Succeeded;
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class ComandaDeconectare : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string mesaj, ElementSet elemente)
    {
        // Only the connection stops; the key in Credential Manager stays, so Conectare can start
        // again without pasting it.
        Legatura.Opreste(laRevedere: true);
        TaskDialog.Show("Brivetro", "Deconectat. Cheia rămâne salvată; „Conectare” pornește din nou legătura.");
        return Result.Succeeded;
    }
}
