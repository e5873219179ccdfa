namespace MELVARIO.Shared.Import;

/// <summary>
/// The values the tuned-map-variants import accepts in its <c>variant_type</c>
/// column, which replaces the old <c>is_stock</c> and <c>is_supercharged</c> flags.
/// </summary>
public static class TuneVariantTypes
{
    /// <summary>The accepted values, as a readable list for import hints.</summary>
    public const string Listed = "stock, naturally_aspirated, supercharged";
}
