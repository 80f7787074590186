/*
 * Enum of six package states with no explicit values, so members number from 0 in declaration
 * order and OrdinaryGolden is the default value.
 */
namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>Startup package evidence classified by PavementInternalValidationPaths.InspectStartupPackage.</summary>
    internal enum AutoCad2012InternalPackageState
    {
        OrdinaryGolden,
        InternalConstructionOnly,
        LegacyDualAsphaltManagedFallback,
        InvalidOrAmbiguous,
        NativeDockOnly,
        CombinedNativeDockDualAsphalt
    }
}
