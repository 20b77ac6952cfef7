/*
 * Maps classification and assembly code and description fields to Revit built-in parameter ids,
 * and finds an element's U-value parameter by name.
 */
using Autodesk.Revit.DB;

namespace BriveTro.Revit;

internal static class Compat
{
    public const BuiltInParameter ClasificareCod = BuiltInParameter.OMNICLASS_CODE;
    public const BuiltInParameter ClasificareDescriere = BuiltInParameter.OMNICLASS_DESCRIPTION;
    public const BuiltInParameter AssemblyCod = BuiltInParameter.UNIFORMAT_CODE;
    public const BuiltInParameter AssemblyDescriere = BuiltInParameter.UNIFORMAT_DESCRIPTION;

    /// <summary>
    /// Returns null when e is null or no parameter has this exact name.
    /// </summary>
    public static Parameter? CoeficientU(Element? e) => e?.LookupParameter("Heat Transfer Coefficient (U)");
}
