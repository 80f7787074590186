/*
 * Writes and reads the batch plot plan as a ten-column CSV, and matches planned frames against
 * frames found again later. Write emits a fixed header followed by one validated row per frame.
 * Read requires that exact header, splits records with a quote-aware scanner, parses each into
 * exactly ten fields and validates every frame. Numbers are written in invariant culture with
 * round-trip formatting, so a plan reads back to the same doubles. BatchPlotPlanMatcher pairs a
 * planned frame with a current frame by path, space, handle and bounds within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// 待打印计划 CSV 契约
    /// </summary>
    public static class BatchPlotPlanCsv
    {
        /// <summary>
        /// Read compares its first record to this text with ordinal equality after trimming, so
        /// renaming or reordering any column makes the file unreadable.
        /// </summary>
        private const string Header = "Print,Drawing,Space,EntityHandle,MinX,MinY,MaxX,MaxY,Confidence,Note";

        public static void Write(string path, IEnumerable<BatchPlotFrame> frames)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            // The parent folder is created if missing, so a plan can be written into a new output
            // folder.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // An existing file is overwritten, and the UTF-8 encoding writes a byte-order mark so
            // the Chinese notes and paths are identified as UTF-8.
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                writer.WriteLine(Header);
                foreach (BatchPlotFrame frame in frames)
                {
                    frame.Validate();
                    writer.WriteLine(String.Join(",", new[]
                    {
                        frame.Print ? "YES" : "NO",
                        Escape(frame.DrawingPath),
                        Escape(frame.SpaceName),
                        Escape(frame.EntityHandle),
                        Number(frame.MinX),
                        Number(frame.MinY),
                        Number(frame.MaxX),
                        Number(frame.MaxY),
                        Number(frame.Confidence),
                        Escape(frame.Note)
                    }));
                }
            }
        }

        public static IList<BatchPlotFrame> Read(string path)
        {
            // File.ReadAllText with UTF-8 strips the byte-order mark written by Write, so the
            // header comparison sees plain text.
            string[] lines = SplitRecords(File.ReadAllText(path, Encoding.UTF8));
            if (lines.Length == 0 || !string.Equals(lines[0].Trim(), Header, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Batch plot plan header is missing or has been changed.");
            }
            var frames = new List<BatchPlotFrame>();
            for (int index = 1; index < lines.Length; index++)
            {
                // Blank records, such as those produced by consecutive line breaks, are skipped
                // rather than treated as rows.
                if (lines[index] == null || lines[index].Trim().Length == 0)
                {
                    continue;
                }
                IList<string> values = ParseLine(lines[index]);
                if (values.Count != 10)
                {
                    // The reported row number is the record index plus one, so the header is row 1
                    // and the first data row is row 2.
                    throw new InvalidDataException("Invalid batch plot row " + (index + 1) + ".");
                }
                var frame = new BatchPlotFrame
                {
                    Print = IsYes(values[0]),
                    DrawingPath = values[1],
                    SpaceName = values[2],
                    EntityHandle = values[3],
                    MinX = ParseNumber(values[4], index),
                    MinY = ParseNumber(values[5], index),
                    MaxX = ParseNumber(values[6], index),
                    MaxY = ParseNumber(values[7], index),
                    Confidence = ParseNumber(values[8], index),
                    Note = values[9]
                };
                frame.Validate();
                frames.Add(frame);
            }
            return frames;
        }

        private static string Number(double value)
        {
            // The "R" format keeps enough digits to round-trip a double, so 0.1 is written as
            // "0.1" and reads back to the same value.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static double ParseNumber(string value, int rowIndex)
        {
            double result;
            // NumberStyles.Float accepts a sign, decimal point and exponent such as "1.5E+3", but
            // not thousands separators; any failure names the 1-based row.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                throw new InvalidDataException("Invalid number in batch plot row " + (rowIndex + 1) + ".");
            }
            return result;
        }

        private static bool IsYes(string value)
        {
            return string.Equals(value.Trim(), "YES", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value.Trim(), "Y", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value.Trim(), "是", StringComparison.Ordinal);
        }

        private static string Escape(string value)
        {
            value = value ?? string.Empty;
            // Only values containing a comma, quote or line break are quoted, with inner quotes
            // doubled: 5"x becomes "5""x", and A,B becomes "A,B".
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string[] SplitRecords(string text)
        {
            var records = new List<string>();
            var builder = new StringBuilder();
            bool quoted = false;
            for (int index = 0; index < text.Length; index++)
            {
                char value = text[index];
                // Every quote toggles the state, so a doubled quote inside a quoted field toggles
                // twice and leaves it unchanged; line breaks inside quotes therefore stay part of
                // the record, and the quotes are kept for ParseLine.
                if (value == '"')
                {
                    quoted = !quoted;
                }
                if (!quoted && (value == '\r' || value == '\n'))
                {
                    records.Add(builder.ToString());
                    builder.Length = 0;
                    // A CR followed by LF counts as one break, while a lone CR or lone LF also
                    // ends a record.
                    if (value == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                    {
                        index++;
                    }
                }
                else
                {
                    builder.Append(value);
                }
            }
            // A last record without a trailing line break is still kept, and a trailing break adds
            // no empty record.
            if (builder.Length > 0)
            {
                records.Add(builder.ToString());
            }
            return records.ToArray();
        }

        private static IList<string> ParseLine(string line)
        {
            var result = new List<string>();
            var builder = new StringBuilder();
            bool quoted = false;
            for (int index = 0; index < line.Length; index++)
            {
                char value = line[index];
                if (value == '"')
                {
                    // Inside a quoted field a doubled quote yields one literal quote; otherwise a
                    // quote only opens or closes quoting and is not copied into the field.
                    if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                    {
                        builder.Append('"');
                        index++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                }
                else if (value == ',' && !quoted)
                {
                    result.Add(builder.ToString());
                    builder.Length = 0;
                }
                else
                {
                    builder.Append(value);
                }
            }
            if (quoted)
            {
                // A row that ends while still inside quotes is rejected rather than being merged
                // into a shorter field list.
                throw new InvalidDataException("Unclosed quoted field.");
            }
            // The last field is always added, so "a,b," gives three fields, the last one empty.
            result.Add(builder.ToString());
            return result;
        }
    }

    /// <summary>
    /// 计划坐标匹配
    /// </summary>
    public static class BatchPlotPlanMatcher
    {
        public static BatchPlotFrame FindCurrentMatch(
            BatchPlotFrame planned,
            IEnumerable<BatchPlotFrame> current,
            double coordinateTolerance)
        {
            if (coordinateTolerance < 0.0)
            {
                // A negative tolerance is rejected; zero requires the bounds to be exactly equal.
                throw new ArgumentOutOfRangeException("coordinateTolerance");
            }
            foreach (BatchPlotFrame frame in current)
            {
                // The first frame in enumeration order that matches on path equivalence, space and
                // handle (both ignoring case) and on all four bounds is returned, or null if none
                // does.
                if (BatchPlotPathKey.AreEquivalent(planned.DrawingPath, frame.DrawingPath) &&
                    string.Equals(planned.SpaceName, frame.SpaceName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(planned.EntityHandle, frame.EntityHandle, StringComparison.OrdinalIgnoreCase) &&
                    Near(planned.MinX, frame.MinX, coordinateTolerance) &&
                    Near(planned.MinY, frame.MinY, coordinateTolerance) &&
                    Near(planned.MaxX, frame.MaxX, coordinateTolerance) &&
                    Near(planned.MaxY, frame.MaxY, coordinateTolerance))
                {
                    return frame;
                }
            }
            return null;
        }

        private static bool Near(double first, double second, double tolerance)
        {
            // The comparison is inclusive: with tolerance 0.001, 100.0 against 100.001 matches,
            // while 100.0 against 100.002 does not.
            return Math.Abs(first - second) <= tolerance;
        }
    }
}
