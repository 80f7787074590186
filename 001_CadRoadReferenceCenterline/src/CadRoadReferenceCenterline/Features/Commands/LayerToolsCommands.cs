/*
 * Provides AutoCAD commands that isolate, turn on, turn off, lock, unlock, freeze and thaw drawing
 * layers, and that make a picked object's layer current. They act either on the whole layer table
 * or on the layer of one picked object. The isolate command and the shared ExecuteAll and
 * ExecuteObject helpers work inside one transaction. They read every layer into LayerSnapshot
 * records, then ask LayerOperationPlan for per-layer decisions and a current-layer switch
 * decision. When the plan requires it, they move the database's current layer (Clayer) before
 * opening any layer for write, and commit once. Counts and layer names gather in a
 * LayerOperationSummary that is printed after commit. In the commands with a catch block, AutoCAD
 * errors are rethrown when MustAbort matches and no switch has happened; otherwise they are
 * reported, and the uncommitted transaction is discarded on leaving its using block.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace CadRoadReferenceCenterline.Commands
{
    public sealed class LayerToolsCommands
    {
        /// <summary>
        /// Integer ErrorStatus values that MustAbort matches; callers rethrow these while no
        /// current-layer switch has occurred, and report every other AutoCAD error as a message.
        /// </summary>
        private static readonly int[] AbortErrorStatusCodes = { 6, 63, 70, 74, 102, 171, 180, 430, 515, 516, 20025 };

        [CommandMethod("RDLAYERISOLATE", CommandFlags.UsePickSet)]
        public void IsolateSelectedLayers()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            Editor editor = document.Editor;
            ObjectId[] selectedObjectIds;
            // TrySelectMany receives an accept-all filter and a delegate that prompts for a
            // selection; when it returns false the command ends before any transaction is opened.
            if (!CommandPreselection.TrySelectMany(
                document,
                candidate => true,
                () => editor.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = "\n请选择要保留显示的图层对象: "
                }),
                out selectedObjectIds))
            {
                return;
            }

            // switched records whether Clayer was reassigned inside the transaction, and the catch
            // block uses it to choose reporting over rethrowing. switchedFromName holds the
            // replacement layer's name, which the success message prints as the new current layer.
            bool switched = false;
            string switchedFromName = string.Empty;
            try
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    ObjectId originalCurrentId = document.Database.Clayer;
                    // Several objects on one layer collapse to a single set entry. Objects that
                    // are not entities add nothing, so a selection of only non-entities leaves the
                    // set empty and no retained replacement can be found.
                    HashSet<ObjectId> retainedLayerIds = new HashSet<ObjectId>();
                    foreach (ObjectId selectedObjectId in selectedObjectIds)
                    {
                        Entity entity = transaction.GetObject(selectedObjectId, OpenMode.ForRead) as Entity;
                        if (entity != null)
                        {
                            retainedLayerIds.Add(entity.LayerId);
                        }
                    }

                    List<LayerSnapshot> layers = ReadLayers(transaction, document.Database);
                    // The current layer needs replacing only when none of the selected objects
                    // lies on it. The replacement is looked up even when no switch is needed; it
                    // must be a retained layer other than the current one that is on, thawed,
                    // unlocked and not dependent. PlanIsolateCurrentSwitch combines the two facts.
                    bool needsCurrentSwitch = !retainedLayerIds.Contains(originalCurrentId);
                    LayerSnapshot replacement = FindUsableRetainedReplacement(layers, originalCurrentId, retainedLayerIds);
                    LayerCurrentSwitchDecision switchDecision = LayerOperationPlan.PlanIsolateCurrentSwitch(needsCurrentSwitch, replacement != null);
                    // Returning here disposes the transaction without Commit, so no layer and no
                    // current-layer setting is changed.
                    if (switchDecision == LayerCurrentSwitchDecision.RejectNoReplacement)
                    {
                        editor.WriteMessage("\n当前图层不在保留范围内；选中图层中没有可切换的已打开、已解冻、未锁定且非外部参照图层。隔离已拒绝，未修改任何图层。");
                        return;
                    }

                    // Every layer in the table gets an entry: layers outside the retained set are
                    // set off and retained ones are set on, so isolating also turns on any
                    // selected layer that was off.
                    List<IsolateLayerOperation> operations = new List<IsolateLayerOperation>();
                    foreach (LayerSnapshot layer in layers)
                    {
                        bool shouldBeOff = !retainedLayerIds.Contains(layer.LayerId);
                        operations.Add(new IsolateLayerOperation(layer, shouldBeOff));
                    }

                    // Clayer is reassigned before any layer is opened for write, so the original
                    // current layer is no longer current by the time it is turned off.
                    if (switchDecision == LayerCurrentSwitchDecision.SwitchFromZero)
                    {
                        document.Database.Clayer = replacement.LayerId;
                        switched = true;
                        switchedFromName = replacement.Name;
                    }

                    foreach (IsolateLayerOperation operation in operations)
                    {
                        // Every layer is opened for write and assigned, including layers whose
                        // IsOff value does not change.
                        LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(operation.Layer.LayerId, OpenMode.ForWrite);
                        layer.IsOff = operation.IsOff;
                    }

                    transaction.Commit();
                }
            }
            catch (AcadException exception)
            {
                // Statuses listed in AbortErrorStatusCodes are rethrown only while Clayer has not
                // been switched; after a switch every AutoCAD error is reported. In both cases the
                // exception has already left the using block, so the transaction was disposed
                // uncommitted.
                if (!switched && MustAbort(exception.ErrorStatus))
                {
                    throw;
                }

                editor.WriteMessage("\n隔离图层失败，当前层切换及图层修改已回滚：" + exception.ErrorStatus + "。");
                return;
            }

            // switched can only be true here if Commit ran, because every failure path above
            // returns or rethrows.
            if (switched)
            {
                editor.WriteMessage("\n当前图层不在保留范围内，当前图层已安全切换为：" + switchedFromName + "。");
            }
            editor.Regen();
        }

        /// <summary>
        /// Turns on and thaws every layer in one transaction. A layer is upgraded from read to
        /// write only when it is off or frozen, so unchanged layers are never opened for write. No
        /// current-layer switch happens here, so MustAbort alone decides between rethrowing and
        /// reporting.
        /// </summary>
        [CommandMethod("RDLAYERALLON", CommandFlags.Modal)]
        public void TurnAllLayersOn()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            try
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    LayerTable layerTable = (LayerTable)transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId layerId in layerTable)
                    {
                        LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForRead);
                        if (layer.IsOff || layer.IsFrozen)
                        {
                            layer.UpgradeOpen();
                            if (layer.IsFrozen)
                            {
                                layer.IsFrozen = false;
                            }
                            if (layer.IsOff)
                            {
                                layer.IsOff = false;
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (AcadException exception)
            {
                if (MustAbort(exception.ErrorStatus))
                {
                    throw;
                }

                document.Editor.WriteMessage("\n全部图层打开/解冻失败，全部修改已回滚：" + exception.ErrorStatus + "。");
                return;
            }

            document.Editor.Regen();
        }

        /// <summary>
        /// Makes the picked object's layer current, allowing objects on locked layers. If the
        /// picked id is not an Entity, the transaction still commits but Clayer is unchanged. There
        /// is no catch block here, so any AutoCAD exception propagates to the caller.
        /// </summary>
        [CommandMethod("RDLAYERSETCURRENT", CommandFlags.UsePickSet)]
        public void SetCurrentLayerFromEntity()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            ObjectId entityId;
            if (!CommandPreselection.TrySelectSingle(
                document,
                candidate => true,
                () => document.Editor.GetEntity(new PromptEntityOptions("\n请选择对象，将其图层设为当前图层: ") { AllowObjectOnLockedLayer = true }),
                out entityId))
            {
                return;
            }

            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                Entity entity = transaction.GetObject(entityId, OpenMode.ForRead) as Entity;
                if (entity != null)
                {
                    document.Database.Clayer = entity.LayerId;
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// The ten wrapper commands below differ only in the LayerOperationKind and the verb they
        /// pass, which is inserted into prompts and result messages. Wrappers ending in ALL are
        /// Modal and call ExecuteAll; wrappers ending in OBJECT accept a pick set and call
        /// ExecuteObject.
        /// </summary>
        [CommandMethod("RDLAYEROFFALL", CommandFlags.Modal)]
        public void TurnOffAllLayersExceptCurrent()
        {
            ExecuteAll(LayerOperationKind.Off, "关闭");
        }

        [CommandMethod("RDLAYEROFFOBJECT", CommandFlags.UsePickSet)]
        public void TurnOffObjectLayer()
        {
            ExecuteObject(LayerOperationKind.Off, "关闭");
        }

        [CommandMethod("RDLAYERLOCKALL", CommandFlags.Modal)]
        public void LockAllLayersExceptCurrent()
        {
            ExecuteAll(LayerOperationKind.Lock, "锁定");
        }

        [CommandMethod("RDLAYERUNLOCKALL", CommandFlags.Modal)]
        public void UnlockAllLayers()
        {
            ExecuteAll(LayerOperationKind.Unlock, "解锁");
        }

        [CommandMethod("RDLAYERLOCKOBJECT", CommandFlags.UsePickSet)]
        public void LockObjectLayer()
        {
            ExecuteObject(LayerOperationKind.Lock, "锁定");
        }

        [CommandMethod("RDLAYERUNLOCKOBJECT", CommandFlags.UsePickSet)]
        public void UnlockObjectLayer()
        {
            ExecuteObject(LayerOperationKind.Unlock, "解锁");
        }

        [CommandMethod("RDLAYERFREEZEALL", CommandFlags.Modal)]
        public void FreezeAllLayersExceptCurrent()
        {
            ExecuteAll(LayerOperationKind.Freeze, "冻结");
        }

        [CommandMethod("RDLAYERTHAWALL", CommandFlags.Modal)]
        public void ThawAllLayers()
        {
            ExecuteAll(LayerOperationKind.Thaw, "解冻");
        }

        [CommandMethod("RDLAYERFREEZEOBJECT", CommandFlags.UsePickSet)]
        public void FreezeObjectLayer()
        {
            ExecuteObject(LayerOperationKind.Freeze, "冻结");
        }

        [CommandMethod("RDLAYERTHAWOBJECT", CommandFlags.UsePickSet)]
        public void ThawObjectLayer()
        {
            ExecuteObject(LayerOperationKind.Thaw, "解冻");
        }

        /// <summary>
        /// Applies one operation to every layer in the table. Freeze is the only kind that moves
        /// the current layer. For a freeze, a replacement is chosen first; the command is refused
        /// if none exists. Each layer then gets a decision from LayerOperationPlan.ForAll, Clayer
        /// is reassigned if needed, and only Modify decisions are written.
        /// </summary>
        private static void ExecuteAll(LayerOperationKind operation, string actionName)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            LayerOperationSummary summary = new LayerOperationSummary();
            bool switched = false;
            try
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    ObjectId originalCurrentId = document.Database.Clayer;
                    List<LayerSnapshot> layers = ReadLayers(transaction, document.Database);
                    LayerSnapshot originalCurrent = FindLayer(layers, originalCurrentId);
                    // For every other kind replacement stays null; it is dereferenced below only
                    // behind currentWillMove, which is true only for Freeze.
                    LayerSnapshot replacement = operation == LayerOperationKind.Freeze
                        ? FindFreezeAllReplacement(layers, originalCurrentId)
                        : null;
                    // Returning inside the using block discards the transaction, so a refused
                    // freeze leaves the drawing untouched.
                    if (operation == LayerOperationKind.Freeze && replacement == null)
                    {
                        document.Editor.WriteMessage("\n冻结全部图层需要先切换到可用图层；0 图层不可用时会使用其它可用图层，但当前没有安全替代层。本次冻结已拒绝，未修改任何图层。");
                        return;
                    }

                    bool currentWillMove = operation == LayerOperationKind.Freeze;
                    List<PlannedLayerOperation> planned = new List<PlannedLayerOperation>();
                    foreach (LayerSnapshot layer in layers)
                    {
                        // The fifth argument marks the layer that is about to become current; the
                        // short-circuit && keeps replacement from being read when it is null.
                        LayerOperationDecision decision = LayerOperationPlan.ForAll(
                            operation,
                            layer.LayerId == originalCurrentId,
                            layer.IsLayerZero,
                            currentWillMove,
                            currentWillMove && layer.LayerId == replacement.LayerId,
                            layer.IsOff,
                            layer.IsLocked,
                            layer.IsFrozen);

                        planned.Add(new PlannedLayerOperation(layer, decision));
                        // RecordDecision counts only skips; ModifiedCount is incremented later,
                        // when the write actually happens.
                        RecordDecision(layer.Name, decision, summary);
                    }

                    if (currentWillMove)
                    {
                        document.Database.Clayer = replacement.LayerId;
                        switched = true;
                        // SwitchFrom falls back to an empty string if Clayer matches none of the
                        // layers read from the table.
                        summary.SwitchFrom = originalCurrent == null ? string.Empty : originalCurrent.Name;
                        summary.SwitchTo = replacement.Name;
                    }

                    // Decisions exist for every layer before the first write, and Clayer has
                    // already moved before any layer is frozen.
                    ApplyPlannedOperations(transaction, operation, planned, summary);

                    transaction.Commit();
                }
            }
            catch (AcadException exception)
            {
                if (!switched && MustAbort(exception.ErrorStatus))
                {
                    throw;
                }

                document.Editor.WriteMessage("\n当前图层切换或图层" + actionName + "失败，全部修改已回滚：" + exception.ErrorStatus + "。");
                return;
            }

            // Regen runs only when a layer was written or Clayer moved, while the summary is
            // printed after every committed run.
            if (summary.ModifiedCount > 0 || switched)
            {
                document.Editor.Regen();
            }
            WriteSummary(document.Editor, actionName, summary);
        }

        /// <summary>
        /// Applies one operation to the layer of a single picked object. When that layer is both
        /// layer 0 and current, another layer may have to become current first.
        /// FindUsableReplacement supplies a candidate, and PlanCurrentZeroSwitch decides whether to
        /// switch or refuse, also weighing whether the operation is already satisfied. The single
        /// decision from ForObject is then planned and applied with the same helpers as ExecuteAll.
        /// </summary>
        private static void ExecuteObject(LayerOperationKind operation, string actionName)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            PromptEntityOptions options = new PromptEntityOptions("\n请选择要" + actionName + "其图层的对象: ");
            options.SetRejectMessage("\n只能选择 CAD 图形对象。");
            // Passing false for exactMatch lets any class derived from Entity through the prompt,
            // while the preselection filter accepts every candidate; the Entity cast below handles
            // ids that are not entities.
            options.AddAllowedClass(typeof(Entity), false);
            options.AllowObjectOnLockedLayer = true;
            ObjectId entityId;
            if (!CommandPreselection.TrySelectSingle(
                document,
                candidate => true,
                () => document.Editor.GetEntity(options),
                out entityId))
            {
                return;
            }

            LayerOperationSummary summary = new LayerOperationSummary();
            bool switched = false;
            try
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    Entity entity = transaction.GetObject(entityId, OpenMode.ForRead) as Entity;
                    if (entity == null)
                    {
                        // A non-entity id ends the command without a message, and the transaction
                        // is discarded uncommitted.
                        return;
                    }

                    ObjectId originalCurrentId = document.Database.Clayer;
                    List<LayerSnapshot> layers = ReadLayers(transaction, document.Database);
                    LayerSnapshot targetLayer = FindLayer(layers, entity.LayerId);
                    // Only the combination of layer 0 and current layer triggers a replacement
                    // search; for any other target, replacement is null.
                    bool targetIsCurrentLayerZero = targetLayer != null
                        && targetLayer.IsLayerZero
                        && targetLayer.LayerId == originalCurrentId;
                    LayerSnapshot replacement = targetIsCurrentLayerZero ? FindUsableReplacement(layers, originalCurrentId, null) : null;
                    // When the target layer is missing from the snapshots this is false, and so
                    // are all the target flags passed to ForObject below.
                    bool currentLayerAlreadySatisfied = targetLayer != null
                        && LayerOperationPlan.IsOperationSatisfied(
                            operation,
                            targetLayer.IsOff,
                            targetLayer.IsLocked,
                            targetLayer.IsFrozen);
                    LayerCurrentSwitchDecision switchDecision = LayerOperationPlan.PlanCurrentZeroSwitch(
                        operation,
                        targetIsCurrentLayerZero,
                        currentLayerAlreadySatisfied,
                        replacement != null);
                    if (switchDecision == LayerCurrentSwitchDecision.RejectNoReplacement)
                    {
                        document.Editor.WriteMessage("\n目标对象位于当前 0 图层，但没有现有的已打开、已解冻非外部参照图层可设为当前层。本次图层" + actionName + "已拒绝，未修改任何图层。");
                        return;
                    }
                    bool currentWillMove = switchDecision == LayerCurrentSwitchDecision.SwitchFromZero;
                    LayerOperationDecision decision = LayerOperationPlan.ForObject(
                        operation,
                        targetLayer != null && targetLayer.LayerId == originalCurrentId,
                        targetLayer != null && targetLayer.IsLayerZero,
                        currentWillMove,
                        targetLayer != null && targetLayer.IsOff,
                        targetLayer != null && targetLayer.IsLocked,
                        targetLayer != null && targetLayer.IsFrozen);

                    List<PlannedLayerOperation> planned = new List<PlannedLayerOperation>();
                    // A target layer missing from the table yields an empty plan, so nothing is
                    // written and the summary reports zero modified and zero skipped.
                    if (targetLayer != null)
                    {
                        planned.Add(new PlannedLayerOperation(targetLayer, decision));
                        RecordDecision(targetLayer.Name, decision, summary);
                    }

                    if (currentWillMove)
                    {
                        document.Database.Clayer = replacement.LayerId;
                        switched = true;
                        summary.SwitchFrom = targetLayer.Name;
                        summary.SwitchTo = replacement.Name;
                    }

                    ApplyPlannedOperations(transaction, operation, planned, summary);

                    transaction.Commit();
                }
            }
            catch (AcadException exception)
            {
                if (!switched && MustAbort(exception.ErrorStatus))
                {
                    throw;
                }

                document.Editor.WriteMessage("\n当前图层切换或图层" + actionName + "失败，全部修改已回滚：" + exception.ErrorStatus + "。");
                return;
            }

            if (summary.ModifiedCount > 0 || switched)
            {
                document.Editor.Regen();
            }
            WriteSummary(document.Editor, actionName, summary);
        }

        /// <summary>
        /// Captures each layer table record's name and its off, locked, frozen and dependent flags
        /// as a LayerSnapshot, in table enumeration order. All later planning reads these snapshots
        /// rather than the live records, so the flags reflect the state when the transaction
        /// started.
        /// </summary>
        private static List<LayerSnapshot> ReadLayers(Transaction transaction, Database database)
        {
            List<LayerSnapshot> layers = new List<LayerSnapshot>();
            LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            foreach (ObjectId layerId in layerTable)
            {
                LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForRead);
                layers.Add(new LayerSnapshot(layerId, layer.Name, layer.IsOff, layer.IsLocked, layer.IsFrozen, layer.IsDependent));
            }
            return layers;
        }

        /// <summary>
        /// Linear search by ObjectId; returns null when the id is not among the snapshots, and
        /// callers test for that.
        /// </summary>
        private static LayerSnapshot FindLayer(IList<LayerSnapshot> layers, ObjectId layerId)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                if (layers[i].LayerId == layerId)
                {
                    return layers[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses, among layers that pass IsUsableCurrentReplacement and belong to allowedLayerIds
        /// when that set is not null, the one whose name sorts first under OrdinalIgnoreCase.
        /// Example: usable layers named Road, axis and Base yield axis, since the comparison orders
        /// AXIS, BASE, ROAD. The strict less-than keeps the earlier snapshot when two names compare
        /// equal.
        /// </summary>
        private static LayerSnapshot FindUsableReplacement(
            IList<LayerSnapshot> layers,
            ObjectId excludedLayerId,
            HashSet<ObjectId> allowedLayerIds)
        {
            LayerSnapshot replacement = null;
            for (int i = 0; i < layers.Count; i++)
            {
                LayerSnapshot candidate = layers[i];
                if (!LayerOperationPlan.IsUsableCurrentReplacement(
                    candidate.LayerId == excludedLayerId,
                    candidate.IsLayerZero,
                    candidate.IsOff,
                    candidate.IsFrozen,
                    candidate.IsDependent))
                {
                    continue;
                }

                // A null set means no restriction; the only caller here passes null.
                if (allowedLayerIds != null && !allowedLayerIds.Contains(candidate.LayerId))
                {
                    continue;
                }

                if (replacement == null || string.Compare(candidate.Name, replacement.Name, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    replacement = candidate;
                }
            }
            return replacement;
        }

        /// <summary>
        /// Uses the same name-ordered choice as FindUsableReplacement, but filters inline. The
        /// candidate must be in retainedLayerIds, must differ from the excluded current layer, and
        /// must be on, thawed, unlocked and not dependent. There is no layer-0 test, so layer 0 can
        /// be chosen when it was retained.
        /// </summary>
        private static LayerSnapshot FindUsableRetainedReplacement(
            IList<LayerSnapshot> layers,
            ObjectId excludedLayerId,
            HashSet<ObjectId> retainedLayerIds)
        {
            LayerSnapshot replacement = null;
            for (int i = 0; i < layers.Count; i++)
            {
                LayerSnapshot candidate = layers[i];
                if (candidate.LayerId == excludedLayerId
                    || !retainedLayerIds.Contains(candidate.LayerId)
                    || candidate.IsOff
                    || candidate.IsFrozen
                    || candidate.IsLocked
                    || candidate.IsDependent)
                {
                    continue;
                }

                if (replacement == null || string.Compare(candidate.Name, replacement.Name, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    replacement = candidate;
                }
            }

            return replacement;
        }

        /// <summary>
        /// Returns layer 0 whenever it passes IsUsableFreezeAllReplacement, regardless of name
        /// order. Only otherwise does it fall back to the case-insensitively first name among
        /// usable layers. A null result makes ExecuteAll refuse the freeze.
        /// </summary>
        private static LayerSnapshot FindFreezeAllReplacement(IList<LayerSnapshot> layers, ObjectId originalCurrentId)
        {
            LayerSnapshot layerZero = FindUsableLayerZero(layers, originalCurrentId);
            if (layerZero != null)
            {
                return layerZero;
            }

            LayerSnapshot replacement = null;
            for (int i = 0; i < layers.Count; i++)
            {
                LayerSnapshot candidate = layers[i];
                if (!LayerOperationPlan.IsUsableFreezeAllReplacement(
                    candidate.LayerId == originalCurrentId,
                    candidate.IsOff,
                    candidate.IsLocked,
                    candidate.IsFrozen,
                    candidate.IsDependent))
                {
                    continue;
                }

                if (replacement == null || string.Compare(candidate.Name, replacement.Name, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    replacement = candidate;
                }
            }
            return replacement;
        }

        /// <summary>
        /// Returns the first snapshot named 0 under case-insensitive comparison that also passes
        /// the same predicate as the fallback search in FindFreezeAllReplacement.
        /// </summary>
        private static LayerSnapshot FindUsableLayerZero(IList<LayerSnapshot> layers, ObjectId originalCurrentId)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                LayerSnapshot candidate = layers[i];
                if (candidate.IsLayerZero
                    && LayerOperationPlan.IsUsableFreezeAllReplacement(
                        candidate.LayerId == originalCurrentId,
                        candidate.IsOff,
                        candidate.IsLocked,
                        candidate.IsFrozen,
                        candidate.IsDependent))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Every non-Modify decision increments SkippedCount once. SkipActiveReplacement and
        /// RejectCurrent also record the layer name for the detail lines of WriteSummary; any other
        /// skip is only counted.
        /// </summary>
        private static void RecordDecision(string layerName, LayerOperationDecision decision, LayerOperationSummary summary)
        {
            if (decision == LayerOperationDecision.Modify)
            {
                return;
            }

            summary.SkippedCount++;
            if (decision == LayerOperationDecision.SkipActiveReplacement)
            {
                summary.ActiveReplacementLayers.Add(layerName);
            }
            else if (decision == LayerOperationDecision.RejectCurrent)
            {
                summary.RejectedCurrentLayers.Add(layerName);
            }
        }

        /// <summary>
        /// Opens a layer for write only for Modify entries, so skipped layers are never opened for
        /// write, and counts each write in ModifiedCount.
        /// </summary>
        private static void ApplyPlannedOperations(
            Transaction transaction,
            LayerOperationKind operation,
            IList<PlannedLayerOperation> planned,
            LayerOperationSummary summary)
        {
            for (int i = 0; i < planned.Count; i++)
            {
                PlannedLayerOperation item = planned[i];
                if (item.Decision != LayerOperationDecision.Modify)
                {
                    continue;
                }

                LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(item.Layer.LayerId, OpenMode.ForWrite);
                ApplyOperation(layer, operation);
                summary.ModifiedCount++;
            }
        }

        /// <summary>
        /// Maps each operation kind to one flag assignment. Any other kind throws
        /// ArgumentOutOfRangeException, which is not an AcadException, so it passes through the
        /// callers' catch blocks and leaves the transaction uncommitted.
        /// </summary>
        private static void ApplyOperation(LayerTableRecord layer, LayerOperationKind operation)
        {
            switch (operation)
            {
                case LayerOperationKind.Off:
                    layer.IsOff = true;
                    break;
                case LayerOperationKind.Lock:
                    layer.IsLocked = true;
                    break;
                case LayerOperationKind.Unlock:
                    layer.IsLocked = false;
                    break;
                case LayerOperationKind.Freeze:
                    layer.IsFrozen = true;
                    break;
                case LayerOperationKind.Thaw:
                    layer.IsFrozen = false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("operation");
            }
        }

        /// <summary>
        /// Casts the status to its integer value and searches AbortErrorStatusCodes linearly across
        /// its eleven entries; true means the caller rethrows instead of reporting.
        /// </summary>
        private static bool MustAbort(ErrorStatus status)
        {
            return Array.IndexOf(AbortErrorStatusCodes, (int)status) >= 0;
        }

        /// <summary>
        /// The switch line appears only when SwitchTo was set, which happens only when a switch was
        /// applied. The totals line always follows, and each name list adds a line only when it is
        /// non-empty.
        /// </summary>
        private static void WriteSummary(Editor editor, string actionName, LayerOperationSummary summary)
        {
            if (!string.IsNullOrEmpty(summary.SwitchTo))
            {
                editor.WriteMessage("\n为使 0 图层参与操作，当前图层已从 " + summary.SwitchFrom + " 安全切换为 " + summary.SwitchTo + "。");
            }
            editor.WriteMessage("\n图层" + actionName + "结果：修改 " + summary.ModifiedCount + "，跳过 " + summary.SkippedCount + "。");
            if (summary.ActiveReplacementLayers.Count > 0)
            {
                editor.WriteMessage("\n冻结全部图层时必须保留一个活动图层，未冻结：" + string.Join(", ", summary.ActiveReplacementLayers.ToArray()));
            }

            if (summary.RejectedCurrentLayers.Count > 0)
            {
                editor.WriteMessage("\n当前图层受保护；目标对象位于当前图层，已拒绝操作且未修改：" + string.Join(", ", summary.RejectedCurrentLayers.ToArray()));
            }
        }

        /// <summary>
        /// Mutable accumulator for one command run. RecordDecision fills SkippedCount and the name
        /// lists, ApplyPlannedOperations fills ModifiedCount, and the executing method sets
        /// SwitchFrom and SwitchTo. The strings start empty so WriteSummary can test SwitchTo with
        /// IsNullOrEmpty.
        /// </summary>
        private sealed class LayerOperationSummary
        {
            internal int ModifiedCount;
            internal int SkippedCount;
            internal List<string> ActiveReplacementLayers;
            internal List<string> RejectedCurrentLayers;
            internal string SwitchFrom;
            internal string SwitchTo;

            internal LayerOperationSummary()
            {
                ActiveReplacementLayers = new List<string>();
                RejectedCurrentLayers = new List<string>();
                SwitchFrom = string.Empty;
                SwitchTo = string.Empty;
            }
        }

        /// <summary>
        /// Read-time copy of one layer's id, name and flags; IsLayerZero matches the name 0
        /// case-insensitively.
        /// </summary>
        private sealed class LayerSnapshot
        {
            internal ObjectId LayerId;
            internal string Name;
            internal bool IsOff;
            internal bool IsLocked;
            internal bool IsFrozen;
            internal bool IsDependent;

            internal LayerSnapshot(ObjectId layerId, string name, bool isOff, bool isLocked, bool isFrozen, bool isDependent)
            {
                LayerId = layerId;
                Name = name;
                IsOff = isOff;
                IsLocked = isLocked;
                IsFrozen = isFrozen;
                IsDependent = isDependent;
            }

            internal bool IsLayerZero
            {
                get { return string.Equals(Name, "0", StringComparison.OrdinalIgnoreCase); }
            }
        }

        /// <summary>
        /// Pairs a snapshot with its planned decision so that every decision exists before any
        /// layer is written.
        /// </summary>
        private sealed class PlannedLayerOperation
        {
            internal LayerSnapshot Layer;
            internal LayerOperationDecision Decision;

            internal PlannedLayerOperation(LayerSnapshot layer, LayerOperationDecision decision)
            {
                Layer = layer;
                Decision = decision;
            }
        }

        /// <summary>
        /// Target IsOff value for one layer during isolation: true for layers outside the retained
        /// set, false for retained ones.
        /// </summary>
        private sealed class IsolateLayerOperation
        {
            internal LayerSnapshot Layer;
            internal bool IsOff;

            internal IsolateLayerOperation(LayerSnapshot layer, bool isOff)
            {
                Layer = layer;
                IsOff = isOff;
            }
        }
    }
}
