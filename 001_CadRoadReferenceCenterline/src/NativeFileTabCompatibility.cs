/*
 * Defers a FILETAB command to the next AutoCAD Idle when the running release supports it. Support
 * is judged by AutoCadReleaseCompatibility from the application's major and minor version.
 * _scheduled keeps at most one Idle handler pending, and OnIdle clears it so a later request can
 * schedule again.
 */
using System;
using CadRoadReferenceCenterline.Compatibility;
using Acad = Autodesk.AutoCAD;

namespace CadRoadReferenceCenterline.Plugin
{
    internal static class NativeFileTabCompatibility
    {
        private static bool _scheduled;

        internal static void ScheduleAtStartup()
        {
            if (_scheduled || !AutoCadReleaseCompatibility.SupportsNativeFileTab(
                Acad.ApplicationServices.Core.Application.Version.Major,
                Acad.ApplicationServices.Core.Application.Version.Minor))
            {
                return;
            }
            _scheduled = true;
            Acad.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        internal static bool ScheduleForActiveDocument()
        {
            if (!AutoCadReleaseCompatibility.SupportsNativeFileTab(
                Acad.ApplicationServices.Core.Application.Version.Major,
                Acad.ApplicationServices.Core.Application.Version.Minor))
            {
                return false;
            }
            // Still returns true when a run is already pending; that pending run serves this
            // request too.
            ScheduleAtStartup();
            return true;
        }

        private static void OnIdle(object sender, EventArgs args)
        {
            // Unsubscribes first so the command is sent once per scheduling.
            Acad.ApplicationServices.Core.Application.Idle -= OnIdle;
            _scheduled = false;
            Acad.ApplicationServices.Document document =
                Acad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                // The "_." prefix asks for the built-in, English-named command; the trailing space
                // submits it.
                document.SendStringToExecute("_.FILETAB ", true, false, false);
            }
        }
    }
}
