/*
 * Describes what a startup check saw of the classic menu and what to do next.
 */
namespace CadRoadReferenceCenterline.Plugin
{
    internal enum StartupClassicMenuObservation
    {
        Loaded,
        NotLoaded,
        InspectionFailed
    }

    internal enum StartupClassicMenuAction
    {
        Retry,
        Unload,
        CompleteHidden
    }
}
