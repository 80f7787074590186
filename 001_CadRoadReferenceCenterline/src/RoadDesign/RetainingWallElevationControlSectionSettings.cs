/*
 * Holds one control-section row of the elevation dialog twice over: as parsed numbers and as the
 * exact display texts, serialized by DataContract in a fixed member order. Normalize repairs a
 * loaded instance in place. It turns non-finite numbers into null and null texts into empty, and
 * it reduces the calculated-field name to one of three canonical spellings or to empty. The
 * constructor sets the same empty texts, so a new row and a normalized loaded row start alike.
 */
using System;
using System.Runtime.Serialization;

namespace CadRoadReferenceCenterline.CoreSettings
{
    /// <summary>
    /// Remembered values of one control section of the retaining-wall
    /// elevation dialog (one RetainingWallElevationInputRow).  Texts are kept
    /// exactly as displayed so they round-trip unchanged.
    /// </summary>
    [DataContract]
    public sealed class RetainingWallElevationControlSectionSettings
    {
        /// <summary>
        /// These constants are both the names NormalizeField accepts and the exact spelling it
        /// returns.
        /// </summary>
        private const string WallHeightField = "WallHeight";
        private const string TopElevationField = "TopElevation";
        private const string BottomElevationField = "BottomElevation";

        public RetainingWallElevationControlSectionSettings()
        {
            DistanceFromPreviousText = string.Empty;
            WallHeightText = string.Empty;
            TopElevationText = string.Empty;
            BottomElevationText = string.Empty;
            AutomaticallyCalculatedField = string.Empty;
        }

        /// <summary>
        /// Null means no value; Normalize also maps NaN and either infinity to null, so a loaded
        /// number is either finite or absent.
        /// </summary>
        [DataMember(Order = 1)]
        public double? DistanceFromPrevious { get; set; }

        [DataMember(Order = 2)]
        public string DistanceFromPreviousText { get; set; }

        [DataMember(Order = 3)]
        public double? WallHeight { get; set; }

        [DataMember(Order = 4)]
        public string WallHeightText { get; set; }

        [DataMember(Order = 5)]
        public double? TopElevation { get; set; }

        [DataMember(Order = 6)]
        public string TopElevationText { get; set; }

        [DataMember(Order = 7)]
        public double? BottomElevation { get; set; }

        [DataMember(Order = 8)]
        public string BottomElevationText { get; set; }

        // Name of the value the row calculated from the other two:
        // "WallHeight", "TopElevation", "BottomElevation" or empty.  The
        // dialog infers its input mode from the first row's value.
        [DataMember(Order = 9)]
        public string AutomaticallyCalculatedField { get; set; }

        /// <summary>
        /// DataContract deserialization skips the constructor, so a loaded instance can hold null
        /// texts or an unrecognized field name until this runs.
        /// </summary>
        public void Normalize()
        {
            DistanceFromPrevious = NormalizeValue(DistanceFromPrevious);
            WallHeight = NormalizeValue(WallHeight);
            TopElevation = NormalizeValue(TopElevation);
            BottomElevation = NormalizeValue(BottomElevation);
            DistanceFromPreviousText = DistanceFromPreviousText ?? string.Empty;
            WallHeightText = WallHeightText ?? string.Empty;
            TopElevationText = TopElevationText ?? string.Empty;
            BottomElevationText = BottomElevationText ?? string.Empty;
            AutomaticallyCalculatedField = NormalizeField(AutomaticallyCalculatedField);
        }

        private static double? NormalizeValue(double? value)
        {
            // Example: NaN becomes null, PositiveInfinity becomes null, 3.5 stays 3.5 and null
            // stays null.
            return value.HasValue && (double.IsNaN(value.Value) || double.IsInfinity(value.Value))
                ? null : value;
        }

        private static string NormalizeField(string value)
        {
            // Example: " topelevation " is trimmed, matches case-insensitively and returns
            // "TopElevation"; "Height", an empty string or null all return empty.
            value = (value ?? string.Empty).Trim();
            if (string.Equals(value, WallHeightField, StringComparison.OrdinalIgnoreCase)) return WallHeightField;
            if (string.Equals(value, TopElevationField, StringComparison.OrdinalIgnoreCase)) return TopElevationField;
            if (string.Equals(value, BottomElevationField, StringComparison.OrdinalIgnoreCase)) return BottomElevationField;
            return string.Empty;
        }
    }
}
