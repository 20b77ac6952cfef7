// Stand-in pentru API-ul Revit: exporturile documentului — PDF, DWG/DXF, imagini (PNG), IFC. Fiecare scrie, cu numele
// pe care le dă Revit, câteva rânduri de text: formatul, vederea și elementele pe care le arată.
#nullable enable
using System.Text;

namespace Autodesk.Revit.DB
{
    // ---------------- opțiunile exporturilor ----------------

    public partial class PDFExportOptions
    {
        public PDFExportOptions() { }
        /// <summary>Numele fișierului (fără extensie) când vederile se adună într-unul singur.</summary>
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
    }

    public partial class DWGExportOptions
    {
        public DWGExportOptions() { }
        /// <summary>Planșa și vederile de pe ea într-un singur fișier, fără fișiere legate.</summary>
        public bool MergedViews { get; set; }
    }

    public partial class DXFExportOptions
    {
        public DXFExportOptions() { }
    }

    public partial class ImageExportOptions
    {
        private List<ElementId> _vederi = new();

        public ImageExportOptions() { }
        public ExportRange ExportRange { get; set; }
        /// <summary>Începutul căii fișierelor; Revit adaugă „ - tipul vederii - numele ei” și extensia.</summary>
        public string FilePath { get; set; } = "";
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public ImageResolution ImageResolution { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }

        public void SetViewsAndSheets(IList<ElementId> views) => _vederi = views?.ToList() ?? new List<ElementId>();
        public IList<ElementId> GetViewsAndSheets() => _vederi.ToList();
    }

    public partial class IFCExportOptions
    {
        internal readonly Dictionary<string, string> _optiuni = new();

        public IFCExportOptions() { }
        public IFCVersion FileVersion { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public void AddOption(string name, string value) => _optiuni[name] = value;
    }

    // ---------------- ce se desenează dintr-o vedere ----------------

    /// <summary>Desenul unei vederi în planul ei, din care se scot marginile: linii și locurile textelor, în picioare
    /// (la planșe, pe hârtie).</summary>
    internal sealed class Desen
    {
        public readonly List<(double x1, double y1, double x2, double y2)> Linii = new();
        public readonly List<(double x, double y)> Texte = new();
        /// <summary>Foaia fixă a unei planșe (lățime, înălțime); null = marginile le dau liniile și textele.</summary>
        public (double l, double h)? Foaie;

        public void Linie((double x, double y) a, (double x, double y) b) => Linii.Add((a.x, a.y, b.x, b.y));

        public void Dreptunghi(double x0, double y0, double x1, double y1)
        {
            Linie((x0, y0), (x1, y0)); Linie((x1, y0), (x1, y1)); Linie((x1, y1), (x0, y1)); Linie((x0, y1), (x0, y0));
        }

        /// <summary>Marginile desenului; null când e gol.</summary>
        public (double x0, double y0, double x1, double y1)? Limite()
        {
            if (Foaie is { } f) return (0, 0, f.l, f.h);
            var xs = Linii.SelectMany(l => new[] { l.x1, l.x2 }).Concat(Texte.Select(t => t.x)).ToList();
            var ys = Linii.SelectMany(l => new[] { l.y1, l.y2 }).Concat(Texte.Select(t => t.y)).ToList();
            if (xs.Count == 0) return null;
            return (xs.Min(), ys.Min(), xs.Max(), ys.Max());
        }
    }

    public partial class View
    {
        /// <summary>Ce arată vederea, proiectat pe planul ei: elementele de model (curbele lor sau cutiile),
        /// adnotările ei; la planșă, foaia, desenele puse pe ea (cadrul și locul numelui) și ce e desenat pe foaie.</summary>
        internal Desen Deseneaza()
        {
            var d = new Desen();
            foreach (var e in Document.Elemente.Where(Vede).ToList())
                DeseneazaElement(d, e);
            if (this is ViewSheet s)
            {
                var (l, h) = s.Foaia();
                foreach (var vp in Document.Elemente.OfType<Viewport>().Where(p => p._vedere == Id).ToList())
                {
                    if (vp.Cadru() is not { } c) continue;
                    d.Dreptunghi(c.x0, c.y0, c.x1, c.y1);
                    d.Texte.Add((c.x0, c.y0 - 0.02));
                }
                if (l > 0 && h > 0) d.Foaie = (l, h);
            }
            return d;
        }

        private void DeseneazaElement(Desen d, Element e)
        {
            switch (e)
            {
                case TextElement t:
                    double h = ((Document.GetElement(t._tip) as TextNoteType)?.Inaltime ?? 2.5 / 304.8) * ScaraAdnotari;
                    var (tx, ty) = InPlan(t._punct);
                    d.Texte.Add((tx, ty - h));
                    return;
                case Dimension c when c._linie != null && c._origini.Count > 0:
                    var dir = c._linie.Direction;
                    for (int i = 0; i < c._origini.Count; i++)
                    {
                        d.Linie(InPlan(c._origini[i] - dir * (c._valori[i] / 2)), InPlan(c._origini[i] + dir * (c._valori[i] / 2)));
                        d.Texte.Add(InPlan(c._origini[i]));
                    }
                    return;
                case FilledRegion r:
                    foreach (var curba in r._contururi.SelectMany(x => x)) Curba(d, curba);
                    return;
                case CurveElement ce when ce._curba != null:
                    Curba(d, ce._curba);
                    return;
            }
            if (e.Location is LocationCurve lc) { Curba(d, lc.Curve); return; }
            if (e.CutieModel() is { } b)
            {
                var p = b.Colturi().Select(InPlan).ToList();
                d.Dreptunghi(p.Min(q => q.x), p.Min(q => q.y), p.Max(q => q.x), p.Max(q => q.y));
            }
        }

        private void Curba(Desen d, Curve c)
        {
            if (!c.IsBound) return;
            var pts = c.Tessellate();
            for (int i = 0; i + 1 < pts.Count; i++) d.Linie(InPlan(pts[i]), InPlan(pts[i + 1]));
        }


        /// <summary>Mărimea desenului vederii pe hârtie (în picioare): întinderea lui împărțită la scară.</summary>
        internal (double l, double h) PeHartie()
        {
            if (this is ViewSheet s) return s.Foaia();
            double k0 = 1.0 / Math.Max(1, _scara);
            if (_decupareActiva && _decupare is { } c) return ((c.Max.X - c.Min.X) * k0, (c.Max.Y - c.Min.Y) * k0);
            var lim = Deseneaza().Limite();
            if (lim is not { } m) return (0, 0);
            double k = 1.0 / Math.Max(1, _scara);
            return ((m.x1 - m.x0) * k, (m.y1 - m.y0) * k);
        }

        /// <summary>Eticheta felului vederii în numele fișierelor exportate de Revit.</summary>
        internal string EtichetaFel() => _felVedere switch
        {
            ViewType.FloorPlan => "Floor Plan",
            ViewType.CeilingPlan => "Reflected Ceiling Plan",
            ViewType.EngineeringPlan => "Structural Plan",
            ViewType.AreaPlan => "Area Plan",
            ViewType.Section => "Section",
            ViewType.Elevation => "Elevation",
            ViewType.Detail => "Detail View",
            ViewType.ThreeD => "3D View",
            ViewType.DraftingView => "Drafting View",
            ViewType.DrawingSheet => "Sheet",
            ViewType.Legend => "Legend",
            ViewType.Schedule => "Schedule",
            ViewType.Walkthrough => "Walkthrough",
            ViewType.Rendering => "Rendering",
            _ => _felVedere.ToString(),
        };

        /// <summary>Numele fișierului unei vederi, ca în regula implicită a lui Revit.</summary>
        internal string NumeExport() => this is ViewSheet s ? "Sheet - " + s.SheetNumber + " - " + Name : EtichetaFel() + " - " + Name;
    }

    public partial class Viewport
    {
        /// <summary>Cadrul desenului pe foaie: centrul lui ± jumătate din mărimea vederii pe hârtie.</summary>
        internal (double x0, double y0, double x1, double y1)? Cadru()
        {
            if (Document.GetElement(_vedereId) is not View v) return null;
            var (l, h) = v.PeHartie();
            return (_centru.X - l / 2, _centru.Y - h / 2, _centru.X + l / 2, _centru.Y + h / 2);
        }
    }

    public partial class Document
    {
        /// <summary>Vederile cerute, verificate: elemente ale documentului, vederi care se pot tipări.</summary>
        private List<View> VederiDeExportat(IEnumerable<ElementId> ids)
        {
            if (ids == null) throw new System.ArgumentNullException(nameof(ids));
            var v = ids.Select(id => GetElement(id) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id " + id + " is not a view of this document.")).ToList();
            if (v.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views to export.");
            if (v.FirstOrDefault(x => !x.CanBePrinted) is { } r)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view \"" + r.Name + "\" cannot be exported.");
            return v;
        }

        private static void CereDosar(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The folder \"" + folder + "\" does not exist.");
        }

        internal static string NumeCurat(string n)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }

        /// <summary>PDF: cu Combine, un fișier „FileName.pdf” cu toate vederile; fără, câte un fișier pe vedere.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            CereDosar(folder);
            var vederi = VederiDeExportat(viewIds);
            if (options.Combine)
            {
                var nume = string.IsNullOrWhiteSpace(options.FileName) ? Title : options.FileName;
                ScrieriExport.Vederi(Path.Combine(folder, NumeCurat(nume) + ".pdf"), "PDF", vederi);
            }
            else
                foreach (var v in vederi)
                    ScrieriExport.Vederi(Path.Combine(folder, NumeCurat(v.NumeExport()) + ".pdf"), "PDF", new[] { v });
            return true;
        }

        /// <summary>DXF: „name.dxf”; cu mai multe vederi, câte un fișier „name-vedere.dxf”.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DXFExportOptions options)
        {
            CereDosar(folder);
            foreach (var (cale, v) in FisiereCad(folder, name, VederiDeExportat(views), ".dxf", false))
                ScrieriExport.Vederi(cale, "DXF", new[] { v });
            return true;
        }

        /// <summary>DWG: „name.dwg”; cu MergedViews, o singură vedere.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            CereDosar(folder);
            foreach (var (cale, v) in FisiereCad(folder, name, VederiDeExportat(views), ".dwg", options.MergedViews))
                ScrieriExport.Vederi(cale, "DWG", new[] { v });
            return true;
        }

        private static IEnumerable<(string cale, View v)> FisiereCad(string folder, string name, List<View> vederi, string ext, bool unite)
        {
            if (vederi.Count == 1 || unite)
                return vederi.Take(1).Select(v => (Path.Combine(folder, NumeCurat(name) + ext), v));
            return vederi.Select(v => (Path.Combine(folder, NumeCurat(name + "-" + v.NumeExport()) + ext), v));
        }

        /// <summary>Imaginea fiecărei vederi: „FilePath - tipul vederii - numele ei.png”.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (options == null) throw new System.ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(options.FilePath))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file path is empty.");
            var dosar = Path.GetDirectoryName(Path.GetFullPath(options.FilePath))!;
            CereDosar(dosar);
            if (options.PixelSize < 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The pixel size must be positive.");
            var vederi = VederiDeExportat(options.GetViewsAndSheets());
            var baza = Path.GetFileName(options.FilePath);
            foreach (var v in vederi)
            {
                var cale = Path.Combine(dosar, NumeCurat(baza + " - " + v.NumeExport()) + ".png");
                ScrieriExport.Vederi(cale, "PNG " + options.PixelSize + " px", new[] { v });
            }
        }

        /// <summary>IFC: „name.ifc”. Exportatorul IFC atinge documentul, deci cere o tranzacție deschisă, ca în Revit.</summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            CereModificabil();
            CereDosar(folder);
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file name is empty.");
            var nume = name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? name : name + ".ifc";
            ScrieriExport.Ifc(Path.Combine(folder, NumeCurat(nume)), this, options);
            return true;
        }
    }

    /// <summary>Scrierea fișierelor de export în forma lor cea mai simplă: câteva rânduri de text cu formatul,
    /// vederea (sau planșa) și elementele pe care le arată.</summary>
    internal static class ScrieriExport
    {
        internal static void Vederi(string cale, string format, IEnumerable<View> vederi)
        {
            var s = new StringBuilder(format).Append('\n');
            foreach (var v in vederi)
            {
                s.Append("View: ").Append(v is ViewSheet p ? p.SheetNumber + " - " + v.Name : v.Name).Append('\n');
                Elemente(s, v.Document.Elemente.Where(v.Vede));
            }
            File.WriteAllText(cale, s.ToString());
        }

        /// <summary>IFC: schema, proiectul, nivelurile și elementele de model.</summary>
        internal static void Ifc(string cale, Document doc, IFCExportOptions opt)
        {
            var s = new StringBuilder(opt.FileVersion == IFCVersion.IFC4RV ? "IFC4" : "IFC2X3").Append('\n');
            s.Append("Project: ").Append(doc.Title).Append('\n');
            Elemente(s, doc.Elemente.Where(e => e is Level || e.ArePhasesModifiable()));
            File.WriteAllText(cale, s.ToString());
        }

        private static void Elemente(StringBuilder s, IEnumerable<Element> elemente)
        {
            foreach (var e in elemente.ToList())
                s.Append("Element ").Append(e.Id).Append(' ').Append(e.GetType().Name).Append(' ').Append(e.Name).Append('\n');
        }
    }
}
