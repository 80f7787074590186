/*
 * Runs one operation for each process. It reads the request file, dispatches on Operation and
 * writes the response file. Any exception, from reading the request or from the operation itself,
 * is turned into a failed response with a chained diagnostic. A response is therefore written for
 * bad input too, not only for a successful run, and the exit code repeats the outcome: 0 for
 * success, 1 for failure, 2 for wrong usage.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.BatchPlot;

namespace CadRoadReferenceCenterline.OfficeWorker
{
    /// <summary>
    /// CadRoadReferenceCenterline.OfficeWorker.exe &lt;request.json&gt; &lt;response.json&gt;: the plug-in's
    /// OfficeWorkerProcessRunner starts it for one operation (Probe, Export or MergePdf) and reads the response.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main thread becomes a single-threaded COM apartment, and the Office automation calls
        /// of Probe and Export run on it.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Exit code 2 means wrong usage; with no response path known, no response file is
            // written.
            if (args == null || args.Length != 2)
            {
                Console.Error.WriteLine("Usage: CadRoadReferenceCenterline.OfficeWorker.exe <request.json> <response.json>");
                return 2;
            }
            OfficeWorkerResponse response;
            try
            {
                response = Run(OfficeWorkerProtocol.ReadRequest(args[0]));
            }
            catch (Exception error)
            {
                // The caller reads a failure from the response file itself, not only from the exit
                // code.
                response = new OfficeWorkerResponse { Success = false, Diagnostic = Describe(error) };
            }
            OfficeWorkerProtocol.WriteResponse(args[1], response);
            return response.Success ? 0 : 1;
        }

        private static OfficeWorkerResponse Run(OfficeWorkerRequest request)
        {
            // An empty request file reaches this point as null and is reported as a failed
            // response.
            if (request == null) throw new InvalidOperationException("The request file is empty.");
            switch (request.Operation)
            {
                case "Probe": return OfficeAutomation.Probe(request);
                case "Export": return OfficeAutomation.Export(request);
                case "MergePdf": return PdfOperations.Merge(request);
                default: throw new InvalidOperationException("Unknown Office worker operation: " + request.Operation);
            }
        }

        /// <summary>The message of the error and of each error beneath it (a failed stage names what failed).</summary>
        private static string Describe(Exception error)
        {
            List<string> messages = new List<string>();
            // The loop walks the InnerException chain from the outside in and skips any message
            // already seen. For example, "Export failed" wrapping "File not found" gives "Export
            // failed -> File not found", and a wrapper that repeats its inner message adds
            // nothing.
            for (Exception current = error; current != null; current = current.InnerException)
                if (!messages.Contains(current.Message)) messages.Add(current.Message);
            return string.Join(" -> ", messages.ToArray());
        }
    }
}
