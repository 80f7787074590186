using System.Runtime.Serialization;

namespace CadRoadReferenceCenterline.CoreSettings
{
    /// <summary>
    /// One row of the user's retaining-wall standard-section table.  Lengths
    /// are in metres; slopes are 1:m values except BaseSlopeRatioX, which is
    /// the X of a 1:X base slope (0 = level, the sign gives the direction).
    /// </summary>
    [DataContract]
    public sealed class RetainingWallStandardRowSettings
    {
        [DataMember(Order = 1)]
        public double Height { get; set; }

        [DataMember(Order = 2)]
        public double TopWidth { get; set; }

        [DataMember(Order = 3)]
        public double UpperBackSlope { get; set; }

        // Balanced walls only: height of the upper wall above the bench.
        [DataMember(Order = 4)]
        public double UpperWallHeight { get; set; }

        [DataMember(Order = 5)]
        public double BenchWidth { get; set; }

        [DataMember(Order = 6)]
        public double LowerBackSlope { get; set; }

        // Legacy (schema 3 and older) base slope in percent; migrated to
        // BaseSlopeRatioX by PluginSettings.Normalize.
        [DataMember(Order = 7)]
        public double BaseSlopePercent { get; set; }

        [DataMember(Order = 8)]
        public double ToeHeight { get; set; }

        [DataMember(Order = 9)]
        public double ToeWidth { get; set; }

        [DataMember(Order = 10)]
        public double FaceSlope { get; set; }

        [DataMember(Order = 11, IsRequired = false)]
        public double BaseSlopeRatioX { get; set; }

        [DataMember(Order = 12, IsRequired = false)]
        public double ToeSlope { get; set; }

        public RetainingWallStandardRowSettings Clone()
        {
            return new RetainingWallStandardRowSettings
            {
                Height = Height,
                TopWidth = TopWidth,
                UpperBackSlope = UpperBackSlope,
                UpperWallHeight = UpperWallHeight,
                BenchWidth = BenchWidth,
                LowerBackSlope = LowerBackSlope,
                BaseSlopePercent = BaseSlopePercent,
                ToeHeight = ToeHeight,
                ToeWidth = ToeWidth,
                FaceSlope = FaceSlope,
                BaseSlopeRatioX = BaseSlopeRatioX,
                ToeSlope = ToeSlope
            };
        }

        /// <summary>
        /// Base slope as rise/run (1/X), the "BaseSlope" section dimension.
        /// A level base (X = 0) gives 0.
        /// </summary>
        public double GetBaseSlope()
        {
            return BaseSlopeRatioX == 0.0 ? 0.0 : 1.0 / BaseSlopeRatioX;
        }

        /// <summary>
        /// Height of the balance bench above the wall base, the
        /// "BenchElevation" section dimension: the wall height less the upper
        /// wall height.
        /// </summary>
        public double GetBenchElevation()
        {
            return Height - UpperWallHeight;
        }
    }
}
