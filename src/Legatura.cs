/*
 * Keeps a Revit add-in connected to a remote server over HTTP. A background thread greets the
 * server to get a session, then reports project changes and queued error reports, and long-polls
 * for commands. It runs each command through Executor and posts the result back. Status text,
 * session id, project title, path fingerprint and linked folder sit in static fields under one
 * lock, so UI code reads them through the properties while the loop thread writes them. Porneste
 * starts the loop and Opreste cancels it, waits for it and clears the session. Drawing PDFs and
 * templates travel as separate binary transfers next to the JSON command channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BriveTro.Revit
{
    /// <summary>Legatura cu brivetro.ro.</summary>
    internal static class Legatura
    {
        /// <summary>Versiunea add-in-ului, trimisa in /archicad/salut.</summary>
        public const string VersiuneAddin = "0.9.2";

        /// <summary>
        /// Timp de așteptat pentru planșe, mai mult decât pentru comenzile obișnuite.
        /// </summary>
        private const int TimpPlanseMs = 280000;

        // stare
        private static readonly HashSet<string> Comenzi = new HashSet<string>
        {
            "context", "rezumat", "elemente", "selecteaza", "unealta", "planse", "ia_planse",
            "marcheaza", "sterge_marcaje", "modifica", "atribute", "preferinte", "arata", "plan", "plan_incheie",
            "fisiere", "deschide", "importa", "geo", "contururi", "plan_etaj", "cote", "materiale",
            "suprafete", "foi", "foaie", "planse_detalii", "setari", "biblioteca", "vedere_3d", "parcela", "desen_pdf",
            "sablon_urca", "sablon_deschide", "harta_sub", "export_ifc",
        };

        /// <summary>
        /// Guards the status, session, project, fingerprint, folder, flag and thread fields, so
        /// readers never see a title paired with another project's fingerprint.
        /// </summary>
        private static readonly object Lacat = new object();
        /// <summary>
        /// Text shown to the user; it stays at its initial value until the loop or Porneste
        /// replaces it.
        /// </summary>
        private static string _stare = "neconectat";
        /// <summary>
        /// An empty string means no session; Conectat is derived from its length.
        /// </summary>
        private static string _sesiune = "";
        private static string _proiect = "";
        /// <summary>
        /// Holds the lowercase hex SHA-256 from Amprenta, always 64 characters, or "" when no path
        /// was given.
        /// </summary>
        private static string _amprenta  = "";   // amprenta caii proiectului deschis
        private static string _dosar     = "";   // dosarul Brivetro al proiectului deschis
        public static string VersiuneRevit = ""; // anul real al Revit-ului (trimis in /archicad/salut)
        private static Thread _fir;
        /// <summary>
        /// Volatile so the loop thread sees Opreste's write without taking the lock; the loop
        /// checks it at the top of each pass and after each blocking request.
        /// </summary>
        private static volatile bool _opreste;
        /// <summary>
        /// Cancelling this token aborts the request in flight and wakes Doarme, so the loop can
        /// exit promptly.
        /// </summary>
        private static CancellationTokenSource _anulare;
        /// <summary>
        /// Set by ProiectCurent and cleared under the lock by CorpSalut or the loop, so each change
        /// is announced at most once.
        /// </summary>
        private static bool _proiectSchimbat;
        /// <summary>
        /// 16 hex characters of a fresh GUID, fixed for this process and sent with every salut.
        /// </summary>
        private static readonly string Instanta = Guid.NewGuid().ToString("N").Substring(0, 16);

        public static string Stare
        {
            get { lock (Lacat) return _stare; }
        }

        public static bool Conectat
        {
            // True once the loop has stored a session id; cleared when a poll fails or Opreste
            // runs.
            get { lock (Lacat) return _sesiune.Length > 0; }
        }

        public static string Sesiune
        {
            get { lock (Lacat) return _sesiune; }
        }

        public static string Proiect
        {
            get { lock (Lacat) return _proiect; }
        }

        /// <summary>Dosarul Brivetro spre care indreapta proiectul deschis
        /// (rezolvat de server). "" — proiectul nu e legat.</summary>
        public static string Dosar
        {
            get { lock (Lacat) return _dosar; }
        }

        /// <summary>Adresa fizica spre care pleaca cererile (pentru ferestrele de stare).</summary>
        public static string Adresa
        {
            // Re-reads the environment through Baza on each access.
            get { return Baza; }
        }

        /// <summary>Noteaza campul "dosar" dintr-un raspuns de server.</summary>
        private static void DosarDinRaspuns(string corp)
        {
            string d;
            // Any parse failure returns early, so a malformed reply keeps the previous folder.
            try { d = JsonCititor.Text(JsonCititor.Obiect(corp), "dosar"); }
            catch { return; }
            lock (Lacat)
            {
                // Only a real change is stored and logged, so identical repeated replies write
                // nothing to the log.
                if (_dosar == d) return;
                _dosar = d;
            }
            Jurnal.Scrie("dosar dupa server: " + (d.Length == 0 ? "(nelegat)" : d));
        }

        /// <summary>GET binar autentificat; null la eroare.
        /// Cheia e citită la fiecare cerere.</summary>
        internal static byte[] DescarcaCuCheia(string cale, int timeoutMs)
        {
            // An empty key returns null without touching the network.
            string cheia = Cheie.Citeste();
            if (cheia.Length == 0) return null;
            using (HttpClient c = Client())
            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
            {
                try
                {
                    HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, Baza + cale);
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cheia);
                    // The client has no timeout of its own, so this token's timeout is the only
                    // limit on the call.
                    HttpResponseMessage rsp = c.SendAsync(req, cts.Token).GetAwaiter().GetResult();
                    if (!rsp.IsSuccessStatusCode)
                    {
                        // Only the path before '?' is logged, so the query string stays out of the
                        // log.
                        Jurnal.Scrie("descarcare " + cale.Split('?')[0] + ": HTTP " + (int)rsp.StatusCode);
                        return null;
                    }
                    return rsp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Jurnal.Scrie("descarcare: " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>Cerere unică autentificată, cu cheia proaspată.</summary>
        internal static Raspuns CereCuCheia(string metoda, string cale, string corp, int timeoutMs)
        {
            string cheia = Cheie.Citeste();
            // Code -1 marks a missing key, distinct from the 0 that Cere returns when the
            // connection fails.
            if (cheia.Length == 0) return new Raspuns { Cod = -1, Corp = "" };
            using (HttpClient c = Client())
                return Cere(c, cheia, metoda, cale, corp, timeoutMs, CancellationToken.None);
        }

        /// <summary>Trimite serverului dosarul ales.
        /// "" = totul în regulă · altfel de ce n-a plecat.</summary>
        public static string DosarAles(string cod)
        {
            // Without a session there is nothing to attach the choice to, so the call fails before
            // any request.
            string sesiune = Sesiune;
            if (sesiune.Length == 0)
                return "add-in-ul nu e conectat la Brivetro (Brivetro › Conectare)";
            Raspuns r = CereCuCheia("POST", "/archicad/actualizeaza",
                new JsonScriitor().Obiect().Text("sesiune", sesiune).Text("dosar_ales", cod ?? "")
                    .GataObiect().ToString(), 10000);
            // Code 0 comes from Cere on a dropped or timed-out connection; any other non-200 code
            // is shown to the user.
            if (r.Cod != 200)
                return r.Cod == 0 ? "nu am legatura cu Brivetro; incearca din nou"
                                  : "serverul Brivetro n-a primit alegerea (HTTP " + r.Cod + ")";
            DosarDinRaspuns(r.Corp);
            // A non-empty code that the server does not echo back as the current folder is
            // reported as not belonging to the account. An empty code clears the link and succeeds
            // on any 200 reply.
            if ((cod ?? "").Length > 0 && Dosar != cod)
                return "dosarul " + cod + " nu e in contul tau";
            return "";
        }

        /// <summary>
        /// Writes the status under the lock, but logs outside it and only when the text actually
        /// changed.
        /// </summary>
        private static void SeteazaStare(string s)
        {
            bool schimba;
            lock (Lacat)
            {
                schimba = _stare != s;
                _stare = s;
            }
            if (schimba) Jurnal.Scrie("stare: " + s);
        }

        private static string Baza
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("DALTELOR_SERVER");
                // DALTELOR_SERVER overrides the base address. The trailing slash is trimmed so that
                // paths starting with "/" join cleanly.
                return string.IsNullOrWhiteSpace(s) ? "https://mcp.brivetro.ro" : s.Trim().TrimEnd('/');
            }
        }

        /// <summary>Notez proiectul curent ca să-l comunic serverului.</summary>
        public static void ProiectCurent(string titlu, string cale)
        {
            // The hash is computed before taking the lock; a null or empty path yields an empty
            // fingerprint.
            string amprenta = string.IsNullOrEmpty(cale) ? "" : Amprenta(cale);
            lock (Lacat)
            {
                // The same title and fingerprint return early without raising the flag, so
                // reopening the same project sends no update.
                if (_proiect == (titlu ?? "") && _amprenta == amprenta) return;
                _proiect = titlu ?? "";
                _amprenta = amprenta;
                _proiectSchimbat = true;
            }
        }

        private static string Amprenta(string cale)
        {
            // UTF-8 bytes of the path are hashed; the 32-byte digest becomes 64 lowercase hex
            // characters.
            using (SHA256 h = SHA256.Create())
            {
                byte[] a = h.ComputeHash(Encoding.UTF8.GetBytes(cale));
                StringBuilder s = new StringBuilder(a.Length * 2);
                foreach (byte b in a) s.Append(b.ToString("x2"));
                return s.ToString();
            }
        }

        // ciclul

        public static void Porneste()
        {
            // Under the lock so two callers cannot start two loop threads; a live thread makes
            // this a no-op.
            lock (Lacat)
            {
                if (_fir != null && _fir.IsAlive) return;
                string cheia = Cheie.Citeste();
                // With no key the status is set directly and no thread starts.
                if (cheia.Length == 0)
                {
                    _stare = "neconectat: lipseste cheia (tab-ul Brivetro > Conectare)";
                    return;
                }
                _opreste = false;
                _anulare = new CancellationTokenSource();
                // The key is captured once here, so a key saved later reaches the loop only after
                // Opreste and Porneste. The thread is a background thread, so it does not keep the
                // process alive.
                _fir = new Thread(() => Bucla(cheia, _anulare.Token)) { IsBackground = true, Name = "Brivetro legatura" };
                _fir.Start();
            }
        }

        /// <summary>
        /// The stop flag and the cancel come first, under the lock, so the loop leaves its long
        /// poll or sleep. The join happens outside the lock because the loop itself takes it.
        /// </summary>
        public static void Opreste(bool laRevedere)
        {
            Thread fir;
            string sesiune = "";
            lock (Lacat)
            {
                fir = _fir;
                _opreste = true;
                if (_anulare != null) _anulare.Cancel();
            }

            // If the loop was never started there is nothing to clear, and the status is left as
            // it is.
            if (fir == null) return;
            // Waits at most 5 seconds, then clears the session whether or not the thread has
            // ended.
            fir.Join(5000);

            lock (Lacat)
            {
                sesiune = _sesiune;
                _sesiune = "";
                _fir = null;
            }
            lock (Lacat) { _dosar = ""; }

            // The goodbye goes only when asked for and a session existed. It uses a freshly read
            // key and a 3-second limit, and any exception is swallowed.
            if (laRevedere && sesiune.Length > 0)
            {
                try
                {
                    using (HttpClient c = Client())
                    {
                        Cere(c, Cheie.Citeste(), "POST", "/archicad/la-revedere",
                            "{\"sesiune\":" + JsonScriitor.SirJson(sesiune) + "}", 3000, CancellationToken.None);
                    }
                }
                catch { }
            }
            SeteazaStare("deconectat");
        }

        private static HttpClient Client()
        {
            // The infinite client timeout leaves each request's limit to its own token, for
            // example 40 s for the long poll and 280 s for drawings.
            HttpClient c = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("DALTELOR-Revit-AddIn/" + VersiuneAddin);
            return c;
        }

        /// <summary>Un răspuns al serverului.</summary>
        internal struct Raspuns { public int Cod; public string Corp; public bool Anulat; }

        /// <summary>Cerere spre server. Întoarce codul HTTP (0 la legătura picată) și corpul.</summary>
        private static Raspuns Cere(HttpClient c, string cheia, string metoda, string cale, string corp, int timeoutMs, CancellationToken stop)
        {
            // The linked source is cancelled by either the caller's stop token or the timeout,
            // whichever comes first.
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                cts.CancelAfter(timeoutMs);
                try
                {
                    HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(metoda), Baza + cale);
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cheia);
                    // A null body sends no content, as the long-poll GET does.
                    if (corp != null)
                        req.Content = new StringContent(corp, Encoding.UTF8, "application/json");
                    HttpResponseMessage rsp = c.SendAsync(req, cts.Token).GetAwaiter().GetResult();
                    using (rsp)
                    {
                        return new Raspuns
                        {
                            Cod = (int)rsp.StatusCode,
                            Corp = rsp.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
                        };
                    }
                }
                catch (OperationCanceledException)
                {
                    // Anulat is true only when the stop token fired, not the timeout. That lets
                    // Bucla tell shutdown (leave the loop) apart from a slow server (code 0,
                    // retry).
                    return new Raspuns { Cod = 0, Corp = "", Anulat = stop.IsCancellationRequested };
                }
                catch (Exception ex)
                {
                    // Any other failure also yields code 0, with the exception type and message
                    // kept in Corp.
                    return new Raspuns { Cod = 0, Corp = ex.GetType().Name + ": " + ex.Message };
                }
            }
        }

        /// <summary>
        /// Prefers the server's "mesaj" field; otherwise code 0 gives "fara legatura" and, for
        /// example, 502 gives "HTTP 502".
        /// </summary>
        private static string Mesaj(Raspuns r)
        {
            try
            {
                string m = JsonCititor.Text(JsonCititor.Obiect(r.Corp), "mesaj");
                if (m.Length > 0) return m;
            }
            catch { }
            return r.Cod == 0 ? "fara legatura" : "HTTP " + r.Cod;
        }

        /// <summary>Trupul cererii de „salut"; notează ce proiect a fost anunțat.</summary>
        private static string CorpSalut(out string trimis)
        {
            string proiect, amprenta;
            // The flag is cleared under the same lock as the read, so the salut itself counts as
            // announcing this project. "trimis" lets Bucla skip sending the same
            // proiect|amprenta again.
            lock (Lacat) { proiect = _proiect; amprenta = _amprenta; _proiectSchimbat = false; }
            // For example, title "Casa" with no path gives "Casa|", which the loop compares with
            // later project keys.
            trimis = proiect + "|" + amprenta;
            // The project folder field is always sent empty, and the program version goes out as
            // "Revit " plus the stored year.
            JsonScriitor w = new JsonScriitor().Obiect()
                .Text("instanta", Instanta)
                .Text("program", "revit")
                .Text("proiect", proiect)
                .Text("amprenta", amprenta)
                .Text("dosar_proiect", "")
                .Text("calculator", Environment.MachineName)
                .Text("versiune_archicad", "Revit " + VersiuneRevit)
                .Text("versiune_addon", VersiuneAddin);
            return w.GataObiect().ToString();
        }

        private static void Doarme(int secunde, CancellationToken stop)
        {
            // Wakes early when the stop token is cancelled, so shutdown does not wait out a
            // 300-second pause.
            stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(secunde));
        }

        /// <summary>
        /// Buclă robustă: orice eroare se loghează și se reîncearcă.
        /// </summary>
        private static void Bucla(string cheia, CancellationToken stop)
        {
            // Each pass does one of two things. Without a session it greets the server. With a
            // session it sends any project change and pending error reports, long-polls up to 40
            // s, then runs the returned command.
            Jurnal.Scrie("porneste legatura spre " + Baza + ", add-in " + VersiuneAddin + ", Revit " + VersiuneRevit);

            using (HttpClient c = Client())
            {
                string sesiune = "";
                string trimis = "";
                // Backoff in seconds for network failures: 2, 4, 8, 16, 32, then capped at 60.
                // Only a successful salut resets it to 2.
                int intarziere = 2;

                while (!_opreste)
                {
                    if (sesiune.Length == 0)
                    {
                        // salut
                        Raspuns r = Cere(c, cheia, "POST", "/archicad/salut", CorpSalut(out trimis), 30000, stop);
                        // Cancelled by Opreste, so leave the loop instead of treating it as a
                        // failure.
                        if (r.Anulat) break;
                        if (_opreste) break;

                        string sid = "";
                        if (r.Cod == 200)
                        {
                            try { sid = JsonCititor.Text(JsonCititor.Obiect(r.Corp), "sesiune"); }
                            catch { }
                        }

                        // Success needs a 200 carrying a non-empty session id; a 200 without one
                        // falls through to the generic retry branch.
                        if (sid.Length > 0)
                        {
                            DosarDinRaspuns(r.Corp);
                            Actualizare.DinSalut(r.Corp);
                            sesiune = sid;
                            lock (Lacat) { _sesiune = sid; }
                            intarziere = 2;
                            SeteazaStare("conectat la brivetro.ro");
                        }
                        else if (r.Cod == 401 || r.Cod == 403)
                        {
                            SeteazaStare("cheia a fost refuzata: " + Mesaj(r));
                            Doarme(300, stop); // nu batem serverul cu un cod invalid
                        }
                        else if (r.Cod == 409)
                        {
                            // A 409 shows the server's own message and waits a fixed 60 s without
                            // growing the backoff.
                            SeteazaStare(Mesaj(r));
                            Doarme(60, stop);
                        }
                        else
                        {
                            SeteazaStare("fara legatura cu brivetro.ro (" + Mesaj(r) + "); reincerc");
                            Doarme(intarziere, stop);
                            // For example, after four failures the delays were 2, 4, 8 and 16 s,
                            // and the next one is 32 s.
                            intarziere = Math.Min(intarziere * 2, 60);
                        }
                        // Restarts the pass, so the stop flag is checked before the next attempt.
                        continue;
                    }

                    // proiectul deschis s-a schimbat
                    string trupActualizare = null;
                    string cheieNouaP = null;
                    // The flag is read and cleared under the lock, and the body is built there, so
                    // title and fingerprint come from the same project.
                    lock (Lacat)
                    {
                        if (_proiectSchimbat)
                        {
                            _proiectSchimbat = false;
                            cheieNouaP = _proiect + "|" + _amprenta;
                            trupActualizare = new JsonScriitor().Obiect()
                                .Text("sesiune", sesiune)
                                .Text("proiect", _proiect)
                                .Text("amprenta", _amprenta)
                                .Text("dosar_proiect", "")
                                .GataObiect().ToString();
                        }
                    }
                    // Skips the update when the salut already announced this same pair. trimis is
                    // set whatever the reply is, so the same pair is not sent again.
                    if (trupActualizare != null && cheieNouaP != trimis)
                    {
                        Raspuns u = Cere(c, cheia, "POST", "/archicad/actualizeaza", trupActualizare, 15000, stop);
                        if (u.Cod == 200) DosarDinRaspuns(u.Corp); // dosarul proiectului nou
                        trimis = cheieNouaP;
                    }

                    // erorile din jurnal
                    TrimiteErorile(c, cheia, stop);

                    // aștept comanda
                    Raspuns g = Cere(c, cheia, "GET", "/archicad/asteapta?sesiune=" + Uri.EscapeDataString(sesiune), null, 40000, stop);
                    // Shutdown during the long poll leaves the loop before any command is handled.
                    if (g.Anulat) break;
                    if (_opreste) break;

                    if (g.Cod == 204) continue; // nicio comandă — îndată iar

                    if (g.Cod == 200)
                    {
                        Executa(c, cheia, sesiune, g.Corp, stop);
                    }
                    else if (g.Cod == 404)
                    {
                        // No pause follows, so the next pass greets the server again at once.
                        sesiune = ""; // sesiunea a expirat pe server
                        lock (Lacat) { _sesiune = ""; }
                    }
                    else
                    {
                        // Any other status drops the session. 401/403 waits 5 minutes; anything
                        // else waits out the current backoff and doubles it.
                        sesiune = "";
                        lock (Lacat) { _sesiune = ""; }
                        if (g.Cod == 401 || g.Cod == 403)
                        {
                            SeteazaStare("cheia a fost refuzata: " + Mesaj(g));
                            Doarme(300, stop);
                        }
                        else
                        {
                            SeteazaStare("legatura intrerupta (" + Mesaj(g) + "); reincerc");
                            Doarme(intarziere, stop);
                            intarziere = Math.Min(intarziere * 2, 60);
                        }
                    }
                }
            }
            Jurnal.Scrie("legatura oprita");
        }

        /// <summary>Trimite sus erorile notate în Jurnal, una câte una, până nu mai sunt
        /// sau cererea e anulată. O eroare netrimisă se notează în jurnal.</summary>
        private static void TrimiteErorile(HttpClient c, string cheia, CancellationToken stop)
        {
            Jurnal.Raport r;
            // Takes reports one at a time until Jurnal has none left to hand over.
            while (Jurnal.IaDeTrimis(out r))
            {
                string corp = new JsonScriitor().Obiect()
                    .Text("program", "revit").Text("tip", r.Tip).Text("mesaj", r.Mesaj)
                    .Text("detalii", r.Detalii).Text("loc", r.Loc)
                    .Text("versiune", VersiuneAddin).Text("versiune_program", "Revit " + VersiuneRevit)
                    .GataObiect().ToString();
                Raspuns rsp = Cere(c, cheia, "POST", "/archicad/eroare", corp, 15000, stop);
                // A rejected report is only noted in the local log, naming where it came from.
                if (rsp.Cod != 200)
                {
                    Jurnal.Scrie("eroare netrimisa (" + rsp.Cod + "): " + r.Loc);
                }
                // Only a stop stops the drain; a timeout leaves Anulat false, and the next report
                // is tried.
                if (rsp.Anulat) break;
            }
        }

        /// <summary>
        /// Execută comanda și trimite rezultatul. Planșele se urcă separat, ca fișiere,
        /// iar rezultatul spune ce s-a trimis.
        /// </summary>
        private static void Executa(HttpClient c, string cheia, string sesiune, string corp, CancellationToken stop)
        {
            // parametri stays "{}" when the command carries none or carries a non-object.
            string id = "", fel = "", parametri = "{}";
            try
            {
                Dictionary<string, object> cv = JsonCititor.Obiect(corp);
                Dictionary<string, object> com = cv.TryGetValue("comanda", out var cmv) ? cmv as Dictionary<string, object> : null;
                // A reply without a "comanda" object is ignored, and nothing is posted back.
                if (com == null) return;
                id = JsonCititor.Text(com, "id");
                fel = JsonCititor.Text(com, "fel");
                object pv;
                // The parsed parameters are .NET objects, so JsonDin writes them back to JSON text
                // for Executor.
                if (com.TryGetValue("parametri", out pv) && pv is Dictionary<string, object>)
                    parametri = JsonDin(pv);
            }
            catch (FormatException) { return; }

            // Comenzile cu „_" sunt interne — nu se cer de la server.
            if (fel.Length == 0 || fel[0] == '_') return;

            // Start tick for the duration written to the log line.
            int t0 = Environment.TickCount;
            string rez = null, err = null;
            // A command outside the list is still answered, with an error naming this add-in's
            // version.
            if (!Comenzi.Contains(fel))
            {
                err = "comanda „" + fel + "” nu e inca disponibila in add-in-ul Revit " + Legatura.VersiuneAddin;
            }
            else
            {
            try
            {
                // These commands leave files on disk that must be uploaded before the result is
                // sent.
                bool isPlan = fel == "ia_planse" || fel == "plan_etaj" || fel == "foaie" || fel == "vedere_3d" || fel == "export_ifc";
                if (fel == "sablon_deschide")
                {
                    rez = DescarcaSablonul(c, cheia, sesiune, id, parametri, stop);
                }
                else
                {
                // Time limits: export_ifc 400000 ms; drawing, surface and sheet-detail commands
                // 280000; file and import commands 170000; all others, such as "rezumat", 45000.
                rez = Executor.Ruleaza(fel, parametri,
                    fel == "export_ifc" ? 400000 : isPlan ? TimpPlanseMs : (fel == "suprafete" || fel == "planse_detalii") ? TimpPlanseMs
                    : (fel == "modifica" || fel == "fisiere" || fel == "deschide" || fel == "importa" || fel == "parcela" || fel == "desen_pdf" || fel == "sablon_urca") ? 170000 : 45000);
                // Replaces the result with the upload summary; err is set when not a single file
                // was uploaded.
                if (isPlan) rez = TrimitePlanse(c, cheia, sesiune, id, rez, stop, out err);
                // UrcaSablonul throws on any upload problem, and the catch below turns that into
                // the reply's error.
                if (fel == "sablon_urca") rez = UrcaSablonul(c, cheia, sesiune, id, rez, stop);
                }
            }
            catch (Exception ex) { err = ex.Message; }
            }

            JsonScriitor w = new JsonScriitor().Obiect()
                .Text("sesiune", sesiune).Text("comanda", id);
            // Brut inserts the text as written, so the result must already be JSON.
            if (err == null) w.Cheie("rezultat").Brut(rez);
            else w.Text("eroare", err);

            // The reply's status is only logged; a failed post is not retried.
            Raspuns rsp = Cere(c, cheia, "POST", "/archicad/raspuns", w.GataObiect().ToString(), 30000, stop);
            Jurnal.Scrie("comanda " + fel + ": " + (err == null ? "ok" : "eroare: " + err)
                + ", " + (Environment.TickCount - t0) + " ms, " + (rez?.Length ?? 0) + " octeti, trimis HTTP " + rsp.Cod);
        }

        private static string Sha256(byte[] date)
        {
            // Same lowercase hex format as the hashes it is compared with, so the string
            // comparisons below are exact.
            using (System.Security.Cryptography.SHA256 s = System.Security.Cryptography.SHA256.Create())
                return string.Concat(s.ComputeHash(date).Select(x => x.ToString("x2")));
        }

        /// <summary>Urcă la server șablonul citit și verifică amprenta primită.</summary>
        private static string UrcaSablonul(HttpClient c, string cheia, string sesiune, string comanda, string rez, CancellationToken stop)
        {
            Dictionary<string, object> d = JsonCititor.Obiect(rez);
            // Only a true boolean "de_trimis" triggers an upload; otherwise Executor's result
            // passes through unchanged.
            bool de = d.TryGetValue("de_trimis", out var dv) && dv is bool && (bool)dv;
            if (!de) return rez;
            string cale = JsonCititor.Text(d, "cale"), nume = JsonCititor.Text(d, "nume_fisier");
            byte[] date = SablonRte.Citeste(cale);
            // An empty file or one over SablonRte.MaxOcteti fails before any request is made.
            if (date.Length == 0 || date.Length > SablonRte.MaxOcteti)
                throw new InvalidOperationException(nume + ": fisierul nu s-a putut citi");
            Raspuns rsp = CereOcteti(c, cheia, "/archicad/sablon-tpl?sesiune=" + Uri.EscapeDataString(sesiune)
                                     + "&comanda=" + Uri.EscapeDataString(comanda) + "&nume=" + Uri.EscapeDataString(nume), date, 180000, stop);
            Jurnal.Scrie("sablon_urca: " + date.Length + " octeti, HTTP " + rsp.Cod);
            if (rsp.Cod != 200)
                throw new InvalidOperationException(nume + ": serverul n-a primit sablonul ("
                    + (rsp.Cod == 0 ? "fara legatura" : "HTTP " + rsp.Cod + " " + Mesaj(rsp)) + ")");
            string sha = JsonCititor.Text(JsonCititor.Obiect(rsp.Corp), "sha256");
            // The server's reported hash must match the local one, so a damaged upload ends as an
            // error rather than a success.
            if (sha != Sha256(date)) throw new InvalidOperationException(nume + ": amprenta primita de server nu se potriveste cu fisierul");
            // The result sent back becomes this summary instead of Executor's output.
            return new JsonScriitor().Obiect().Bool("trimis", true).Text("sha256", sha).Text("nume", nume).Intreg("octeti", date.Length).GataObiect().ToString();
        }

        /// <summary>Descarcă șablonul de la server, îi verifică amprenta și îl deschide
        /// din fișierul temporar, care se șterge apoi.</summary>
        private static string DescarcaSablonul(HttpClient c, string cheia, string sesiune, string comanda, string parametri, CancellationToken stop)
        {
            // The expected hash and display name come from the command's parameters.
            Dictionary<string, object> d = JsonCititor.Obiect(parametri);
            string sha = JsonCititor.Text(d, "sha256"), nume = JsonCititor.Text(d, "nume");
            byte[] date;
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                // 180 s limit, also cancelled by stop; failures propagate to Executa's catch and
                // become the reply's error.
                cts.CancelAfter(180000);
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get,
                    Baza + "/archicad/sablon-tpl?sesiune=" + Uri.EscapeDataString(sesiune)
                    + "&comanda=" + Uri.EscapeDataString(comanda));
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cheia);
                using (HttpResponseMessage rsp = c.SendAsync(req, cts.Token).GetAwaiter().GetResult())
                {
                    if (!rsp.IsSuccessStatusCode)
                        throw new InvalidOperationException("sablonul nu s-a descarcat (HTTP " + (int)rsp.StatusCode + " "
                                                             + rsp.Content.ReadAsStringAsync().GetAwaiter().GetResult() + ")");
                    date = rsp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            Jurnal.Scrie("sablon_deschide: " + date.Length + " octeti");
            // The hash is checked before anything is written to disk.
            if (Sha256(date) != sha) throw new InvalidOperationException("sablonul descarcat nu are amprenta asteptata; nu l-am deschis");
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BriveTro-sabloane");
            System.IO.Directory.CreateDirectory(dir);
            // The name uses the first 16 characters of the hash; after the match the hash has 64
            // characters, so the substring always fits.
            string tmp = System.IO.Path.Combine(dir, sha.Substring(0, 16) + ".rte");
            System.IO.File.WriteAllBytes(tmp, date);
            try
            {
                // Runs the underscore command that Executa refuses from the server. The temporary
                // file is deleted afterwards whatever the outcome.
                return Executor.Ruleaza("_sablon_deschide", new JsonScriitor().Obiect().Text("temp", tmp).Text("nume", nume).GataObiect().ToString(), 170000);
            }
            finally { try { System.IO.File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Urcă fișierele PDF lăsate de Revit — una câte una, prin /archicad/plansa.
        /// Fișierele se șterg imediat; fără reușite → eroare, nu document gol.
        /// </summary>
        private static string TrimitePlanse(HttpClient c, string cheia, string sesiune, string comanda, string rez, CancellationToken stop, out string err)
        {
            err = null;
            Dictionary<string, object> d;
            // A result that is not JSON, or has no "fisiere" list, is returned unchanged with err
            // left null.
            try { d = JsonCititor.Obiect(rez); } catch (FormatException) { return rez; }
            object fv;
            if (!d.TryGetValue("fisiere", out fv) || fv as List<object> == null) return rez;

            List<string> erori = new List<string>();
            // Errors Executor already reported are carried into the final list ahead of upload
            // errors.
            if (d.TryGetValue("erori", out var ev) && ev is List<object> lev)
                erori.AddRange(lev.OfType<string>());

            JsonScriitor w = new JsonScriitor().Obiect().Cheie("trimise").Lista();
            int ok = 0;
            // List entries that are not objects are skipped, and so are entries missing a path or
            // name.
            foreach (Dictionary<string, object> f in (fv as List<object>).OfType<Dictionary<string, object>>())
            {
                string cale = JsonCititor.Text(f, "cale");
                string nume = JsonCititor.Text(f, "nume");
                if (string.IsNullOrEmpty(cale) || string.IsNullOrEmpty(nume)) continue;
                byte[] octeti = null;
                try { octeti = System.IO.File.ReadAllBytes(cale); }
                catch { }
                // The file is deleted right after reading and before the upload, so no file stays
                // behind whether or not the upload works.
                try { System.IO.File.Delete(cale); } catch { }
                if (octeti == null || octeti.Length == 0) { erori.Add(nume + ": fisierul nu s-a putut citi"); continue; }

                Raspuns rsp = CereOcteti(c, cheia, "/archicad/plansa?sesiune="
                    + Uri.EscapeDataString(sesiune) + "&comanda=" + Uri.EscapeDataString(comanda)
                    + "&nume=" + Uri.EscapeDataString(nume), octeti, 120000, stop);
                if (rsp.Cod != 200)
                {
                    erori.Add(nume + ": serverul n-a primit fisierul ("
                              + (rsp.Cod == 0 ? "fara legatura" : "HTTP " + rsp.Cod + " " + Mesaj(rsp)) + ")");
                    continue;
                }
                long? doc = null;
                // The server's document number is optional; if it is missing or unreadable,
                // "document" is written as null.
                try { doc = JsonCititor.Intreg(JsonCititor.Obiect(rsp.Corp), "document"); } catch { }
                w.Obiect().Text("nume", nume).Cheie("document");
                if (doc.HasValue) w.Intreg(doc.Value); else w.Nul();
                w.Intreg("octeti", octeti.Length).GataObiect();
                ok++;
            }
            // Resulting shape: {"trimise":[{"nume","document","octeti"}...],"erori":[...]}.
            w.GataLista().Cheie("erori").Lista();
            foreach (string e in erori) w.Text(e);
            w.GataLista().GataObiect();

            // With no success the call fails with the first error. For example, two files both
            // rejected give "nicio plansa trimisa: " plus the first file's error.
            if (ok == 0)
            {
                err = erori.Count == 0 ? "nicio plansa trimisa" : "nicio plansa trimisa: " + erori[0];
                return null;
            }
            return w.ToString();
        }

        /// <summary>
        /// Same result handling as Cere, but always a POST with a raw byte body labelled
        /// application/pdf.
        /// </summary>
        private static Raspuns CereOcteti(HttpClient c, string cheia, string cale, byte[] corp, int timeoutMs, CancellationToken stop)
        {
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                cts.CancelAfter(timeoutMs);
                try
                {
                    HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, Baza + cale);
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cheia);
                    req.Content = new ByteArrayContent(corp);
                    req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
                    HttpResponseMessage rsp = c.SendAsync(req, cts.Token).GetAwaiter().GetResult();
                    using (rsp)
                        return new Raspuns { Cod = (int)rsp.StatusCode, Corp = rsp.Content.ReadAsStringAsync().GetAwaiter().GetResult() };
                }
                catch (OperationCanceledException)
                {
                    return new Raspuns { Cod = 0, Corp = "", Anulat = stop.IsCancellationRequested };
                }
                catch (Exception ex)
                {
                    return new Raspuns { Cod = 0, Corp = ex.GetType().Name + ": " + ex.Message };
                }
            }
        }

        /// <summary>Scrie o valoare .NET (string/bool/double/Dictionary/List) ca JSON compact.</summary>
        private static string JsonDin(object v)
        {
            // Fresh writer with no open object, so the output is only the value itself.
            JsonScriitor w = new JsonScriitor();
            Scrie(w, v);
            return w.ToString();
        }

        private static void Scrie(JsonScriitor w, object v)
        {
            // Recurses through nested dictionaries and lists, keeping the keys in the dictionary's
            // enumeration order.
            switch (v)
            {
                case null: w.Nul(); break;
                case string s: w.Text(s); break;
                case bool b: w.Bool(b); break;
                case double d: w.Numar(d, 10); break;
                case Dictionary<string, object> o:
                    w.Obiect();
                    foreach (KeyValuePair<string, object> kv in o)
                    {
                        w.Cheie(kv.Key);
                        Scrie(w, kv.Value);
                    }
                    w.GataObiect();
                    break;
                case List<object> l:
                    w.Lista();
                    foreach (object x in l) Scrie(w, x);
                    w.GataLista();
                    break;
            }
        }
    }
}
