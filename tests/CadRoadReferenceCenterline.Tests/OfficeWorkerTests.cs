/*
 * Runs the built Office worker executable through OfficeWorkerProcessRunner and checks its answers
 * for PDF merge, probe and export. It then follows Office documents through the batch plot
 * command, the mixed batch planner and OfficeDocumentBatchCoordinator. Exporter and merger reach
 * the real worker through BuiltWorker, except where PdfWritingExporter writes the PDFs itself so
 * merging can be checked without Office. The last tests cover the request protocol and the rules
 * for which Office processes count as the worker's own and are ended after a run. The extern alias
 * takes the ownership matcher and evidence types from the worker assembly.
 */
extern alias worker;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadRoadReferenceCenterline.BatchPlot;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using Ownership = worker::CadRoadReferenceCenterline.BatchPlot.OfficeProcessOwnershipMatcher;
using OwnershipEvidence = worker::CadRoadReferenceCenterline.BatchPlot.OfficeProcessOwnershipEvidence;

namespace CadRoadReferenceCenterline.Tests
{
    public class OfficeWorkerTests
    {
        /// <summary>
        /// The executable is taken from the build output under HostRun.Root, not from the test's
        /// own directory.
        /// </summary>
        private static readonly string Worker = Path.Combine(HostRun.Root, "bin", "CadRoadReferenceCenterline.OfficeWorker.exe");

        /// <summary>The worker the build put beside the plug-in in bin/ (the tests run a shadow copy of the plug-in).</summary>
        private sealed class BuiltWorker : IOfficeWorkerPathResolver
        {
            public string ResolveWorkerPath() => Worker;
        }

        private static OfficeWorkerResponse RunWorker(OfficeWorkerRequest request)
        {
            // Every direct worker run gets a one-minute timeout.
            return new OfficeWorkerProcessRunner().Run(Worker, request, TimeSpan.FromMinutes(1));
        }

        /// <summary>A PDF with one page of each width (points), all 500 high.</summary>
        private static string MakePdf(string path, params double[] widths)
        {
            using (var document = new PdfDocument())
            {
                // Each width becomes one page in argument order, so a merged file's page widths
                // reveal the order of its sources.
                foreach (double width in widths) document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width);
                document.Save(path);
            }
            return path;
        }

        private static double[] PageWidths(string path)
        {
            using (PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                return document.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)).ToArray();
        }

        private static OfficeWorkerRequest Probe(string path, string policy = null)
        {
            // The page setup policy stays null unless a test passes one.
            return new OfficeWorkerRequest { Operation = "Probe", SourcePath = path, SourceKind = "Word", ExportFormat = "Pdf", PageSetupPolicy = policy };
        }

        // ── The worker program, run as a process by the plug-in's runner ─

        [Fact]
        public void MergePdfPutsThePagesOfThePdfsInOrderIntoOne()
        {
            var host = new HostRun();
            OfficeWorkerResponse response = RunWorker(new OfficeWorkerRequest
            {
                Operation = "MergePdf",
                InputPdfPaths = new List<string> { MakePdf(host.PathOf("a.pdf"), 100), MakePdf(host.PathOf("b.pdf"), 200, 300) },
                OutputPath = host.PathOf("merged.pdf")
            });

            Assert.True(response.Success, response.Diagnostic);
            // The single page of a.pdf comes first, then the two pages of b.pdf, giving 100, 200,
            // 300.
            Assert.Equal(new double[] { 100, 200, 300 }, PageWidths(host.PathOf("merged.pdf")));
        }

        [Fact]
        public void MergePdfWithAMissingInputAnswersFailureNamingIt()
        {
            var host = new HostRun();
            OfficeWorkerResponse response = RunWorker(new OfficeWorkerRequest
            {
                Operation = "MergePdf",
                InputPdfPaths = new List<string> { MakePdf(host.PathOf("a.pdf"), 100), host.PathOf("gone.pdf") },
                OutputPath = host.PathOf("merged.pdf")
            });

            Assert.False(response.Success);
            // The diagnostic names the full path of the missing input, and no output file is
            // written.
            Assert.Equal("PDF source not found: " + host.PathOf("gone.pdf"), response.Diagnostic);
            Assert.False(File.Exists(host.PathOf("merged.pdf")));
        }

        [Fact]
        public void WithoutOfficeProbeAndExportOfAWordDocumentAnswerTheWorkersDiagnostic()
        {
            var host = new HostRun();
            // The content is plain text, not a Word document, so neither probe nor export can
            // produce pages.
            File.WriteAllText(host.PathOf("report.docx"), "Word is needed to open this");
            var exporter = new OfficeWorkerDocumentExporter(new BuiltWorker(), new OfficeWorkerProcessRunner(), TimeSpan.FromMinutes(1));
            var source = BatchPrintSourceSnapshot.Capture(host.PathOf("report.docx"));
            var policy = new DocumentExportPolicy(DocumentExportFormat.Pdf, string.Empty, ".pdf");

            DocumentPdfProbeResult probe = exporter.Probe(source, policy);
            // Export must throw rather than return, and its message must equal the diagnostic the
            // probe gave.
            var export = Assert.Throws<InvalidOperationException>(() => exporter.Export(source, policy, host.PathOf("report.pdf")));

            Assert.False(probe.IsAvailable);
            Assert.Empty(probe.Pages);
            Assert.NotEmpty(probe.Diagnostic);
            Assert.Equal(probe.Diagnostic, export.Message);
            Assert.False(File.Exists(host.PathOf("report.pdf")));
        }

        // ── Through the batch plot ───────────────────────────────────────

        [Fact]
        public void AWordDocumentAddedInTheWizardShowsTheWorkersDiagnosticAndTheDrawingStillPlots()
        {
            var host = new HostRun();
            File.WriteAllText(host.PathOf("report.docx"), "Word is needed to open this");
            // Drawing text for the host. Model space holds one insert of block TK-A3, whose four
            // lines outline a 420 by 297 rectangle matching the A3 media chosen below.
            string drawing = "AUTOCAD-STANDIN-DRAWING 1\nBLOCK\tname=*Model_Space\nINSERT\thandle=30\tlayer=0\tblock=TK-A3\tposition=0,0,0\nEND\nBLOCK\tname=TK-A3\n"
                + "LINE\thandle=40\tlayer=0\tstart=0,0,0\tend=420,0,0\nLINE\thandle=41\tlayer=0\tstart=420,0,0\tend=420,297,0\n"
                + "LINE\thandle=42\tlayer=0\tstart=420,297,0\tend=0,297,0\nLINE\thandle=43\tlayer=0\tstart=0,297,0\tend=0,0,0\nEND\n";
            // The script picks the PDF device, A3 media and a monochrome style sheet, adds
            // report.docx through the Office document button and file dialog, then starts
            // printing.
            string output = host.Run("RDBATCHPLOT\n>set device DWG To PDF.pc3\n>set media ISO_full_bleed_A3_(420.00_x_297.00_MM)\n"
                + ">set styleSheet monochrome.ctb\n>set outputDirectory " + host.PathOf("out") + "\n"
                + ">click 添加Office文档...\n>type " + host.PathOf("report.docx") + "\n>click Open\n>click 开始打印", drawing);

            // The expected diagnostic comes from probing the same file through the worker
            // directly, so the test does not fix its wording.
            Assert.Contains("report.docx 不可输出：" + RunWorker(Probe(host.PathOf("report.docx"))).Diagnostic, output);
            // The summary counts one success and no failures or skips, and the output folder holds
            // only the drawing's PDF.
            Assert.Contains("批量打印完成：成功 1，失败 0，跳过 0。", output);
            Assert.Equal(new[] { "drawing_001.pdf" }, Directory.GetFiles(host.PathOf("out"), "*.pdf").Select(Path.GetFileName));
        }

        /// <summary>Stands in for Word/Excel: writes a PDF with the pages given for each document.</summary>
        private sealed class PdfWritingExporter : IDocumentPdfExporter
        {
            public readonly Dictionary<string, double[]> Pages = new Dictionary<string, double[]>();

            /// <summary>
            /// Throws so that the test fails if the coordinator probes documents on this path.
            /// </summary>
            public DocumentPdfProbeResult Probe(BatchPrintSourceSnapshot source, DocumentExportPolicy policy) => throw new NotSupportedException();

            public DocumentExportResult Export(BatchPrintSourceSnapshot source, DocumentExportPolicy policy, string temporaryOutputPath)
            {
                // Pages is keyed by file name; a document without an entry raises
                // KeyNotFoundException.
                MakePdf(temporaryOutputPath, Pages[Path.GetFileName(source.FullPath)]);
                return new DocumentExportResult(DocumentExportCompletionKind.CompletedAndDisposed, string.Empty);
            }
        }

        [Fact]
        public void CombinedOfficeOutputMergesTheExportedDocumentsThroughTheWorkerInTheirOrder()
        {
            var host = new HostRun();
            var exporter = new PdfWritingExporter();
            // Entries are added in the reverse of the item order, so the merged widths show that
            // item order, not dictionary order, decides page order.
            exporter.Pages["b.xlsx"] = new double[] { 300 };
            exporter.Pages["a.docx"] = new double[] { 100, 200 };
            var items = new[] { "a.docx", "b.xlsx" }.Select((name, i) =>
            {
                File.WriteAllText(host.PathOf(name), name);
                // Items are numbered from 1, and each carries one document page token.
                return new BatchPrintItem(i + 1, BatchPrintSourceSnapshot.Capture(host.PathOf(name)), new[] { new BatchPrintPageToken("document", name, 0) }, name, true);
            }).ToList();
            // This merger runs the real worker, and its IsAvailable tells the planner that a
            // combined file can be planned.
            var merger = new OfficeWorkerPdfMerger(new BuiltWorker(), new OfficeWorkerProcessRunner(), TimeSpan.FromMinutes(1));
            var policy = new DocumentExportPolicy(DocumentExportFormat.Pdf, string.Empty, ".pdf");
            MixedBatchPrintPlanResult plan = MixedBatchPrintPlanner.Build(items, new MixedBatchPrintPlanOptions
            {
                Mode = PdfOutputPlanMode.OneCombinedFile, OutputDirectory = host.PathOf("out"), CombinedFileName = "批量Office输出.pdf",
                PdfMergerAvailable = merger.IsAvailable, ExportPolicy = policy
            });

            // Each document is exported by PdfWritingExporter and the exports are then merged by
            // the worker: a.docx gives widths 100 and 200, and b.xlsx gives 300.
            OfficeDocumentBatchResult result = OfficeDocumentBatchCoordinator.Execute(plan, policy, exporter, merger, null);

            Assert.All(result.Results, r => Assert.Equal(BatchPlotTaskStatus.Success, r.Status));
            Assert.Equal(new double[] { 100, 200, 300 }, PageWidths(host.PathOf("out/批量Office输出.pdf")));
        }

        [Fact]
        public void OneFilePerDocumentKeepsDotsInTheNameAndGivesSameNamedDocumentsFilesOfTheirOwn()
        {
            var host = new HostRun();
            // Both documents share the base name 图 v1.2 but sit in different folders and have
            // different extensions.
            var items = new[] { "a/图 v1.2.docx", "b/图 v1.2.xlsx" }.Select((name, i) =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(host.PathOf(name)));
                File.WriteAllText(host.PathOf(name), name);
                // The display name is the file name without its extension, so the dot inside v1.2
                // is kept.
                return new BatchPrintItem(i + 1, BatchPrintSourceSnapshot.Capture(host.PathOf(name)), new[] { new BatchPrintPageToken("document", name, 0) },
                    Path.GetFileNameWithoutExtension(name), true);
            }).ToList();

            MixedBatchPrintPlanResult plan = MixedBatchPrintPlanner.Build(items, new MixedBatchPrintPlanOptions
            {
                Mode = PdfOutputPlanMode.OnePerDrawing, OutputDirectory = host.PathOf("out"),
                ExportPolicy = new DocumentExportPolicy(DocumentExportFormat.Pdf, string.Empty, ".pdf")
            });

            // The first name gets .pdf appended instead of having .2 replaced. The second clashes
            // with it and gets _2 before the extension.
            Assert.Equal(new[] { "图 v1.2.pdf", "图 v1.2_2.pdf" }, plan.Groups.Select(g => Path.GetFileName(g.TargetPath)));
        }

        // ── The protocol and the ownership of Office processes ───────────

        [Fact]
        public void TheWorkerAndItsRunnerRefuseWhatTheProtocolDoesNotAllow()
        {
            var host = new HostRun();
            File.WriteAllText(host.PathOf("report.docx"), "x");

            // The worker answers an unknown operation with a failure response rather than
            // crashing.
            OfficeWorkerResponse unknown = RunWorker(new OfficeWorkerRequest { Operation = "Print" });
            OfficeWorkerResponse policy = RunWorker(Probe(host.PathOf("report.docx"), "FitToPage"));
            // A missing executable is the runner's own failure: it throws
            // InvalidOperationException instead of returning a response.
            var missing = Assert.Throws<InvalidOperationException>(() => new OfficeWorkerProcessRunner().Run(host.PathOf("none.exe"), Probe(host.PathOf("report.docx")), TimeSpan.FromMinutes(1)));

            Assert.Equal(new[] { false, false }, new[] { unknown.Success, policy.Success });
            Assert.Equal("Unknown Office worker operation: Print", unknown.Diagnostic);
            Assert.Equal("Office page setup policy is unsupported: FitToPage", policy.Diagnostic);
            Assert.Equal("Office输出组件未安装或不可用。", missing.Message);
        }

        [Fact]
        public void TheWorkerOwnsOnlyTheOneNewUnprotectedOfficeProcessStartedAfterItsCreateCall()
        {
            // Time of the worker's create call; every other start time is set relative to it.
            DateTime created = new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Utc);
            var running = new OwnershipEvidence(10, "WINWORD", created.AddMinutes(-5));
            var mine = new OwnershipEvidence(11, "winword", created.AddSeconds(1));
            var early = new OwnershipEvidence(12, "WINWORD", created.AddSeconds(-1));
            var excel = new OwnershipEvidence(13, "EXCEL", created.AddSeconds(1));
            var another = new OwnershipEvidence(14, "WINWORD", created.AddSeconds(2));
            var before = new[] { running };

            // running existed before the call, early started one second before it, and excel has
            // the wrong name. That leaves mine, matched despite its lower-case name, as the only
            // eligible new Word process.
            Assert.Same(mine, Ownership.FindUniqueNewProcess("WINWORD", before, new[] { running, mine, early, excel }, new string[0], created));
            // Adding another Word process started two seconds after the call makes two candidates,
            // so no owner is chosen and the count is 2.
            Assert.Null(Ownership.FindUniqueNewProcess("WINWORD", before, new[] { running, mine, another }, new string[0], created));
            Assert.Equal(2, Ownership.CountEligibleNewProcesses("WINWORD", before, new[] { running, mine, another }, new string[0], created));
            // Listing another's key in the fourth argument leaves mine as the single candidate
            // again.
            Assert.Same(mine, Ownership.FindUniqueNewProcess("WINWORD", before, new[] { running, mine, another }, new[] { another.Key }, created));
        }

        private sealed class Inventory : IOfficeProcessInventory
        {
            /// <summary>
            /// Capture reports Running, and Terminate only records the id, so no real process is
            /// ended.
            /// </summary>
            public IList<OfficeProcessIdentity> Running = new List<OfficeProcessIdentity>();
            public readonly List<int> Terminated = new List<int>();
            public IList<OfficeProcessIdentity> Capture() => Running;
            public void Terminate(OfficeProcessIdentity identity) => Terminated.Add(identity.ProcessId);
        }

        [Fact]
        public void AfterTheWorkerTheRunnerEndsOnlyTheOfficeProcessesItRecordedThatWereNotRunningBefore()
        {
            var host = new HostRun();
            DateTime start = new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Utc);
            // Manifest lines have the form name|process id|start ticks, and all four records share
            // the same start time.
            File.WriteAllLines(host.PathOf("owned"), new[] { "WINWORD|21|" + start.Ticks, "EXCEL|22|" + start.Ticks, "WINWORD|23|" + start.Ticks, "EXCEL|24|" + start.Ticks });
            var before = new OfficeProcessIdentity(23, "WINWORD", start);
            var inventory = new Inventory
            {
                Running = new[] { new OfficeProcessIdentity(21, "WINWORD", start), new OfficeProcessIdentity(22, "EXCEL", start.AddSeconds(9)), before }
            };

            // Process 23 is passed as running before the worker. The inventory lists 21, then 22
            // under a start nine seconds later, then 23, while 24 is absent.
            OfficeWorkerTimeoutCleanup.CleanupOwnedProcesses(new[] { before }, OfficeOwnedProcessManifest.Read(host.PathOf("owned")), inventory);

            Assert.Equal(new[] { 21 }, inventory.Terminated);   // 22 is another process under a reused id, 23 was the user's, 24 has ended
            File.WriteAllLines(host.PathOf("owned"), new[] { "NOTEPAD|25|" + start.Ticks });
            // A manifest naming NOTEPAD makes Read throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => OfficeOwnedProcessManifest.Read(host.PathOf("owned")));
        }
    }
}
