namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// RDAREA 断口推断用的开口曲线端点：投影平面内的坐标及所属投影曲线序号。
    /// </summary>
    public sealed class AreaBoundaryEndpoint
    {
        public AreaBoundaryEndpoint(double x, double y, int curveIndex)
        {
            X = x;
            Y = y;
            CurveIndex = curveIndex;
        }

        public double X { get; }

        public double Y { get; }

        public int CurveIndex { get; }
    }
}
