/*
 * Enumerations for passing-bay work: the road side, from the left or right width-file block, the
 * outcome, and the width-variation direction.
 */
namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>错车道所在道路侧别（纬地宽度文件 Z / Y 数据块）。</summary>
    public enum WeidiRoadSide
    {
        Left,
        Right
    }

    public enum WeidiPassingBayStatus
    {
        Success,
        Failed
    }

    /// <summary>同侧已有宽度渐变的方向。</summary>
    public enum WeidiWidthVariationKind
    {
        Widening,
        Narrowing
    }
}
