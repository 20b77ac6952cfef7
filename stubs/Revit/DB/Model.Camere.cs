// Stand-in pentru API-ul Revit: încăperile (Room) și conturul lor, calculat din pereții care le închid.
#nullable enable
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>O latură a conturului unei încăperi, cu elementul (peretele) care o face.</summary>
    public partial class BoundarySegment
    {
        private readonly Curve _curba;
        internal BoundarySegment(Curve curba, ElementId element) { _curba = curba; ElementId = element; }
        public ElementId ElementId { get; }
        public Curve GetCurve() => _curba;
    }

    internal static class Camere
    {
        /// <summary>Înălțimea deasupra nivelului la care se caută pereții care închid încăperea.</summary>
        private const double CotaCalcul = 1e-3;

        /// <summary>Axele pereților care taie planul nivelului, ca segmente în plan. Capătul unui perete care cade în
        /// grosimea altuia se duce pe axa aceluia (îmbinarea în T, ca în Revit).</summary>
        public static List<Segment2> Pereti(Document doc, double cota)
        {
            var axe = new List<(Wall w, List<XYZ> p)>();
            foreach (var w in doc.Elemente.OfType<Wall>())
            {
                if (w.Location is not LocationCurve { Curve: { IsBound: true } c }) continue;
                if (w.CotaJos > cota + CotaCalcul || w.CotaSus <= cota + CotaCalcul) continue;
                var mutare = w.Orientation * (w.DinExterior - w.Width / 2);
                axe.Add((w, c.Tessellate().Select(q => q + mutare).ToList()));
            }
            foreach (var (w, p) in axe)
                foreach (int capat in new[] { 0, p.Count - 1 })
                    foreach (var (w2, p2) in axe)
                    {
                        if (w2 == w) continue;
                        var (q, d) = Enumerable.Range(0, p2.Count - 1).Select(k => CelMaiAproape(p[capat], p2[k], p2[k + 1]))
                            .OrderBy(x => x.d).First();
                        if (d <= 1e-6 || d > w2.Width / 2 + 1e-4) continue;
                        p[capat] = new XYZ(q.X, q.Y, p[capat].Z);
                        break;
                    }
            var rez = new List<Segment2>();
            foreach (var (w, p) in axe)
                for (int i = 0; i + 1 < p.Count; i++) rez.Add(new Segment2(p[i].X, p[i].Y, p[i + 1].X, p[i + 1].Y, w.Id));
            return rez;
        }

        /// <summary>Punctul segmentului cel mai apropiat de q, în plan, și distanța până la el.</summary>
        private static (XYZ q, double d) CelMaiAproape(XYZ q, XYZ a, XYZ b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            double t = l2 < 1e-18 ? 0 : Math.Clamp(((q.X - a.X) * dx + (q.Y - a.Y) * dy) / l2, 0, 1);
            var c = new XYZ(a.X + dx * t, a.Y + dy * t, q.Z);
            return (c, Math.Sqrt((c.X - q.X) * (c.X - q.X) + (c.Y - q.Y) * (c.Y - q.Y)));
        }

        /// <summary>Cât se mută latura spre încăpere de la axa peretelui, după regula de contur.</summary>
        public static double Retragere(Document doc, Segment2 s, SpatialElementBoundaryLocation regula)
        {
            if (doc.GetElement(s.Sursa) is not Wall w || regula == SpatialElementBoundaryLocation.Center) return 0;
            double g = w.Width;
            var cs = w.WallType._structura;
            if (regula == SpatialElementBoundaryLocation.Finish || cs == null) return g / 2;
            // încăperea e la stânga laturii; partea exterioară a peretelui e stânga liniei lui (dreapta dacă e întors)
            var c = ((LocationCurve)w.Location!).Curve;
            var dPerete = c.GetEndPoint(1) - c.GetEndPoint(0);
            bool laStangaPeretelui = (s.Bx - s.Ax) * dPerete.X + (s.By - s.Ay) * dPerete.Y > 0;
            bool spreExterior = laStangaPeretelui != w.Flipped;
            double e1 = 0, e2 = 0;
            for (int i = 0; i < cs.LayerCount; i++)
            {
                if (i < cs.GetFirstCoreLayerIndex()) e1 += cs.GetLayerWidth(i);
                if (i <= cs.GetLastCoreLayerIndex()) e2 += cs.GetLayerWidth(i);
            }
            if (regula == SpatialElementBoundaryLocation.CoreBoundary) return spreExterior ? g / 2 - e1 : e2 - g / 2;
            double centruMiez = (e1 + e2) / 2;
            return spreExterior ? g / 2 - centruMiez : centruMiez - g / 2;
        }

        /// <summary>Un punct sigur în interiorul poligonului (centrul de greutate, altfel lângă o latură).</summary>
        public static (double x, double y)? PunctInterior(List<Segment2> fata)
        {
            var p = fata.Select(s => (s.Ax, s.Ay)).ToList();
            double a = DB.Contur.Arie(p), cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var (x0, y0) = p[i]; var (x1, y1) = p[(i + 1) % p.Count];
                double k = x0 * y1 - x1 * y0;
                cx += (x0 + x1) * k; cy += (y0 + y1) * k;
            }
            if (Math.Abs(a) > 1e-9 && DB.Contur.Contine(p, cx / (6 * a), cy / (6 * a))) return (cx / (6 * a), cy / (6 * a));
            foreach (var s in fata.OrderByDescending(s => Math.Abs(s.Bx - s.Ax) + Math.Abs(s.By - s.Ay)))
            {
                double dx = s.Bx - s.Ax, dy = s.By - s.Ay, l = Math.Sqrt(dx * dx + dy * dy);
                for (double d = 0.5; d > 1e-3; d /= 2)
                {
                    double qx = (s.Ax + s.Bx) / 2 - dy / l * d, qy = (s.Ay + s.By) / 2 + dx / l * d;
                    if (DB.Contur.Contine(p, qx, qy)) return (qx, qy);
                }
            }
            return null;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        /// <summary>Limita de sus implicită a unei încăperi noi, peste nivelul ei (8 ft, ca în Revit).</summary>
        internal double _limitaSus = 8.0;

        public override Location? Location => _locatie;

        private Level? Nivel => Document.GetElement(_etaj) as Level;
        private double Cota => Nivel?.Elevation ?? 0;

        /// <summary>Numele și numărul, ca în Revit; scrierea schimbă doar numele.</summary>
        public override string Name
        {
            get => ((get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "") + " " + Number).Trim();
            set => get_Parameter(BuiltInParameter.ROOM_NAME)!.Set(value);
        }

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER)!.Set(value);
        }

        /// <summary>Fața închisă de axele pereților în jurul punctului, calculată la ultima regenerare (ca în Revit,
        /// conturul și aria se schimbă doar când modelul se regenerează; o încăpere nouă are aria 0 până atunci).</summary>
        internal List<Segment2>? _fata;
        internal long _regenerareFata = -1;

        private List<Segment2>? Fata()
        {
            if (_regenerareFata != Document._regenerari)
            {
                _fata = Location is LocationPoint lp ? DB.Contur.FataCuPunct(Camere.Pereti(Document, Cota), lp.Point.X, lp.Point.Y) : null;
                _regenerareFata = Document._regenerari;
            }
            return _fata;
        }

        /// <summary>Conturul după regula dată (null: neplasată sau neînchisă).</summary>
        private List<Segment2>? Contur(SpatialElementBoundaryLocation regula) =>
            Fata() is { } f ? DB.Contur.Decaleaza(f, s => Camere.Retragere(Document, s, regula)) : null;

        private List<Segment2>? ConturArie() =>
            Contur(AreaVolumeSettings.GetAreaVolumeSettings(Document).GetSpatialElementBoundaryLocation(SpatialElementType.Room));

        public double Area => ConturArie() is { } c ? Math.Max(0, DB.Contur.Arie(c.Select(s => (s.Ax, s.Ay)).ToList())) : 0;

        public double Perimeter => ConturArie()?.Sum(s => Math.Sqrt((s.Bx - s.Ax) * (s.Bx - s.Ax) + (s.By - s.Ay) * (s.By - s.Ay))) ?? 0;

        /// <summary>De la nivel la limita de sus (nivelul încăperii + 8 ft).</summary>
        public double UnboundedHeight => _limitaSus;

        /// <summary>Decalajul limitei de sus; limita de sus e nivelul încăperii, deci e chiar înălțimea ei.</summary>
        public double LimitOffset { get => _limitaSus; set { Document.CereModificabil(); _limitaSus = value; } }

        /// <summary>Aria ori înălțimea; 0 când volumele sunt oprite (Area and Volume Computations).</summary>
        public double Volume => AreaVolumeSettings.GetAreaVolumeSettings(Document).ComputeVolumes ? Area * UnboundedHeight : 0;

        /// <summary>Conturul: o buclă de laturi (fiecare cu peretele ei), la cota nivelului; goală dacă nu e închisă.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var rez = new List<IList<BoundarySegment>>();
            if (Contur(options.SpatialElementBoundaryLocation) is not { } c) return rez;
            double z = Cota;
            rez.Add(c.Where(s => Math.Sqrt((s.Bx - s.Ax) * (s.Bx - s.Ax) + (s.By - s.Ay) * (s.By - s.Ay)) > Curve.Scurta)
                .Select(s => new BoundarySegment(Line.CreateBound(new XYZ(s.Ax, s.Ay, z), new XYZ(s.Bx, s.By, z)), s.Sursa))
                .ToList());
            return rez;
        }

        /// <summary>Punctul e în încăpere: în conturul ei (după regula de arie) și între nivel și limita de sus.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            if (ConturArie() is not { } c) return false;
            return point.Z >= Cota - 1e-6 && point.Z <= Cota + UnboundedHeight + 1e-6
                && DB.Contur.Contine(c.Select(s => (s.Ax, s.Ay)).ToList(), point.X, point.Y);
        }

        /// <summary>Corpul încăperii: conturul ridicat de la nivel la limita de sus.</summary>
        internal override Solid? Corp()
        {
            if (ConturArie() is not { Count: >= 3 } c) return null;
            double z = Cota;
            return Solid.Extrudare(new[] { c.Select(s => new XYZ(s.Ax, s.Ay, z)).ToList() }, new XYZ(0, 0, UnboundedHeight));
        }

        /// <summary>O încăpere nouă pe nivel, în punctul dat, cu numărul următor liber.</summary>
        internal static Room Noua(Document doc, Level nivel, double x, double y, Phase? faza)
        {
            doc.CereModificabil();
            var numere = doc.Elemente.OfType<Room>().Select(r => int.TryParse(r.Number, out var n) ? n : 0);
            var r = new Room(doc) { _etaj = nivel.Id, _categorie = BuiltInCategory.OST_Rooms, _nume = "Room" };
            r._locatie = new LocationPoint(new XYZ(x, y, nivel.Elevation));
            r.Param(BuiltInParameter.ROOM_NAME, StorageType.String, "Room", "Name");
            r.Param(BuiltInParameter.ROOM_NUMBER, StorageType.String, (numere.DefaultIfEmpty(0).Max() + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), "Number");
            r._regenerareFata = doc._regenerari;
            r.Param(BuiltInParameter.ROOM_DEPARTMENT, StorageType.String, "", "Department");
            r.Param(BuiltInParameter.ROOM_OCCUPANCY, StorageType.String, "", "Occupancy");
            var f = faza ?? doc.Elemente.OfType<Phase>().LastOrDefault();
            r.Param(BuiltInParameter.ROOM_PHASE, StorageType.ElementId, f?.Id ?? ElementId.InvalidElementId, "Phase", doarCitire: true);
            return r;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;

    public partial class Document
    {
        /// <summary>O încăpere în punctul dat al nivelului; conturul îl dau pereții din jur.</summary>
        public Room NewRoom(Level level, UV point) => Room.Noua(Doc, level, point.U, point.V, null);

        public ICollection<ElementId> NewRooms2(Level level) => NewRooms2(level, null);

        /// <summary>Câte o încăpere în fiecare spațiu închis de pereți al nivelului care n-are încă una.</summary>
        public ICollection<ElementId> NewRooms2(Level level, Phase? phase)
        {
            Doc.CereModificabil();
            var noi = new List<ElementId>();
            var existente = Doc.Elemente.OfType<Room>().Where(r => r.LevelId == level.Id && r.Location is LocationPoint
                && (phase == null || r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == phase.Id)).ToList();
            foreach (var fata in Contur.Fete(Camere.Pereti(Doc, level.Elevation)))
            {
                var poligon = fata.Select(s => (s.Ax, s.Ay)).ToList();
                // o față care conține altă față (un „ostrov” de pereți) e tot a ei: încăperea existentă se vede după punct
                if (existente.Any(r => r.Location is LocationPoint lp && Contur.Contine(poligon, lp.Point.X, lp.Point.Y))) continue;
                if (Camere.PunctInterior(fata) is not { } p) continue;
                var r = Room.Noua(Doc, level, p.x, p.y, phase);
                existente.Add(r);
                noi.Add(r.Id);
            }
            return noi;
        }
    }
}
