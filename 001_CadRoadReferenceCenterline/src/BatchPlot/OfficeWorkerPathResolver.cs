/*
 * Looks for the worker executable beside the running assembly and returns its full path, or an
 * empty string when that file does not exist.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System.IO;
    using System.Reflection;

    public sealed class AdjacentOfficeWorkerPathResolver : IOfficeWorkerPathResolver
    {
        public string ResolveWorkerPath()
        {
            string directory = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string path = Path.Combine(
                directory,
                "CadRoadReferenceCenterline.OfficeWorker.exe");
            return File.Exists(path) ? path : string.Empty;
        }
    }
}
