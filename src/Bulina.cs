/*
 * Keeps a small round, borderless WPF window floating near the bottom-right corner of the Revit
 * main window; a click on it toggles the assistant's dockable pane and a drag moves it. Porneste
 * creates the external event and loads the saved state, then builds the window once Revit raises
 * ApplicationInitialized. From then on a 400 ms timer calls Urmareste, which hides, shows or
 * repositions the window and redraws the ring and the status dot. Anunta moves announcements onto
 * the window's dispatcher, keeps the newest eight for the context menu and pops a short-lived card
 * above the disc. The hidden flag and the drag offset persist in a small text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
// Revit 2025 are și el ContextMenu și MenuItem (Autodesk.Revit.UI); meniul bulinei e cel WPF.
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace BriveTro.Revit;

/// <summary>
/// Bulina — mica punguta cu sigla Brivetro, care sta deasupra ferestrei Revit (fereastra
/// WPF fara chenar). Te anunta cand se intampla ceva.
/// - Clic pe punguta: deschide / inchide chatul (panoul Brivetro).
/// - Trage-o oriunde: sta acolo.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Bulina
{
    /// <summary>
    /// Diameter of the disc; the window is 54 DIP, which leaves 4 DIP on each side for the drop
    /// shadow.
    /// </summary>
    private const double Marime = 46;        // diametrul punguței, în DIP
    /// <summary>
    /// Default distance of the window's right and bottom edges from the Revit window's edges, used
    /// whenever no drag offset is saved.
    /// </summary>
    private const double MargineDreapta = 28;
    private const double MargineJos = 64;    // deasupra barei de status Revit
    /// <summary>
    /// Cap on remembered announcements; entries past it are dropped from the old end of the list.
    /// </summary>
    private const int MaxActiuni = 8;

    /// <summary>
    /// Null until Creeaza runs, and until then Anunta and Urmareste return without doing anything.
    /// </summary>
    private static Window? _fereastra;
    /// <summary>
    /// The notification card; at most one exists at a time, because each new card closes the
    /// previous one.
    /// </summary>
    private static Window? _carton;
    private static Ellipse? _inel;
    private static Ellipse? _punct;
    private static DispatcherTimer? _ceas;
    private static DispatcherTimer? _ascundeCarton;
    private static ExternalEvent? _comuta;
    /// <summary>
    /// Revit main window handle; it stays IntPtr.Zero until ApplicationInitialized fires, and
    /// Urmareste keeps the window hidden while it is zero.
    /// </summary>
    private static IntPtr _revit;
    /// <summary>
    /// Offset of the window's bottom-right corner from the Revit window's bottom-right corner, in
    /// DIP; null means default corner placement.
    /// </summary>
    private static Point? _deplasare;
    private static bool _ascunsa;
    /// <summary>
    /// Press point in window coordinates; _trage becomes true once the pointer moves more than 4
    /// DIP from it.
    /// </summary>
    private static Point _apasat;
    private static bool _trage;
    /// <summary>
    /// First image loaded by Imagine, reused by every later call.
    /// </summary>
    private static ImageSource? _sigla;
    private static readonly List<string> _actiuni = new();

    // fereastra bulinei NU trebuie sa devina niciodata activa.
    // WS_EX_NOACTIVATE = WPF nu o activeaza niciodata; WS_EX_TOOLWINDOW = fara buton
    // in taskbar. Clicul pe ea functioneaza oricum (MouseLeftButtonUp).
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    /// <summary>
    /// Fills the rectangle in physical pixels; Urmareste and TineMinteLocul divide by Scala to get
    /// DIP.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Holds "ascunsa" or "aratata", optionally followed by ";x;y" written in invariant culture,
    /// for example "aratata;166;40".
    /// </summary>
    private static string FisierStare => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "bulina.txt");

    public static bool Ascunsa => _ascunsa;

    /// <summary>Pornire din Application.OnStartup.</summary>
    public static void Porneste(UIControlledApplication app)
    {
        // Created during startup so that later WPF click handlers, which cannot call the Revit API
        // directly, can Raise it and let Comutator run inside Revit's API context.
        _comuta = ExternalEvent.Create(new Comutator());
        CitesteStarea();
        // Fereastra bulinei se creeaza la ApplicationInitialized, cand handle-ul
        // ferestrei principale Revit e disponibil.
        app.ControlledApplication.ApplicationInitialized += (_, _) =>
        {
            // A failure is only logged, so Revit keeps running without the bubble.
            try { _revit = app.MainWindowHandle; Creeaza(); }
            catch (Exception ex) { Jurnal.Eroare("bulina.creeaza", ex); }
        };
    }

    /// <summary>
    /// Stops the tracking timer before closing the windows, so no Urmareste tick calls Show on a
    /// closed window; any exception is swallowed during shutdown.
    /// </summary>
    public static void Opreste()
    {
        try
        {
            _ceas?.Stop();
            _carton?.Close();
            _fereastra?.Close();
            _comuta?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Calls Urmareste right away so the window hides or reappears without waiting for the next
    /// timer tick.
    /// </summary>
    public static void Comuta()
    {
        _ascunsa = !_ascunsa;
        ScrieStarea();
        Urmareste();
        Jurnal.Scrie("bulina: " + (_ascunsa ? "ascunsa" : "aratata") + " de om");
    }

    /// <summary>Anuntul unei actiuni (poate fi apelat din fir de fond).</summary>
    public static void Anunta(string text)
    {
        // Announcements made before the window exists are dropped.
        var d = _fereastra?.Dispatcher;
        if (d == null) return;
        // BeginInvoke queues the work without blocking a background caller, and _actiuni is only
        // touched on the UI thread.
        d.BeginInvoke(new Action(() =>
        {
            try
            {
                // Newest entry goes first; with eight already stored, a ninth pushes the oldest
                // off the end.
                _actiuni.Insert(0, DateTime.Now.ToString("HH:mm") + "  " + text);
                while (_actiuni.Count > MaxActiuni) _actiuni.RemoveAt(_actiuni.Count - 1);
                ArataCarton(text);
            }
            catch (Exception ex) { Jurnal.Eroare("bulina.anunt", ex); }
        }));
    }

    // --- UI ---

    private static void Creeaza()
    {
        // punguta: disc alb cu umbra + sigla + inel colorat (starea) + punct (legatura)
        var cerc = new Grid
        {
            Width = Marime, Height = Marime, Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Asistentul Brivetro (clic: deschide / închide chatul)",
        };
        // Children are drawn in insertion order, so the shadowed white disc sits at the bottom and
        // the logo, ring and dot paint over it.
        cerc.Children.Add(new Ellipse
        {
            Fill = Brushes.White,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Opacity = 0.35 },
        });
        var sigla = Imagine("sigla96.png");
        if (sigla != null)
            cerc.Children.Add(new Ellipse { Margin = new Thickness(3), Fill = new ImageBrush(sigla) { Stretch = Stretch.UniformToFill } });
        // Zero thickness keeps the ring invisible until Deseneaza or hover sets it.
        _inel = new Ellipse { Stroke = new SolidColorBrush(Color.FromRgb(37, 99, 235)), StrokeThickness = 0 };
        cerc.Children.Add(_inel);
        _punct = new Ellipse
        {
            Width = 12, Height = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Stroke = Brushes.White, StrokeThickness = 2, Fill = Brushes.Gray,
        };
        cerc.Children.Add(_punct);

        _fereastra = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,          // locul de unde se deschide chatul nu devine fereastra activa
            ResizeMode = ResizeMode.NoResize,
            Topmost = false,                // nu topmost: s-ar pune peste dialoguri;
                                            // cu Owner=Revit sta deasupra ferestrei Revit
            Width = 54, Height = 54,
            Content = new Grid { Children = { cerc } },
            Title = "Brivetro",
        };
        // Owner is set through the interop helper because the Revit main window is a Win32 handle,
        // not a WPF Window.
        new System.Windows.Interop.WindowInteropHelper(_fereastra).Owner = _revit;
        // WS_EX_NOACTIVATE = WPF nu o activeaza niciodata
        _fereastra.SourceInitialized += (_, _) => FaraActivare(_fereastra);
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving even when a fast drag
        // leaves the disc.
        cerc.MouseLeftButtonDown += (_, e) => { _apasat = e.GetPosition(null); _trage = false; cerc.CaptureMouse(); };
        cerc.MouseMove += (_, e) =>
        {
            if (!cerc.IsMouseCaptured) return;
            var p = e.GetPosition(null);
            // The 4 DIP threshold separates a click from a drag: moving 3 DIP and releasing still
            // toggles the pane.
            if (!_trage && (Math.Abs(p.X - _apasat.X) > 4 || Math.Abs(p.Y - _apasat.Y) > 4)) _trage = true;
            if (_trage)
            {
                // The window moves under the pointer, so the pointer's position relative to the
                // window returns close to _apasat and each event adds only the latest delta.
                _fereastra.Left += p.X - _apasat.X;
                _fereastra.Top += p.Y - _apasat.Y;
            }
        };
        // A finished drag saves the new offset; a plain click raises the external event instead of
        // touching the pane here.
        cerc.MouseLeftButtonUp += (_, _) =>
        {
            cerc.ReleaseMouseCapture();
            if (_trage) TineMinteLocul();
            else _comuta?.Raise();
        };
        // Hover thickens the ring only when it is thinner than 1.5, so an open pane's ring of 3 is
        // left unchanged.
        cerc.MouseEnter += (_, _) => { if (_inel!.StrokeThickness < 1.5) _inel.StrokeThickness = 1.5; };
        cerc.MouseLeave += (_, _) => Deseneaza();
        cerc.ContextMenu = Meniu();

        // Polling on a background-priority timer is how the bubble follows the Revit window
        // moving, resizing or minimizing.
        _ceas = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
        _ceas.Tick += (_, _) => Urmareste();
        _ceas.Start();
        Urmareste();
        Jurnal.Scrie("bulina: pornita");
    }

    private static ContextMenu Meniu()
    {
        var m = new ContextMenu();
        // Items are rebuilt each time the menu opens, so the action list is always current.
        m.Opened += (_, _) =>
        {
            m.Items.Clear();
            var inapoi = new MenuItem { Header = "Pune-o înapoi în colț" };
            // Clearing the offset returns the bubble to the default corner on the next Urmareste.
            inapoi.Click += (_, _) => { _deplasare = null; ScrieStarea(); Urmareste(); };
            var ascunde = new MenuItem { Header = "Ascunde bulina (o readuci din Brivetro › Starea legăturii)" };
            ascunde.Click += (_, _) => Comuta();
            m.Items.Add(inapoi);
            m.Items.Add(ascunde);
            m.Items.Add(new Separator());
            m.Items.Add(new MenuItem { Header = "Ultimele acțiuni Daltelor", IsEnabled = false, FontWeight = FontWeights.SemiBold });
            if (_actiuni.Count == 0)
                m.Items.Add(new MenuItem { Header = "(niciuna încă)", IsEnabled = false });
            foreach (var a in _actiuni)
                m.Items.Add(new MenuItem { Header = a, IsEnabled = false });
        };
        return m;
    }

    /// <summary>
    /// Ring thickness is 3 while the pane is visible, 1.5 on hover and 0 otherwise; the dot's fill
    /// and tooltip follow the connection state.
    /// </summary>
    private static void Deseneaza()
    {
        if (_fereastra == null) return;
        bool deschis = PanouAsistent.Instanta.EsteVizibil;
        _inel!.StrokeThickness = deschis ? 3 : (_fereastra.IsMouseOver ? 1.5 : 0);
        _punct!.Fill = Legatura.Conectat
            ? new SolidColorBrush(Color.FromRgb(22, 163, 74))
            : Brushes.Gray;
        _punct.ToolTip = Legatura.Stare;
    }

    /// <summary>Bulina urmeaza fereastra Revit. Apelat periodic.</summary>
    private static void Urmareste()
    {
        // Hidden by the user, Revit not yet known, Revit minimized or its rectangle unreadable:
        // the bubble and any card are hidden.
        if (_fereastra == null) return;
        // fereastra Revit minimizata nu mai e pe niciun monitor: si bulina se duce
        if (_ascunsa || _revit == IntPtr.Zero || IsIconic(_revit) || !GetWindowRect(_revit, out var rect))
        {
            if (_fereastra.IsVisible) _fereastra.Hide();
            _carton?.Hide();
            return;
        }
        // fereastra Revit e in pixeli FIZICI:
        // le trecem in DIP, ca WPF, impartind cu scala DPI
        double s = Scala();
        // Example at 150% scaling: s = 1.5, so a Right of 2880 px becomes 1920 DIP.
        double cDrRap = rect.Right / s, cJosRap = rect.Bottom / s;
        double cStgRap = rect.Left / s, cSusRap = rect.Top / s;
        Point off = _deplasare ?? new Point(MargineDreapta, MargineJos);
        // daca panoul locuieste pe partea dreapta, bulina sta in stanga lui — nu pe buton
        if (_deplasare == null)
        {
            var ps = PanouAsistent.Instanta.StingaPeEcran;
            // When the pane's left edge lies right of the Revit window's middle, the offset is
            // measured from that edge: Right 1920, pane left 1500 gives off.X = 1920 - 1500 + 18 =
            // 438, putting the bubble 18 DIP left of the pane.
            if (ps.HasValue && ps.Value / s > (cStgRap + cDrRap) / 2)
                off = new Point(cDrRap - ps.Value / s + 18, MargineJos);
        }
        // Clamped so the window never crosses the right or left edge of Revit; default example:
        // min(1920 - 28 - 54, 1920 - 54) = 1838.
        double ls = Math.Max(cStgRap, Math.Min(cDrRap - off.X - _fereastra.Width, cDrRap - _fereastra.Width));
        // Same clamp vertically; with Bottom 1080 and the default 64, top = 1080 - 64 - 54 = 962.
        double top = Math.Max(cSusRap, Math.Min(cJosRap - off.Y - _fereastra.Height, cJosRap - _fereastra.Height));
        // cat timp o tinem stransa (captured) SAU ramane buton apasat —
        // urmaritorul nu ne scoate de sub deget
        if (!_trage || (!_fereastra.IsMouseCaptured && System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed))
        {
            // Position is written only when it differs by more than 0.5 DIP, so a steady bubble is
            // not reassigned on every tick.
            if (Math.Abs(_fereastra.Left - ls) > 0.5) _fereastra.Left = ls;
            if (Math.Abs(_fereastra.Top - top) > 0.5) _fereastra.Top = top;
        }
        if (!_fereastra.IsVisible) _fereastra.Show();
        Deseneaza();
    }

    private static void TineMinteLocul()
    {
        // Stores distances from Revit's bottom-right corner: Right 1920, Left 1700, width 54 gives
        // X = 1920 - 1754 = 166.
        if (!GetWindowRect(_revit, out var rect)) return;
        double s = Scala();
        _deplasare = new Point(rect.Right / s - (_fereastra!.Left + _fereastra.Width),
                               rect.Bottom / s - (_fereastra.Top + _fereastra.Height));
        ScrieStarea();
    }

    /// <summary>
    /// DPI factor of the bubble's own presentation source; 1.0 before the window has one.
    /// </summary>
    private static double Scala()
    {
        var host = _fereastra != null ? PresentationSource.FromVisual(_fereastra) : null;
        return host?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
    }

    private static void ArataCarton(string text)
    {
        // With the bubble hidden no card appears, though the text is already in the action list.
        if (_fereastra == null || !_fereastra.IsVisible) return;
        _carton?.Close();
        var linie = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var sigla = Imagine("sigla96.png");
        if (sigla != null)
            linie.Children.Add(new Ellipse { Width = 28, Height = 28, Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Top, Fill = new ImageBrush(sigla) });
        var coloana = new StackPanel { MaxWidth = 280 };
        coloana.Children.Add(new System.Windows.Controls.TextBlock { Text = "Brivetro", FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 2) });
        coloana.Children.Add(new System.Windows.Controls.TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)) });
        linie.Children.Add(coloana);
        var bula = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 14, 10), Margin = new Thickness(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)), BorderThickness = new Thickness(1),
            Child = linie,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 },
        };
        _carton = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, Content = bula,
        };
        new System.Windows.Interop.WindowInteropHelper(_carton).Owner = _revit;
        _carton.SourceInitialized += (_, _) => FaraActivare(_carton);
        _carton.MouseLeftButtonUp += (_, _) => _carton.Close();
        // ActualWidth and ActualHeight are known only after SizeToContent layout, so the card is
        // placed in Loaded: right edge aligned with the bubble, bottom edge on the bubble's top.
        _carton.Loaded += (_, _) =>
        {
            _carton.Left = _fereastra.Left + _fereastra.Width - _carton.ActualWidth;
            _carton.Top = _fereastra.Top - _carton.ActualHeight;
        };
        _carton.Show();
        // Stopping the earlier timer keeps an old tick from closing this new card before its seven
        // seconds are up.
        _ascundeCarton?.Stop();
        _ascundeCarton = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        _ascundeCarton.Tick += (_, _) => { _ascundeCarton.Stop(); _carton?.Close(); _carton = null; };
        _ascundeCarton.Start();
    }

    private static void CitesteStarea()
    {
        try
        {
            if (!File.Exists(FisierStare)) return;
            var p = File.ReadAllText(FisierStare).Split(';');
            // Any first field other than "ascunsa" leaves the bubble shown.
            _ascunsa = p.Length > 0 && p[0] == "ascunsa";
            // The offset is restored only when both numbers parse; otherwise it stays null and the
            // default corner applies.
            if (p.Length >= 3 && double.TryParse(p[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var dx)
                && double.TryParse(p[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var dy))
                _deplasare = new Point(dx, dy);
        }
        catch { }
    }

    private static void ScrieStarea()
    {
        try
        {
            // Creates the folder first so a first save does not fail; write errors are ignored and
            // the state is simply not saved.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FisierStare)!);
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            File.WriteAllText(FisierStare, (_ascunsa ? "ascunsa" : "aratata")
                + (_deplasare.HasValue ? ";" + _deplasare.Value.X.ToString(ci) + ";" + _deplasare.Value.Y.ToString(ci) : ""));
        }
        catch { }
    }

    private static ImageSource? Imagine(string nume)
    {
        // The cached image is returned whatever name is passed.
        if (_sigla != null) return _sigla;
        try
        {
            var flux = typeof(Bulina).Assembly.GetManifestResourceStream("BriveTro.Revit.Resurse." + nume);
            if (flux == null) return null;
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            bi.StreamSource = flux;
            // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap shareable
            // across threads and windows.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            _sigla = bi;
            return bi;
        }
        catch { return null; }
    }

    /// <summary>
    /// Adds WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW to the existing extended style; this runs from
    /// SourceInitialized because the handle exists only from then.
    /// </summary>
    private static void FaraActivare(Window w)
    {
        var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    /// <summary>
    /// Runs in Revit's API context when the event is raised: it hides the pane if shown, otherwise
    /// calls Porneste on the panel instance and then shows the pane.
    /// </summary>
    private sealed class Comutator : IExternalEventHandler
    {
        public string GetName() => "Brivetro: bulina";
        public void Execute(UIApplication app)
        {
            try
            {
                var panou = app.GetDockablePane(PanouAsistent.Id);
                if (panou.IsShown()) panou.Hide();
                else { PanouAsistent.Instanta.Porneste(); panou.Show(); }
            }
            catch (Exception ex) { Jurnal.Eroare("bulina.panou", ex); }
        }
    }
}
