/*
 * Chooses the next startup step for the classic menu from one observation and the attempt number.
 * If the workspace references are not ready or inspection failed, it retries without checking the
 * attempt limit. A loaded menu is unloaded. A menu that is not loaded is retried until attempt
 * reaches maximumAttempts, when the process completes hidden.
 */
using System;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class StartupClassicMenuStateMachine
    {
        internal static StartupClassicMenuAction Decide(
            bool workspaceReferencesReady,
            StartupClassicMenuObservation observation,
            int attempt,
            int maximumAttempts)
        {
            if (attempt < 1) throw new ArgumentOutOfRangeException("attempt");
            if (maximumAttempts < 1) throw new ArgumentOutOfRangeException("maximumAttempts");
            if (!workspaceReferencesReady || observation == StartupClassicMenuObservation.InspectionFailed)
            {
                return StartupClassicMenuAction.Retry;
            }
            if (observation == StartupClassicMenuObservation.Loaded)
            {
                return StartupClassicMenuAction.Unload;
            }
            if (observation == StartupClassicMenuObservation.NotLoaded)
            {
                // For example, with maximumAttempts 3 and NotLoaded, attempts 1 and 2 retry and
                // attempt 3 completes hidden.
                return attempt < maximumAttempts
                    ? StartupClassicMenuAction.Retry
                    : StartupClassicMenuAction.CompleteHidden;
            }
            // Reached only by observation values other than the three handled above.
            throw new ArgumentOutOfRangeException("observation");
        }
    }
}
