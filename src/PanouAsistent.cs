/*
 * Hosts a web chat page inside a Revit dockable pane and connects that page to the add-in. Revit
 * calls SetupDockablePane, which installs a placeholder grid. When the grid loads, Porneste waits
 * for the pane to become visible, and then CreeazaAsync builds the WebView2, injects the bridge
 * script and navigates to the portal. Bridge calls from the page reach MesajPrimit, which checks
 * the sender's origin, dispatches through Raspunde on a worker thread and posts back a reply that
 * carries the same id. If WebView2 cannot start, the pane shows a message and a button that opens
 * the chat in the browser instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BriveTro.Revit;

internal sealed class PanouAsistent : IDockablePaneProvider
{
	public static readonly DockablePaneId Id = new(new Guid("6f0a6c2e-3b1d-4f6a-9c1e-a3c4a5b6d7e8"));
	/// <summary>
	/// Instanta is the single provider, so _radacina, _web and _pornit are shared by every call on
	/// this class.
	/// </summary>
	public static readonly PanouAsistent Instanta = new();
	private readonly Grid _radacina = new();
	private WebView2 _web;
	/// <summary>
	/// Porneste sets this once and nothing clears it, so the timer and the visibility handler are
	/// attached only once.
	/// </summary>
	private bool _pornit;

	/// <summary>
	/// Runs before any page script. It defines window.DALTELOR with four functions. Each one posts
	/// {id, fn, arg} with an increasing numeric id and resolves its promise when a message with
	/// that id returns, passing rez. A missing argument is sent as ''. Deschide's promise yields
	/// true only when rez is exactly 'true'.
	/// </summary>
	private const string Puntea = "(function(){if(!(window.chrome&&chrome.webview))return;var n=0,p={};chrome.webview.addEventListener('message',function(e){var d=e.data;if(d&&p[d.id]){p[d.id](d.rez);delete p[d.id];}});function c(f,a){return new Promise(function(r){var id=String(++n);p[id]=r;chrome.webview.postMessage({id:id,fn:f,arg:a||''});});}window.DALTELOR={Jeton:function(){return c('Jeton');},Context:function(){return c('Context');},LeagaDosar:function(x){return c('LeagaDosar',x);},Deschide:function(u){return c('Deschide',u).then(function(r){return r==='true';});}};})();";

	public static string AdresaPortalului
	{
		get
		{
			string ep = Environment.GetEnvironmentVariable("DALTELOR_PORTAL");
			if (!string.IsNullOrWhiteSpace(ep)) return ep.Trim().TrimEnd('/');
			return "https://cont.asistent.example";
		}
	}

	/// <summary>Carcasa paletei.</summary>
	public void SetupDockablePane(DockablePaneProviderData data)
	{
		_radacina.Background = Brushes.White;
		_radacina.Children.Add(Mesaj("Asistentul Brivetro se încarcă…"));
		// Loaded can fire more than once, for example after re-docking, and the _pornit guard in
		// Porneste absorbs the repeats.
		_radacina.Loaded += (_, _) => Porneste();
		data.FrameworkElement = _radacina;
		data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right, MinimumWidth = 400 };
		_radacina.MinWidth = 380;
		data.VisibleByDefault = false;
	}

	public bool EsteVizibil => _radacina.IsVisible;

	public double? StingaPeEcran
	{
		get
		{
			// Returns null while the pane is hidden or not yet laid out, and also when
			// PointToScreen throws.
			if (!_radacina.IsVisible || _radacina.ActualWidth <= 0) return null;
			try { return _radacina.PointToScreen(new Point(0, 0)).X; }
			catch { return null; }
		}
	}

	public void Porneste()
	{
		if (_pornit) return;
		_pornit = true;
		// Each time the pane is shown again, the WebView is forced to re-render; before _web
		// exists, Improspateaza returns at once.
		_radacina.IsVisibleChanged += (_, _) => { if (_radacina.IsVisible) Improspateaza(); };
		var incercari = 0;
		var ceas = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, _radacina.Dispatcher)
		{ Interval = TimeSpan.FromMilliseconds(500) };
		ceas.Tick += (_, _) => {
			incercari++;
			// Ticks every 500 ms and waits for a visible pane with positive width. On the 120th
			// tick (about 60 s) creation proceeds regardless.
			if ((!_radacina.IsVisible || _radacina.ActualWidth <= 0) && incercari < 120) return;
			ceas.Stop();
			// Fire-and-forget is acceptable here because CreeazaAsync catches its own exceptions.
			_ = CreeazaAsync();
		};
		ceas.Start();
	}

	/// <summary>La prima afișare, unele calcule de layout sunt lăsate în urmă; datele rămân.
	/// Ascunderea scurtă și re-aducerea lor forțează layoutul și randarea.</summary>
	private void Improspateaza()
	{
		// A local copy keeps the deferred lambda on the same instance even if _web is reset
		// meanwhile.
		WebView2 web = _web;
		if (web == null) return;
		web.Visibility = Visibility.Collapsed;
		// At Background priority the restore runs after the pending layout pass, so the control is
		// measured again while it is visible.
		web.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
			web.Visibility = Visibility.Visible;
			web.InvalidateVisual();
		}));
	}

	private async Task CreeazaAsync()
	{
		// Randarea pe GPU e oprită (--disable-gpu): pe GPU-urile emulate ale VM-urilor
		// suprafaţa DirectX nu se poate crea. Profilul WebView2 stă într-un folder propriu.
		try
		{
			string root = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "WebView2");
			CoreWebView2EnvironmentOptions optiuni = new("--disable-gpu");
			var env = await CoreWebView2Environment.CreateAsync(null, root, optiuni);
			_web = new WebView2();
			// The placeholder message is replaced by the WebView2 before the control is
			// initialized.
			_radacina.Children.Clear();
			_radacina.Children.Add(_web);
			await _web.EnsureCoreWebView2Async(env);
			CoreWebView2 cv = _web.CoreWebView2;
			// Registered before Navigate, so the very first document already gets the bridge.
			await cv.AddScriptToExecuteOnDocumentCreatedAsync(Puntea);
			cv.WebMessageReceived += MesajPrimit;
			// Pop-ups never open inside the pane; they go through Deschide, which opens only
			// allowed addresses in the system browser.
			cv.NewWindowRequested += (_, e) => { e.Handled = true; Deschide(e.Uri); };
			// Layoutul iniţial nu se aplică randării până la următoare invalidare:
			// improspătează o singură dată, la terminarea primei încărcări.
			bool prima = true;
			cv.NavigationCompleted += (_, _) => { if (prima) { prima = false; Improspateaza(); } };
			string url = AdresaPortalului + "/asistent?mod=paleta";
			Jurnal.Scrie("panou: incarc " + url);
			cv.Navigate(url);
		}
		catch (Exception e)
		{
			Jurnal.Eroare("panou.webview2", e);
			// With _web cleared, Improspateaza and any late reply from MesajPrimit become no-ops.
			_web = null;
			_radacina.Children.Clear();
			StackPanel p = new() { Margin = new Thickness(12) };
			p.Children.Add(Mesaj("Chatul nu poate rula în această versiune de Revit (lipsește componenta WebView2)."
				+ " Îl poți folosi în browser, cu același cont."));
			Button b = new() { Content = "Deschide chatul în browser", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
			b.Click += (_, _) => Deschide(AdresaPortalului + "/asistent");
			p.Children.Add(b);
			_radacina.Children.Add(p);
		}
	}

	private static TextBlock Mesaj(string text)
	{
		TextBlock t = new() { Text = text, Margin = new Thickness(12) };
		t.TextWrapping = TextWrapping.Wrap;
		return t;
	}

	/// <summary>Punte JS↔C#: pagina trimite {id, fn, arg} și primește {id, rez}.
	/// Funcțiile sunt Jeton, Context, LeagaDosar și Deschide.</summary>
	private async void MesajPrimit(object sender, CoreWebView2WebMessageReceivedEventArgs e)
	{
		string sursa = e.Source ?? "";
		string portal = AdresaPortalului;
		if (!sursa.StartsWith(portal + "/", StringComparison.OrdinalIgnoreCase)
			&& !string.Equals(sursa, portal, StringComparison.OrdinalIgnoreCase))
		{
			Jurnal.Scrie("panou: mesaj ignorat de la "
				+ sursa.Substring(0, Math.Min(120, sursa.Length)));
			return;
		}
		string id = "", fn = "", arg = "";
		try
		{
			var m = JsonCititor.Obiect(e.WebMessageAsJson);
			id = JsonCititor.Text(m, "id");
			fn = JsonCititor.Text(m, "fn");
			arg = JsonCititor.Text(m, "arg");
		}
		catch (FormatException) { return; }

		string rez;
		// Raspunde runs on the thread pool so its HTTP calls do not block the UI. Any exception
		// becomes an "intern" error reply.
		try { rez = await Task.Run(() => Raspunde(fn, arg)); }
		catch (Exception ex)
		{
			Jurnal.Eroare("panou.mesaj." + fn, ex);
			rez = Eroare("intern", "Add-in-ul Revit a dat o eroare; am trimis-o echipei Brivetro.");
		}
		var pachet = new JsonScriitor().Obiect().Text("id", id).Text("rez", rez).GataObiect().ToString();
		// If the view is gone, the reply is dropped.
		_web?.CoreWebView2?.PostWebMessageAsJson(pachet);
	}

	private static string Eroare(string cod, string mesaj)
		=> new JsonScriitor().Obiect().Text("eroare", cod).Text("mesaj", mesaj).GataObiect().ToString();

	/// <summary>
	/// An unrecognised function name produces a "necunoscut" error object instead of throwing.
	/// </summary>
	private static string Raspunde(string fn, string arg) => fn switch {
		"Jeton" => VindeJeton(),
		"Context" => VindeContext(),
		"LeagaDosar" => LeagaDosar(arg),
		"Deschide" => Deschide(arg) ? "true" : "false",
		_ => Eroare("necunoscut", "functia „" + fn + "” nu exista in add-in-ul Revit"),
	};

	/// <summary>Jeton scurt pe sesiune: cheia nu intră niciodată în URL.</summary>
	private static string VindeJeton()
	{
		Legatura.Raspuns r = Legatura.CereCuCheia("POST", "/archicad/jeton-asistent", "{}", 10000);
		// Status mapping: 200 with a body returns the body unchanged. -1 means no key. 401 or 403
		// return the server body or a refusal message. 0 means no network. Any other status
		// returns the body or a generic server error.
		if (r.Cod == 200 && r.Corp.Length > 0) return r.Corp;
		if (r.Cod == -1) return Eroare("cheie", "Add-in-ul nu are cheia Brivetro: Brivetro › Conectare.");
		if (r.Cod == 401 || r.Cod == 403) return r.Corp.Length > 0 ? r.Corp
			: Eroare("cheie", "Cheia Brivetro a fost refuzată. Reconectează add-in-ul.");
		if (r.Cod == 0) return Eroare("retea", "Nu am legătură cu Brivetro. Verifică internetul și încearcă din nou.");
		return r.Corp.Length > 0 ? r.Corp : Eroare("server", "Serverul Brivetro nu a răspuns.");
	}

	/// <summary>Context: program, sesiune, proiect și selecție (goală); dosarul e adăugat
	/// dacă există, altfel e null.</summary>
	private static string VindeContext()
	{
		string dosar = Legatura.Dosar;
		var ctx = new JsonScriitor().Obiect()
			.Text("program", "revit")
			.Text("sesiune", Legatura.Sesiune)
			.Text("proiect", Legatura.Proiect)
			.Text("selectie", "");
		// An empty folder is written as JSON null rather than "".
		if (dosar.Length > 0) ctx.Text("dosar", dosar); else ctx.Cheie("dosar").Brut("null");
		return ctx.GataObiect().ToString();
	}

	/// <summary>Dosarul de chat al acestei sesiuni, ales prin Legatura.DosarAles;
	/// întoarce {"ok":true,...} sau {"eroare"}.</summary>
	private static string LeagaDosar(string arg)
	{
		string cod = (arg ?? "").Trim();
		// An empty code skips the format check and goes straight to DosarAles. A non-empty code
		// must pass FormaDosar first.
		if (cod.Length > 0 && !FormaDosar(cod)) return Eroare("dosar", "codul dosarului nu e valid");
		string eroare = Legatura.DosarAles(cod);
		return eroare.Length > 0 ? Eroare("dosar", eroare)
			: "{\"ok\":true,\"project_info\":false}";
	}

	private static bool FormaDosar(string cod)
	{
		// Accepts "D-" followed by 1 to 10 ASCII digits. "D-42" passes; "D-", "D-4a" and
		// "D-12345678901" (13 characters) fail.
		if (cod.Length < 3 || cod.Length > 12 || cod[0] != 'D' || cod[1] != '-') return false;
		for (int i = 2; i < cod.Length; i++) if (cod[i] < '0' || cod[i] > '9') return false;
		return true;
	}

	// Se deschid doar adresele portalului sau ale serverului; prefixul vine din
	// adresa portalului, nu dintr-o listă fixă, ca să meargă şi pe portalul de test.
	private static bool Deschide(string url)
	{
		// Allowed addresses are the exact portal address, anything under the portal followed by
		// "/", or anything under Legatura.Adresa followed by "/". Refused addresses are logged,
		// cut to 120 characters.
		if (string.IsNullOrEmpty(url) || (!url.StartsWith(AdresaPortalului + "/", StringComparison.OrdinalIgnoreCase)
			&& url != AdresaPortalului && !url.StartsWith(Legatura.Adresa + "/", StringComparison.OrdinalIgnoreCase)))
		{
			Jurnal.Scrie("panou: adresa refuzata la deschidere: "
				+ (url ?? "").Substring(0, Math.Min(120, (url ?? "").Length)));
			return false;
		}
		try
		{
			// UseShellExecute hands the URL to the default browser. A failure is logged and
			// reported as false.
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			return true;
		}
		catch (Exception e)
		{
			Jurnal.Scrie("panou: n-am putut deschide browserul: " + e.Message);
			return false;
		}
	}
}
