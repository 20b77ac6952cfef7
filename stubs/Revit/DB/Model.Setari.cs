// Stand-in pentru API-ul Revit: setările de arie și volum ale încăperilor și opțiunile de contur.
#nullable enable
namespace Autodesk.Revit.DB
{
    public partial class AreaVolumeSettings
    {
        private readonly Dictionary<SpatialElementType, SpatialElementBoundaryLocation> _contur = new()
        {
            [SpatialElementType.Room] = SpatialElementBoundaryLocation.Finish,
        };
        private bool _volume;

        /// <summary>Setările documentului (un singur element, ca în Revit).</summary>
        public static AreaVolumeSettings GetAreaVolumeSettings(Document doc) =>
            doc.Elemente.OfType<AreaVolumeSettings>().FirstOrDefault() ?? new AreaVolumeSettings(doc) { _nume = "Area and Volume Computations" };

        /// <summary>Cu volumele oprite, Revit dă volumul încăperilor 0.</summary>
        public bool ComputeVolumes
        {
            get => _volume;
            set { Document.CereModificabil(); _volume = value; }
        }

        public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType spatialElementType) =>
            _contur[spatialElementType];

        public void SetSpatialElementBoundaryLocation(SpatialElementBoundaryLocation spatialElementBoundaryLocation, SpatialElementType spatialElementType)
        {
            Document.CereModificabil();
            _contur[spatialElementType] = spatialElementBoundaryLocation;
        }
    }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }
}
