/*
 * Reports whether a release number is 19.1 or later, comparing the major version first and then
 * the minor.
 */
namespace CadRoadReferenceCenterline.Compatibility
{
    public static class AutoCadReleaseCompatibility
    {
        public static bool SupportsNativeFileTab(int majorVersion, int minorVersion)
        {
            return majorVersion > 19 || (majorVersion == 19 && minorVersion >= 1);
        }
    }
}
