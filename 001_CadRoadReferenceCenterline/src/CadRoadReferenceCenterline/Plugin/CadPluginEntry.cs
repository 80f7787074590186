/*
 * Decides at startup whether the plugin shows its classic menu and activates its ribbon, and both
 * always get the same value. Host version 18.2 turns both off unless the package state is
 * LegacyDualAsphaltManagedFallback; any other major or minor version turns both on.
 */
using System;

namespace CadRoadReferenceCenterline.Plugin
{
    internal sealed class StartupSurfaceOwnershipPolicy
    {
        private StartupSurfaceOwnershipPolicy(
            bool showClassicMenuAtStartup,
            bool activateRibbonAtStartup)
        {
            ShowClassicMenuAtStartup = showClassicMenuAtStartup;
            ActivateRibbonAtStartup = activateRibbonAtStartup;
        }

        internal bool ShowClassicMenuAtStartup { get; }

        internal bool ActivateRibbonAtStartup { get; }

        /// <summary>
        /// The one-argument overload uses OrdinaryGolden, so on version 18.2 it always turns both
        /// surfaces off.
        /// </summary>
        internal static StartupSurfaceOwnershipPolicy For(Version hostVersion)
        {
            return For(
                hostVersion,
                Commands.AutoCad2012InternalPackageState.OrdinaryGolden);
        }

        /// <summary>
        /// Neither state this overload can pick is the fallback state, so on version 18.2 the flag
        /// does not change the result.
        /// </summary>
        internal static StartupSurfaceOwnershipPolicy For(
            Version hostVersion,
            bool internalValidationOnly)
        {
            return For(
                hostVersion,
                internalValidationOnly
                    ? Commands.AutoCad2012InternalPackageState.InternalConstructionOnly
                    : Commands.AutoCad2012InternalPackageState.OrdinaryGolden);
        }

        internal static StartupSurfaceOwnershipPolicy For(
            Version hostVersion,
            Commands.AutoCad2012InternalPackageState packageState)
        {
            if (hostVersion == null)
            {
                throw new ArgumentNullException("hostVersion");
            }
            // Only Major and Minor are compared, so build and revision are ignored. For example,
            // 18.2.100 with OrdinaryGolden gives false, while 18.1 or 19.0 gives true.
            bool use2013Surface = hostVersion.Major != 18
                || hostVersion.Minor != 2
                || packageState == Commands.AutoCad2012InternalPackageState
                    .LegacyDualAsphaltManagedFallback;
            return new StartupSurfaceOwnershipPolicy(
                use2013Surface, use2013Surface);
        }
    }
}
