using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace BriveTro.Revit;

/// <summary>Update-ul semi-automat: nu copiem singuri un .dll într-un program în uz fără
/// acordul omului. /salut spune dacă e versiune mai nouă (cu amprenta și semnătura ei).
/// O dată pe versiune oferită întreabă; la „da" descarcă add-in-ul, îl verifică și îl pune
/// unde stă; versiunea nouă intră la următoarea pornire a Revit-ului. Sub Program Files
/// apare dialogul UAC.</summary>
internal static class Actualizare
{
    // cheia publică (P-256), coordonatele X și Y
    private static readonly byte[] X =
    {
        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
    };
    private static readonly byte[] Y =
    {
        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
        0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
    };

    private static ExternalEvent? _intreaba;
    private static readonly object Lacat = new();
    /// <summary>
    /// Holds the version already offered, so repeated /salut replies raise the dialog only once per
    /// version. It is cleared after a failed install so the next /salut asks again.
    /// </summary>
    private static string _intrebatPentru = "";   // o versiune oferită = o întrebare
    private static string? _oferitaVersiune, _sha, _semnatura;
    private static bool _instalata;               // la următoarea pornire e gata

    public static void Initializeaza()
    {
        _intreaba = ExternalEvent.Create(new Intrebare());
        StergeVechi();
    }

    public static void Elibereaza() => _intreaba?.Dispose();

    /// <summary>Apelat din Legatura la fiecare /salut.</summary>
    public static void DinSalut(string corp)
    {
        try
        {
            var raspuns = JsonCititor.Obiect(corp);
            // If "actualizare" is missing or is not an object, there is no offer and the method
            // returns quietly.
            if (!raspuns.TryGetValue("actualizare", out var a) || a is not Dictionary<string, object?> d) return;
            var versiune = JsonCititor.Text(d, "versiune");
            // An empty version, or one not strictly newer than the running 0.9.2, is ignored.
            if (versiune.Length == 0 || !MaiNoua(versiune, Legatura.VersiuneAddin)) return;
            lock (Lacat)
            {
                // After a successful install, or for a version already asked about, no second
                // dialog appears.
                if (_instalata || _intrebatPentru == versiune) return;
                _intrebatPentru = versiune;
                _oferitaVersiune = versiune;
                // Lowercased because Sha256 yields lowercase hex and the later comparison is
                // ordinal.
                _sha = JsonCititor.Text(d, "sha256").ToLowerInvariant();
                _semnatura = JsonCititor.Text(d, "semnatura");
            }
            Jurnal.Scrie($"actualizare: serverul ofera {versiune} (am {Legatura.VersiuneAddin})");
            // The TaskDialog must run in a Revit API context, which the ExternalEvent provides.
            _intreaba?.Raise();
        }
        catch (Exception e) { Jurnal.Eroare("actualizare", e); }
    }

    /// <summary>
    /// Compares part by part as integers, and missing or non-numeric parts count as 0. Example:
    /// "0.10" vs "0.9.2" gives 10 &gt; 9, so it is newer. "1.0" vs "1.0.0" is equal, so it returns
    /// false.
    /// </summary>
    internal static bool MaiNoua(string a, string b)
    {
        static int[] p(string s) => (s ?? "").Split('.')
            .Select(x => int.TryParse(x, out var v) ? v : 0).ToArray();
        var x = p(a); var y = p(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int u = i < x.Length ? x[i] : 0, v = i < y.Length ? y[i] : 0;
            if (u != v) return u > v;
        }
        return false;
    }

    /// <summary>SHA-256 al datelor, în hex.</summary>
    internal static string Sha256(byte[] o)
    {
        using var sha = SHA256.Create();
        // "x2" gives two lowercase hex digits per byte: 64 characters for the 32-byte hash.
        return string.Concat(sha.ComputeHash(o).Select(b => b.ToString("x2")));
    }

    /// <summary>Semnătura (hex, 64 de octeți) se verifică cu cheia publică din add-in
    /// (P-256), pe biblioteca de criptografie din .NET.</summary>
    internal static bool SemnaturaBuna(string mesaj, string semnaturaHex)
    {
        // The raw r||s form is 64 bytes, or 128 hex characters; any other length fails before
        // parsing. Non-hex characters make Convert.ToByte throw, and the catch in Intrebare turns
        // that into the error text.
        if (string.IsNullOrEmpty(semnaturaHex) || semnaturaHex.Length != 128) return false;
        var brut = new byte[64];
        for (int i = 0; i < 64; i++)
            brut[i] = Convert.ToByte(semnaturaHex.Substring(i * 2, 2), 16);
        using var cheie = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = X, Y = Y }
        });
        // VerifyData hashes the UTF-8 message with SHA-256 itself, so the signer must sign exactly
        // the same string.
        return cheie.VerifyData(Encoding.UTF8.GetBytes(mesaj), brut, HashAlgorithmName.SHA256);
    }

    private static int AnulRevit()
    {
        // Takes the leading digits of VersiuneRevit, e.g. "2025 (build …)" gives 2025. Null or no
        // digits gives 0.
        var cifre = new string((Legatura.VersiuneRevit ?? "").TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(cifre, out var v) ? v : 0;
    }

    /// <summary>Descarcă .dll-ul pentru această versiune de Revit, îl verifică (amprentă +
    /// semnătură) și îl pune în locul dll-ului add-in-ului. Revit-ul ține dll-ul încărcat;
    /// versiunea nouă intră la următoarea pornire. Întoarce "" la succes, altfel motivul.</summary>
    private static string Instaleaza(string versiune, string sha, string semnatura)
    {
        var ac = AnulRevit();
        var sesiune = Legatura.Sesiune;
        // Year 0 means the Revit version is unknown; both the year and the session go into the
        // download query.
        if (ac == 0 || sesiune.Length == 0) return "legatura cu brivetro.ro nu e deschisa";

        var date = Legatura.DescarcaCuCheia(
            $"/archicad/actualizare?sesiune={Uri.EscapeDataString(sesiune)}&ac={ac}", 180_000);
        if (date is null || date.Length == 0) return "descarcarea n-a mers";

        var amprenta = Sha256(date);
        // Only the first 12 hex characters of the computed hash go into the message.
        if (amprenta != sha) return $"amprenta fisierului nu se potriveste ({amprenta[..12]}…)";
        // The signed text binds Revit year, version and hash, so a signature for one year or
        // version does not match another.
        if (!SemnaturaBuna($"DALTELOR-revit-actualizare|{ac}|{versiune}|{sha}", semnatura))
            return "semnatura nu e a Brivetro: nu instalez";

        var aici = typeof(Actualizare).Assembly.Location;
        var vechi = aici + ".vechi";
        try
        {
            // A backup left over from a failed startup cleanup would block File.Move, which fails
            // when the target exists.
            if (File.Exists(vechi)) File.Delete(vechi);
            // Windows lasă redenumirea unui dll în uz: versiunea nouă intră la pornirea Revit-ului
            File.Move(aici, vechi);
            // The new bytes take the original name, so Revit loads them at the next start.
            File.WriteAllBytes(aici, date);
            return "";
        }
        catch (UnauthorizedAccessException)
        {
            // sub Program Files fără drept: apare dialogul UAC
            if (!File.Exists(aici) && File.Exists(vechi))
                try { File.Move(vechi, aici); } catch { }   // dll-ul vechi înapoi la locul lui
            // The version ends up in a file name and a cmd line, so only digits and dots pass.
            if (!versiune.All(c => char.IsDigit(c) || c == '.'))
                return "versiunea oferită nu e validă";
            var tmp = Path.Combine(Path.GetTempPath(), $"BriveTro.Revit.{versiune}.dll");
            File.WriteAllBytes(tmp, date);
            // Errors from del are silenced. In cmd, && binds tighter than &, so the new file is
            // moved in only if moving the current dll aside worked.
            var comanda = $"/c del /f /q \"{vechi}\" 2>nul & move /y \"{aici}\" \"{vechi}\" " +
                          $"&& move /y \"{tmp}\" \"{aici}\"";
            try
            {
                // "runas" with UseShellExecute asks for elevation; a refused prompt throws and is
                // reported below.
                var inlocuit = new ProcessStartInfo("cmd.exe", comanda)
                {
                    Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden
                };
                using var p = Process.Start(inlocuit);
                // Waits at most 60 s. The outcome is judged by the file check below, not by the
                // exit code.
                p?.WaitForExit(60_000);
            }
            catch (Exception e) { return $"omul n-a dat drepturile de administrator ({e.Message})"; }
            // Success only when the dll at the original path now hashes to the expected value.
            return File.Exists(aici) && Sha256(File.ReadAllBytes(aici)) == sha
                ? "" : "mutarea cu drepturi de administrator n-a mers";
        }
    }

    private static void StergeVechi()
    {
        try
        {
            // The backup left by the last update; this runs at startup.
            var vechi = typeof(Actualizare).Assembly.Location + ".vechi";
            if (File.Exists(vechi)) File.Delete(vechi);
        }
        catch { /* dll-ul vechi nu se poate șterge acum; rămâne pentru data viitoare */ }
    }

    private sealed class Intrebare : IExternalEventHandler
    {
        public string GetName() => "Brivetro: actualizare";

        public void Execute(UIApplication app)
        {
            string? versiune, sha, semnatura;
            // Copied under the lock so a concurrent /salut cannot mix fields of two offers.
            lock (Lacat) { versiune = _oferitaVersiune; sha = _sha; semnatura = _semnatura; }
            if (versiune is null) return;
            var d = new TaskDialog("Brivetro")
            {
                MainInstruction = "Există o versiune nouă a add-in-ului Brivetro",
                MainContent = $"Versiunea {versiune} (ai {Legatura.VersiuneAddin}). O descarc și o instalez acum; " +
                              "intră la următoarea pornire a lui Revit. Fișierul e verificat " +
                              "(semnătura Brivetro) înainte de instalare.",
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel,
            };
            d.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Actualizează",
                "Proiectul deschis nu se atinge.");
            // Cancel, closing the dialog or anything but the link means postponing.
            // _intrebatPentru keeps the version, so it is not asked again this session.
            if (d.Show() != (TaskDialogResult)TaskDialogCommandLinkId.CommandLink1)
            {
                Jurnal.Scrie($"actualizare: omul a amanat {versiune}");
                return;
            }
            // descărcarea și scrierea nu pe firul Revit-ului
            Task.Run(() =>
            {
                string eroare;
                // sha and semnatura were set under the lock together with versiune, so they are
                // non-null here.
                try { eroare = Instaleaza(versiune, sha!, semnatura!); }
                catch (Exception e) { eroare = e.Message; }
                if (eroare.Length == 0)
                {
                    lock (Lacat) { _instalata = true; }
                    Jurnal.Scrie($"actualizare: {versiune} instalata, intra la urmatoarea pornire");
                    Bulina.Anunta($"Add-in-ul Brivetro {versiune} e instalat. Intră la următoarea pornire a lui Revit.");
                }
                else
                {
                    Jurnal.Scrie($"actualizare: {versiune} NU s-a instalat: {eroare}");
                    Bulina.Anunta($"Actualizarea Brivetro n-a mers: {eroare}. Rămâne versiunea de acum.");
                    // Clearing lets the next /salut offer the same version again.
                    lock (Lacat) { _intrebatPentru = ""; }
                }
            });
        }
    }
}
