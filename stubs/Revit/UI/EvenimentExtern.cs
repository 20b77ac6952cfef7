// Stand-in pentru API-ul Revit: ExternalEvent (Raise pune handler-ul în coadă; gazda rulează coada pe firul
// ei, cum ar face Revit când are timp) și comenzile postate (RevitCommandId, PostCommand).
#nullable enable

namespace Autodesk.Revit.UI
{
    public partial interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public partial class ExternalEvent : IDisposable
    {
        private static readonly object Lacat = new();
        private static readonly List<ExternalEvent> _coada = new();

        private readonly IExternalEventHandler _handler;
        private bool _eliberat;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentException("handler is null"));

        /// <summary>Pune handler-ul în coada lui Revit; Pending dacă e deja acolo, Denied după Dispose.</summary>
        public ExternalEventRequest Raise()
        {
            lock (Lacat)
            {
                if (_eliberat) return ExternalEventRequest.Denied;
                if (_coada.Contains(this)) return ExternalEventRequest.Pending;
                _coada.Add(this);
                Monitor.PulseAll(Lacat);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Lacat)
            {
                _eliberat = true;
                _coada.Remove(this);
            }
        }

        // ---- pentru gazdă și teste ----

        /// <summary>Gazda (firul „Revit”): rulează, în ordinea ridicării, handler-ele tuturor evenimentelor
        /// din coadă cu aplicația dată, apoi schimbarea de vedere cerută și comanda postată, dacă sunt. Întoarce câte handler-e au rulat.
        /// O excepție dintr-un handler se scrie la stderr și nu le oprește pe celelalte.</summary>
        public static int RuleazaInAsteptare(UIApplication app)
        {
            List<ExternalEvent> lot;
            lock (Lacat)
            {
                lot = _coada.ToList();
                _coada.Clear();
            }
            foreach (var e in lot)
            {
                try { e._handler.Execute(app); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[Revit] evenimentul extern „" + NumeSigur(e._handler) + "” a aruncat: " + ex);
                }
            }
            app.Stare.AplicaVedereaCeruta();
            app.RuleazaComandaPostata();
            return lot.Count;
        }

        /// <summary>Gazda: așteaptă cel mult <paramref name="milisecunde"/> să fie ridicat un eveniment;
        /// adevărat dacă e măcar unul în coadă.</summary>
        public static bool AsteaptaCereri(int milisecunde)
        {
            lock (Lacat)
            {
                if (_coada.Count == 0) Monitor.Wait(Lacat, milisecunde);
                return _coada.Count > 0;
            }
        }

        private static string NumeSigur(IExternalEventHandler h)
        {
            try { return h.GetName(); } catch { return h.GetType().Name; }
        }
    }

    public partial class RevitCommandId
    {
        private static readonly Dictionary<PostableCommand, RevitCommandId> _comenzi = new();

        private RevitCommandId(PostableCommand comanda) { Comanda = comanda; }

        internal PostableCommand Comanda { get; }

        /// <summary>Numele comenzii (aici numele din PostableCommand).</summary>
        public string Name => Comanda.ToString();

        /// <summary>Id-ul comenzii; null pentru o valoare care nu e comandă.</summary>
        public static RevitCommandId? LookupPostableCommandId(PostableCommand postableCommand)
        {
            if (!Enum.IsDefined(postableCommand)) return null;
            lock (_comenzi)
            {
                if (!_comenzi.TryGetValue(postableCommand, out var id)) _comenzi[postableCommand] = id = new RevitCommandId(postableCommand);
                return id;
            }
        }
    }

    public partial class UIApplication
    {
        /// <summary>Se poate posta când e un document deschis în interfață și nu așteaptă deja altă comandă.</summary>
        public bool CanPostCommand(RevitCommandId commandId)
        {
            if (commandId == null) throw new Autodesk.Revit.Exceptions.ArgumentException("commandId is null");
            lock (Stare.Lacat) return Stare.ComandaPostata == null && Stare.DocumentActiv != null;
        }

        /// <summary>Pune comanda în coada lui Revit; rulează când controlul revine la Revit (la gazdă, după evenimentele externe).</summary>
        public void PostCommand(RevitCommandId commandId)
        {
            if (commandId == null) throw new Autodesk.Revit.Exceptions.ArgumentException("commandId is null");
            lock (Stare.Lacat)
            {
                if (Stare.ComandaPostata != null) throw EroriUi.Operatie("A command has already been posted.");
                if (Stare.DocumentActiv == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The command cannot be posted.");
                Stare.ComandaPostata = commandId;
            }
        }

        /// <summary>Revit „rulează” comanda postată: aici unealta ar aștepta omul; se scrie și se scoate din coadă.</summary>
        internal void RuleazaComandaPostata()
        {
            RevitCommandId? id;
            lock (Stare.Lacat)
            {
                id = Stare.ComandaPostata;
                Stare.ComandaPostata = null;
            }
            if (id != null) Console.WriteLine("[Revit] comanda postată rulează: " + id.Name);
        }
    }
}
