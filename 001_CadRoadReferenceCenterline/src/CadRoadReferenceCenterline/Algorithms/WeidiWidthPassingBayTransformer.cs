/*
 * Parses a width file into side blocks of paired rows and checks the structure. When passing-bay
 * requests are given, it validates each one, records where it overlaps an existing width change,
 * and splices the bay into the carriageway field. It then writes the text back out. Every check on
 * file and requests runs before any edit, so a failure never returns partly edited text. A failure
 * carries status Failed, empty content and no warnings. The output keeps the input's line-ending
 * style and trailing newline. All numbers are decimals rounded to three places.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// Pure width-file (.wid) parser and editor; no AutoCAD or WinForms dependencies.
    /// Layout: header HINTCAD5.84_WID_SHUJU; a line "Z" (left) or "Y" (right) opens each side's rows;
    /// a row holds 7 fields (station, median, carriageway, extra-lane flag, hard shoulder, earth shoulder,
    /// extra-lane file); rows come in pairs (start and end of one interval, widths varying linearly between
    /// them) and the intervals of a side are contiguous. A passing bay adds its width to the carriageway:
    /// rows are added at its four key stations, the width ramps up over the entry transition, stays full
    /// between the full-width stations and ramps down over the exit transition. The result's envelope is the
    /// bays' extent including transitions (for Validate, the file's station range).
    /// </summary>
    public static class WeidiWidthPassingBayTransformer
    {
        public const string SupportedHeader = "HINTCAD5.84_WID_SHUJU";
        /// <summary>
        /// The first six fields are parsed as numbers into WidthRow.Values. The seventh, the
        /// extra-lane file, is kept as text.
        /// </summary>
        private const int FieldCount = 7;
        /// <summary>
        /// This is an index into Values, where index 0 is the station and index 2 is the
        /// carriageway width.
        /// </summary>
        private const int CarriagewayField = 2;

        public static WeidiPassingBayTransformResult Validate(string content)
        {
            // A null request list puts AnalyzeCore into check-only mode. The rewritten text is
            // returned, and the envelope is the full station range across sides.
            return AnalyzeCore(content, null).Transform;
        }

        public static WeidiWidthVariationAnalysisResult AnalyzeWidthVariations(
            string content,
            IList<WeidiPassingBayRequest> requests)
        {
            // The empty case must be rejected here, because AnalyzeCore treats a null list as
            // check-only mode rather than an error.
            if (requests == null || requests.Count == 0)
                return Failure("错车道表格至少需要一行有效数据。");

            return AnalyzeCore(content, requests);
        }

        private static WeidiWidthVariationAnalysisResult AnalyzeCore(
            string content,
            IList<WeidiPassingBayRequest> requests)
        {
            if (content == null)
                return Failure("纬地宽度文件内容不能为空。");

            string newline = DetectNewline(content);
            // A trailing line ending is remembered so that one newline, in the detected style, is
            // appended to the output.
            bool endsWithNewline = content.EndsWith("\n", StringComparison.Ordinal)
                || content.EndsWith("\r", StringComparison.Ordinal);
            // Every line ending becomes \n before splitting. For example, "H\r\nZ\r\n" splits into
            // "H", "Z" and "".
            string[] lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int count = lines.Length;
            // Only the one empty element left by a final line ending is dropped. Any other blank
            // line reaches the loop and fails.
            if (count > 0 && lines[count - 1].Length == 0)
                count = count - 1;

            if (count < 1 || !string.Equals(lines[0], SupportedHeader, StringComparison.Ordinal))
                return Failure("纬地宽度文件表头必须精确为 " + SupportedHeader + "。");

            List<WidthSide> sides = new List<WidthSide>();
            WidthSide current = null;
            WidthRow pending = null;
            for (int index = 1; index < count; index++)
            {
                // Side markers and rows are trimmed, so indentation is accepted there, although
                // the header accepts none.
                string line = lines[index].Trim();
                string at = "纬地宽度文件第 " + (index + 1) + " 行";
                if (line.Length == 0)
                    return Failure(at + "为空行；原数据必须连续。");

                if (line == "Z" || line == "Y")
                {
                    // A side marker may not fall between a start row and its end row.
                    if (pending != null)
                        return Failure(at + "之前的区间缺少终点行；宽度行必须成对出现。");
                    WeidiRoadSide side = line == "Z" ? WeidiRoadSide.Left : WeidiRoadSide.Right;
                    // Z and Y may each appear at most once. Sides are kept in file order, and the
                    // output follows that order.
                    if (Find(sides, side) != null)
                        return Failure(at + "重复出现" + SideName(side) + "数据块。");
                    current = new WidthSide(side);
                    sides.Add(current);
                    continue;
                }

                if (current == null)
                    return Failure(at + "之前缺少侧别行（Z 左侧 / Y 右侧）。");

                // An empty separator array splits on any whitespace, and RemoveEmptyEntries merges
                // runs of it, so tabs and spaces are both accepted.
                string[] fields = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != FieldCount)
                    return Failure(at + "必须包含 " + FieldCount + " 个字段。");

                decimal[] values = new decimal[FieldCount - 1];
                for (int field = 0; field < values.Length; field++)
                {
                    if (!decimal.TryParse(fields[field], NumberStyles.Float, CultureInfo.InvariantCulture, out values[field]))
                        return Failure(at + "第 " + (field + 1) + " 个字段必须是数字。");
                    // Rounding at parse time makes the continuity and ordering checks compare the
                    // same three-place values that Format later writes.
                    values[field] = Round(values[field]);
                }

                WidthRow row = new WidthRow(values, fields[FieldCount - 1]);
                // pending holds the start row of an open interval; the next row closes it.
                if (pending == null)
                {
                    // Intervals must be contiguous after rounding. For example, 0–100 followed by
                    // 100–250 passes, but 0–100 followed by 110–250 fails.
                    if (current.Segments.Count > 0
                        && row.Station != current.Segments[current.Segments.Count - 1].End.Station)
                    {
                        return Failure(at + "区间起点桩号必须等于上一区间终点桩号（区间须连续）。");
                    }
                    pending = row;
                }
                else
                {
                    // A strictly greater end station rules out zero-length intervals. This keeps
                    // the divisor in Interpolate nonzero.
                    if (row.Station <= pending.Station)
                        return Failure(at + "区间终点桩号必须大于起点桩号。");
                    current.Segments.Add(new WidthSegment(pending, row));
                    pending = null;
                }
            }

            if (pending != null)
                return Failure("纬地宽度文件最后一个区间缺少终点行；宽度行必须成对出现。");
            if (sides.Count == 0)
                return Failure("纬地宽度文件没有左侧或右侧宽度数据。");
            foreach (WidthSide side in sides)
            {
                if (side.Segments.Count == 0)
                    return Failure("纬地宽度文件" + SideName(side.Side) + "数据块没有宽度行。");
            }

            // The sentinels are always replaced: check-only mode has at least one side, and
            // request mode has at least one request.
            decimal envelopeStart = decimal.MaxValue;
            decimal envelopeEnd = decimal.MinValue;
            List<WeidiWidthVariationWarning> warnings = new List<WeidiWidthVariationWarning>();
            if (requests == null)
            {
                foreach (WidthSide side in sides)
                {
                    envelopeStart = Math.Min(envelopeStart, side.Start);
                    envelopeEnd = Math.Max(envelopeEnd, side.End);
                }
            }
            else
            {
                // keys[row] holds four stations: entry start, full-width start, full-width end and
                // exit end.
                decimal[][] keys = new decimal[requests.Count][];
                for (int row = 0; row < requests.Count; row++)
                {
                    WeidiPassingBayRequest request = requests[row];
                    string at = "第 " + (row + 1) + " 行错车道";
                    if (request == null)
                        return Failure(at + "参数为空。");

                    double[] keyValues =
                    {
                        request.FullWidthStartStation - request.EntryTransitionLength,
                        request.FullWidthStartStation,
                        request.FullWidthEndStation,
                        request.FullWidthEndStation + request.ExitTransitionLength
                    };
                    keys[row] = new decimal[keyValues.Length];
                    for (int key = 0; key < keyValues.Length; key++)
                    {
                        // Non-finite values get their own message before conversion. A finite
                        // value outside the decimal range throws OverflowException, which is
                        // caught below.
                        if (double.IsNaN(keyValues[key]) || double.IsInfinity(keyValues[key]))
                            return Failure(at + "关键桩号不是有限数值。");
                        try
                        {
                            keys[row][key] = Round(Convert.ToDecimal(keyValues[key]));
                        }
                        catch (OverflowException)
                        {
                            return Failure(at + "关键桩号超出有效范围。");
                        }
                        // Strictly rising keys make each length positive after rounding. For
                        // example, full width 500–560 with 20 m transitions gives 480, 500, 560,
                        // 580. An entry length of 0.0004 rounds onto 500 and fails.
                        if (key > 0 && keys[row][key] <= keys[row][key - 1])
                            return Failure(at + "的进入渐变长度、全宽段长度和退出渐变长度都必须大于 0。");
                    }

                    // !(x > 0) also rejects NaN, and the second test rejects positive infinity.
                    if (!(request.AddedWidth > 0) || double.IsInfinity(request.AddedWidth))
                        return Failure(at + "的增加宽度必须是大于 0 的有限数值。");

                    WidthSide side = Find(sides, request.Side);
                    if (side == null)
                        return Failure("纬地宽度文件没有" + SideName(request.Side) + "宽度数据，无法增加" + at + "。");
                    // The whole bay, transitions included, must lie inside the side's range.
                    // Ending exactly on the range's boundary is allowed.
                    if (keys[row][0] < side.Start || keys[row][3] > side.End)
                    {
                        return Failure(at + "（含渐变段 " + Format(keys[row][0]) + " ~ " + Format(keys[row][3])
                            + "）超出纬地宽度文件" + SideName(side.Side) + "桩号范围 "
                            + Format(side.Start) + " ~ " + Format(side.End) + "。");
                    }

                    // Ranges that only touch, such as one ending at 580 and the next starting at
                    // 580, do not count as overlapping. Bays on different sides are never
                    // compared.
                    for (int other = 0; other < row; other++)
                    {
                        if (requests[other].Side == request.Side
                            && keys[row][0] < keys[other][3]
                            && keys[other][0] < keys[row][3])
                        {
                            return Failure("第 " + (other + 1) + " 行与第 " + (row + 1) + " 行同侧错车道范围重叠。");
                        }
                    }

                    // Warnings come from the intervals as parsed, before any bay is added. Only
                    // intervals with differing end widths that share more than a single point with
                    // the bay are reported. Row numbers in warnings are 1-based.
                    foreach (WidthSegment segment in side.Segments)
                    {
                        decimal startWidth = segment.Start.Values[CarriagewayField];
                        decimal endWidth = segment.End.Values[CarriagewayField];
                        decimal overlapStart = Math.Max(segment.Start.Station, keys[row][0]);
                        decimal overlapEnd = Math.Min(segment.End.Station, keys[row][3]);
                        if (startWidth == endWidth || overlapStart >= overlapEnd)
                            continue;
                        warnings.Add(new WeidiWidthVariationWarning(
                            row + 1,
                            request.Side,
                            endWidth > startWidth ? WeidiWidthVariationKind.Widening : WeidiWidthVariationKind.Narrowing,
                            (double)overlapStart,
                            (double)overlapEnd,
                            (double)segment.Start.Station,
                            (double)segment.End.Station,
                            (double)startWidth,
                            (double)endWidth));
                    }

                    // The envelope grows to cover every bay's extent, so across sides it can span
                    // gaps between bays.
                    envelopeStart = Math.Min(envelopeStart, keys[row][0]);
                    envelopeEnd = Math.Max(envelopeEnd, keys[row][3]);
                }

                // Edits start only after every request has passed. Each bay is applied to the
                // intervals already split and widened by earlier bays on that side.
                for (int row = 0; row < requests.Count; row++)
                    AddPassingBay(Find(sides, requests[row].Side), keys[row], Round(Convert.ToDecimal(requests[row].AddedWidth)));
            }

            // The output is rebuilt from parsed rows, not copied from the input. Even Validate
            // therefore normalises spacing and writes every number with three decimals.
            StringBuilder output = new StringBuilder();
            output.Append(SupportedHeader);
            int segmentCount = 0;
            foreach (WidthSide side in sides)
            {
                output.Append(newline).Append(side.Side == WeidiRoadSide.Left ? "Z" : "Y");
                foreach (WidthSegment segment in side.Segments)
                {
                    output.Append(newline).Append(FormatRow(segment.Start));
                    output.Append(newline).Append(FormatRow(segment.End));
                    // The count covers intervals on all sides after any splits made for bays.
                    segmentCount++;
                }
            }
            if (endsWithNewline)
                output.Append(newline);

            return new WeidiWidthVariationAnalysisResult(
                new WeidiPassingBayTransformResult(
                    WeidiPassingBayStatus.Success,
                    output.ToString(),
                    string.Empty,
                    segmentCount,
                    (double)envelopeStart,
                    (double)envelopeEnd),
                warnings);
        }

        /// <summary>Splits the side's intervals at the four key stations and adds the bay's width to each row inside them.</summary>
        private static void AddPassingBay(WidthSide side, decimal[] keys, decimal addedWidth)
        {
            // For each key, the one interval that strictly contains it is split. A key that
            // already falls on a boundary needs no split, and because intervals are contiguous,
            // one split per key is enough.
            foreach (decimal key in keys)
            {
                for (int index = 0; index < side.Segments.Count; index++)
                {
                    WidthSegment segment = side.Segments[index];
                    if (segment.Start.Station < key && key < segment.End.Station)
                    {
                        // Interpolate is called twice, so the two halves get separate row objects
                        // with equal values.
                        side.Segments[index] = new WidthSegment(segment.Start, Interpolate(segment, key));
                        side.Segments.Insert(index + 1, new WidthSegment(Interpolate(segment, key), segment.End));
                        break;
                    }
                }
            }

            // After the splits, each interval lies wholly in one piece of the bay or wholly
            // outside it. Its midpoint therefore tells which, and intervals outside
            // keys[0]..keys[3] stay unchanged.
            for (int index = 0; index < side.Segments.Count; index++)
            {
                WidthSegment segment = side.Segments[index];
                decimal middle = (segment.Start.Station + segment.End.Station) / 2m;
                // The test uses the midpoint, not an endpoint, so an interval that only ends at
                // keys[0] or starts at keys[3] is left alone.
                if (middle <= keys[0] || middle >= keys[3])
                    continue;
                side.Segments[index] = new WidthSegment(
                    Widen(segment.Start, BayWidth(keys, addedWidth, middle, segment.Start.Station)),
                    Widen(segment.End, BayWidth(keys, addedWidth, middle, segment.End.Station)));
            }
        }

        /// <summary>The bay's added width at a station, on the piece (entry, full, exit) that holds the interval's middle.</summary>
        private static decimal BayWidth(decimal[] keys, decimal addedWidth, decimal middle, decimal station)
        {
            // With keys 480, 500, 560, 580 and 3.5 m added, station 490 on the entry gives
            // 3.5×10/20 = 1.75. Stations 500 and 560 give the full 3.5, and 480 and 580 give 0.
            // Shared boundaries therefore get the same width from both neighbouring intervals.
            if (middle < keys[1])
                return addedWidth * (station - keys[0]) / (keys[1] - keys[0]);
            if (middle < keys[2])
                return addedWidth;
            return addedWidth * (keys[3] - station) / (keys[3] - keys[2]);
        }

        private static WidthRow Interpolate(WidthSegment segment, decimal station)
        {
            // Every field except the station is interpolated linearly and rounded, including the
            // extra-lane flag. For example, station 25 on an interval from 0 to 100 with
            // carriageway 7 to 9 gives a ratio of 0.25 and a width of 7.5.
            decimal ratio = (station - segment.Start.Station) / (segment.End.Station - segment.Start.Station);
            decimal[] values = new decimal[segment.Start.Values.Length];
            values[0] = station;
            for (int field = 1; field < values.Length; field++)
            {
                values[field] = Round(segment.Start.Values[field]
                    + (segment.End.Values[field] - segment.Start.Values[field]) * ratio);
            }
            // The split row takes its extra-lane file name from the interval's start row.
            return new WidthRow(values, segment.Start.File);
        }

        private static WidthRow Widen(WidthRow row, decimal addedWidth)
        {
            // Values are cloned, so the input row is left unchanged and only the new row carries
            // the widened carriageway.
            decimal[] values = (decimal[])row.Values.Clone();
            values[CarriagewayField] = Round(values[CarriagewayField] + addedWidth);
            return new WidthRow(values, row.File);
        }

        private static string FormatRow(WidthRow row)
        {
            StringBuilder text = new StringBuilder();
            foreach (decimal value in row.Values)
                text.Append(Format(value).PadLeft(12)).Append('\t');
            return text.Append(row.File).ToString();
        }

        private static string Format(decimal value)
        {
            // Output always has three decimals in invariant culture, so 12.5 becomes "12.500".
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private static decimal Round(decimal value)
        {
            // Midpoints round away from zero, so 1.0005 becomes 1.001 and -1.0005 becomes -1.001.
            return decimal.Round(value, 3, MidpointRounding.AwayFromZero);
        }

        private static WidthSide Find(List<WidthSide> sides, WeidiRoadSide side)
        {
            // Returns null when the file has no block for that side; callers check for that before
            // use.
            return sides.Find(item => item.Side == side);
        }

        private static string SideName(WeidiRoadSide side)
        {
            return side == WeidiRoadSide.Left ? "左侧" : "右侧";
        }

        private static string DetectNewline(string content)
        {
            // The first line break decides the style: "\r\n" if a '\r' comes before the first
            // '\n', otherwise "\n". A lone '\r' counts only when the content has no '\n' at all.
            int lf = content.IndexOf('\n');
            if (lf >= 0)
                return lf > 0 && content[lf - 1] == '\r' ? "\r\n" : "\n";
            return content.IndexOf('\r') >= 0 ? "\r" : Environment.NewLine;
        }

        private static WeidiWidthVariationAnalysisResult Failure(string diagnostic)
        {
            // A failure has empty content, zero segments, a zero envelope and null warnings.
            return new WeidiWidthVariationAnalysisResult(
                new WeidiPassingBayTransformResult(WeidiPassingBayStatus.Failed, string.Empty, diagnostic, 0, 0, 0),
                null);
        }

        private sealed class WidthRow
        {
            public WidthRow(decimal[] values, string file)
            {
                Values = values;
                File = file;
            }

            public decimal[] Values { get; private set; }
            public string File { get; private set; }
            public decimal Station { get { return Values[0]; } }
        }

        private sealed class WidthSegment
        {
            public WidthSegment(WidthRow start, WidthRow end)
            {
                Start = start;
                End = end;
            }

            public WidthRow Start { get; private set; }
            public WidthRow End { get; private set; }
        }

        private sealed class WidthSide
        {
            public WidthSide(WeidiRoadSide side)
            {
                Side = side;
                Segments = new List<WidthSegment>();
            }

            public WeidiRoadSide Side { get; private set; }
            public List<WidthSegment> Segments { get; private set; }
            /// <summary>
            /// Start and End index the first and last segments, so they need at least one.
            /// AnalyzeCore rejects any side without segments before it reads these.
            /// </summary>
            public decimal Start { get { return Segments[0].Start.Station; } }
            public decimal End { get { return Segments[Segments.Count - 1].End.Station; } }
        }
    }
}
