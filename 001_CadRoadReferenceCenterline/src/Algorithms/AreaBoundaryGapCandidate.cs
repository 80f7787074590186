namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// 唯一的微小断口：两个悬空端点在端点列表中的序号及其间距。
    /// </summary>
    public sealed class AreaBoundaryGapCandidate
    {
        public AreaBoundaryGapCandidate(int firstEndpointIndex, int secondEndpointIndex, double distance)
        {
            FirstEndpointIndex = firstEndpointIndex;
            SecondEndpointIndex = secondEndpointIndex;
            Distance = distance;
        }

        public int FirstEndpointIndex { get; }

        public int SecondEndpointIndex { get; }

        public double Distance { get; }
    }
}
