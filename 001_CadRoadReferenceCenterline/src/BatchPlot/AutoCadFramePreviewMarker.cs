/*
 * Mark first clears any earlier marking. It then outlines only the frames whose drawing path
 * matches the active document's file and whose space name matches the current layout. Each outline
 * is four DrawVector calls on that document's editor. The editor is remembered so that Clear can
 * regenerate it and then forget it, and Dispose just calls Clear, so disposing the marker removes
 * any outlines still shown.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// Outlines the recognised frames of the active drawing's current space with temporary vectors (red: will be
    /// plotted, yellow: excluded); a regeneration clears them.
    /// </summary>
    public sealed class AutoCadFramePreviewMarker : IDisposable
    {
        private const int PrintedColor = 1;
        private const int ExcludedColor = 2;
        /// <summary>
        /// Null when nothing is drawn; it is set only after at least one frame is outlined, so
        /// otherwise Clear skips the regeneration.
        /// </summary>
        private Editor _markedEditor;

        public void Mark(IList<BatchPlotFrame> frames, BatchPlotSessionOptions options)
        {
            Clear();
            if (frames == null || options == null || !options.MarkRecognizedFrames) return;
            Document document = AcadApplication.DocumentManager.MdiActiveDocument;
            // A drawing that was never saved has no file name, so no frame can match it and
            // nothing is drawn.
            if (document == null || string.IsNullOrEmpty(document.Database.Filename)) return;
            string space = LayoutManager.Current.CurrentLayout;
            foreach (BatchPlotFrame frame in frames)
            {
                // Space names match case-insensitively; frames for other drawings or layouts are
                // skipped without an error.
                if (frame == null || !BatchPlotPathKey.AreEquivalent(frame.DrawingPath, document.Database.Filename)
                    || !string.Equals(frame.SpaceName, space, StringComparison.OrdinalIgnoreCase)) continue;
                int color = frame.Print ? PrintedColor : ExcludedColor;
                var corners = new[]
                {
                    new Point3d(frame.MinX, frame.MinY, 0), new Point3d(frame.MaxX, frame.MinY, 0),
                    new Point3d(frame.MaxX, frame.MaxY, 0), new Point3d(frame.MinX, frame.MaxY, 0)
                };
                // (i + 1) % 4 joins the last corner back to the first, and the final true draws
                // the vectors highlighted.
                for (int i = 0; i < 4; i++) document.Editor.DrawVector(corners[i], corners[(i + 1) % 4], color, true);
                _markedEditor = document.Editor;
            }
        }

        public void Clear()
        {
            if (_markedEditor == null) return;
            _markedEditor.Regen();
            _markedEditor = null;
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
