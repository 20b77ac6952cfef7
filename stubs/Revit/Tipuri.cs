// Stand-in pentru API-ul Revit: declaratiile tipurilor (membrii stau in celelalte fisiere, ca parti partial).
#nullable enable
namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication { }
}
namespace Autodesk.Revit.Attributes
{
    public partial class TransactionAttribute : System.Attribute { public TransactionAttribute(TransactionMode mod) { Mode = mod; } public TransactionMode Mode { get; } }
    /// <summary>
    /// Only ReadOnly is declared here, and it takes the value 0. Revit's TransactionMode also has
    /// Manual and gives ReadOnly a different number, so an attribute that names Manual will not
    /// compile against this stub.
    /// </summary>
    public enum TransactionMode
    {
        ReadOnly
    }
}
namespace Autodesk.Revit.Creation
{
    public partial class Application { }
    public partial class Document : ItemFactoryBase { }
    public partial class FamilyItemFactory : ItemFactoryBase { }
    public partial class ItemFactoryBase { }
}
namespace Autodesk.Revit.DB
{
    public partial class Arc : Curve { }
    public partial class AreaVolumeSettings : Element { internal AreaVolumeSettings(Document doc) : base(doc) { } }
    public partial class AssemblyCodeTable { }
    public enum AttachmentLocation
    {
        Top
    }
    public partial class BasePoint : Element { internal BasePoint(Document doc) : base(doc) { } }
    public partial class BasicFileInfo { }
    public partial class Binding { }
    public partial class BindingMap { }
    public partial class BoundarySegment { }
    public partial class BoundingBoxUV { }
    public partial class BoundingBoxXYZ { }
    public enum BoxPlacement
    {
        Center
    }
    /// <summary>
    /// Apart from INVALID, these numbers run in sequence and do not match Revit's category ids. A
    /// raw integer taken from a real model, or stored and read back, will not map to the same
    /// member here.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_CableTray = -2000001,
        OST_Casework = -2000002,
        OST_Columns = -2000003,
        OST_DetailComponents = -2000004,
        OST_Dimensions = -2000005,
        OST_DoorTags = -2000006,
        OST_Doors = -2000007,
        OST_DuctCurves = -2000008,
        OST_ElectricalEquipment = -2000009,
        OST_ElectricalFixtures = -2000010,
        OST_Entourage = -2000011,
        OST_FabricAreaTags = -2000012,
        OST_Floors = -2000013,
        OST_Furniture = -2000014,
        OST_FurnitureSystems = -2000015,
        OST_GenericAnnotation = -2000016,
        OST_GenericModel = -2000017,
        OST_InvisibleLines = -2000018,
        OST_LightingDevices = -2000019,
        OST_LightingFixtures = -2000020,
        OST_Lines = -2000021,
        OST_MechanicalEquipment = -2000022,
        OST_PipeCurves = -2000023,
        OST_Planting = -2000024,
        OST_PlumbingFixtures = -2000025,
        OST_ProjectInformation = -2000026,
        OST_Roofs = -2000027,
        OST_RoomTags = -2000028,
        OST_Rooms = -2000029,
        OST_SpecialityEquipment = -2000030,
        OST_Stairs = -2000031,
        OST_StructuralColumns = -2000032,
        OST_StructuralFraming = -2000033,
        OST_TextNotes = -2000034,
        OST_TitleBlocks = -2000035,
        OST_Walls = -2000036,
        OST_WindowTags = -2000037,
        OST_Windows = -2000038
    }
    /// <summary>
    /// Apart from INVALID, these values are sequential and differ from Revit's parameter ids.
    /// Integer casts, stored ids or comparisons against numbers from a real model give different
    /// results in this stub.
    /// </summary>
    public enum BuiltInParameter
    {
        ALL_MODEL_DESCRIPTION = -1000000,
        ALL_MODEL_MANUFACTURER = -1000001,
        ALL_MODEL_MARK = -1000002,
        ALL_MODEL_TYPE_MARK = -1000003,
        CLIENT_NAME = -1000004,
        DOOR_FIRE_RATING = -1000005,
        DOOR_HEIGHT = -1000006,
        DOOR_WIDTH = -1000007,
        FAMILY_BASE_LEVEL_PARAM = -1000008,
        FAMILY_HEIGHT_PARAM = -1000009,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1000010,
        FAMILY_TOP_LEVEL_PARAM = -1000011,
        FAMILY_WIDTH_PARAM = -1000012,
        FLOOR_ATTR_DEFAULT_THICKNESS_PARAM = -1000013,
        FLOOR_ATTR_THICKNESS_PARAM = -1000014,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1000015,
        HOST_AREA_COMPUTED = -1000016,
        HOST_PERIMETER_COMPUTED = -1000017,
        HOST_VOLUME_COMPUTED = -1000018,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1000019,
        INSTANCE_SILL_HEIGHT_PARAM = -1000020,
        INVALID = -1,
        KEYNOTE_PARAM = -1000022,
        LEVEL_IS_BUILDING_STORY = -1000023,
        LINE_COLOR = -1000024,
        OMNICLASS_CODE = -1000025,
        OMNICLASS_DESCRIPTION = -1000026,
        PROJECT_ADDRESS = -1000027,
        PROJECT_AUTHOR = -1000028,
        PROJECT_BUILDING_NAME = -1000029,
        PROJECT_ISSUE_DATE = -1000030,
        PROJECT_NAME = -1000031,
        PROJECT_NUMBER = -1000032,
        PROJECT_ORGANIZATION_NAME = -1000033,
        PROJECT_STATUS = -1000034,
        ROOF_ATTR_DEFAULT_THICKNESS_PARAM = -1000035,
        ROOF_ATTR_THICKNESS_PARAM = -1000036,
        ROOF_LEVEL_OFFSET_PARAM = -1000037,
        ROOM_DEPARTMENT = -1000038,
        ROOM_NAME = -1000039,
        ROOM_NUMBER = -1000040,
        ROOM_OCCUPANCY = -1000041,
        ROOM_PHASE = -1000042,
        SHEET_HEIGHT = -1000043,
        SHEET_WIDTH = -1000044,
        SPACING_LAYOUT_HORIZ = -1000045,
        SPACING_LAYOUT_VERT = -1000046,
        SPACING_LENGTH_HORIZ = -1000047,
        SPACING_LENGTH_VERT = -1000048,
        STAIRS_BASE_LEVEL_PARAM = -1000049,
        STAIRS_RAILING_BASE_LEVEL_PARAM = -1000050,
        STAIRS_RAILING_HEIGHT_OFFSET = -1000051,
        STRUCTURAL_BEAM_END0_ELEVATION = -1000052,
        STRUCTURAL_BEAM_END1_ELEVATION = -1000053,
        STRUCTURAL_MATERIAL_PARAM = -1000054,
        TEXT_BACKGROUND = -1000055,
        TEXT_SIZE = -1000056,
        UNIFORMAT_CODE = -1000057,
        UNIFORMAT_DESCRIPTION = -1000058,
        VIEWER_BOUND_OFFSET_FAR = -1000059,
        VIEWPORT_DETAIL_NUMBER = -1000060,
        VIEW_PHASE = -1000061,
        VIEW_PHASE_FILTER = -1000062,
        WALL_HEIGHT_TYPE = -1000063,
        WALL_KEY_REF_PARAM = -1000064,
        WALL_TOP_OFFSET = -1000065,
        WALL_USER_HEIGHT_PARAM = -1000066,
        WINDOW_HEIGHT = -1000067,
        WINDOW_WIDTH = -1000068
    }
    public partial class Categories { }
    public partial class Category { }
    public partial class CategoryNameMap { }
    public partial class CategorySet { }
    /// <summary>
    /// Revit numbers this enum from Invalid = 0, with Model = 1 and Annotation = 2. Here there is
    /// no Invalid member, default(CategoryType) is Annotation, and int casts differ.
    /// </summary>
    public enum CategoryType
    {
        Annotation,
        Model
    }
    public partial class CeilingType : HostObjAttributes { internal CeilingType(Document doc) : base(doc) { } }
    public partial class Color { }
    public partial class CompoundStructure { }
    public partial class CompoundStructureLayer { }
    public partial class CopyPasteOptions { }
    public partial class Curve : GeometryObject { }
    public partial class CurveArrArray { }
    public partial class CurveArray { }
    public partial class CurveElement : Element { internal CurveElement(Document doc) : base(doc) { } }
    public enum CurveElementType
    {
        DetailCurve,
        ModelCurve
    }
    public partial class CurveLoop { }
    public partial class DWGExportOptions { }
    public partial class DWGImportOptions { }
    public partial class DXFExportOptions { }
    public partial class Definition { }
    public partial class DefinitionBindingMapIterator { }
    public partial class DefinitionFile { }
    public partial class DefinitionGroup { }
    public partial class DefinitionGroups { }
    public partial class Definitions { }
    public partial class DetailCurve : CurveElement { internal DetailCurve(Document doc) : base(doc) { } }
    public partial class Dimension : Element { internal Dimension(Document doc) : base(doc) { } }
    public partial class DimensionSegment { }
    public partial class DimensionSegmentArray { }
    public partial class DocumentSet { }
    public enum DrawLayer
    {
        Background
    }
    public enum DuplicateTypeAction
    {
        UseDestinationTypes
    }
    public partial class DuplicateTypeNamesHandlerArgs { }
    public partial class Element { }
    public partial class ElementBinding : Binding { }
    public partial class ElementFilter { }
    public partial class ElementId { }
    public partial class ElementLogicalFilter : ElementFilter { }
    public partial class ElementMulticategoryFilter : ElementFilter { }
    public partial class ElementParameterFilter : ElementFilter { }
    public partial class ElementSet { }
    public static partial class ElementTransformUtils { }
    public partial class ElementType : Element { internal ElementType(Document doc) : base(doc) { } }
    public enum ElementTypeGroup
    {
        CeilingType,
        FilledRegionType,
        FloorType,
        LinearDimensionType,
        RoofType,
        TextNoteType,
        WallType
    }
    public partial class ElevationMarker : Element { internal ElevationMarker(Document doc) : base(doc) { } }
    public enum EndCapCondition
    {
        NoEndCap,
        None
    }
    public enum ExportRange
    {
        SetOfViews
    }
    public partial class ExternalDefinition : Definition { }
    public partial class ExternalDefinitionCreationOptions { }
    public partial class ExternalFileReference { }
    public partial class ExtrusionRoof : RoofBase { internal ExtrusionRoof(Document doc) : base(doc) { } }
    public partial class Face : GeometryObject { }
    public partial class FaceArray { }
    public partial class FailureHandlingOptions { }
    public partial class FailureMessageAccessor { }
    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithRollBack
    }
    public enum FailureSeverity
    {
        Warning
    }
    public partial class FailuresAccessor { }
    public partial class Family : Element { internal Family(Document doc) : base(doc) { } }
    public partial class FamilyInstance : Instance { internal FamilyInstance(Document doc) : base(doc) { } }
    public enum FamilyInstanceReferenceType
    {
        Left,
        Right
    }
    public enum FamilySource
    {
        Project
    }
    public partial class FamilySymbol : ElementType { internal FamilySymbol(Document doc) : base(doc) { } }
    public partial class FillPattern { }
    public partial class FillPatternElement : Element { internal FillPatternElement(Document doc) : base(doc) { } }
    public enum FillPatternTarget
    {
        Drafting,
        Model
    }
    public partial class FilledRegion : Element { internal FilledRegion(Document doc) : base(doc) { } }
    public partial class FilledRegionType : ElementType { internal FilledRegionType(Document doc) : base(doc) { } }
    public partial class FilterDoubleRule : FilterRule { }
    public partial class FilterElement : Element { internal FilterElement(Document doc) : base(doc) { } }
    public partial class FilterElementIdRule : FilterRule { }
    public partial class FilterIntegerRule : FilterRule { }
    public partial class FilterInverseRule : FilterRule { }
    public partial class FilterNumericEquals : FilterNumericRuleEvaluator { }
    public partial class FilterNumericGreater : FilterNumericRuleEvaluator { }
    public partial class FilterNumericGreaterOrEqual : FilterNumericRuleEvaluator { }
    public partial class FilterNumericLess : FilterNumericRuleEvaluator { }
    public partial class FilterNumericLessOrEqual : FilterNumericRuleEvaluator { }
    public partial class FilterNumericRuleEvaluator { }
    public partial class FilterRule { }
    public partial class FilterStringBeginsWith : FilterStringRuleEvaluator { }
    public partial class FilterStringContains : FilterStringRuleEvaluator { }
    public partial class FilterStringEndsWith : FilterStringRuleEvaluator { }
    public partial class FilterStringEquals : FilterStringRuleEvaluator { }
    public partial class FilterStringGreater : FilterStringRuleEvaluator { }
    public partial class FilterStringGreaterOrEqual : FilterStringRuleEvaluator { }
    public partial class FilterStringLess : FilterStringRuleEvaluator { }
    public partial class FilterStringLessOrEqual : FilterStringRuleEvaluator { }
    public partial class FilterStringRule : FilterRule { }
    public partial class FilterStringRuleEvaluator { }
    public partial class FilteredElementCollector { }
    public enum FitDirectionType
    {
        Horizontal
    }
    public partial class Floor : HostObject { internal Floor(Document doc) : base(doc) { } }
    public partial class FloorType : HostObjAttributes { internal FloorType(Document doc) : base(doc) { } }
    public partial class FootPrintRoof : RoofBase { internal FootPrintRoof(Document doc) : base(doc) { } }
    public partial class ForgeTypeId { }
    public partial class FormatOptions { }
    public partial class GeometryElement : GeometryObject { }
    public partial class GeometryInstance : GeometryObject { }
    public partial class GeometryObject { }
    public partial class GraphicsStyle : Element { internal GraphicsStyle(Document doc) : base(doc) { } }
    public enum GraphicsStyleType
    {
        Cut,
        Projection
    }
    public partial class Grid : Element { internal Grid(Document doc) : base(doc) { } }
    public partial class Group : Element { internal Group(Document doc) : base(doc) { } }
    public static partial class GroupTypeId { }
    public partial class HasNoValueFilterRule : FilterRule { }
    public partial class HasValueFilterRule : FilterRule { }
    public enum HorizontalTextAlignment
    {
        Center,
        Left
    }
    public partial class HostObjAttributes : ElementType { internal HostObjAttributes(Document doc) : base(doc) { } }
    public partial class HostObject : Element { internal HostObject(Document doc) : base(doc) { } }
    public static partial class HostObjectUtils { }
    public partial interface IDuplicateTypeNamesHandler { }
    public partial class IFCExportOptions { }
    public enum IFCVersion
    {
        IFC2x3CV2,
        IFC4RV
    }
    public partial interface IFailuresPreprocessor { }
    public partial interface IFamilyLoadOptions { }
    public partial class ImageExportOptions { }
    public enum ImageFileType
    {
        PNG
    }
    public partial class ImageInstance : Element { internal ImageInstance(Document doc) : base(doc) { } }
    public partial class ImagePlacementOptions { }
    public enum ImageResolution
    {
        DPI_150
    }
    public partial class ImageType : ElementType { internal ImageType(Document doc) : base(doc) { } }
    public partial class ImageTypeOptions { }
    public enum ImageTypeSource
    {
        Import
    }
    public partial class ImportInstance : Instance { internal ImportInstance(Document doc) : base(doc) { } }
    public enum ImportPlacement
    {
        Centered,
        Shared
    }
    public partial class InCanvasControlData { }
    public partial class IndependentTag : Element { internal IndependentTag(Document doc) : base(doc) { } }
    public partial class Instance : Element { internal Instance(Document doc) : base(doc) { } }
    public partial class InstanceBinding : ElementBinding { }
    public partial class InternalDefinition { }
    public partial class IntersectionResult { }
    public partial class KeynoteTable { }
    public static partial class LabelUtils { }
    public partial class Level : Element { internal Level(Document doc) : base(doc) { } }
    public partial class Line : Curve { }
    public partial class LinePattern { }
    public partial class LinePatternElement : Element { internal LinePatternElement(Document doc) : base(doc) { } }
    public partial class LinePatternSegment { }
    public enum LinePatternSegmentType
    {
        Dash,
        Dot,
        Space
    }
    public partial class Location { }
    public partial class LocationCurve : Location { }
    public partial class LocationPoint : Location { }
    public partial class LogicalAndFilter : ElementLogicalFilter { }
    public partial class LogicalOrFilter : ElementLogicalFilter { }
    public partial class Material : Element { internal Material(Document doc) : base(doc) { } }
    public enum MaterialAspect
    {
        Thermal
    }
    public enum MaterialFunctionAssignment
    {
        Finish1,
        Finish2,
        Insulation,
        Membrane,
        None,
        Structure,
        Substrate
    }
    public partial class Mesh : GeometryObject { }
    public partial class ModelCurve : CurveElement { internal ModelCurve(Document doc) : base(doc) { } }
    public partial class ModelCurveArrArray { }
    public partial class ModelCurveArray { }
    public partial class ModelPath { }
    public static partial class ModelPathUtils { }
    public partial class Opening : Element { internal Opening(Document doc) : base(doc) { } }
    public enum OpeningWrappingCondition
    {
        None
    }
    public partial class Options { }
    public partial class Outline { }
    public partial class OverrideGraphicSettings { }
    public partial class PDFExportOptions { }
    public partial class Parameter { }
    public partial class ParameterElement : Element { internal ParameterElement(Document doc) : base(doc) { } }
    public partial class ParameterFilterElement : FilterElement { internal ParameterFilterElement(Document doc) : base(doc) { } }
    public static partial class ParameterFilterRuleFactory { }
    public static partial class ParameterFilterUtilities { }
    public partial class ParameterSet { }
    public partial class Phase : Element { internal Phase(Document doc) : base(doc) { } }
    public partial class PhaseArray { }
    public partial class PhaseFilter : Element { internal PhaseFilter(Document doc) : base(doc) { } }
    public enum PlanViewPlane
    {
        BottomClipPlane,
        CutPlane,
        TopClipPlane,
        ViewDepthPlane
    }
    public partial class PlanViewRange { }
    public partial class PlanarFace : Face { }
    public partial class Plane { }
    public partial class ProjectInfo : Element { internal ProjectInfo(Document doc) : base(doc) { } }
    public partial class ProjectLocation : Element { internal ProjectLocation(Document doc) : base(doc) { } }
    public partial class ProjectPosition { }
    public partial class PropertySetElement : Element { internal PropertySetElement(Document doc) : base(doc) { } }
    public partial class Reference { }
    public partial class ReferenceArray { }
    public partial class ReferencePlane : Element { internal ReferencePlane(Document doc) : base(doc) { } }
    public partial class RoofBase : HostObject { internal RoofBase(Document doc) : base(doc) { } }
    public partial class RoofType : HostObjAttributes { internal RoofType(Document doc) : base(doc) { } }
    public partial class SaveAsOptions { }
    public partial class ScheduleSheetInstance : Element { internal ScheduleSheetInstance(Document doc) : base(doc) { } }
    public partial class Settings { }
    public partial class SharedParameterElement : ParameterElement { internal SharedParameterElement(Document doc) : base(doc) { } }
    public enum ShellLayerType
    {
        Exterior,
        Interior
    }
    public partial class SiteLocation : Element { internal SiteLocation(Document doc) : base(doc) { } }
    public partial class Sketch : Element { internal Sketch(Document doc) : base(doc) { } }
    public partial class Solid : GeometryObject { }
    public partial class SpatialElement : Element { internal SpatialElement(Document doc) : base(doc) { } }
    public enum SpatialElementBoundaryLocation
    {
        Center,
        CoreBoundary,
        CoreCenter,
        Finish
    }
    public partial class SpatialElementBoundaryOptions { }
    public enum SpatialElementType
    {
        Room
    }
    public static partial class SpecTypeId { }
    public partial class SpotDimension : Dimension { internal SpotDimension(Document doc) : base(doc) { } }
    /// <summary>
    /// Revit has a None member at 0, followed by Integer, Double, String and ElementId. This stub
    /// lacks None, so default(StorageType) is Double, and a parameter with no storage cannot be
    /// represented.
    /// </summary>
    public enum StorageType
    {
        Double,
        ElementId,
        Integer,
        String
    }
    public enum TagMode
    {
        TM_ADDBY_CATEGORY
    }
    public enum TagOrientation
    {
        Horizontal
    }
    public partial class TemporaryGraphicsManager { }
    public partial class TextElement : Element { internal TextElement(Document doc) : base(doc) { } }
    public partial class TextNote : TextElement { internal TextNote(Document doc) : base(doc) { } }
    public partial class TextNoteOptions { }
    public partial class TextNoteType : ElementType { internal TextNoteType(Document doc) : base(doc) { } }
    public partial class ThermalAsset { }
    public enum ThermalMaterialType
    {
        Solid
    }
    public partial class Toposolid : HostObject { internal Toposolid(Document doc) : base(doc) { } }
    public partial class ToposolidType : HostObjAttributes { internal ToposolidType(Document doc) : base(doc) { } }
    public partial class Transaction { }
    public partial class TransactionGroup { }
    /// <summary>
    /// Revit starts this enum at Uninitialized = 0 and has further states such as Pending and
    /// Error. Here the members are alphabetical, so the default value is Committed and the int
    /// values differ.
    /// </summary>
    public enum TransactionStatus
    {
        Committed,
        RolledBack,
        Started
    }
    public partial class Transform { }
    public partial class TypeBinding : ElementBinding { }
    public partial class UV { }
    public static partial class UnitTypeId { }
    public static partial class UnitUtils { }
    public partial class Units { }
    public partial class View : Element { internal View(Document doc) : base(doc) { } }
    public partial class View3D : View { internal View3D(Document doc) : base(doc) { } }
    /// <summary>
    /// Revit orders these as Undefined, Coarse, Medium, Fine. Here Fine (1) sorts below Medium (2)
    /// and the default is Coarse, so ordering comparisons such as level &gt; Medium behave
    /// differently.
    /// </summary>
    public enum ViewDetailLevel
    {
        Coarse,
        Fine,
        Medium
    }
    public partial class ViewDrafting : View { internal ViewDrafting(Document doc) : base(doc) { } }
    public enum ViewDuplicateOption
    {
        AsDependent,
        Duplicate
    }
    public enum ViewFamily
    {
        CeilingPlan,
        Drafting,
        Elevation,
        FloorPlan,
        Section,
        StructuralPlan,
        ThreeDimensional
    }
    public partial class ViewFamilyType : ElementType { internal ViewFamilyType(Document doc) : base(doc) { } }
    public partial class ViewPlan : View { internal ViewPlan(Document doc) : base(doc) { } }
    public partial class ViewSchedule : View { internal ViewSchedule(Document doc) : base(doc) { } }
    public partial class ViewSection : View { internal ViewSection(Document doc) : base(doc) { } }
    public partial class ViewSheet : View { internal ViewSheet(Document doc) : base(doc) { } }
    /// <summary>
    /// In Revit, Undefined is 0 and FloorPlan is 1. Here the members run alphabetically from
    /// AreaPlan = 0, so default(ViewType) is AreaPlan rather than Undefined, and int casts differ.
    /// </summary>
    public enum ViewType
    {
        AreaPlan,
        CeilingPlan,
        ColumnSchedule,
        Detail,
        DraftingView,
        DrawingSheet,
        Elevation,
        EngineeringPlan,
        FloorPlan,
        Internal,
        Legend,
        PanelSchedule,
        ProjectBrowser,
        Rendering,
        Schedule,
        Section,
        SystemBrowser,
        ThreeD,
        Undefined,
        Walkthrough
    }
    public partial class Viewport : Element { internal Viewport(Document doc) : base(doc) { } }
    public partial class Wall : HostObject { internal Wall(Document doc) : base(doc) { } }
    public enum WallFunction
    {
        Exterior,
        Interior
    }
    public enum WallKind
    {
        Basic,
        Curtain
    }
    public enum WallLocationLine
    {
        FinishFaceExterior = 2,
        FinishFaceInterior = 3,
        WallCenterline = 0
    }
    public partial class WallType : HostObjAttributes { internal WallType(Document doc) : base(doc) { } }
    public partial class XYZ { }
    public enum ZoomFitType
    {
        FitToPage
    }
}
namespace Autodesk.Revit.DB.Analysis
{
    public partial class EnergyAnalysisDetailModel : Element { internal EnergyAnalysisDetailModel(Document doc) : base(doc) { } }
}
namespace Autodesk.Revit.DB.Analytical
{
    public partial class AnalyticalElement : Element { internal AnalyticalElement(Document doc) : base(doc) { } }
}
namespace Autodesk.Revit.DB.Architecture
{
    public partial class Railing : Element { internal Railing(Document doc) : base(doc) { } }
    public enum RailingPlacementPosition
    {
        Treads
    }
    public partial class RailingType : ElementType { internal RailingType(Document doc) : base(doc) { } }
    public partial class Room : SpatialElement { internal Room(Document doc) : base(doc) { } }
    public partial class Stairs : Element { internal Stairs(Document doc) : base(doc) { } }
    public partial class StairsEditScope { }
    public partial class StairsLanding : Element { internal StairsLanding(Document doc) : base(doc) { } }
    public partial class StairsRun : Element { internal StairsRun(Document doc) : base(doc) { } }
    public enum StairsRunJustification
    {
        Center,
        Left,
        Right
    }
}
namespace Autodesk.Revit.DB.Events
{
    public partial class ApplicationInitializedEventArgs : System.EventArgs { }
    public partial class DocumentChangedEventArgs : System.EventArgs { }
    public partial class DocumentClosedEventArgs : System.EventArgs { }
    public partial class DocumentClosingEventArgs : System.EventArgs { }
}
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        Beam,
        NonStructural
    }
}
namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.Exception { public ApplicationException(string mesaj) : base(mesaj) { } }
    public partial class ArgumentException : ApplicationException { public ArgumentException(string mesaj) : base(mesaj) { } }
    public partial class InvalidOperationException : ApplicationException { public InvalidOperationException(string mesaj) : base(mesaj) { } }
}
namespace Autodesk.Revit.UI
{
    public enum DockPosition
    {
        Right
    }
    public partial class DockablePane { }
    public partial class DockablePaneId { }
    public partial class DockablePaneProviderData { }
    public partial class DockablePaneState { }
    public partial class ExternalCommandData { }
    public partial class ExternalEvent { }
    /// <summary>
    /// These values match Revit, but Revit's TimedOut member is absent. A switch over the value
    /// returned by ExternalEvent.Raise can therefore see only three cases here.
    /// </summary>
    public enum ExternalEventRequest
    {
        Accepted = 0,
        Denied = 2,
        Pending = 1
    }
    public partial interface IDockablePaneProvider { }
    public partial interface IExternalApplication { }
    public partial interface IExternalCommand { }
    public partial interface IExternalEventHandler { }
    public enum PostableCommand
    {
        AlignedDimension,
        ArchitecturalColumn,
        ArchitecturalFloor,
        Area,
        AreaAndVolumeComputations,
        Beam,
        Callout,
        DetailLine,
        Door,
        FillPatterns,
        FilledRegion,
        FloorPlan,
        Grid,
        Level,
        LineStyles,
        LineWeights,
        LinearDimension,
        Materials,
        ModelLine,
        ObjectStyles,
        ProjectInformation,
        ProjectParameters,
        ProjectUnits,
        Railing,
        RoofByFootprint,
        Room,
        RoomSeparator,
        RoomTag,
        ScheduleOrQuantities,
        Section,
        SharedParameters,
        SpotElevation,
        Stair,
        StructuralColumn,
        StructuralFloor,
        StructuralWall,
        TagAllNotTagged,
        TagByCategory,
        Text,
        TypeProperties,
        VisibilityOrGraphics,
        Wall,
        WallOpening,
        Window
    }
    public partial class PushButton : RibbonItem { }
    public partial class PushButtonData { }
    /// <summary>
    /// Revit gives Succeeded = 0, Cancelled = 1 and Failed = -1. Here Cancelled is 0, so
    /// default(Result) or a cast from 0 reads as Cancelled instead of Succeeded.
    /// </summary>
    public enum Result
    {
        Cancelled,
        Failed,
        Succeeded
    }
    public partial class RevitCommandId { }
    public partial class RibbonItem { }
    public partial class RibbonPanel { }
    public partial class TaskDialog { }
    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003
    }
    /// <summary>
    /// Cancel and Close keep Revit's bit values, but None, Ok, Yes, No and Retry are absent. There
    /// is no zero member, and button combinations that use the missing flags cannot be written
    /// against this stub.
    /// </summary>
    [System.Flags]
    public enum TaskDialogCommonButtons
    {
        Cancel = 8,
        Close = 32
    }
    public enum TaskDialogResult
    {
        Cancel = 2,
        Close = 8
    }
    public partial class UIApplication { }
    public partial class UIControlledApplication { }
    public partial class UIDocument { }
    public partial class UIView { }
}
namespace Autodesk.Revit.UI.Events
{
    public partial class DockableFrameVisibilityChangedEventArgs : System.EventArgs { }
    public partial class ViewActivatedEventArgs : System.EventArgs { }
}
namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection { }
}
