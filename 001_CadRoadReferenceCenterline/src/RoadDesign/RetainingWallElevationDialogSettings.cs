/*
 * Keeps the dialog's remembered wall type, drawing scales, drain-hole layout and list of control
 * sections, serialized by DataContract. The constructor sets the defaults, and Normalize restores
 * them on a loaded instance. Any scale, spacing, size or offset that is non-finite, zero or
 * negative falls back to its constructor default, and any pattern other than 0 or 1 becomes 0.
 * Normalize also runs each section's own Normalize, drops null entries and pads the list so it
 * holds at least two sections.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CadRoadReferenceCenterline.CoreSettings
{
    /// <summary>
    /// Remembered state of the retaining-wall elevation dialog
    /// (PluginSettings.RetainingWallElevationDialog).  Defaults match the
    /// flat RetainingWallElevation* settings of PluginSettings.
    /// </summary>
    [DataContract]
    public sealed class RetainingWallElevationDialogSettings
    {
        /// <summary>
        /// The lower bound Normalize pads ControlSections up to with empty sections.
        /// </summary>
        private const int MinimumControlSectionCount = 2;

        public RetainingWallElevationDialogSettings()
        {
            WallType = "Gravity";
            ElevationScale = 0.01;
            SectionScale = 0.01;
            DrawDrainHoles = false;
            DrainHoleOffsetFromBottom = 1.0;
            DrainHolePattern = 0;
            DrainHoleHorizontalSpacing = 2.0;
            DrainHoleVerticalSpacing = 2.0;
            DrainHoleSize = 0.1;
            ControlSections = new List<RetainingWallElevationControlSectionSettings>();
        }

        // "Balanced" or "Gravity".
        [DataMember(Order = 1)]
        public string WallType { get; set; }

        [DataMember(Order = 2)]
        public double ElevationScale { get; set; }

        [DataMember(Order = 3)]
        public double SectionScale { get; set; }

        [DataMember(Order = 4)]
        public bool DrawDrainHoles { get; set; }

        [DataMember(Order = 5)]
        public double DrainHoleOffsetFromBottom { get; set; }

        // 0 = square, 1 = staggered.
        [DataMember(Order = 6)]
        public int DrainHolePattern { get; set; }

        [DataMember(Order = 7)]
        public double DrainHoleHorizontalSpacing { get; set; }

        [DataMember(Order = 8)]
        public double DrainHoleVerticalSpacing { get; set; }

        [DataMember(Order = 9)]
        public double DrainHoleSize { get; set; }

        [DataMember(Order = 10)]
        public List<RetainingWallElevationControlSectionSettings> ControlSections { get; set; }

        public void Normalize()
        {
            // Only "Balanced" is kept, in any case and ignoring surrounding spaces; null, empty or
            // any other text becomes "Gravity".
            WallType = string.Equals((WallType ?? string.Empty).Trim(), "Balanced", StringComparison.OrdinalIgnoreCase)
                ? "Balanced"
                : "Gravity";
            // Each fallback repeats the constructor default, so a bad loaded value and a fresh
            // instance give the same number.
            ElevationScale = NormalizePositive(ElevationScale, 0.01);
            SectionScale = NormalizePositive(SectionScale, 0.01);
            DrainHoleOffsetFromBottom = NormalizePositive(DrainHoleOffsetFromBottom, 1.0);
            // Only the two known layouts are kept; any other integer, including negatives, resets
            // to the square pattern.
            if (DrainHolePattern != 0 && DrainHolePattern != 1)
            {
                DrainHolePattern = 0;
            }
            DrainHoleHorizontalSpacing = NormalizePositive(DrainHoleHorizontalSpacing, 2.0);
            DrainHoleVerticalSpacing = NormalizePositive(DrainHoleVerticalSpacing, 2.0);
            DrainHoleSize = NormalizePositive(DrainHoleSize, 0.1);
            // A new list is built, not the old one edited, so null entries can be skipped during
            // the loop and a null ControlSections still ends as a valid list.
            var sections = new List<RetainingWallElevationControlSectionSettings>();
            if (ControlSections != null)
            {
                foreach (var section in ControlSections)
                {
                    if (section == null) continue;
                    section.Normalize();
                    sections.Add(section);
                }
            }
            // The dialog always shows at least two control sections.
            while (sections.Count < MinimumControlSectionCount)
            {
                // Example: a loaded list [null, section] keeps the one real section and gets one
                // empty section appended; a missing list gets two empty ones.
                sections.Add(new RetainingWallElevationControlSectionSettings());
            }
            ControlSections = sections;
        }

        private static double NormalizePositive(double value, double fallback)
        {
            // Example: 0.0, -0.5, NaN or PositiveInfinity return the fallback; 0.02 is returned
            // unchanged.
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0 ? fallback : value;
        }
    }
}
