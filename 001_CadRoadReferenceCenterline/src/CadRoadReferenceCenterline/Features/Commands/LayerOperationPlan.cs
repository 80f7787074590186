/*
 * Decides layer-tool outcomes from plain flags about each layer, without touching any drawing.
 * Off, Lock and Freeze restrict a layer and are kept away from the current layer unless the caller
 * says the current layer will move first; Unlock and Thaw may act on it. The Plan methods choose
 * whether to switch the current layer beforehand, the For methods give each layer's decision, and
 * the IsUsable predicates pick the candidates a switch may move to.
 */
namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>
    /// 图层工具的纯规则：当前图层受保护（关闭、锁定、冻结不作用于当前图层），
    /// 只有先把当前图层安全切换到替代图层后，原当前图层才参与操作。
    /// </summary>
    public static class LayerOperationPlan
    {
        /// <summary>隔离图层：当前图层不在保留范围内时切换到保留图层，没有可用保留图层则拒绝。</summary>
        public static LayerCurrentSwitchDecision PlanIsolateCurrentSwitch(bool needsCurrentSwitch, bool hasReplacement)
        {
            // The caller works out whether the current layer falls outside the kept layers; when
            // it does not, nothing is switched.
            if (!needsCurrentSwitch)
            {
                return LayerCurrentSwitchDecision.KeepCurrent;
            }
            // When a switch is needed but no replacement exists, the isolate is refused as a whole
            // rather than run without a switch.
            return hasReplacement ? LayerCurrentSwitchDecision.SwitchFromZero : LayerCurrentSwitchDecision.RejectNoReplacement;
        }

        /// <summary>全部图层操作中某一图层的处理；冻结全部时当前图层已移到替代图层，替代图层保持活动。</summary>
        public static LayerOperationDecision ForAll(
            LayerOperationKind operation,
            bool isCurrent,
            bool isLayerZero,
            bool currentWillMove,
            bool isActiveReplacement,
            bool isOff,
            bool isLocked,
            bool isFrozen)
        {
            // The replacement is checked first so it always stays active; otherwise Freeze on all
            // layers would freeze the layer just made current.
            if (isActiveReplacement)
            {
                return LayerOperationDecision.SkipActiveReplacement;
            }
            // The current layer is skipped only for restricting operations it will not move away
            // from; Unlock or Thaw on it falls through to the state check.
            if (isCurrent && !currentWillMove && RestrictsLayer(operation))
            {
                return LayerOperationDecision.SkipCurrent;
            }
            // For example, Lock on an already locked layer gives SkipAlreadySatisfied, and Unlock
            // on a locked layer gives Modify.
            return IsOperationSatisfied(operation, isOff, isLocked, isFrozen)
                ? LayerOperationDecision.SkipAlreadySatisfied
                : LayerOperationDecision.Modify;
        }

        /// <summary>图层是否已处于操作要求的状态。</summary>
        public static bool IsOperationSatisfied(LayerOperationKind operation, bool isOff, bool isLocked, bool isFrozen)
        {
            switch (operation)
            {
                case LayerOperationKind.Off:
                    return isOff;
                case LayerOperationKind.Lock:
                    return isLocked;
                case LayerOperationKind.Unlock:
                    return !isLocked;
                case LayerOperationKind.Freeze:
                    return isFrozen;
                case LayerOperationKind.Thaw:
                    return !isFrozen;
                default:
                    // Any other operation value counts as not satisfied, so the layer is not
                    // skipped on that ground.
                    return false;
            }
        }

        /// <summary>
        /// 对象所在图层是当前的 0 图层、且关闭/锁定/冻结尚未生效时，先切换当前图层让 0 图层参与操作；没有替代图层则拒绝。
        /// </summary>
        public static LayerCurrentSwitchDecision PlanCurrentZeroSwitch(
            LayerOperationKind operation,
            bool targetIsCurrentLayerZero,
            bool currentLayerAlreadySatisfied,
            bool hasReplacement)
        {
            // The current layer is kept when the target is not the current layer 0, when the
            // operation is Unlock or Thaw, or when layer 0 is already in the target state; for
            // example, Freeze on a current layer 0 that is already frozen needs no switch.
            if (!targetIsCurrentLayerZero || !RestrictsLayer(operation) || currentLayerAlreadySatisfied)
            {
                return LayerCurrentSwitchDecision.KeepCurrent;
            }
            return hasReplacement ? LayerCurrentSwitchDecision.SwitchFromZero : LayerCurrentSwitchDecision.RejectNoReplacement;
        }

        /// <summary>按对象选择的单个图层的处理；目标为当前图层且当前层不切换时拒绝关闭、锁定、冻结。</summary>
        public static LayerOperationDecision ForObject(
            LayerOperationKind operation,
            bool isCurrent,
            bool isLayerZero,
            bool currentWillMove,
            bool isOff,
            bool isLocked,
            bool isFrozen)
        {
            // Unlike ForAll, the state check comes first, so turning Off a current layer that is
            // already off is a skip rather than a rejection.
            if (IsOperationSatisfied(operation, isOff, isLocked, isFrozen))
            {
                return LayerOperationDecision.SkipAlreadySatisfied;
            }
            if (isCurrent && !currentWillMove && RestrictsLayer(operation))
            {
                // A single selected target that cannot be changed is rejected rather than skipped,
                // so the caller can refuse the whole request.
                return LayerOperationDecision.RejectCurrent;
            }
            return LayerOperationDecision.Modify;
        }

        /// <summary>可替代当前 0 图层的图层：不是被替代层本身、不是 0 图层，且已打开、已解冻、非外部参照。</summary>
        public static bool IsUsableCurrentReplacement(bool isExcluded, bool isLayerZero, bool isOff, bool isFrozen, bool isDependent)
        {
            // Locked layers are allowed here, unlike in the freeze-all test.
            return !isExcluded && !isLayerZero && !isOff && !isFrozen && !isDependent;
        }

        /// <summary>冻结全部前可设为当前层的图层：不是原当前层，且已打开、未锁定、已解冻、非外部参照。</summary>
        public static bool IsUsableFreezeAllReplacement(bool isCurrent, bool isOff, bool isLocked, bool isFrozen, bool isDependent)
        {
            // A candidate must be on, unlocked, thawed, not dependent and not the current layer
            // itself.
            return !isCurrent && !isOff && !isLocked && !isFrozen && !isDependent;
        }

        private static bool RestrictsLayer(LayerOperationKind operation)
        {
            return operation == LayerOperationKind.Off
                || operation == LayerOperationKind.Lock
                || operation == LayerOperationKind.Freeze;
        }
    }
}
