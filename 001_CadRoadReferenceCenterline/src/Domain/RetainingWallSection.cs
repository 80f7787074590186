using System.Collections.Generic;

namespace CadRoadReferenceCenterline.Domain
{
    /// <summary>
    /// A retaining-wall cross-section in metres: x from the toe into the fill, y upwards, the toe bottom at (0, 0).
    /// The outline is explicitly closed (last point = first): 0 toe bottom, 1 toe top, 2 inner toe corner,
    /// 3 top front (y = Height), 4 top back, then the heel (Gravity) or bench root, bench outer and heel (Balanced).
    /// </summary>
    public sealed class RetainingWallSection
    {
        public RetainingWallSection(RetainingWallType wallType, double height, IDictionary<string, double> dimensions,
            IList<Point2D> outline, string safetyDisclaimer)
        {
            WallType = wallType;
            Height = height;
            Dimensions = new Dictionary<string, double>(dimensions, System.StringComparer.OrdinalIgnoreCase);
            Outline = new List<Point2D>(outline).AsReadOnly();
            SafetyDisclaimer = safetyDisclaimer ?? string.Empty;
        }

        public RetainingWallType WallType { get; private set; }
        public double Height { get; private set; }
        public IDictionary<string, double> Dimensions { get; private set; }
        public IList<Point2D> Outline { get; private set; }
        public string SafetyDisclaimer { get; private set; }
    }
}
