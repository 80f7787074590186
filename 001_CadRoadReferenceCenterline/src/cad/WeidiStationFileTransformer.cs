/*
 * Checks a station file made of a fixed header line followed by rows holding a station value and a
 * running sequence number, and can merge passing-bay key stations into it. Validate and Transform
 * both run TransformCore; Validate passes no requests, so a valid file comes back only renumbered
 * and reformatted. TransformCore splits the text into lines, checks each row, collects rounded
 * stations in a sorted set, adds any request stations, then writes the header and renumbered rows
 * using the input's newline style. Problems are returned as a failed result with a diagnostic
 * message instead of an exception. The other classes hold request and result values that only
 * their constructors set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>Pure station-file transform; no AutoCAD or WinForms dependencies.</summary>
    public static class WeidiStationFileTransformer
    {
        /// <summary>
        /// The first line must match this text exactly under ordinal comparison, and it is written
        /// back as the first output line.
        /// </summary>
        public const string SupportedHeader = "HINTCAD5.84_STA_SHUJU";

        /// <summary>
        /// Because rows must already be strictly increasing and numbered from 1, the output differs
        /// from the input only in number formatting and line endings.
        /// </summary>
        public static WeidiStationTransformResult Validate(string content)
        {
            return TransformCore(content, null);
        }

        public static WeidiStationTransformResult Transform(
            string content,
            IList<WeidiPassingBayRequest> requests)
        {
            // An empty request table is rejected here so that Transform never quietly behaves like
            // Validate.
            if (requests == null || requests.Count == 0)
                return Failure("错车道表格至少需要一行有效数据。");

            return TransformCore(content, requests);
        }

        private static WeidiStationTransformResult TransformCore(
            string content,
            IList<WeidiPassingBayRequest> requests)
        {
            if (content == null)
                return Failure("纬地桩号文件内容不能为空。");

            // The newline style is read before normalization, because normalization removes the
            // difference between styles.
            string newline = DetectNewline(content);
            bool endsWithNewline = EndsWithNewline(content);
            // CRLF must be replaced before lone CR, otherwise "a\r\nb" would become "a\n\nb" and
            // the extra blank line would fail the empty-row check.
            string normalized = content.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = normalized.Split('\n');
            int count = lines.Length;
            // A trailing newline leaves one empty last element, which is dropped; a second
            // trailing newline still leaves a blank row, and that row fails below. Empty content
            // also ends here with count 0 and fails the header check.
            if (count > 0 && lines[count - 1].Length == 0)
                count = count - 1;

            if (count < 1 || !string.Equals(lines[0], SupportedHeader, StringComparison.Ordinal))
                return Failure("纬地桩号文件表头必须精确为 HINTCAD5.84_STA_SHUJU。");

            // The keys act as a sorted set: they give ascending output order and merge stations
            // that are equal after rounding.
            SortedDictionary<decimal, bool> stations = new SortedDictionary<decimal, bool>();
            decimal previous = decimal.MinValue;
            for (int index = 1; index < count; index++)
            {
                if (lines[index].Trim().Length == 0)
                    return Failure("纬地桩号文件第 " + (index + 1) + " 行为空行；原数据必须连续。");

                // An empty separator array splits on any whitespace, and dropping empty entries
                // allows several spaces or tabs between the two fields.
                string[] fields = lines[index].Split(
                    new char[0],
                    StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length != 2)
                    return Failure("纬地桩号文件第 " + (index + 1)
                        + " 行必须且只能包含桩号和顺序号。");

                decimal station;
                // NumberStyles.Float accepts a sign, a decimal point and an exponent but not
                // thousands separators, so "1.5e2" parses as 150.
                if (!decimal.TryParse(
                        fields[0],
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out station))
                {
                    // A field containing letters gets an extra prefix in the diagnostic saying
                    // that letter-marked chainage stations are not supported.
                    string prefix = ContainsAsciiLetter(fields[0])
                        ? "首版不支持 A/B/C 等字母断链桩号；"
                        : string.Empty;
                    return Failure(prefix + "纬地桩号文件第 " + (index + 1) + " 行桩号必须是数字。");
                }

                // Rows are compared after rounding, so 100.0004 followed by 100.0001 both become
                // 100.000 and the second fails as a duplicate.
                station = NormalizeStation(station);
                if (index > 1 && station <= previous)
                    return Failure("纬地桩号文件桩号必须严格递增且三位小数规范化后无重复。");

                int ordinal;
                // NumberStyles.None allows digits only, and the value must equal the line index,
                // so the first data row must be 1, the next 2, and so on.
                if (!int.TryParse(
                        fields[1],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out ordinal) || ordinal != index)
                {
                    return Failure("纬地桩号文件顺序号必须从 1 开始连续递增。");
                }

                // Add cannot hit a duplicate here because strict increase was already enforced.
                stations.Add(station, true);
                previous = station;
            }

            if (requests != null)
            {
                for (int row = 0; row < requests.Count; row++)
                {
                    WeidiPassingBayRequest request = requests[row];
                    if (request == null)
                        return Failure("第 " + (row + 1) + " 行错车道参数为空。");

                    // The four keys are entry-transition start, full-width start, full-width end
                    // and exit-transition end. For example, a start of 100, an end of 130 and
                    // transitions of 20 and 15 give 80, 100, 130 and 145.
                    double[] keys =
                    {
                        request.FullWidthStartStation - request.EntryTransitionLength,
                        request.FullWidthStartStation,
                        request.FullWidthEndStation,
                        request.FullWidthEndStation + request.ExitTransitionLength
                    };
                    foreach (double key in keys)
                    {
                        if (double.IsNaN(key) || double.IsInfinity(key))
                            return Failure("第 " + (row + 1) + " 行错车道关键桩号不是有限数值。");

                        decimal normalizedKey;
                        try
                        {
                            // Convert.ToDecimal throws OverflowException for values outside the
                            // decimal range; catching it turns that into a failure tied to this
                            // row.
                            normalizedKey = NormalizeStation(Convert.ToDecimal(key));
                        }
                        catch (OverflowException)
                        {
                            return Failure("第 " + (row + 1) + " 行错车道关键桩号超出有效范围。");
                        }

                        // Unlike file rows, a request key that matches an existing station after
                        // rounding merges silently instead of failing.
                        stations[normalizedKey] = true;
                    }
                }
            }

            StringBuilder output = new StringBuilder();
            output.Append(SupportedHeader);
            int ordinalOut = 1;
            // Ordinals are reassigned in ascending order. For example, file stations 0, 50 and 100
            // plus key 80 are written with 80 as 3 and 100 as 4.
            foreach (decimal value in stations.Keys)
            {
                // The "0.000" format with invariant culture always writes a dot and three
                // decimals, so 12.5 becomes "12.500".
                output.Append(newline).Append(
                    value.ToString("0.000", CultureInfo.InvariantCulture)).Append(' ').Append(
                    ordinalOut.ToString(CultureInfo.InvariantCulture));
                ordinalOut++;
            }

            if (endsWithNewline)
                output.Append(newline);

            return new WeidiStationTransformResult(
                true,
                output.ToString(),
                string.Empty,
                stations.Count);
        }

        /// <summary>
        /// Rounding away from zero makes 1.2345 become 1.235 and -1.2345 become -1.235, where
        /// banker's rounding would give 1.234.
        /// </summary>
        private static decimal NormalizeStation(decimal value)
        {
            return decimal.Round(value, 3, MidpointRounding.AwayFromZero);
        }

        private static bool ContainsAsciiLetter(string value)
        {
            foreach (char ch in value)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The first line break decides: "x\r\ny\n" yields CRLF. Text with no line break falls back
        /// to the platform newline.
        /// </summary>
        private static string DetectNewline(string content)
        {
            int lf = content.IndexOf('\n');
            if (lf >= 0)
                return lf > 0 && content[lf - 1] == '\r' ? "\r\n" : "\n";
            return content.IndexOf('\r') >= 0 ? "\r" : Environment.NewLine;
        }

        private static bool EndsWithNewline(string content)
        {
            return content.EndsWith("\n", StringComparison.Ordinal)
                || content.EndsWith("\r", StringComparison.Ordinal);
        }

        /// <summary>
        /// A failure always carries empty content and a count of zero.
        /// </summary>
        private static WeidiStationTransformResult Failure(string diagnostic)
        {
            return new WeidiStationTransformResult(false, string.Empty, diagnostic, 0);
        }
    }

    public sealed class WeidiPassingBayRequest
    {
        /// <summary>
        /// Uses one transition length for both the entry side and the exit side.
        /// </summary>
        public WeidiPassingBayRequest(
            WeidiRoadSide side,
            double fullWidthStartStation,
            double fullWidthEndStation,
            double transitionLength,
            double addedWidth)
            : this(
                  side,
                  fullWidthStartStation,
                  fullWidthEndStation,
                  transitionLength,
                  transitionLength,
                  addedWidth)
        {
        }

        public WeidiPassingBayRequest(
            WeidiRoadSide side,
            double fullWidthStartStation,
            double fullWidthEndStation,
            double entryTransitionLength,
            double exitTransitionLength,
            double addedWidth)
        {
            Side = side;
            FullWidthStartStation = fullWidthStartStation;
            FullWidthEndStation = fullWidthEndStation;
            EntryTransitionLength = entryTransitionLength;
            ExitTransitionLength = exitTransitionLength;
            AddedWidth = addedWidth;
        }

        public WeidiRoadSide Side { get; private set; }
        public double FullWidthStartStation { get; private set; }
        public double FullWidthEndStation { get; private set; }
        public double EntryTransitionLength { get; private set; }
        public double ExitTransitionLength { get; private set; }
        public double AddedWidth { get; private set; }
    }

    /// <summary>
    /// Null content or diagnostic is stored as an empty string, and IsSuccess is derived from
    /// Status alone.
    /// </summary>
    public sealed class WeidiPassingBayTransformResult
    {
        internal WeidiPassingBayTransformResult(
            WeidiPassingBayStatus status,
            string content,
            string diagnostic,
            int outputSegmentCount,
            double envelopeStartStation,
            double envelopeEndStation)
        {
            Status = status;
            Content = content ?? string.Empty;
            Diagnostic = diagnostic ?? string.Empty;
            OutputSegmentCount = outputSegmentCount;
            EnvelopeStartStation = envelopeStartStation;
            EnvelopeEndStation = envelopeEndStation;
        }

        public WeidiPassingBayStatus Status { get; private set; }
        public string Content { get; private set; }
        public string Diagnostic { get; private set; }
        public int OutputSegmentCount { get; private set; }
        public double EnvelopeStartStation { get; private set; }
        public double EnvelopeEndStation { get; private set; }
        public bool IsSuccess { get { return Status == WeidiPassingBayStatus.Success; } }
    }

    /// <summary>
    /// Stores the given row, side, kind, station ranges and original widths without checking them.
    /// </summary>
    public sealed class WeidiWidthVariationWarning
    {
        internal WeidiWidthVariationWarning(
            int rowNumber,
            WeidiRoadSide side,
            WeidiWidthVariationKind kind,
            double overlapStartStation,
            double overlapEndStation,
            double variationStartStation,
            double variationEndStation,
            double originalStartWidth,
            double originalEndWidth)
        {
            RowNumber = rowNumber;
            Side = side;
            Kind = kind;
            OverlapStartStation = overlapStartStation;
            OverlapEndStation = overlapEndStation;
            VariationStartStation = variationStartStation;
            VariationEndStation = variationEndStation;
            OriginalStartWidth = originalStartWidth;
            OriginalEndWidth = originalEndWidth;
        }

        public int RowNumber { get; private set; }
        public WeidiRoadSide Side { get; private set; }
        public WeidiWidthVariationKind Kind { get; private set; }
        public double OverlapStartStation { get; private set; }
        public double OverlapEndStation { get; private set; }
        public double VariationStartStation { get; private set; }
        public double VariationEndStation { get; private set; }
        public double OriginalStartWidth { get; private set; }
        public double OriginalEndWidth { get; private set; }
    }

    /// <summary>
    /// A null warning list becomes an empty array so callers can always enumerate it; with a null
    /// Transform, IsSuccess is false and Diagnostic is empty.
    /// </summary>
    public sealed class WeidiWidthVariationAnalysisResult
    {
        internal WeidiWidthVariationAnalysisResult(
            WeidiPassingBayTransformResult transform,
            IList<WeidiWidthVariationWarning> warnings)
        {
            Transform = transform;
            Warnings = warnings ?? new WeidiWidthVariationWarning[0];
        }

        public WeidiPassingBayTransformResult Transform { get; private set; }
        public IList<WeidiWidthVariationWarning> Warnings { get; private set; }
        public bool IsSuccess { get { return Transform != null && Transform.IsSuccess; } }
        public string Diagnostic { get { return Transform == null ? string.Empty : Transform.Diagnostic; } }
    }
}
