/*
 * Re-applies each Office page setup unit's own settings and checks by reading them back that
 * nothing changed. For each unit, ApplyAndVerify captures a snapshot, derives an effective
 * orientation from it, and passes both to the unit's Apply. It then captures again and compares,
 * throwing on the first mismatch and otherwise collecting one evidence record. Orientation comes
 * from page width and height when they differ by more than the tolerance. Excel worksheets alone
 * fall back to the raw orientation code. Square or unusable data throws instead of guessing.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Collections.Generic;

    internal sealed class OfficePageSetupSnapshot
    {
        /// <summary>
        /// Determine accepts only "WordSection" or "ExcelWorksheet" and throws for any other value.
        /// </summary>
        internal string UnitKind;
        internal int Ordinal;
        /// <summary>
        /// Consulted only for Excel worksheets, where 1 means portrait and 2 landscape; other
        /// values count as no explicit orientation.
        /// </summary>
        internal int RawOrientation;
        internal int PaperSize;
        internal double? PageWidth;
        internal double? PageHeight;
        /// <summary>
        /// Compared element by element with the tolerance; null is treated as an empty array.
        /// </summary>
        internal double[] Margins;
        /// <summary>
        /// Zoom, fit-to-pages and print area are compared as exact ordinal text, with null equal to
        /// empty.
        /// </summary>
        internal string Zoom;
        internal string FitToPagesWide;
        internal string FitToPagesTall;
        internal string PrintArea;
    }

    internal static class OfficePageSetupPreserver
    {
        /// <summary>
        /// Absolute tolerance in the snapshot's own units, used for the orientation decision and
        /// for dimension and margin comparisons.
        /// </summary>
        private const double DimensionTolerance = 0.1;

        /// <summary>
        /// Units are applied and verified one at a time, so when a later unit fails, earlier units
        /// have already been applied. An empty sequence throws after the loop.
        /// </summary>
        internal static IList<OfficePageSetupEvidence> ApplyAndVerify(
            IEnumerable<IOfficePageSetupUnit> units)
        {
            if (units == null) { throw new ArgumentNullException("units"); }
            List<OfficePageSetupEvidence> result = new List<OfficePageSetupEvidence>();
            foreach (IOfficePageSetupUnit unit in units)
            {
                if (unit == null)
                {
                    throw new InvalidOperationException(
                        "Office page setup unit is missing.");
                }
                OfficePageSetupSnapshot source = unit.Capture();
                // Orientation is derived before Apply so that it reflects the source, and the same
                // value is then required on read-back.
                OfficeEffectiveOrientation effective = Determine(source);
                unit.Apply(source, effective);
                OfficePageSetupSnapshot actual = unit.Capture();
                Verify(source, actual, effective);
                result.Add(new OfficePageSetupEvidence
                {
                    UnitKind = source.UnitKind,
                    Ordinal = source.Ordinal,
                    Orientation = effective == OfficeEffectiveOrientation.Landscape
                        ? "Landscape" : "Portrait",
                    PaperSizeCode = source.PaperSize,
                    PageWidth = source.PageWidth,
                    PageHeight = source.PageHeight,
                    Status = "Preserved"
                });
            }
            if (result.Count == 0)
            {
                throw new InvalidOperationException(
                    "Office document has no printable page setup units.");
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Word sections must have usable, non-square dimensions. Worksheets try dimensions first
        /// and then the raw orientation code.
        /// </summary>
        internal static OfficeEffectiveOrientation Determine(
            OfficePageSetupSnapshot value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            if (string.Equals(value.UnitKind, "WordSection", StringComparison.Ordinal))
            {
                return FromDimensions(
                    value.PageWidth, value.PageHeight, value.UnitKind, value.Ordinal);
            }
            if (!string.Equals(value.UnitKind, "ExcelWorksheet", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Unknown Office page setup unit.");
            }
            // Width 841.9 and height 595.3 give Landscape. Width 595.3 and height 595.35 differ by
            // only 0.05, so the raw orientation code decides instead.
            if (HasUsableDimensions(value.PageWidth, value.PageHeight)
                && Math.Abs(value.PageWidth.Value - value.PageHeight.Value)
                    > DimensionTolerance)
            {
                return FromDimensions(
                    value.PageWidth, value.PageHeight, value.UnitKind, value.Ordinal);
            }
            if (value.RawOrientation == 1)
            {
                return OfficeEffectiveOrientation.Portrait;
            }
            if (value.RawOrientation == 2)
            {
                return OfficeEffectiveOrientation.Landscape;
            }
            throw new InvalidOperationException(
                "Excel worksheet " + value.Ordinal + " has no explicit orientation or "
                + "public page dimensions; source orientation cannot be preserved safely.");
        }

        /// <summary>
        /// Throws for missing, non-finite or non-positive values and for near-square pages rather
        /// than choosing an orientation.
        /// </summary>
        private static OfficeEffectiveOrientation FromDimensions(
            double? width,
            double? height,
            string kind,
            int ordinal)
        {
            if (!HasUsableDimensions(width, height))
            {
                throw new InvalidOperationException(
                    kind + " " + ordinal + " has invalid source page dimensions.");
            }
            if (Math.Abs(width.Value - height.Value) <= DimensionTolerance)
            {
                throw new InvalidOperationException(
                    kind + " " + ordinal
                    + " has square/ambiguous source page dimensions.");
            }
            // Reached only when the sides differ by more than the tolerance, so the result is
            // never a tie.
            return width.Value > height.Value
                ? OfficeEffectiveOrientation.Landscape
                : OfficeEffectiveOrientation.Portrait;
        }

        private static bool HasUsableDimensions(double? width, double? height)
        {
            // Both values must be present, finite and greater than zero.
            return width.HasValue && height.HasValue
                && IsFinitePositive(width.Value)
                && IsFinitePositive(height.Value);
        }

        private static bool IsFinitePositive(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
        }

        /// <summary>
        /// The read-back orientation is derived again through Determine, so unusable read-back data
        /// throws there before any mismatch is reported. Paper size must match exactly.
        /// </summary>
        private static void Verify(
            OfficePageSetupSnapshot source,
            OfficePageSetupSnapshot actual,
            OfficeEffectiveOrientation expected)
        {
            if (actual == null)
            {
                throw new InvalidOperationException(
                    "Office page setup read-back is missing.");
            }
            if (Determine(actual) != expected)
            {
                throw new InvalidOperationException(
                    source.UnitKind + " " + source.Ordinal
                    + " orientation read-back mismatch.");
            }
            if (source.PaperSize != actual.PaperSize)
            {
                throw new InvalidOperationException(
                    source.UnitKind + " " + source.Ordinal + " paper size read-back mismatch.");
            }
            EqualNullable(source.PageWidth, actual.PageWidth, source, "page width");
            EqualNullable(source.PageHeight, actual.PageHeight, source, "page height");
            EqualMargins(source, actual);
            EqualText(source.Zoom, actual.Zoom, source, "zoom");
            EqualText(source.FitToPagesWide, actual.FitToPagesWide, source, "fit-to-pages-wide");
            EqualText(source.FitToPagesTall, actual.FitToPagesTall, source, "fit-to-pages-tall");
            EqualText(source.PrintArea, actual.PrintArea, source, "print area");
        }

        private static void EqualNullable(
            double? expected,
            double? actual,
            OfficePageSetupSnapshot source,
            string label)
        {
            // Both absent passes and one absent fails; otherwise 595.3 against 595.35 passes,
            // while 595.3 against 595.5 fails.
            if (expected.HasValue != actual.HasValue
                || (expected.HasValue
                    && Math.Abs(expected.Value - actual.Value) > DimensionTolerance))
            {
                throw new InvalidOperationException(
                    source.UnitKind + " " + source.Ordinal + " " + label
                    + " read-back mismatch.");
            }
        }

        private static void EqualMargins(
            OfficePageSetupSnapshot source,
            OfficePageSetupSnapshot actual)
        {
            // Null is treated as empty, so a null array and an empty array match; different
            // lengths fail before any value is compared.
            double[] expected = source.Margins ?? new double[0];
            double[] observed = actual.Margins ?? new double[0];
            if (expected.Length != observed.Length)
            {
                throw new InvalidOperationException(
                    source.UnitKind + " " + source.Ordinal + " margin read-back mismatch.");
            }
            for (int index = 0; index < expected.Length; index += 1)
            {
                if (Math.Abs(expected[index] - observed[index])
                    > DimensionTolerance)
                {
                    throw new InvalidOperationException(
                        source.UnitKind + " " + source.Ordinal + " margin read-back mismatch.");
                }
            }
        }

        private static void EqualText(
            string expected,
            string actual,
            OfficePageSetupSnapshot source,
            string label)
        {
            // Null equals empty, and the comparison is ordinal and case-sensitive.
            if (!string.Equals(expected ?? string.Empty, actual ?? string.Empty,
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    source.UnitKind + " " + source.Ordinal + " " + label + " read-back mismatch.");
            }
        }
    }
}
