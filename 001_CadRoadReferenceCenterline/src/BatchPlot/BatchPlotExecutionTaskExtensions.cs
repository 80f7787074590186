/*
 * Turns an execution task back into a plot frame with the same drawing, space, entity handle and
 * extents, for attaching to its result.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    internal static class BatchPlotExecutionTaskExtensions
    {
        public static BatchPlotFrame ToFrame(this BatchPlotExecutionTask task)
        {
            // The frame is always marked Print, whatever the task's outcome.
            return new BatchPlotFrame
            {
                DrawingPath = task.DrawingPath,
                SpaceName = task.SpaceName,
                EntityHandle = task.EntityHandle,
                MinX = task.MinX,
                MinY = task.MinY,
                MaxX = task.MaxX,
                MaxY = task.MaxY,
                Print = true
            };
        }
    }
}
