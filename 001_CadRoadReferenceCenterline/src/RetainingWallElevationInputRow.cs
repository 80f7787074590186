/*
 * Holds the state of one control-section row of the retaining-wall elevation dialog. It keeps
 * values and typed texts, and of wall height, top and bottom elevation, one field is computed from
 * the other two using height = top - bottom. The field is chosen by an input mode or, without one,
 * inferred from which value is missing. CompleteMissingValue must run after user edits, since
 * SetUserValue does not recompute. The row reports entry problems as messages, and can be turned
 * into remembered settings and rebuilt from them. RetainingWallElevationValidationError carries
 * such a message with the row it belongs to.
 */
using System;
using System.Globalization;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CoreSettings;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>The two values the user enters per control section; the third is calculated (dialog order).</summary>
    public enum RetainingWallElevationInputMode
    {
        /// <summary>
        /// The numbers are explicit. ApplyInputMode maps every mode other than the two named cases
        /// to computing the bottom elevation.
        /// </summary>
        WallHeightAndTopElevation = 0,
        TopAndBottomElevation = 1,
        WallHeightAndBottomElevation = 2
    }

    public enum RetainingWallElevationInputField
    {
        WallHeight,
        TopElevation,
        BottomElevation
    }

    /// <summary>A problem found by RetainingWallElevationInputModel.Validate; RowIndex -1 for the dialog's settings.</summary>
    public sealed class RetainingWallElevationValidationError
    {
        /// <summary>
        /// RowIndex is zero-based. ToString shows it plus one, so index 2 appears as section 3, and
        /// a negative index gives the bare message without a row prefix.
        /// </summary>
        public RetainingWallElevationValidationError(int rowIndex, string message)
        {
            RowIndex = rowIndex;
            Message = message ?? string.Empty;
        }

        public int RowIndex { get; private set; }
        public string Message { get; private set; }

        public override string ToString()
        {
            return RowIndex < 0
                ? Message
                : "第 " + (RowIndex + 1).ToString(CultureInfo.InvariantCulture) + " 个断面：" + Message;
        }
    }

    /// <summary>
    /// One control section of the elevation dialog: its distance from the previous section and two of wall
    /// height, top and bottom elevation, the third being calculated. Texts are kept as the user typed them.
    /// </summary>
    public sealed class RetainingWallElevationInputRow
    {
        /// <summary>
        /// A null text means nothing was typed; the text getter then formats the value instead.
        /// </summary>
        private double? _distanceFromPrevious;
        private string _distanceFromPreviousText;

        /// <summary>
        /// A new row has empty texts, null values and no automatic field.
        /// </summary>
        public RetainingWallElevationInputRow()
        {
            WallHeightText = string.Empty;
            TopElevationText = string.Empty;
            BottomElevationText = string.Empty;
        }

        /// <summary>Setting the value shows it in full precision, so that the shown text parses back to it.</summary>
        public double? DistanceFromPrevious
        {
            get { return _distanceFromPrevious; }
            set
            {
                _distanceFromPrevious = value;
                // Clearing the typed text makes the displayed text follow the new value.
                _distanceFromPreviousText = null;
            }
        }

        public string DistanceFromPreviousText
        {
            get { return _distanceFromPreviousText ?? FormatRoundTrip(_distanceFromPrevious); }
        }

        public double? WallHeight { get; private set; }
        public double? TopElevation { get; private set; }
        public double? BottomElevation { get; private set; }
        public string WallHeightText { get; private set; }
        public string TopElevationText { get; private set; }
        public string BottomElevationText { get; private set; }

        /// <summary>The value this row calculates from the other two (null until a mode or two values fix it).</summary>
        public RetainingWallElevationInputField? AutomaticallyCalculatedField { get; private set; }

        /// <summary>
        /// Keeps value and text exactly as passed, without checking that they agree. A null text
        /// falls back to the formatted value.
        /// </summary>
        public void SetDistanceFromPrevious(double? value, string text)
        {
            _distanceFromPrevious = value;
            _distanceFromPreviousText = text;
        }

        public void ApplyInputMode(RetainingWallElevationInputMode mode)
        {
            AutomaticallyCalculatedField = mode == RetainingWallElevationInputMode.TopAndBottomElevation
                ? RetainingWallElevationInputField.WallHeight
                : mode == RetainingWallElevationInputMode.WallHeightAndBottomElevation
                    ? RetainingWallElevationInputField.TopElevation
                    : RetainingWallElevationInputField.BottomElevation;
            // Recomputes at once, overwriting whatever value and text the newly automatic field
            // held.
            CompleteMissingValue();
        }

        public void SetUserValue(RetainingWallElevationInputField field, double? value, string text)
        {
            // Does not recompute the automatic field; the caller has to call CompleteMissingValue.
            // A value written into the automatic field itself is replaced on that next call.
            Set(field, value, text ?? string.Empty);
        }

        /// <summary>
        /// Calculates the automatic field from the other two (empty while one of them is missing or invalid);
        /// without a mode, the one missing value of a row that has the other two becomes the automatic field.
        /// Its text gets as many decimals as the more precise of the two texts it comes from.
        /// </summary>
        public void CompleteMissingValue()
        {
            RetainingWallElevationInputField? target = AutomaticallyCalculatedField;
            if (!target.HasValue)
            {
                // For example, with top 105.2 and bottom 100 but no height, height becomes the
                // automatic field. Because it is stored below, it stays automatic on later calls,
                // even once all three values exist.
                if (!WallHeight.HasValue && TopElevation.HasValue && BottomElevation.HasValue) target = RetainingWallElevationInputField.WallHeight;
                else if (WallHeight.HasValue && !TopElevation.HasValue && BottomElevation.HasValue) target = RetainingWallElevationInputField.TopElevation;
                else if (WallHeight.HasValue && TopElevation.HasValue && !BottomElevation.HasValue) target = RetainingWallElevationInputField.BottomElevation;
                else return;
            }
            AutomaticallyCalculatedField = target;
            double? value;
            string firstText;
            string secondText;
            switch (target.Value)
            {
                case RetainingWallElevationInputField.WallHeight:
                    // Height = top - bottom. Top "105.25" and bottom "100.5" give 4.75, and the
                    // text gets two decimals, the larger count of the two texts.
                    value = Difference(TopElevation, BottomElevation, -1.0);
                    firstText = TopElevationText;
                    secondText = BottomElevationText;
                    break;
                case RetainingWallElevationInputField.TopElevation:
                    // Top = bottom + height.
                    value = Difference(BottomElevation, WallHeight, 1.0);
                    firstText = BottomElevationText;
                    secondText = WallHeightText;
                    break;
                default:
                    // Bottom = top - height.
                    value = Difference(TopElevation, WallHeight, -1.0);
                    firstText = TopElevationText;
                    secondText = WallHeightText;
                    break;
            }
            // If either source value is missing or not finite, the automatic field is cleared to
            // null with empty text.
            Set(target.Value, value, value.HasValue
                ? RetainingWallElevationTextPrecision.Format(value.Value, RetainingWallElevationTextPrecision.MaximumDecimalPlaces(firstText, secondText))
                : string.Empty);
        }

        /// <summary>Why the row's elevations cannot be drawn, or an empty text.</summary>
        public string GetElevationError()
        {
            // Non-finite values are rejected first; a null value passes these three checks.
            if (!IsFiniteOrEmpty(WallHeight)) return "墙高不是有效数值。";
            if (!IsFiniteOrEmpty(TopElevation)) return "墙顶标高不是有效数值。";
            if (!IsFiniteOrEmpty(BottomElevation)) return "墙底标高不是有效数值。";
            // With an automatic field, both of the other fields must be present. Their names are
            // joined into one message.
            if (AutomaticallyCalculatedField.HasValue)
            {
                string missing = string.Empty;
                if (AutomaticallyCalculatedField != RetainingWallElevationInputField.WallHeight && !WallHeight.HasValue) missing = Join(missing, "墙高");
                if (AutomaticallyCalculatedField != RetainingWallElevationInputField.TopElevation && !TopElevation.HasValue) missing = Join(missing, "墙顶标高");
                if (AutomaticallyCalculatedField != RetainingWallElevationInputField.BottomElevation && !BottomElevation.HasValue) missing = Join(missing, "墙底标高");
                if (missing.Length > 0) return "请输入" + missing + "。";
            }
            else if ((WallHeight.HasValue ? 1 : 0) + (TopElevation.HasValue ? 1 : 0) + (BottomElevation.HasValue ? 1 : 0) < 2)
            {
                return "请输入墙高、墙顶标高、墙底标高中的任意两项。";
            }
            // Also applies when height was computed, so a top at or below the bottom, such as 100
            // and 100 giving 0, is rejected.
            if (WallHeight.HasValue && WallHeight.Value <= 0.0) return "墙高必须大于 0（墙顶标高须高于墙底标高）。";
            return string.Empty;
        }

        public RetainingWallElevationInputRow CreateSessionDraftCopy()
        {
            // A shallow copy is enough here: every field is a nullable number, a nullable enum or
            // an immutable string, so the copy shares nothing that can change.
            return (RetainingWallElevationInputRow)MemberwiseClone();
        }

        public RetainingWallElevationControlSectionSettings ToRememberedSettings()
        {
            // Stores the raw distance alongside its displayed text, which is the formatted value
            // when nothing was typed. The automatic field is saved as its enum name, or as an
            // empty string when there is none.
            return new RetainingWallElevationControlSectionSettings
            {
                DistanceFromPrevious = _distanceFromPrevious,
                DistanceFromPreviousText = DistanceFromPreviousText,
                WallHeight = WallHeight,
                WallHeightText = WallHeightText,
                TopElevation = TopElevation,
                TopElevationText = TopElevationText,
                BottomElevation = BottomElevation,
                BottomElevationText = BottomElevationText,
                AutomaticallyCalculatedField = AutomaticallyCalculatedField.HasValue ? AutomaticallyCalculatedField.Value.ToString() : string.Empty
            };
        }

        public static RetainingWallElevationInputRow FromRememberedSettings(RetainingWallElevationControlSectionSettings remembered)
        {
            if (remembered == null) throw new ArgumentNullException("remembered");
            var row = new RetainingWallElevationInputRow();
            // An empty remembered text becomes null, so the displayed distance is formatted again
            // from the value.
            row.SetDistanceFromPrevious(remembered.DistanceFromPrevious,
                string.IsNullOrEmpty(remembered.DistanceFromPreviousText) ? null : remembered.DistanceFromPreviousText);
            // Values and texts are restored as saved, without recomputing or validating.
            row.WallHeight = remembered.WallHeight;
            row.WallHeightText = remembered.WallHeightText ?? string.Empty;
            row.TopElevation = remembered.TopElevation;
            row.TopElevationText = remembered.TopElevationText ?? string.Empty;
            row.BottomElevation = remembered.BottomElevation;
            row.BottomElevationText = remembered.BottomElevationText ?? string.Empty;
            RetainingWallElevationInputField field;
            // An empty or unparsable name leaves the row without an automatic field, so
            // CompleteMissingValue will infer one.
            if (Enum.TryParse(remembered.AutomaticallyCalculatedField, out field)) row.AutomaticallyCalculatedField = field;
            return row;
        }

        private void Set(RetainingWallElevationInputField field, double? value, string text)
        {
            switch (field)
            {
                case RetainingWallElevationInputField.WallHeight:
                    WallHeight = value;
                    WallHeightText = text;
                    break;
                case RetainingWallElevationInputField.TopElevation:
                    TopElevation = value;
                    TopElevationText = text;
                    break;
                default:
                    BottomElevation = value;
                    BottomElevationText = text;
                    break;
            }
        }

        /// <summary>a + sign·b when both are finite, else null.</summary>
        private static double? Difference(double? a, double? b, double sign)
        {
            // Returns null rather than NaN or infinity whenever an operand is missing or not
            // finite.
            if (!a.HasValue || !b.HasValue || !IsFiniteOrEmpty(a) || !IsFiniteOrEmpty(b)) return null;
            return a.Value + sign * b.Value;
        }

        private static bool IsFiniteOrEmpty(double? value)
        {
            // Null counts as acceptable here; missing values are reported separately by
            // GetElevationError.
            return !value.HasValue || (!double.IsNaN(value.Value) && !double.IsInfinity(value.Value));
        }

        private static string Join(string list, string name)
        {
            // Joins names with the same separator each time, so three names read "a…b…c" without a
            // list comma.
            return list.Length == 0 ? name : list + "和" + name;
        }

        private static string FormatRoundTrip(double? value)
        {
            if (!value.HasValue) return string.Empty;
            // The "R" text is parsed back to check it, falling back to the 17 significant digits
            // of "G17" when it does not reproduce the value. For example, 0.1 stays "0.1".
            string text = value.Value.ToString("R", CultureInfo.InvariantCulture);
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture).Equals(value.Value)
                ? text
                : value.Value.ToString("G17", CultureInfo.InvariantCulture);
        }
    }
}
