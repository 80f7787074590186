/*
 * Lists the operations the layer tool can apply, the outcome it gives each layer, and whether the
 * current layer must be switched before an operation runs.
 */
namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>图层工具对图层执行的状态修改。</summary>
    public enum LayerOperationKind
    {
        Off,
        Lock,
        Unlock,
        Freeze,
        Thaw
    }

    /// <summary>单个图层在本次操作中的处理结果。</summary>
    public enum LayerOperationDecision
    {
        Modify,
        SkipAlreadySatisfied,
        SkipCurrent,
        SkipActiveReplacement,
        RejectCurrent
    }

    /// <summary>操作前是否需要切换当前图层。</summary>
    public enum LayerCurrentSwitchDecision
    {
        KeepCurrent,
        SwitchFromZero,
        RejectNoReplacement
    }
}
