/*
 * Tests adding passing bays to a Weidi width (.wid) file and, when asked, to its station (.sta)
 * file. The paths covered are the RDWEIDIPASSINGBAY command window, the WeidiPassingBayFileService
 * preview and modify calls, and WeidiWidthPassingBayTransformer validation and analysis. Preview
 * returns fingerprints of the sources, which modify checks again, and a successful modify leaves a
 * backup of each file it rewrote. Rewritten intervals are read back with the Carriageway helper,
 * and refusals are checked by exact diagnostic text with the files left unchanged. One test covers
 * restoring both files when replacing the .sta fails part way.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.Plugin;
using Xunit;

namespace CadRoadReferenceCenterline.Tests
{
    public class PassingBayTests
    {
        // Left: 3.5 m carriageway, an existing widening 500–520 to 4.5 m; right: 3.5 m throughout.
        private static readonly string Wid = string.Join("\r\n",
            "HINTCAD5.84_WID_SHUJU",
            "Z",
            Row(0, 3.5), Row(500, 3.5),
            Row(500, 3.5), Row(520, 4.5),
            Row(520, 4.5), Row(1000, 4.5),
            "Y",
            Row(0, 3.5), Row(1000, 3.5)) + "\r\n";

        /// <summary>
        /// Four stations numbered 1 to 4 in order; new stations are expected to be inserted and the
        /// whole list renumbered.
        /// </summary>
        private const string Sta = "HINTCAD5.84_STA_SHUJU\n0.000 1\n200.000 2\n500.000 3\n1000.000 4\n";

        /// <summary>
        /// Full width 200–260 with a 20 m entry ramp, a 30 m exit ramp and 3 m extra, so the bay
        /// spans 180–290.
        /// </summary>
        private static readonly WeidiPassingBayRequest LeftBay = new WeidiPassingBayRequest(WeidiRoadSide.Left, 200, 260, 20, 30, 3);
        /// <summary>
        /// The five-argument form uses 25 for both ramps: full width 600–650 then spans 575–675 and
        /// adds 2.5 m.
        /// </summary>
        private static readonly WeidiPassingBayRequest RightBay = new WeidiPassingBayRequest(WeidiRoadSide.Right, 600, 650, 25, 2.5);

        private static string Row(double station, double carriageway)
        {
            // Seven tab-separated fields: six numbers with three decimals padded to 12 characters,
            // then a literal 0. The station is field 0 and the carriageway is field 2.
            return string.Join("\t", new[] { station, 0, carriageway, 0, 0.75, 0.5 }
                .Select(v => v.ToString("0.000", CultureInfo.InvariantCulture).PadLeft(12))) + "\t0";
        }

        [Fact]
        public void CommandPreviewsAndAppliesTwoBaysToTheWidStaPairWithBackupsInTheirOwnEncoding()
        {
            HostRun host = new HostRun();
            string folder = host.PathOf("road");
            Directory.CreateDirectory(folder);
            string wid = Path.Combine(folder, "road.wid");
            string sta = Path.Combine(folder, "road.sta");
            // The .wid starts with a UTF-8 byte order mark and the .sta is plain ASCII, so the
            // rewritten files and backups can be checked byte for byte in each encoding.
            byte[] widBytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(Wid)).ToArray();
            File.WriteAllBytes(wid, widBytes);
            File.WriteAllText(sta, Sta, Encoding.ASCII);

            // A new row's drop-down takes its default (左侧) when the row is started, so it is set after a number.
            string Bay(int row, string side, params string[] numbers) => string.Concat(new[] { "全宽起点桩号", "全宽终点桩号", "进入渐变长度", "退出渐变长度", "增加宽度" }
                .Select((column, i) => ">cell " + row + " " + column + " " + numbers[i] + "\n")) + ">cell " + row + " 道路侧别 " + side + "\n";
            // Row 1 enters the right bay with both ramps given as 25 to match RightBay.
            string output = host.Run("RDWEIDIPASSINGBAY\n>set widPath " + wid + "\n>click 同时修改纬地桩号文件（*.sta）\n>set staPath " + sta + "\n" +
                Bay(0, "左侧", "200", "260", "20", "30", "3") + Bay(1, "右侧", "600", "650", "25", "25", "2.5") + ">click 预览\n>click 修改文件\n>click 关闭");

            Assert.Contains("[window] 筑衡云道路CAD整合插件 1.0 - 纬地宽度文件增加错车道", output);
            // Left 0–500 becomes 0–180, 180–200, 200–260, 260–290 and 290–500, giving 7 intervals;
            // right becomes 5. That makes 12 in all, and the bays span 180 to 675.
            Assert.Contains("预检通过：WID 修改后共 12 个宽度区间，错车道范围 180.000 ~ 675.000。", output);
            // 180, 260, 290, 575, 600, 650 and 675 join 0, 200, 500 and 1000 (200 was already
            // present), giving 11 stations renumbered 1 to 11.
            Assert.Contains("STA 修改后共 11 个桩号。", output);
            Assert.Contains("TextBox: 修改完成。", output);
            byte[] written = File.ReadAllBytes(wid);
            // The byte order mark survives the rewrite, and the \r\n line endings are checked to
            // survive too.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, written.Take(3).ToArray());
            string widText = Encoding.UTF8.GetString(written, 3, written.Length - 3);
            Assert.Equal(
                "0:3.5 180:3.5 | 180:3.5 200:6.5 | 200:6.5 260:6.5 | 260:6.5 290:3.5 | 290:3.5 500:3.5 | 500:3.5 520:4.5 | 520:4.5 1000:4.5",
                Carriageway(widText, "Z"));
            Assert.Equal(
                "0:3.5 575:3.5 | 575:3.5 600:6 | 600:6 650:6 | 650:6 675:3.5 | 675:3.5 1000:3.5",
                Carriageway(widText, "Y"));
            Assert.Contains("\r\n", widText);
            Assert.Equal(
                "HINTCAD5.84_STA_SHUJU\n0.000 1\n180.000 2\n200.000 3\n260.000 4\n290.000 5\n500.000 6\n"
                + "575.000 7\n600.000 8\n650.000 9\n675.000 10\n1000.000 11\n",
                File.ReadAllText(sta));
            // The backup name appends a fixed marker and digit groups of 8 and 9 to the base name;
            // the folder ends with the two sources and their two backups.
            string staBackup = Assert.Single(Directory.GetFiles(folder, "road_修改前备份_*.sta"));
            Assert.Matches(@"road_修改前备份_\d{8}_\d{9}\.sta$", staBackup);
            Assert.Equal(Sta, File.ReadAllText(staBackup));
            Assert.Equal(widBytes, File.ReadAllBytes(Assert.Single(Directory.GetFiles(folder, "road_修改前备份_*.wid"))));
            Assert.Equal(4, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void BayOverExistingWidthTransitionWarnsAndNeedsApproval()
        {
            string folder = NewFolder();
            string wid = Path.Combine(folder, "road.wid");
            File.WriteAllText(wid, Wid);
            // The left bay at 530–560 with 20 m ramps spans 510–580, reaching 10 m back into the
            // existing 500–520 widening.
            var overlapping = new[] { RightBay, new WeidiPassingBayRequest(WeidiRoadSide.Left, 530, 560, 20, 1) };

            WeidiPassingBayFilePreflightResult preview = WeidiPassingBayFileService.PreviewExistingFile(wid, overlapping);

            Assert.True(preview.Success);
            WeidiWidthVariationWarning warning = Assert.Single(preview.Warnings);
            // Row 2 is the second request. The overlap 510–520 lies inside the 500–520 variation,
            // which goes from 3.5 to 4.5.
            Assert.Equal(
                new object[] { 2, WeidiRoadSide.Left, WeidiWidthVariationKind.Widening, 510.0, 520.0, 500.0, 520.0, 3.5, 4.5 },
                new object[] { warning.RowNumber, warning.Side, warning.Kind, warning.OverlapStartStation, warning.OverlapEndStation,
                    warning.VariationStartStation, warning.VariationEndStation, warning.OriginalStartWidth, warning.OriginalEndWidth });

            // Without approval the modify call refuses and leaves the file as it was, even with
            // the fingerprint from preview.
            WeidiPassingBayFileResult refused = WeidiPassingBayFileService.ModifyExistingFile(wid, overlapping, preview.SourceFingerprint, false);
            Assert.Equal("错车道疑似与同侧已有宽度渐变重叠，尚未获得用户明确确认；未修改文件。", refused.Diagnostic);
            Assert.Equal(Wid, File.ReadAllText(wid));

            WeidiPassingBayFileResult applied = WeidiPassingBayFileService.ModifyExistingFile(wid, overlapping, preview.SourceFingerprint, true);
            Assert.True(applied.Success, applied.Diagnostic);
            // Split inside the widening at 510 (interpolated 4.0), then the bay's ramp is added on top.
            Assert.StartsWith("0:3.5 500:3.5 | 500:3.5 510:4 | 510:4 520:5 | 520:5 530:5.5 | 530:5.5 560:5.5 | 560:5.5 580:4.5",
                Carriageway(File.ReadAllText(wid), "Z"));
            Assert.Equal(Wid, File.ReadAllText(applied.BackupPath));
            Assert.EndsWith(".wid", applied.BackupPath);
        }

        [Fact]
        public void WrongFilesAndBaysGiveTheServiceMessageAndLeaveBothFilesUnchanged()
        {
            string folder = NewFolder();
            string wid = Path.Combine(folder, "road.wid");
            string sta = Path.Combine(folder, "road.sta");
            File.WriteAllText(wid, Wid);
            File.WriteAllText(sta, Sta);
            // The same width text under a .txt name, refused for its extension.
            string txt = Path.Combine(folder, "road.txt");
            File.WriteAllText(txt, Wid);

            // The right bay 980–995 with 10 m ramps spans 970–1005, past the right side's 1000.
            // The left bays span 180–290 and 280–340 and so overlap, while the right bay between
            // them is ignored.
            var cases = new (string Wid, WeidiPassingBayRequest[] Bays, string Message)[]
            {
                (txt, new[] { LeftBay }, "只能选择现有的 *.wid 纬地宽度文件。"),
                (wid, new[] { new WeidiPassingBayRequest(WeidiRoadSide.Right, 980, 995, 10, 2) },
                    "第 1 行错车道（含渐变段 970.000 ~ 1005.000）超出纬地宽度文件右侧桩号范围 0.000 ~ 1000.000。"),
                (wid, new[] { LeftBay, RightBay, new WeidiPassingBayRequest(WeidiRoadSide.Left, 300, 320, 20, 1) },
                    "第 1 行与第 3 行同侧错车道范围重叠。"),
                (wid, new[] { new WeidiPassingBayRequest(WeidiRoadSide.Left, 300, 300, 20, 1) },
                    "第 1 行错车道的进入渐变长度、全宽段长度和退出渐变长度都必须大于 0。"),
                (wid, new WeidiPassingBayRequest[0], "错车道表格至少需要一行有效数据。"),
            };
            foreach (var item in cases)
            {
                // Preview and modify must give the same message. Modify gets no fingerprints and
                // full approval, so only the fault itself can stop it.
                Assert.Equal(item.Message, WeidiPassingBayFileService.PreviewExistingFiles(item.Wid, sta, item.Bays).Diagnostic);
                Assert.Equal(item.Message, WeidiPassingBayFileService.ModifyExistingFiles(item.Wid, sta, item.Bays, null, null, true).Diagnostic);
            }

            WeidiPassingBayFileSetPreflightResult preview = WeidiPassingBayFileService.PreviewExistingFiles(wid, sta, new[] { LeftBay });
            // Changing the .sta after preview makes its fingerprint stale, so modify refuses and
            // neither file is written.
            File.AppendAllText(sta, "1200.000 5\n");
            Assert.Equal("预检后源 WID 或 STA 已发生变化；请重新检查并确认，两文件均未修改。",
                WeidiPassingBayFileService.ModifyExistingFiles(wid, sta, new[] { LeftBay }, preview.WidFingerprint, preview.StaFingerprint, true).Diagnostic);

            Assert.Equal(Wid, File.ReadAllText(wid));
            Assert.Equal(Sta + "1200.000 5\n", File.ReadAllText(sta));
            // Three files means no refused call left a backup or temporary file.
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void FailureWhileReplacingRestoresBothFiles()
        {
            string folder = NewFolder();
            string wid = Path.Combine(folder, "road.wid");
            string sta = Path.Combine(folder, "road.sta");
            File.WriteAllText(wid, Wid);
            File.WriteAllText(sta, Sta);

            // No fingerprints and no approval; LeftBay meets no existing transition, so only the
            // injected .sta failure stops the run.
            WeidiPassingBayFileSetResult result = WeidiPassingBayFileService.ModifyExistingFiles(
                wid, sta, new[] { LeftBay }, null, null, false, new StaReplaceFails());

            Assert.False(result.Success);
            // The diagnostic ends with the IOException message thrown by StaReplaceFails.
            Assert.Equal("WID/STA 修改失败，两个源文件已保持或恢复：STA 被占用", result.Diagnostic);
            Assert.Equal(Wid, File.ReadAllText(wid));
            Assert.Equal(Sta, File.ReadAllText(sta));
            // The .wid was replaced before the failure yet ends with its original text, and the
            // WID backup named in the result holds that same text.
            Assert.Equal(Wid, File.ReadAllText(result.WidBackupPath));
            // Two files remain beside the pair, one of them the WID backup.
            Assert.Equal(4, Directory.GetFiles(folder).Length);
        }

        [Theory]
        [InlineData("HINTCAD6.00_WID_SHUJU\nZ\n", "纬地宽度文件表头必须精确为 HINTCAD5.84_WID_SHUJU。")]
        [InlineData("HINTCAD5.84_WID_SHUJU\n0 0 3.5 0 0.75 0.5 0\n", "纬地宽度文件第 2 行之前缺少侧别行（Z 左侧 / Y 右侧）。")]
        [InlineData("HINTCAD5.84_WID_SHUJU\nZ\n0 0 3.5 0 0.75 0.5 0\n", "纬地宽度文件最后一个区间缺少终点行；宽度行必须成对出现。")]
        [InlineData("HINTCAD5.84_WID_SHUJU\nZ\n0 0 3.5 0 0.75 0.5 0\n10 0 3.5 0 0.75 0.5 0\n11 0 3.5 0 0.75 0.5 0\n20 0 3.5 0 0.75 0.5 0\n",
            "纬地宽度文件第 5 行区间起点桩号必须等于上一区间终点桩号（区间须连续）。")]
        [InlineData("HINTCAD5.84_WID_SHUJU\nZ\n10 0 3.5 0 0.75 0.5 0\n10 0 3.5 0 0.75 0.5 0\n", "纬地宽度文件第 4 行区间终点桩号必须大于起点桩号。")]
        [InlineData("HINTCAD5.84_WID_SHUJU\nZ\n0 0 3.5 0 0.75 0.5\n", "纬地宽度文件第 3 行必须包含 7 个字段。")]
        [InlineData("HINTCAD5.84_WID_SHUJU\nZ\n0 0 3.5 0 0.75 0.5 0\n\n10 0 3.5 0 0.75 0.5 0\n", "纬地宽度文件第 4 行为空行；原数据必须连续。")]
        [InlineData("HINTCAD5.84_WID_SHUJU\nY\n0 0 3.5 0 0.75 0.5 0\n10 0 3.5 0 0.75 0.5 0\nY\n", "纬地宽度文件第 5 行重复出现右侧数据块。")]
        public void ValidateRefusesMalformedWidthFiles(string content, string message)
        {
            WeidiPassingBayTransformResult result = WeidiWidthPassingBayTransformer.Validate(content);

            Assert.False(result.IsSuccess);
            Assert.Equal(message, result.Diagnostic);
        }

        [Fact]
        public void MissingSideIsRefused()
        {
            // Cutting at the first Y keeps only the header and the left block, because neither the
            // header nor the numeric rows contain a Y.
            string leftOnly = Wid.Substring(0, Wid.IndexOf("Y", StringComparison.Ordinal));

            WeidiWidthVariationAnalysisResult result = WeidiWidthPassingBayTransformer.AnalyzeWidthVariations(leftOnly, new[] { RightBay });

            Assert.Equal("纬地宽度文件没有右侧宽度数据，无法增加第 1 行错车道。", result.Diagnostic);
        }

        private static string Carriageway(string wid, string marker)
        {
            // Line endings are normalised first so the helper reads both CRLF and LF text.
            string[] lines = wid.Replace("\r\n", "\n").Split('\n');
            // Rows after the side marker are read up to the first line without a tab, which is the
            // next marker or the trailing empty line. Each row becomes station:carriageway from
            // fields 0 and 2.
            var rows = lines.SkipWhile(l => l != marker).Skip(1).TakeWhile(l => l.Contains("\t"))
                .Select(l => l.Split('\t')).Select(f => double.Parse(f[0], CultureInfo.InvariantCulture) + ":" + double.Parse(f[2], CultureInfo.InvariantCulture)).ToList();
            // Rows are paired into intervals such as 0:3.5 180:3.5; an odd last row would be
            // dropped.
            return string.Join(" | ", Enumerable.Range(0, rows.Count / 2).Select(i => rows[2 * i] + " " + rows[2 * i + 1]));
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cadroad-passingbay-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Real file operations, except that replacing the .sta fails (after the .wid was replaced).</summary>
        private sealed class StaReplaceFails : IWeidiPassingBayFileOperations
        {
            /// <summary>
            /// Every member except Replace forwards to the real file operations.
            /// </summary>
            private readonly PhysicalWeidiPassingBayFileOperations _files = new PhysicalWeidiPassingBayFileOperations();
            public DateTime Now => _files.Now;
            public string GetFullPath(string path) => _files.GetFullPath(path);
            public bool Exists(string path) => _files.Exists(path);
            public byte[] ReadAllBytes(string path) => _files.ReadAllBytes(path);
            public void WriteNewAndFlush(string path, byte[] bytes) => _files.WriteNewAndFlush(path, bytes);
            public void Restore(string sourcePath, byte[] originalBytes) => _files.Restore(sourcePath, originalBytes);
            public void Delete(string path) => _files.Delete(path);

            public void Replace(string temporaryPath, string sourcePath, byte[] originalBytes)
            {
                // The ordinal .sta suffix test leaves .wid replacement to the real operation.
                if (sourcePath.EndsWith(".sta", StringComparison.Ordinal))
                    throw new IOException("STA 被占用");
                _files.Replace(temporaryPath, sourcePath, originalBytes);
            }
        }
    }
}
