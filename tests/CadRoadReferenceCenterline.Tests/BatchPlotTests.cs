using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CadRoadReferenceCenterline.BatchPlot;
using CadRoadReferenceCenterline.Domain;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    public class BatchPlotTests
    {
        /// <summary>
        /// Used both as wizard answers and as entries of the in-memory inventory, so the script and
        /// the inventory name the same device and media.
        /// </summary>
        private const string Pdf = "DWG To PDF.pc3";
        private const string A3 = "ISO_full_bleed_A3_(420.00_x_297.00_MM)";

        // ── The job through the host ─────────────────────────────────────

        /// <summary>A drawing with two A3 title-block frames (handles 30 and 31) side by side and some lines inside them.</summary>
        private static string Drawing(params string[] insideLines)
        {
            var text = new StringBuilder("AUTOCAD-STANDIN-DRAWING 1\nBLOCK\tname=*Model_Space\n");
            text.Append("INSERT\thandle=30\tlayer=0\tblock=TK-A3\tposition=0,0,0\n");
            text.Append("INSERT\thandle=31\tlayer=0\tblock=TK-A3\tposition=500,0,0\n");
            // Line handles count up from hex 40 and carry on into the block definition, so no two
            // entities share a handle; with two inside lines, the block's edges take 42 to 49.
            int handle = 0x40;
            foreach (string line in insideLines)
            {
                // Each inside line is given as "x1,y1 x2,y2" and a z of 0 is appended to each end,
                // so "60,60 300,100" becomes start=60,60,0 and end=300,100,0.
                string[] ends = line.Split(' ');
                text.Append("LINE\thandle=" + (handle++).ToString("X") + "\tlayer=0\tstart=" + ends[0] + ",0\tend=" + ends[1] + ",0\n");
            }
            text.Append("END\nBLOCK\tname=TK-A3\n");
            // Two rectangles: the 420 by 297 sheet edge and an inner border from (25,5) to
            // (415,292), eight lines in all, which is where a page's at least eight segments come
            // from.
            foreach (string edge in new[] { "0,0 420,0", "420,0 420,297", "420,297 0,297", "0,297 0,0", "25,5 415,5", "415,5 415,292", "415,292 25,292", "25,292 25,5" })
            {
                string[] ends = edge.Split(' ');
                text.Append("LINE\thandle=" + (handle++).ToString("X") + "\tlayer=0\tstart=" + ends[0] + ",0\tend=" + ends[1] + ",0\n");
            }
            return text.Append("END\n").ToString();
        }

        private static HostRun TwoDrawings()
        {
            var host = new HostRun();
            Directory.CreateDirectory(host.PathOf("drawings"));
            // The only line runs from (60,60) to (300,100), inside the frame at the origin; the
            // encoding writes no byte-order mark, so the file begins directly with the header
            // line.
            File.WriteAllText(host.PathOf("drawings/second.dwg"), Drawing("60,60 300,100"), new UTF8Encoding(false));
            return host;
        }

        private static string Wizard(HostRun host, string output, params string[] answers)
        {
            // An answer containing = becomes a set command with every = replaced by a space, so
            // "pdfMode=每图纸一个" turns into ">set pdfMode 每图纸一个"; any other answer becomes a click.
            // The fixed part picks the folder, device, media, monochrome.ctb and output folder
            // before those answers run.
            return "RDBATCHPLOT\n>set inputPath " + host.PathOf("drawings") + "\n>click 添加路径\n"
                + ">set device " + Pdf + "\n>set media " + A3 + "\n>set styleSheet monochrome.ctb\n"
                + ">set outputDirectory " + output + "\n" + string.Concat(answers.Select(a => (a.Contains("=") ? ">set " + a.Replace("=", " ") : ">click " + a) + "\n"));
        }

        private static int LineSegments(PdfPage page)
        {
            // Counts the lineto operators (l) in the page's content stream, one per straight
            // segment drawn.
            return ContentReader.ReadContent(page).OfType<COperator>().Count(o => o.OpCode.Name == "l");
        }

        [Fact]
        public void BatchPlotWritesOnePdfPerRecognisedFrameWithTheFrameDrawnOnIt()
        {
            HostRun host = TwoDrawings();
            // The copy makes first.dwg identical to second.dwg, so the folder plus the current
            // drawing give three drawings of two frames each.
            File.Copy(host.PathOf("drawings/second.dwg"), host.PathOf("drawings/first.dwg"));
            // Both lines of the current drawing lie inside the frame inserted at x 500, so only
            // that drawing's second frame gets extra content.
            string output = host.Run(Wizard(host, host.PathOf("out"), "开始打印"), Drawing("550,50 700,250", "600,100 650,100"));

            Assert.Contains("识别候选 6；自动纳入 6", output);   // the current drawing and the two of the folder
            Assert.Contains("批量打印完成：成功 6，失败 0，跳过 0。", output);
            string[] files = Directory.GetFiles(host.PathOf("out"), "*.pdf").Select(Path.GetFileName).OrderBy(x => x).ToArray();
            // Each file is named after its drawing plus a running frame number across the whole
            // batch, and the numbers follow the drawings in the order shown.
            Assert.Equal(new[] { "drawing_001.pdf", "drawing_002.pdf", "first_003.pdf", "first_004.pdf", "second_005.pdf", "second_006.pdf" }, files);
            // drawing_001 holds the empty frame at the origin and drawing_002 the frame with the
            // two added lines, so comparing their segment counts isolates those lines.
            using (PdfDocument empty = PdfReader.Open(host.PathOf("out/drawing_001.pdf"), PdfDocumentOpenMode.Import))
            using (PdfDocument pdf = PdfReader.Open(host.PathOf("out/drawing_002.pdf"), PdfDocumentOpenMode.Import))
            {
                Assert.Equal(1, pdf.PageCount);
                // Page size in millimetres, checked to one decimal place, matches the 420 by 297
                // A3 media.
                Assert.Equal(420, pdf.Pages[0].Width.Millimeter, 1);
                Assert.Equal(297, pdf.Pages[0].Height.Millimeter, 1);
                Assert.True(LineSegments(empty.Pages[0]) >= 8);   // the two borders of the title block
                Assert.Equal(LineSegments(empty.Pages[0]) + 2, LineSegments(pdf.Pages[0]));   // and the frame's two lines
            }
            // The run leaves exactly one log file in the output folder, and it must record created
            // outputs.
            Assert.Contains("OUTPUT_CREATED", File.ReadAllText(Directory.GetFiles(host.PathOf("out"), "*.log").Single()));
        }

        [Fact]
        public void PerDrawingAndCombinedFilesGroupTheApprovedFramesAsPages()
        {
            HostRun host = TwoDrawings();
            // Two wizard runs in one session: the first writes one PDF per drawing, the second one
            // combined PDF, with a frames answer naming frame 31 of the current drawing.
            string script = Wizard(host, host.PathOf("per-drawing"), "pdfMode=每图纸一个", "开始打印")
                + Wizard(host, host.PathOf("combined"), "pdfMode=全部合并", "frames=drawing.dwg | Model | 31", "开始打印");
            // The current drawing has a single inner line here, so the batch holds four frames:
            // two in the current drawing and two in second.dwg.
            string output = host.Run(script, Drawing("550,50 700,250"));

            // Each per-drawing file takes the number of its drawing's first frame, 001 for the
            // current drawing and 003 for second.dwg, and holds that drawing's two frames as
            // pages.
            Assert.Equal(new[] { 2, 2 }, Pages(host.PathOf("per-drawing"), "drawing_001.pdf", "second_003.pdf"));
            // After the frames answer, the combined file carries three of the four frames as
            // pages.
            Assert.Equal(new[] { 3 }, Pages(host.PathOf("combined"), "批量打印.pdf"));
            Assert.Contains("批量打印完成：成功 3，失败 0，跳过 0。", output);
        }

        private static int[] Pages(string folder, params string[] expected)
        {
            // The folder must hold exactly the expected PDFs, in any order, before page counts are
            // read, so a stray extra file fails the test.
            Assert.Equal(expected.OrderBy(x => x), Directory.GetFiles(folder, "*.pdf").Select(Path.GetFileName).OrderBy(x => x));
            return expected.Select(f => PdfReader.Open(Path.Combine(folder, f), PdfDocumentOpenMode.Import).PageCount).ToArray();
        }

        [Fact]
        public void WithoutAnOutputFolderOrWithOneThatCannotBeWrittenNothingIsPlotted()
        {
            HostRun host = TwoDrawings();
            // A directory path beneath an existing file cannot be created, so both the PDF writes
            // and the run log fail.
            string blocked = host.PathOf("drawings/second.dwg") + "/out";   // under a file: cannot be created
            // The first start click runs with an empty output folder and must be refused; the
            // second follows once the blocked folder is set.
            string output = host.Run(Wizard(host, "", "开始打印", "outputDirectory=" + blocked, "开始打印"), Drawing());

            Assert.Contains("请选择输出目录。", output);
            Assert.Contains("输出失败: ", output);
            // All four frames fail, two from the current drawing and two from second.dwg, and none
            // is skipped.
            Assert.Contains("批量打印完成：成功 0，失败 4，跳过 0。", output);
            Assert.Contains("警告：运行日志写入失败", output);
            // Searching the whole host folder shows that no PDF landed anywhere, including beside
            // the blocked path.
            Assert.Empty(Directory.GetFiles(host.Folder, "*.pdf", SearchOption.AllDirectories));
        }

        // ── Frame recognition ────────────────────────────────────────────

        private static FrameRecognitionSourceSnapshot Reference(string handle, IList<FrameRecognitionLineSegment> lines,
            FrameRecognitionBounds extents, int depth = 0, FrameRecognitionEntityKind kind = FrameRecognitionEntityKind.BlockReference)
        {
            IList<Point2D> border;
            string identity, reason;
            // Looks for a four-line rectangle among the lines, passing 0.03 for both tolerances;
            // on success the snapshot carries that border, the FourLineRectangle kind and the
            // returned identity.
            if (FrameRecognitionBorderGeometry.TrySelectOuterFourLineRectangle(lines, extents, 0.03, 0.03, out border, out identity, out reason))
                return new FrameRecognitionSourceSnapshot("/d/a.dwg", "Model", handle, kind, true, false, true, border, 1, DateTime.MinValue,
                    "TK", depth, false, true, FrameRecognitionBorderKind.FourLineRectangle, identity, 0, true);
            // Otherwise the extents' four corners, counter-clockwise from the minimum, serve as
            // the border, with border kind None, an empty identity and NaN where the rectangle
            // branch passes 0.
            var corners = new[] { new Point2D(extents.MinX, extents.MinY), new Point2D(extents.MaxX, extents.MinY), new Point2D(extents.MaxX, extents.MaxY), new Point2D(extents.MinX, extents.MaxY) };
            return new FrameRecognitionSourceSnapshot("/d/a.dwg", "Model", handle, kind, false, false, true, corners, 1, DateTime.MinValue,
                "TK", depth, false, false, FrameRecognitionBorderKind.None, string.Empty, double.NaN, true);
        }

        private static IList<FrameRecognitionLineSegment> Box(double x, double y, double w, double h)
        {
            // Four segments named "1" to "4" run counter-clockwise from (x,y), each ending where
            // the next starts, so the box is closed.
            return new[]
            {
                new FrameRecognitionLineSegment(new Point2D(x, y), new Point2D(x + w, y), "1"),
                new FrameRecognitionLineSegment(new Point2D(x + w, y), new Point2D(x + w, y + h), "2"),
                new FrameRecognitionLineSegment(new Point2D(x + w, y + h), new Point2D(x, y + h), "3"),
                new FrameRecognitionLineSegment(new Point2D(x, y + h), new Point2D(x, y), "4"),
            };
        }

        [Fact]
        public void OnlyVerifiedRectangularFramesOfSheetProportionsArePrinted()
        {
            var options = new FrameRecognitionOptions();
            var diagnostics = new List<FrameRecognitionDiagnostic>();
            // One snapshot per rule: A3 is a proper 420 by 297 frame, SQUARE has ratio 1, OPEN
            // lacks its fourth side, NESTED sits one block level deep, COPY repeats A3 exactly,
            // and PLINE is a bare polyline through the box corners.
            var snapshots = new[]
            {
                Reference("A3", Box(0, 0, 420, 297), new FrameRecognitionBounds(0, 0, 420, 297)),
                Reference("SQUARE", Box(1000, 0, 300, 300), new FrameRecognitionBounds(1000, 0, 1300, 300)),
                Reference("OPEN", Box(2000, 0, 420, 297).Take(3).ToList(), new FrameRecognitionBounds(2000, 0, 2420, 297)),
                Reference("NESTED", Box(3000, 0, 420, 297), new FrameRecognitionBounds(3000, 0, 3420, 297), depth: 1),
                Reference("COPY", Box(0, 0, 420, 297), new FrameRecognitionBounds(0, 0, 420, 297)),
                new FrameRecognitionSourceSnapshot("/d/a.dwg", "Model", "PLINE", FrameRecognitionEntityKind.Polyline2d, true, false, true,
                    Box(4000, 0, 420, 297).Select(l => l.Start), 1, DateTime.MinValue),
            };

            IList<FrameRecognitionCandidate> candidates = FrameRecognitionCore.Recognize(snapshots, options, diagnostics);

            // Only A3 is chosen for print; COPY, with the same border as A3, yields neither a
            // candidate nor a diagnostic.
            Assert.Equal(new[] { "A3" }, candidates.Where(c => c.SelectedForPrint).Select(c => c.EntityHandle));
            Assert.Equal(new[] { "OPEN" }, candidates.Where(c => !c.SelectedForPrint).Select(c => c.EntityHandle));   // bounds only, low confidence
            // Diagnostics come in snapshot order, one each for SQUARE, NESTED and PLINE, while
            // OPEN shows up as an unselected candidate instead.
            Assert.Equal(new[] { "UncommonFrameAspectRatio", "NestedBlockRequiresDeep", "IndependentPolylineNotSupported" },
                diagnostics.Select(d => d.Code));
            // 420 / 297 is about 1.4141, and the reason shows it to three decimals.
            Assert.Contains("图幅比1.414", candidates.Single(c => c.SelectedForPrint).Reason);

            // Deep mode accepts the depth-1 reference, and a null diagnostics list is allowed.
            options.RecognitionMode = BatchPlotRecognitionMode.Deep;
            Assert.Contains(FrameRecognitionCore.Recognize(snapshots, options, null), c => c.EntityHandle == "NESTED" && c.SelectedForPrint);
        }

        [Fact]
        public void ASkewedQuadrilateralIsNotAFrameBorder()
        {
            // Top and bottom stay horizontal and 420 long, but each side leans 20 across its 297
            // height, so no corner is a right angle.
            var skewed = new[]
            {
                new FrameRecognitionLineSegment(new Point2D(0, 0), new Point2D(420, 0), "1"),
                new FrameRecognitionLineSegment(new Point2D(420, 0), new Point2D(440, 297), "2"),
                new FrameRecognitionLineSegment(new Point2D(440, 297), new Point2D(20, 297), "3"),
                new FrameRecognitionLineSegment(new Point2D(20, 297), new Point2D(0, 0), "4"),
            };
            IList<Point2D> border;
            string identity, reason;
            // The direct builder gets these four lines with the same 0.03 tolerance and must
            // reject them, giving a reason.
            Assert.False(FrameRecognitionBorderGeometry.TryBuildFourLineRectangle(skewed, 0.03, out border, out reason));
            Assert.Contains("不是矩形", reason);
        }

        // ── Wizard state: sorting, scope and execution ───────────────────

        private static PlotEnvironmentInventory Inventory(params string[] queues)
        {
            // Both devices offer the same A3 media, but only the PDF device writes files, which is
            // what the resolver cases tell apart; acad.ctb is the only colour-dependent style
            // sheet, and the caller supplies any printer queues.
            return new PlotEnvironmentInventory(
                new[]
                {
                    new PlotDeviceInventoryItem(Pdf, new[] { new PlotMediaInventoryItem(A3, "A3") }, PlotDeviceOutputCapability.PdfFile),
                    new PlotDeviceInventoryItem("Office.pc3", new[] { new PlotMediaInventoryItem(A3, "A3") }, PlotDeviceOutputCapability.NoFile),
                },
                new[] { "acad.ctb" }, queues);
        }

        private static BatchPlotWizardState State(string outputDirectory)
        {
            // A wizard state set up for PDF output on A3 with acad.ctb and no frames yet; each
            // test adds drawings and recognition results afterwards.
            var selection = new BatchPlotOutputSelectionModel(Inventory(), new BatchPlotOutputSettings
            {
                DeviceName = Pdf, CanonicalMediaName = A3, ColorDependentStyleSheetName = "acad.ctb",
                OutputKind = BatchPlotOutputKind.PdfFile, OutputExtension = ".pdf"
            });
            var state = new BatchPlotWizardState(selection, new BatchPlotFrame[0]);
            state.OutputDirectory = outputDirectory;
            return state;
        }

        private static FrameRecognitionFileResult Recognised(string path, params string[] frames)
        {
            var candidates = frames.Select(f =>
            {
                // For example "A1:Model:500,400" gives handle A1 in Model with an A3-sized border
                // from (500,400) to (920,697).
                string[] parts = f.Split(':');   // handle:space:x,y
                double[] at = parts[2].Split(',').Select(double.Parse).ToArray();
                var border = new[] { new Point2D(at[0], at[1]), new Point2D(at[0] + 420, at[1]), new Point2D(at[0] + 420, at[1] + 297), new Point2D(at[0], at[1] + 297) };
                // Uses the same argument pattern as the rectangle branch of Reference, and the
                // candidate's bounds equal the border.
                var snapshot = new FrameRecognitionSourceSnapshot(path, parts[1], parts[0], FrameRecognitionEntityKind.BlockReference, true, false, true,
                    border, 0, default(DateTime), "TK", 0, false, true, FrameRecognitionBorderKind.FourLineRectangle, "1,2,3,4", 0, true);
                return new FrameRecognitionCandidate(snapshot, new FrameRecognitionBounds(at[0], at[1], at[0] + 420, at[1] + 297), 1, "");
            });
            // Every file result is Succeeded and has no diagnostics.
            return new FrameRecognitionFileResult(path, FrameRecognitionFileStatus.Succeeded, "", candidates, new FrameRecognitionDiagnostic[0]);
        }

        [Fact]
        public void FramesAreOrderedByDrawingThenBySortModeAndMovedOnlyWithinTheirDrawing()
        {
            BatchPlotWizardState state = State("/out");
            // b.dwg is added before a.dwg, so the default order lists b's frame first.
            state.AddInputFiles(new[] { "/d/b.dwg", "/d/a.dwg" }, false);
            state.SetDefaultDrawingScopeAndInvalidate(BatchPlotDrawingScope.ModelAndLayouts);
            state.ApplyDirectRecognitionResults(new[]
            {
                Recognised("/d/a.dwg", "A1:Model:500,400", "A2:Model:0,0", "A3:Model:0,400", "A4:Layout1:0,0"),
                Recognised("/d/b.dwg", "B1:Model:0,0"),
            });
            Func<string> order = () => string.Join(" ", state.GetOrderedFrames().Select(f => f.EntityHandle));

            // The default order keeps drawings in the order they were added and each drawing's
            // frames in recognition order.
            Assert.Equal("B1 A1 A2 A3 A4", order());
            state.SortMode = BatchPlotSortMode.Coordinate;   // rows from the top, each from the left
            // A3 at (0,400) and A1 at (500,400) form the top row ahead of A2 at (0,0), and the
            // layout frame A4 follows the model frames.
            Assert.Equal("B1 A3 A1 A2 A4", order());
            state.SortSourceOrderByFileName();
            // Sorting by file name puts a.dwg first while keeping each drawing's frame order from
            // the coordinate sort.
            Assert.Equal("A3 A1 A2 A4 B1", order());
            // The sort mode becomes Manual even though this move is refused.
            Assert.False(state.MoveFrame(state.Frames.Single(f => f.EntityHandle == "A4"), 1));   // the next frame is in another drawing
            Assert.Equal(BatchPlotSortMode.Manual, state.SortMode);
            // Moving A2 up one place swaps it with A1 inside a.dwg.
            Assert.True(state.MoveFrame(state.Frames.Single(f => f.EntityHandle == "A2"), -1));
            Assert.Equal("A3 A2 A1 A4 B1", order());

            // After drawing 0 is limited to layouts, fresh results for b.dwg with a model and a
            // layout frame no longer bring in the model frame B1.
            state.SetDrawingScope(0, BatchPlotDrawingScope.Layouts);
            state.ApplyDirectRecognitionResults(new[] { Recognised("/d/b.dwg", "B1:Model:0,0", "B2:Layout1:0,0") });
            Assert.DoesNotContain(state.Frames, f => f.EntityHandle == "B1");
        }

        [Fact]
        public void AnExecutedRevisionCannotRunAgainUntilTheBatchChanges()
        {
            BatchPlotWizardState state = State("/out");
            state.AddInputFiles(new[] { "/d/a.dwg" }, false);
            string message;
            // A drawing with no recognition results gives nothing to execute.
            Assert.False(state.CanExecute(out message));
            Assert.Contains("没有可执行的打印项", message);

            state.ApplyDirectRecognitionResults(new[] { Recognised("/d/a.dwg", "A1:Model:0,0", "A2:Model:500,0") });
            // The gate runs the delegate and keeps its response on the state; an empty batch
            // result is enough here.
            var response = BatchPlotWizardExecutionGate.Execute(state, () => new BatchPlotWizardExecutionResponse
            {
                Result = new BatchPlotBatchResult(new BatchPlotTaskResult[0])
            });
            Assert.Same(response, state.ExecutionResponse);
            // Once a revision has run, the state refuses to execute it again, and a second Execute
            // throws.
            Assert.False(state.CanExecute(out message));
            Assert.Equal("批量打印会话已结束。", message);
            Assert.Throws<InvalidOperationException>(() => BatchPlotWizardExecutionGate.Execute(state, () => response));

            // Excluding A1 changes the batch, which lifts the block, and leaves only A2 to
            // execute.
            state.SetFrameApproval(state.Frames[0], false);
            Assert.True(state.CanExecute(out message));
            Assert.Single(state.GetOrderedExecutionFrames());
            // Switching to Deep invalidates recognition: with this single drawing the call returns
            // 1, a.dwg is listed for recognition again and the frames are cleared.
            Assert.Equal(1, state.SetRecognitionModeAndInvalidate(BatchPlotRecognitionMode.Deep));
            Assert.Equal(new[] { "/d/a.dwg" }, state.GetRecognitionInputPaths());
            Assert.Empty(state.Frames);
            state.ApplyDirectRecognitionResults(new[] { Recognised("/d/a.dwg", "A1:Model:0,0", "A2:Model:500,0") });
            // The exclusion carries over when the same frames are recognised again.
            Assert.Equal(new[] { "A2" }, state.GetOrderedExecutionFrames().Select(f => f.EntityHandle));   // A1 stays excluded
        }

        // ── Output plan: grouping, names and collisions ──────────────────

        private static PdfOutputPlanResult Plan(PdfOutputPlanMode mode, string prefix, bool multiPage, params string[] existing)
        {
            // Three frames: the first and third from a.dwg, both suggesting a_001.pdf, and the
            // second from b.dwg suggesting con.pdf; sequences run 1 to 3 and handles H0 to H2.
            var inputs = new[] { "/d/a.dwg:a_001.pdf", "/d/b.dwg:con.pdf", "/d/a.dwg:a_001.pdf" }.Select((x, i) => new PdfOutputPlanInput
            {
                Sequence = i + 1, DrawingPath = x.Split(':')[0], Layout = "Model", Handle = "H" + i, SuggestedFileName = x.Split(':')[1]
            });
            // Output always goes to /out with the PDF extension, and each case sets the prefix,
            // multi-page support and the paths that count as existing.
            return PdfOutputPlanBuilder.Build(inputs, new PdfOutputPlanOptions
            {
                Mode = mode, OutputDirectory = "/out", FileNamePrefix = prefix, CombinedSuggestedFileName = "批量打印.pdf",
                ExistingOutputPaths = existing, OutputExtension = ".pdf", SupportsMultiPageFile = multiPage
            });
        }

        [Fact]
        public void ThePlanGroupsFramesAndGivesEveryFileAFreeName()
        {
            PdfOutputPlanResult perFrame = Plan(PdfOutputPlanMode.OnePerFrame, "", false, "/out/a_001.pdf");
            // With a_001.pdf already present, the two a frames number from _002: the first gets
            // a_001_002 and the third a_001_003; con, a reserved device name on Windows, comes out
            // as _con.
            Assert.Equal(new[] { "/out/a_001_002.pdf", "/out/_con.pdf", "/out/a_001_003.pdf" }, perFrame.Groups.Select(g => g.TargetPath));

            PdfOutputPlanResult perDrawing = Plan(PdfOutputPlanMode.OnePerDrawing, "P", true);
            // Per drawing, the prefix joins the drawing's first suggested name with an underscore,
            // and con needs no change once prefixed.
            Assert.Equal(new[] { "/out/P_a_001.pdf", "/out/P_con.pdf" }, perDrawing.Groups.Select(g => g.TargetPath));
            // Groups follow drawings, so a.dwg's group holds sequences 1 and 3 even though b's
            // frame lies between them.
            Assert.Equal(new long[] { 1, 3 }, perDrawing.Groups[0].Members.Select(m => m.Sequence));

            PdfOutputPlanResult combined = Plan(PdfOutputPlanMode.OneCombinedFile, "", true);
            Assert.Equal(3, combined.Groups.Single().Members.Count);
            // The single combined file takes the combined suggested name.
            Assert.Equal("/out/批量打印.pdf", combined.Groups[0].TargetPath);

            // A combined file is refused when the device cannot write multi-page files.
            Assert.Equal(PdfOutputPlanErrorCode.MultiPageFileUnsupported, Plan(PdfOutputPlanMode.OneCombinedFile, "", false).Errors.Single().Code);
        }

        [Fact]
        public void NextAvailablePathSkipsFilesThatAppearedAfterPlanning()
        {
            // A fresh host folder serves as an empty directory.
            string folder = new HostRun().Folder;
            File.WriteAllText(Path.Combine(folder, "a.pdf"), "x");
            File.WriteAllText(Path.Combine(folder, "a_002.pdf"), "x");
            // a.pdf and a_002.pdf exist, so numbering starts at _002, finds it taken and returns
            // a_003; _001 is never tried, or a_001 would have come back.
            Assert.Equal(Path.Combine(folder, "a_003.pdf"), BatchPlotFileNames.NextAvailablePath(folder, "a.pdf"));
        }

        // ── Plot configuration ───────────────────────────────────────────

        private static PlotConfigurationResolution Resolve(string device, string media, string extension,
            DrawingPlotStyleMode mode = DrawingPlotStyleMode.ColorDependent, params string[] queues)
        {
            // Fixes PDF output settings and acad.ctb so that each case varies only the device,
            // media, extension, plot style mode and queues.
            return PlotConfigurationResolver.Resolve(new BatchPlotOutputSettings
            {
                DeviceName = device, CanonicalMediaName = media, ColorDependentStyleSheetName = "acad.ctb",
                OutputKind = BatchPlotOutputKind.PdfFile, OutputExtension = extension
            }, Inventory(queues), mode);
        }

        [Fact]
        public void ThePlotConfigurationIsResolvedAgainstTheCurrentEnvironment()
        {
            PlotConfigurationResolution pdf = Resolve(Pdf, A3, ".pdf");
            Assert.True(pdf.IsSuccess);
            Assert.Equal(BatchPlotDestinationKind.FileOutput, pdf.Configuration.DestinationKind);   // multi-page files allowed
            Assert.True(pdf.Configuration.SupportsMultiPageFile);

            // Each failing case changes one input: an unknown media, a DWF extension on the PDF
            // device, an unknown device, the device that writes no files, and a drawing that uses
            // named plot styles.
            Assert.Equal(PlotConfigurationErrorCode.MediaMissing, Resolve(Pdf, "ISO_A0", ".pdf").ErrorCode);
            Assert.Equal(PlotConfigurationErrorCode.DeviceOutputKindMismatch, Resolve(Pdf, A3, ".dwf").ErrorCode);
            Assert.Equal(PlotConfigurationErrorCode.DeviceMissing, Resolve("Gone.pc3", A3, ".pdf").ErrorCode);
            Assert.Equal(PlotConfigurationErrorCode.DeviceOutputKindMismatch, Resolve("Office.pc3", A3, ".pdf").ErrorCode);
            Assert.Equal(PlotConfigurationErrorCode.NamedPlotStyleUnsupported, Resolve(Pdf, A3, ".pdf", DrawingPlotStyleMode.Named).ErrorCode);

            // With an empty extension and a queue named office in the inventory, the file-less
            // device resolves to interactive printing on that queue, though the settings still say
            // PdfFile.
            PlotConfigurationResolution queue = Resolve("Office.pc3", A3, "", DrawingPlotStyleMode.ColorDependent, "office");
            Assert.Equal(BatchPlotDestinationKind.PrinterQueueInteractive, queue.Configuration.DestinationKind);
            Assert.Equal("office", queue.Configuration.WindowsPrinterQueue);
        }
    }
}
