// Stand-in pentru API-ul Revit: nucleul modelului în memorie (ElementId, Element, Document, Parameter,
// Category, Transaction). Celelalte fișiere adaugă membri acelorași clase, ca părți `partial`.
#nullable enable
using System.Collections;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long valoare) { Value = valoare; }
        public ElementId(BuiltInCategory cat) { Value = (long)cat; }
        public ElementId(BuiltInParameter param) { Value = (long)param; }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);
        public bool Equals(ElementId? alt) => alt is not null && alt.Value == Value;
        public override bool Equals(object? o) => o is ElementId alt && Equals(alt);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId? alt) => Value.CompareTo(alt?.Value ?? long.MinValue);
        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Câmpurile cu acest atribut nu se refac la RollBack (evidența tranzacțiilor).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class FaraRefacereAttribute : Attribute { }

    public partial class Element
    {
        /// <summary>Elementul se creează cu documentul său și se adaugă imediat în el.</summary>
        protected internal Element(Document doc)
        {
            Document = doc;
            doc.Adauga(this);
        }

        [FaraRefacere] private ElementId _id = ElementId.InvalidElementId;
        [FaraRefacere] private string _uniqueId = "";
        internal string _nume = "";
        internal ElementId _tip = ElementId.InvalidElementId;
        internal ElementId _etaj = ElementId.InvalidElementId;
        internal BuiltInCategory? _categorie;
        /// <summary>Parametrii după nume; cei cu BuiltInParameter au și cheia numerică.</summary>
        internal Dictionary<string, Parameter> _parametri = new();

        public Document Document { get; }
        public ElementId Id => _id;
        public string UniqueId => _uniqueId;
        public virtual string Name { get => _nume; set { Document.CereModificabil(); _nume = value; } }
        public bool IsValidObject => Document.Contine(this);
        public virtual Category? Category => _categorie is { } c ? Category.Din(Document, c) : null;
        public virtual ElementId LevelId => _etaj;

        /// <summary>Vederea care deține elementul (adnotări, detalii); InvalidElementId la elementele de model.</summary>
        internal ElementId _vedere = ElementId.InvalidElementId;
        public virtual ElementId OwnerViewId => _vedere;

        /// <summary>Poziția elementului (câmpul _locatie e al lui geo); clasele o pot da și altfel.</summary>
        public virtual Location? Location => _locatie;

        internal bool _fixat;
        public bool Pinned
        {
            get => _fixat;
            set { Document.CereModificabil(); _fixat = value; }
        }

        /// <summary>Chemat de mutări/rotiri (ElementTransformUtils) după ce locul s-a schimbat.</summary>
        internal virtual void Transforma(Transform t) { }

        public ElementId GetTypeId() => _tip;
        public virtual void ChangeTypeId(ElementId tip) { Document.CereModificabil(); _tip = tip; }

        internal void Inregistreaza(ElementId id, string uid) { _id = id; _uniqueId = uid; }

        public Parameter? get_Parameter(BuiltInParameter bip) =>
            _parametri.TryGetValue("#" + (long)bip, out var p) ? p : ParametruImplicit(bip) ?? ParametruGeneric(bip);

        /// <summary>Parametrii calculați de Revit (arii, volume…) îi dă fiecare tip de element.</summary>
        internal virtual Parameter? ParametruImplicit(BuiltInParameter bip) => null;

        public Parameter? LookupParameter(string nume)
        {
            AsiguraParametri();
            return _parametri.TryGetValue(nume, out var p) ? p : null;
        }

        public ParameterSet Parameters
        {
            get
            {
                AsiguraParametri();
                var set = new ParameterSet();
                foreach (var p in _parametri.Values.Distinct()) set.Insert(p);
                return set;
            }
        }

        /// <summary>Pune (sau creează) un parametru; folosit de creatorii de elemente și de teste.</summary>
        internal Parameter Param(BuiltInParameter bip, StorageType tip, object? valoare = null, string? nume = null, bool doarCitire = false)
        {
            if (!_parametri.TryGetValue("#" + (long)bip, out var p))
            {
                p = new Parameter(this, nume ?? LabelUtils.Eticheta(bip), tip, bip) { IsReadOnly = doarCitire };
                _parametri["#" + (long)bip] = p;
                _parametri.TryAdd(p.Definition.Name, p);
            }
            if (valoare != null) p._valoare = valoare;
            return p;
        }

        /// <summary>Un parametru al utilizatorului, găsit după nume.</summary>
        internal Parameter Param(string nume, StorageType tip, object? valoare = null)
        {
            if (!_parametri.TryGetValue(nume, out var p))
                _parametri[nume] = p = new Parameter(this, nume, tip, null);
            if (valoare != null) p._valoare = valoare;
            return p;
        }
    }

    public partial class Document
    {
        [FaraRefacere] private readonly SortedDictionary<long, Element> _elemente = new();
        [FaraRefacere] private long _urmatorId = 100000;
        [FaraRefacere] internal Transaction? _tranzactie;
        [FaraRefacere] internal int _niveluri;

        public string Title { get; internal set; } = "Proiect1";
        public string PathName { get; internal set; } = "";
        public bool IsFamilyDocument { get; internal set; }
        public bool IsModifiable => _tranzactie != null;
        public bool IsValidObject { get; internal set; } = true;

        internal void Adauga(Element e)
        {
            var id = new ElementId(_urmatorId++);
            e.Inregistreaza(id, Guid.NewGuid().ToString() + "-" + id.Value.ToString("x8"));
            _elemente[id.Value] = e;
        }

        /// <summary>Un id nou, din același șir cu elementele (subcategoriile au id de element).</summary>
        internal ElementId IdNou() => new ElementId(_urmatorId++);

        /// <summary>Categoriile interne, după BuiltInCategory.</summary>
        private Dictionary<BuiltInCategory, Category> _categorii = new();

        internal Category Categorie(BuiltInCategory c) =>
            _categorii.TryGetValue(c, out var cat) ? cat
                : throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not a category of this document.");

        /// <summary>Toate categoriile (interne și subcategorii), pentru căutarea după id.</summary>
        internal IEnumerable<Category> ToateCategoriile()
        {
            IEnumerable<Category> Cu(Category c) => c._subcategorii.SelectMany(Cu).Prepend(c);
            return _categorii.Values.Where(c => c._parinte == null).SelectMany(Cu);
        }

        internal Category? CategorieDupaId(ElementId? id) => id == null ? null : ToateCategoriile().FirstOrDefault(c => c.Id == id);

        internal bool Contine(Element e) => e.Id != ElementId.InvalidElementId && _elemente.TryGetValue(e.Id.Value, out var x) && ReferenceEquals(x, e);

        /// <summary>Elementele documentului, în ordinea creării.</summary>
        internal IEnumerable<Element> Elemente => _elemente.Values;

        /// <summary>Amprentele elementelor (null fără aplicație, când nu are cine anunța schimbările).</summary>
        internal Dictionary<long, string>? Amprente() => _aplicatie == null ? null : _elemente.ToDictionary(kv => kv.Key, kv => Stare.Amprenta(kv.Value));

        /// <summary>Anunță aplicația (DocumentChanged) ce s-a adăugat, șters și schimbat față de amprentele date.</summary>
        internal void AnuntaDiferente(Dictionary<long, string>? inainte)
        {
            if (_aplicatie is not { } app || inainte is null) return;
            var adaugate = _elemente.Keys.Where(id => !inainte.ContainsKey(id)).Select(id => new ElementId(id)).ToList();
            var sterse = inainte.Keys.Where(id => !_elemente.ContainsKey(id)).Select(id => new ElementId(id)).ToList();
            var modificate = _elemente.Where(kv => inainte.TryGetValue(kv.Key, out var a) && a != Stare.Amprenta(kv.Value)).Select(kv => kv.Value.Id).ToList();
            if (adaugate.Count + sterse.Count + modificate.Count > 0) app.AnuntaSchimbarea(this, adaugate, sterse, modificate);
        }

        /// <summary>Revit cere o tranzacție deschisă pentru orice modificare.</summary>
        internal void CereModificabil()
        {
            // Revit throws the more specific ModificationOutsideTransactionException for this
            // case, while this stub throws its base ApplicationException with the same message, so
            // a catch written for the specific type will not catch it.
            if (_tranzactie == null && _niveluri == 0)
                throw new Autodesk.Revit.Exceptions.ApplicationException(
                    "Attempt to modify the model outside of transaction.");
        }

        public Element? GetElement(ElementId? id) =>
            id != null && _elemente.TryGetValue(id.Value, out var e) ? e : null;

        public Element? GetElement(string? uniqueId) =>
            uniqueId == null ? null : _elemente.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            CereModificabil();
            var sterse = new List<ElementId>();
            if (!_elemente.ContainsKey(id.Value) && !StergeSubcategorie(id, sterse))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            StergeCuDependente(id, sterse);
            return sterse;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var sterse = new List<ElementId>();
            foreach (var id in ids.ToList())
            {
                CereModificabil();
                if (!StergeSubcategorie(id, sterse)) StergeCuDependente(id, sterse);
            }
            return sterse;
        }

        /// <summary>O subcategorie făcută de utilizator se șterge din părintele ei, cu stilurile ei grafice.</summary>
        private bool StergeSubcategorie(ElementId id, List<ElementId> sterse)
        {
            if (CategorieDupaId(id) is not { _parinte: { } parinte } sub || sub.Id.Value < 0) return false;
            parinte._subcategorii.Remove(sub);
            sterse.Add(id);
            foreach (var gs in _elemente.Values.OfType<GraphicsStyle>().Where(g => g.GraphicsStyleCategory == sub).Select(g => g.Id).ToList())
                StergeCuDependente(gs, sterse);
            return true;
        }

        /// <summary>Odată cu un element pleacă și cele găzduite de el sau care îl au ca proprietar.</summary>
        private void StergeCuDependente(ElementId id, List<ElementId> sterse)
        {
            if (!_elemente.Remove(id.Value, out var e)) return;
            sterse.Add(id);
            foreach (var dep in _elemente.Values.Where(x => x.DepindeDe(e)).Select(x => x.Id).ToList())
                StergeCuDependente(dep, sterse);
        }

        /// <summary>Regenerarea: ariile și contururile încăperilor se recalculează (model-a le ține pe
        /// numărul regenerării, ca Revit, care le actualizează doar la regenerare).</summary>
        public void Regenerate() { _regenerari++; }

        /// <summary>
        /// Regenerate and Commit only increment this counter, which room areas and outlines are
        /// keyed to. Unlike Revit, neither call recomputes any geometry or other element data.
        /// </summary>
        [FaraRefacere] internal long _regenerari;

        // ---- refacerea la RollBack: o fotografie a stării tuturor elementelor ----

        internal Action Fotografiaza()
        {
            var elemente = new SortedDictionary<long, Element>(_elemente);
            var refaceri = new List<Action> { Stare.Captureaza(this) };
            foreach (var e in elemente.Values) refaceri.Add(Stare.Captureaza(e));
            return () =>
            {
                _elemente.Clear();
                foreach (var kv in elemente) _elemente[kv.Key] = kv.Value;
                foreach (var r in refaceri) r();
            };
        }
    }

    public partial class Element
    {
        /// <summary>Adevărat când elementul trebuie șters odată cu <paramref name="e"/> (gazdă, proprietar).
        /// Aici: elementele unei vederi pier cu ea; clasele care suprascriu să cheme și baza.</summary>
        internal virtual bool DepindeDe(Element e) => e is View && _vedere == e.Id;
    }

    /// <summary>Copiază și reface câmpurile unui obiect: colecțiile se copiază, iar obiectele proprii
    /// (parametri, straturi…, nu elemente) se fotografiază și ele.</summary>
    internal static class Stare
    {
        /// <summary>Un text care se schimbă când se schimbă ceva în element (câmpuri, parametri, obiecte proprii).</summary>
        public static string Amprenta(Element e)
        {
            var sb = new System.Text.StringBuilder();
            Scrie(e, sb, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
            return sb.ToString();
        }

        private static void Scrie(object? o, System.Text.StringBuilder sb, HashSet<object> vazute, int adancime)
        {
            switch (o)
            {
                case null: sb.Append('~'); return;
                case string t: sb.Append('"').Append(t).Append('"'); return;
                case Element el when adancime > 0: sb.Append('#').Append(el.Id.Value); return;
                case Document: sb.Append("doc"); return;
                case Delegate: return;
                case IFormattable f: sb.Append(f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)); return;
            }
            if (o.GetType().IsGenericType && o.GetType().GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
            {
                Scrie(o.GetType().GetProperty("Key")!.GetValue(o), sb, vazute, adancime + 1);
                sb.Append(':');
                Scrie(o.GetType().GetProperty("Value")!.GetValue(o), sb, vazute, adancime + 1);
                return;
            }
            if (o.GetType().IsValueType) { sb.Append(o); return; }
            if (adancime > 8 || !vazute.Add(o)) { sb.Append('^'); return; }
            if (o is IEnumerable colectie && o.GetType().Assembly != typeof(Stare).Assembly)
            {
                sb.Append('[');
                foreach (var x in colectie) { Scrie(x, sb, vazute, adancime + 1); sb.Append(','); }
                sb.Append(']');
                return;
            }
            if (o.GetType().Assembly != typeof(Stare).Assembly) { sb.Append(o); return; }
            sb.Append('{');
            for (var t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(FaraRefacereAttribute))) continue;
                    sb.Append(f.Name).Append('=');
                    Scrie(f.GetValue(o), sb, vazute, adancime + 1);
                    sb.Append(';');
                }
            sb.Append('}');
        }

        public static Action Captureaza(object o) => Captureaza(o, new HashSet<object>(ReferenceEqualityComparer.Instance));

        private static Action Captureaza(object o, HashSet<object> vazute)
        {
            if (!vazute.Add(o)) return () => { };
            var refaceri = new List<Action>();
            for (var t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(FaraRefacereAttribute)) || f.FieldType.IsSubclassOf(typeof(Delegate))) continue;
                    var v = f.GetValue(o);
                    var copie = Copie(v, vazute, refaceri);
                    if (f.IsInitOnly && ReferenceEquals(copie, v)) continue;
                    refaceri.Add(() => f.SetValue(o, copie is ICloneable c && v is IList or IDictionary ? c.Clone() : copie));
                }
            }
            return () => { foreach (var r in refaceri) r(); };
        }

        private static object? Copie(object? v, HashSet<object> vazute, List<Action> refaceri)
        {
            if (v == null || v is string || v.GetType().IsValueType || v is Element || v is Document) return v;
            if (v is IList lista && v.GetType().IsGenericType)
            {
                var copie = (IList)Activator.CreateInstance(v.GetType())!;
                foreach (var x in lista) { copie.Add(x); Proprie(x, vazute, refaceri); }
                return new CopieColectie(copie);
            }
            if (v is IDictionary dict && v.GetType().IsGenericType)
            {
                var copie = (IDictionary)Activator.CreateInstance(v.GetType())!;
                foreach (DictionaryEntry x in dict) { copie.Add(x.Key, x.Value); Proprie(x.Value, vazute, refaceri); }
                return new CopieColectie(copie);
            }
            Proprie(v, vazute, refaceri);
            return v;
        }

        private static void Proprie(object? x, HashSet<object> vazute, List<Action> refaceri)
        {
            if (x != null && !(x is string) && !x.GetType().IsValueType && x is not Element && x is not Document
                && x.GetType().Assembly == typeof(Stare).Assembly)
                refaceri.Add(Captureaza(x, vazute));
        }

        /// <summary>La refacere colecția primește o copie nouă, ca fotografia să rămână neatinsă.</summary>
        private sealed class CopieColectie : ICloneable
        {
            private readonly object _c;
            public CopieColectie(object c) { _c = c; }
            public object Clone()
            {
                if (_c is IDictionary d)
                {
                    var n = (IDictionary)Activator.CreateInstance(_c.GetType())!;
                    foreach (DictionaryEntry x in d) n.Add(x.Key, x.Value);
                    return n;
                }
                var l = (IList)Activator.CreateInstance(_c.GetType())!;
                foreach (var x in (IList)_c) l.Add(x);
                return l;
            }
        }
    }

    public partial class Parameter
    {
        internal object? _valoare;
        private readonly Element _element;
        private readonly BuiltInParameter? _bip;
        /// <summary>Parametrii de proiect (doc.ParameterBindings): id-ul ParameterElement-ului lor.</summary>
        internal ElementId? _legat;

        internal Parameter(Element element, string nume, StorageType tip, BuiltInParameter? bip)
        {
            _element = element;
            _bip = bip;
            StorageType = tip;
            Definition = new InternalDefinition(nume, bip);
            if (bip is { } b && tip == StorageType.Double) Definition._tipDate = MarimeImplicita(b);
        }

        /// <summary>Un parametru cu o definiție existentă (de pildă a unui parametru de proiect).</summary>
        internal Parameter(Element element, Definition definitie, StorageType tip)
        {
            _element = element;
            _bip = (definitie as InternalDefinition)?.BuiltInParameter is { } b && b != BuiltInParameter.INVALID ? b : null;
            StorageType = tip;
            Definition = definitie;
        }

        public Element Element => _element;
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool HasValue => _valoare != null && !(_valoare is string s && s.Length == 0);

        /// <summary>Intern: id-ul BuiltInParameter; de proiect: id-ul ParameterElement (după nume, dacă
        /// parametrul a fost copiat fără legătură); altfel un id negativ stabil, după nume.</summary>
        public ElementId Id =>
            _bip is { } b ? new ElementId(b)
            : _legat ?? (Definition as InternalDefinition)?._id
              ?? _element.Document.Elemente.OfType<ParameterElement>().FirstOrDefault(pe => pe.Name == Definition.Name)?.Id
              ?? new ElementId(-(long)(uint)Definition.Name.GetHashCode() - 10);

        public double AsDouble() => _valoare switch { double d => d, int i => i, _ => 0 };
        public int AsInteger() => _valoare switch { int i => i, double d => (int)d, bool b => b ? 1 : 0, _ => 0 };
        public string? AsString() => StorageType == StorageType.String ? _valoare as string : null;
        public ElementId AsElementId() => _valoare as ElementId ?? ElementId.InvalidElementId;

        /// <summary>Valoarea cum o arată Revit: mărimile în unitățile proiectului, cu simbolul lor.</summary>
        public string? AsValueString() => StorageType switch
        {
            StorageType.String => _valoare as string,
            StorageType.Integer => _valoare == null ? null
                : Definition.GetDataType() == SpecTypeId.Boolean.YesNo ? (AsInteger() != 0 ? "Yes" : "No")
                : AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture),
            StorageType.ElementId => _element.Document.GetElement(AsElementId())?.Name,
            StorageType.Double => _valoare == null ? null : ValoareText(AsDouble()),
            _ => null,
        };

        private string ValoareText(double v)
        {
            var spec = Definition.GetDataType();
            var unitati = _element.Document.GetUnits();
            if (unitati.Unitate(spec) is { } u && unitati.Formateaza(spec, v) is { } text)
                return text + Simbol(u);
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Simbolurile unităților pe care le scrie și le citește AsValueString / SetValueString.</summary>
        private static readonly (ForgeTypeId Unitate, string Simbol)[] Simboluri =
        {
            (UnitTypeId.Millimeters, " mm"), (UnitTypeId.Centimeters, " cm"), (UnitTypeId.Decimeters, " dm"),
            (UnitTypeId.Meters, " m"), (UnitTypeId.Feet, "'"), (UnitTypeId.SquareMillimeters, " mm²"),
            (UnitTypeId.SquareCentimeters, " cm²"), (UnitTypeId.SquareMeters, " m²"), (UnitTypeId.SquareFeet, " ft²"),
            (UnitTypeId.CubicCentimeters, " cm³"), (UnitTypeId.CubicMeters, " m³"), (UnitTypeId.Liters, " L"),
            (UnitTypeId.CubicFeet, " ft³"), (UnitTypeId.Degrees, "°"), (UnitTypeId.Radians, " rad"), (UnitTypeId.Percentage, "%"),
        };

        private static string Simbol(ForgeTypeId u) => Simboluri.FirstOrDefault(x => x.Unitate == u).Simbol ?? "";

        private bool Scrie(object valoare)
        {
            if (IsReadOnly) return false;
            _element.Document.CereModificabil();
            _valoare = valoare;
            return true;
        }

        public bool Set(double v) => StorageType == StorageType.Double ? Scrie(v) : StorageType == StorageType.Integer && Scrie((int)v);
        public bool Set(int v) => StorageType == StorageType.Integer ? Scrie(v) : StorageType == StorageType.Double && Scrie((double)v);
        public bool Set(string? v) => StorageType == StorageType.String && Scrie(v ?? "");
        public bool Set(ElementId v) => StorageType == StorageType.ElementId && Scrie(v);

        /// <summary>Citește textul ca Revit: un număr cu simbolul unității (mm, m, m²…) sau fără el, în
        /// unitățile proiectului; la ElementId, numele elementului.</summary>
        public bool SetValueString(string text)
        {
            var t = text.Trim();
            if (StorageType == StorageType.String) return Set(t);
            if (StorageType == StorageType.ElementId)
            {
                var e = _element.Document.Elemente.FirstOrDefault(x => x.Name == t);
                return e != null && Set(e.Id);
            }
            var spec = Definition.GetDataType();
            var unitate = _element.Document.GetUnits().Unitate(spec);
            foreach (var (u, simbol) in Simboluri.OrderByDescending(x => x.Simbol.Trim().Length))
                if (simbol.Trim().Length > 0 && t.EndsWith(simbol.Trim(), StringComparison.Ordinal) && unitate != null)
                {
                    t = t[..^simbol.Trim().Length].Trim();
                    unitate = u;
                    break;
                }
            if (!double.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)) return false;
            if (StorageType == StorageType.Integer) return Set((int)Math.Round(v));
            return Set(unitate != null ? UnitUtils.ConvertToInternalUnits(v, unitate) : v);
        }

        /// <summary>Felul de stocare al unui parametru de proiect după tipul valorii lui.</summary>
        internal static StorageType Stocare(ForgeTypeId spec) =>
            spec == SpecTypeId.String.Text || spec.Empty() ? StorageType.String
            : spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
            : StorageType.Double;

        /// <summary>Mărimea unui parametru intern numeric, după numele lui (grosimi, înălțimi → lungimi…).</summary>
        private static ForgeTypeId MarimeImplicita(BuiltInParameter bip)
        {
            var n = bip.ToString();
            if (n.Contains("AREA")) return SpecTypeId.Area;
            if (n.Contains("VOLUME")) return SpecTypeId.Volume;
            if (n.Contains("ANGLE") || n.Contains("ROTATION") || n.Contains("SLOPE")) return SpecTypeId.Angle;
            string[] lungimi = { "HEIGHT", "THICKNESS", "LENGTH", "OFFSET", "ELEVATION", "WIDTH", "PERIMETER", "DEPTH", "SIZE", "SPACING" };
            return lungimi.Any(n.Contains) ? SpecTypeId.Length : SpecTypeId.Number;
        }
    }

    public partial class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _lista = new();
        public bool Insert(Parameter p) { if (_lista.Contains(p)) return false; _lista.Add(p); return true; }
        public IEnumerator<Parameter> GetEnumerator() => _lista.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Definition
    {
        internal Definition() { }
        public string Name { get; protected set; } = "";
        internal ForgeTypeId _tipDate = new ForgeTypeId("");
        public ForgeTypeId GetDataType() => _tipDate;
    }

    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition(string nume, BuiltInParameter? bip) { Name = nume; BuiltInParameter = bip ?? BuiltInParameter.INVALID; }
        public BuiltInParameter BuiltInParameter { get; }

        /// <summary>Parametrii de proiect: id-ul ParameterElement-ului.</summary>
        internal ElementId? _id;

        /// <summary>Intern: id-ul BuiltInParameter-ului; de proiect: id-ul ParameterElement-ului.</summary>
        public ElementId Id => _id ?? (BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(BuiltInParameter) : ElementId.InvalidElementId);
    }

    public partial class Category
    {
        /// <summary>O categorie internă a documentului (o face constructorul documentului).</summary>
        internal Category(Document doc, BuiltInCategory bic)
        {
            Document = doc;
            BuiltInCategory = bic;
            Id = new ElementId(bic);
            _nume = Nume(bic);
            _grosimi[GraphicsStyleType.Projection] = 1;
            if (Taiate.Contains(bic)) _grosimi[GraphicsStyleType.Cut] = bic is BuiltInCategory.OST_Walls or BuiltInCategory.OST_Floors or BuiltInCategory.OST_Roofs ? 3 : 2;
            if (bic == BuiltInCategory.OST_ProjectInformation) _grosimi.Clear();
        }

        /// <summary>O subcategorie făcută de utilizator (Categories.NewSubcategory), cu id de element.</summary>
        internal Category(Category parinte, string nume, ElementId id)
        {
            Document = parinte.Document;
            BuiltInCategory = BuiltInCategory.INVALID;
            Id = id;
            _nume = nume;
            _parinte = parinte;
            foreach (var kv in parinte._grosimi) _grosimi[kv.Key] = 1;
        }

        internal Document Document { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        private readonly string _nume;
        public virtual string Name => _nume;

        /// <summary>Categoria părinte, la subcategorii.</summary>
        internal Category? _parinte;
        /// <summary>Subcategoriile (cele interne și cele făcute de utilizator), în ordinea facerii.</summary>
        internal List<Category> _subcategorii = new();

        public CategoryNameMap SubCategories => new(_subcategorii);

        private static readonly BuiltInCategory[] Adnotari =
        {
            BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_WindowTags, BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_FabricAreaTags,
            BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_TitleBlocks,
        };

        /// <summary>Categoriile care au și linii de tăietură.</summary>
        private static readonly BuiltInCategory[] Taiate =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Casework, BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_CableTray,
        };

        /// <summary>Categoria de pe primul nivel (ea însăși sau părintele subcategoriei).</summary>
        private Category Radacina => _parinte?.Radacina ?? this;

        public CategoryType CategoryType => Adnotari.Contains(Radacina.BuiltInCategory) ? CategoryType.Annotation : CategoryType.Model;

        public bool AllowsBoundParameters => _parinte == null && BuiltInCategory switch
        {
            BuiltInCategory.OST_Lines or BuiltInCategory.OST_InvisibleLines or BuiltInCategory.OST_Dimensions or BuiltInCategory.OST_TextNotes
                or BuiltInCategory.OST_DoorTags or BuiltInCategory.OST_WindowTags or BuiltInCategory.OST_RoomTags or BuiltInCategory.OST_FabricAreaTags => false,
            _ => true,
        };

        public bool CanAddSubcategory => _parinte == null && BuiltInCategory is not (BuiltInCategory.OST_ProjectInformation or BuiltInCategory.OST_Rooms
            or BuiltInCategory.OST_Dimensions or BuiltInCategory.OST_TextNotes or BuiltInCategory.OST_InvisibleLines);

        // ---- stilul de obiect: grosimi, culoare, tipar de linie, material ----

        private Dictionary<GraphicsStyleType, int> _grosimi = new();
        private Dictionary<GraphicsStyleType, ElementId> _tipare = new();
        private Dictionary<GraphicsStyleType, GraphicsStyle> _stiluri = new();
        private Color? _culoare;
        private ElementId _material = ElementId.InvalidElementId;

        /// <summary>Grosimea liniei (1-16); null dacă categoria n-are linii de acest fel (de pildă nu se taie).</summary>
        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) =>
            _grosimi.TryGetValue(graphicsStyleType, out var g) ? g : null;

        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType)
        {
            Document.CereModificabil();
            if (lineWeight < 1 || lineWeight > 16)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The line weight must be between 1 and 16.");
            if (!_grosimi.ContainsKey(graphicsStyleType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category has no line weight of this type.");
            _grosimi[graphicsStyleType] = lineWeight;
        }

        public Color LineColor
        {
            get => _culoare ?? new Color(0, 0, 0);
            set { Document.CereModificabil(); _culoare = new Color(value.Red, value.Green, value.Blue); }
        }

        /// <summary>Tiparul liniei: un LinePatternElement sau tiparul plin (LinePatternElement.GetSolidPatternId()).</summary>
        public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) =>
            _tipare.TryGetValue(graphicsStyleType, out var id) && Document.GetElement(id) is LinePatternElement ? id
                : LinePatternElement.GetSolidPatternId();

        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType)
        {
            Document.CereModificabil();
            if (linePatternId != LinePatternElement.GetSolidPatternId() && Document.GetElement(linePatternId) is not LinePatternElement)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a line pattern.");
            _tipare[graphicsStyleType] = linePatternId;
        }

        public Material? Material
        {
            get => Document.GetElement(_material) as Material;
            set { Document.CereModificabil(); _material = value?.Id ?? ElementId.InvalidElementId; }
        }

        /// <summary>Stilul grafic al categoriei (un element), făcut la prima cerere.</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            // Unlike Revit, where each category's graphics style already exists and this call only
            // reads it, this stub adds a new GraphicsStyle element to the document on the first
            // request, without checking for an open transaction. If the cached style has been
            // deleted, it makes a fresh one with a new id.
            if (_stiluri.TryGetValue(graphicsStyleType, out var s) && Document.Contine(s)) return s;
            return _stiluri[graphicsStyleType] = new GraphicsStyle(Document, this);
        }

        /// <summary>Numele categoriilor interne, ca în Revit.</summary>
        internal static string Nume(BuiltInCategory c) => c switch
        {
            BuiltInCategory.OST_GenericModel => "Generic Models",
            BuiltInCategory.OST_SpecialityEquipment => "Specialty Equipment",
            BuiltInCategory.OST_DetailComponents => "Detail Items",
            BuiltInCategory.OST_DuctCurves => "Ducts",
            BuiltInCategory.OST_PipeCurves => "Pipes",
            BuiltInCategory.OST_CableTray => "Cable Trays",
            BuiltInCategory.OST_GenericAnnotation => "Generic Annotations",
            BuiltInCategory.OST_InvisibleLines => "<Invisible lines>",
            _ => Omeneste(c.ToString()),
        };

        /// <summary>OST_DoorTags → „Door Tags”.</summary>
        private static string Omeneste(string s)
        {
            if (s.StartsWith("OST_")) s = s[4..];
            return string.Concat(s.Select((ch, i) => i > 0 && char.IsUpper(ch) && !char.IsUpper(s[i - 1]) ? " " + ch : ch.ToString()));
        }

        /// <summary>Instanța categoriei în document (una singură, ca setările ei să rămână).</summary>
        internal static Category Din(Document doc, BuiltInCategory c) => doc.Categorie(c);

        public static Category? GetCategory(Document doc, BuiltInCategory c) => Enum.IsDefined(c) && c != BuiltInCategory.INVALID ? Din(doc, c) : null;
        public static Category? GetCategory(Document doc, ElementId id) => doc.CategorieDupaId(id);
    }

    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private Action? _refacere;
        private Dictionary<long, string>? _amprente;
        private TransactionStatus? _stare;

        public Transaction(Document doc, string nume) { _doc = doc; Name = nume; }
        public string Name { get; set; }
        public bool HasStarted() => _stare == TransactionStatus.Started;
        public bool HasEnded() => _stare is TransactionStatus.Committed or TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_doc._tranzactie != null)
                throw new Autodesk.Revit.Exceptions.ApplicationException("Starting a new transaction is not permitted.");
            if (_stare == TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The transaction has already been started.");
            _refacere = _doc.Fotografiaza();
            _amprente = _doc.Amprente();
            _doc._esecuri.Clear();
            _doc._tranzactie = this;
            _stare = TransactionStatus.Started;
            return TransactionStatus.Started;
        }

        /// <summary>Avertismentele ridicate în tranzacție merg la preprocesor; dacă el cere, totul se anulează.
        /// La sfârșit aplicația anunță ce s-a adăugat, șters și schimbat (DocumentChanged).</summary>
        public TransactionStatus Commit()
        {
            if (_stare != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The transaction has not been started.");
            if (_doc._esecuri.Count > 0 && _optiuni._preprocesor is { } pp)
            {
                var rez = pp.PreprocessFailures(new FailuresAccessor(_doc));
                if (rez == FailureProcessingResult.ProceedWithRollBack) return RollBack();
            }
            _doc._esecuri.Clear();
            _doc._tranzactie = null;
            _stare = TransactionStatus.Committed;
            _doc._regenerari++;
            _doc.AnuntaDiferente(_amprente);
            return TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_stare != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.ApplicationException("The transaction has not been started.");
            _refacere?.Invoke();
            _doc._esecuri.Clear();
            _doc._tranzactie = null;
            _stare = TransactionStatus.RolledBack;
            return TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_stare == TransactionStatus.Started) RollBack();
        }
    }

    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId? alt) => alt is not null && alt.TypeId == TypeId;
        public override bool Equals(object? o) => o is ForgeTypeId alt && Equals(alt);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

    public partial class Reference
    {
        public Reference(Element e) { ElementId = e.Id; }
        public ElementId ElementId { get; }
    }
}
