/*
 * Holds one atlas anchor: the wall height and a copy of its named dimensions, looked up without
 * regard to case. The constructor copies the caller's dictionary, so later changes to it do not
 * reach the anchor. Input keys that differ only in case make the copy throw. GetDimension throws
 * for an unknown name, so use ContainsDimension first when a key may be absent.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// 挡土墙图集锚点：一个标准断面的墙高（米）及其尺寸（名称不区分大小写）。
    /// </summary>
    public sealed class RetainingWallAnchor
    {
        private readonly Dictionary<string, double> dimensions;

        public RetainingWallAnchor(double height, IDictionary<string, double> dimensions)
        {
            if (dimensions == null)
            {
                throw new ArgumentNullException("dimensions");
            }

            Height = height;
            this.dimensions = new Dictionary<string, double>(dimensions, StringComparer.OrdinalIgnoreCase);
        }

        public double Height { get; private set; }

        public int DimensionCount
        {
            get { return dimensions.Count; }
        }

        public IEnumerable<KeyValuePair<string, double>> GetDimensionPairs()
        {
            return dimensions;
        }

        public double GetDimension(string name)
        {
            return dimensions[name];
        }

        public bool ContainsDimension(string name)
        {
            return dimensions.ContainsKey(name);
        }
    }
}
