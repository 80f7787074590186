/*
 * Decides whether an AutoCAD command takes its input from the user's existing pickfirst selection
 * or falls back to an explicit prompt. CommandPreselection reads the implied selection of the
 * active document and has CommandPreselectionPolicy.Evaluate filter it by validity and a
 * caller-supplied test. It then clears the pickfirst set and reports an acquisition value, which
 * TryResolve turns into the preselected IDs, the result of the caller's prompt, or failure. The
 * policy class also builds menu macros, giving commands in a fixed list a form that checks whether
 * a command is already running.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// Result of Evaluate: Items is an empty array unless Decision is UseSelection, so callers can
    /// read it without a null check.
    /// </summary>
    internal sealed class CommandPreselectionPlan<T>
    {
        internal CommandPreselectionPlan(CommandPreselectionDecision decision, T[] items)
        {
            Decision = decision;
            Items = items;
        }

        internal CommandPreselectionDecision Decision { get; private set; }
        internal T[] Items { get; private set; }
    }

    internal static class CommandPreselectionPolicy
    {
        internal static bool TryResolve<T>(
            CommandPreselectionAcquisition acquisition,
            T[] implied,
            Func<T[]> prompt,
            out T[] ids)
        {
            // The out value is an empty array, not null, on every failure path.
            ids = new T[0];
            if (acquisition == CommandPreselectionAcquisition.Abort)
            {
                return false;
            }
            // Any value other than Abort and UseSelection runs the prompt, so the prompt is
            // invoked only when preselection could not supply the input.
            T[] source = acquisition == CommandPreselectionAcquisition.UseSelection
                ? implied
                : prompt();
            // A null or empty array from either source counts as failure, so a prompt that returns
            // null on cancel needs no separate signal.
            if (source == null || source.Length == 0)
            {
                return false;
            }
            ids = source;
            return true;
        }

        internal static CommandPreselectionPlan<T> Evaluate<T>(
            IEnumerable<T> candidates,
            Func<T, bool> isEligible,
            bool requireExactlyOne)
        {
            if (candidates == null) { throw new ArgumentNullException("candidates"); }
            if (isEligible == null) { throw new ArgumentNullException("isEligible"); }

            // Duplicates are dropped before the eligibility test. For example, [a, a] with a
            // eligible and requireExactlyOne gives one accepted item and UseSelection with [a].
            HashSet<T> seen = new HashSet<T>();
            List<T> accepted = new List<T>();
            bool sawAny = false;
            bool sawInvalid = false;
            foreach (T item in candidates)
            {
                // Set even for duplicates, so NoSelection means the sequence was truly empty.
                sawAny = true;
                if (!seen.Add(item)) { continue; }
                if (!isEligible(item)) { sawInvalid = true; continue; }
                accepted.Add(item);
            }

            if (!sawAny)
            {
                return new CommandPreselectionPlan<T>(CommandPreselectionDecision.NoSelection, new T[0]);
            }
            // A single ineligible item spoils the whole set: [a, b] with b ineligible gives
            // InvalidSelection even though a was fine.
            if (sawInvalid || accepted.Count == 0)
            {
                return new CommandPreselectionPlan<T>(CommandPreselectionDecision.InvalidSelection, new T[0]);
            }
            if (requireExactlyOne && accepted.Count != 1)
            {
                return new CommandPreselectionPlan<T>(CommandPreselectionDecision.AmbiguousSelection, new T[0]);
            }
            return new CommandPreselectionPlan<T>(CommandPreselectionDecision.UseSelection, accepted.ToArray());
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, because SupportsCommand trims before the
        /// lookup.
        /// </summary>
        private static readonly HashSet<string> SupportedCommands = new HashSet<string>(
            new[] {
                "RDMERGE2DPOLYLINE",
                "RDTEXTCENTER",
                "RDTEXTTOMTEXT",
                "RDMERGECURVES",
                "RDDELETEVERTEX",
                "RDCALCSUM",
                "RDLAYERISOLATE",
                "RDLAYERSETCURRENT",
                "RDLAYEROFFOBJECT",
                "RDLAYERLOCKOBJECT",
                "RDLAYERUNLOCKOBJECT",
                "RDLAYERFREEZEOBJECT",
                "RDLAYERTHAWOBJECT"
            },
            StringComparer.OrdinalIgnoreCase
        );

        internal static bool SupportsCommand(string command)
        {
            return command != null && SupportedCommands.Contains(command.Trim());
        }

        internal static string BuildMenuMacro(string command, bool activeX)
        {
            if (command == null || command.Trim().Length == 0)
            {
                throw new ArgumentException("Command is required.", "command");
            }
            string value = command.Trim();
            // The ActiveX form uses raw characters in place of the caret notation and omits the
            // underscore prefix on the plain path.
            string interrupt = activeX ? "\x03\x03" : "^C^C";
            string commandPrefix = activeX ? String.Empty : "_";
            string listTerminator = activeX ? "\x1A" : "^Z";
            // The trailing space submits the command, like pressing Enter.
            string submitCommand = commandPrefix + value + " ";
            if (!SupportsCommand(value))
            {
                // Example: "LINE" with activeX false gives "^C^C_LINE ".
                return interrupt + submitCommand;
            }
            // Example: " rdcalcsum " with activeX false gives
            // "$M=$(if,$(getvar,cmdactive),^C^C,_rdcalcsum )^Z". While a command is active the
            // expression yields the interrupt; otherwise it yields the command. The underscore is
            // fixed here whatever activeX is.
            return "$M=$(if,$(getvar,cmdactive)," + interrupt + ",_" + value + " )" + listTerminator;
        }
    }

    internal static class CommandPreselection
    {
        internal static bool TrySelectMany(
            Document document,
            Func<Entity, bool> accepts,
            Func<PromptSelectionResult> prompt,
            out ObjectId[] ids)
        {
            // Arguments evaluate left to right, so GetMany fills ids before ids is passed as the
            // implied array; TryResolve then overwrites ids through its own out parameter.
            return CommandPreselectionPolicy.TryResolve(
                GetMany(document, accepts, out ids),
                ids,
                delegate {
                    // The document is checked before the prompt and again after it, because focus
                    // may move to another drawing while the user is answering.
                    if (!IsCurrent(document)) { return null; }
                    PromptSelectionResult result = prompt();
                    // The selection set is disposed after its IDs are copied out, and also on
                    // cancel.
                    using (result.Value as System.IDisposable)
                    {
                        return IsCurrent(document) && result.Status == PromptStatus.OK && result.Value != null
                            ? result.Value.GetObjectIds()
                            : null;
                    }
                },
                out ids);
        }

        internal static bool TrySelectSingle(
            Document document,
            Func<Entity, bool> accepts,
            Func<PromptEntityResult> prompt,
            out ObjectId id)
        {
            ObjectId[] resolved;
            bool selected = CommandPreselectionPolicy.TryResolve(
                Get(document, accepts, true, out resolved),
                resolved,
                delegate {
                    if (!IsCurrent(document)) { return null; }
                    PromptEntityResult result = prompt();
                    return IsCurrent(document) && result.Status == PromptStatus.OK
                        ? new ObjectId[] { result.ObjectId }
                        : null;
                },
                out resolved);
            // Indexing is safe: a successful result is either the exactly-one preselection or the
            // single prompted ID.
            id = selected ? resolved[0] : ObjectId.Null;
            return selected;
        }

        internal static bool IsCurrent(Document document)
        {
            return Application.DocumentManager.MdiActiveDocument == document;
        }

        internal static CommandPreselectionAcquisition GetMany(
            Document document,
            Func<Entity, bool> isAcceptedType,
            out ObjectId[] objectIds)
        {
            return Get(document, isAcceptedType, false, out objectIds);
        }

        internal static CommandPreselectionAcquisition GetSingle(
            Document document,
            Func<Entity, bool> isAcceptedType,
            out ObjectId objectId)
        {
            ObjectId[] ids;
            CommandPreselectionAcquisition acquisition = Get(document, isAcceptedType, true, out ids);
            // ids holds exactly one element here because Get was asked for exactly one.
            objectId = acquisition == CommandPreselectionAcquisition.UseSelection ? ids[0] : ObjectId.Null;
            return acquisition;
        }

        private static CommandPreselectionAcquisition Get(
            Document document,
            Func<Entity, bool> isAcceptedType,
            bool requireExactlyOne,
            out ObjectId[] objectIds)
        {
            // Host exceptions are turned into Abort so callers see only an acquisition value.
            try
            {
                return GetCore(document, isAcceptedType, requireExactlyOne, out objectIds);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                objectIds = new ObjectId[0];
                return CommandPreselectionAcquisition.Abort;
            }
        }

        private static CommandPreselectionAcquisition GetCore(
            Document document,
            Func<Entity, bool> isAcceptedType,
            bool requireExactlyOne,
            out ObjectId[] objectIds)
        {
            objectIds = new ObjectId[0];
            if (document == null || isAcceptedType == null) { return CommandPreselectionAcquisition.Abort; }
            if (Application.DocumentManager.MdiActiveDocument != document) { return CommandPreselectionAcquisition.Abort; }

            PromptSelectionResult implied;
            try
            {
                // This adapter observes only the host's explicit pickfirst state.
                // It never searches for or promotes an object that is not already
                // selected: users retain AutoCAD's native preselection semantics.
                implied = document.Editor.SelectImplied();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return CommandPreselectionAcquisition.Abort;
            }
            // An empty or failed implied selection is the normal case when nothing was
            // preselected.
            if (
                implied.Status != PromptStatus.OK
                || implied.Value == null
                || implied.Value.Count == 0
            )
            {
                // Without a usable preselection, anything but a cancellation
                // falls back to the command's normal explicit prompt.
                return implied.Status != PromptStatus.Cancel
                    ? CommandPreselectionAcquisition.Prompt
                    : CommandPreselectionAcquisition.Abort;
            }

            CommandPreselectionPlan<ObjectId> plan;
            SelectionSet selectionSet = implied.Value;
            using (selectionSet as System.IDisposable)
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                plan = CommandPreselectionPolicy.Evaluate(
                    selectionSet.GetObjectIds(),
                    delegate(ObjectId objectId) { return IsEligible(document, transaction, objectId, isAcceptedType); },
                    requireExactlyOne);
            }

            // The active document is re-checked because SelectImplied and the reads above may run
            // after a document switch.
            if (Application.DocumentManager.MdiActiveDocument != document)
            {
                return CommandPreselectionAcquisition.Abort;
            }
            // A preselection is an input seed, not a persistent selection state.
            document.Editor.SetImpliedSelection(new ObjectId[0]);
            if (plan.Decision == CommandPreselectionDecision.UseSelection)
            {
                objectIds = plan.Items;
                return CommandPreselectionAcquisition.UseSelection;
            }
            if (plan.Decision == CommandPreselectionDecision.AmbiguousSelection)
            {
                document.Editor.WriteMessage("\n预选集中有多个可用对象，但本命令只接受一个对象；请重新明确选择。");
                // An ambiguous preselection is not trimmed to one object; the user is told and
                // asked to pick again.
                return CommandPreselectionAcquisition.Prompt;
            }
            if (plan.Decision == CommandPreselectionDecision.InvalidSelection)
            {
                document.Editor.WriteMessage("\n预选集包含已删除、不可读、其他图形或本命令不支持的对象；请重新选择。");
            }
            // NoSelection cannot reach here, since an empty set returned earlier, so this path
            // covers InvalidSelection after its message.
            return CommandPreselectionAcquisition.Prompt;
        }

        private static bool IsEligible(
            Document document,
            Transaction transaction,
            ObjectId objectId,
            Func<Entity, bool> isAcceptedType)
        {
            try
            {
                // Cheap ID checks run before opening, so a stale or erased ID does not trigger a
                // host exception.
                if (objectId.IsNull || !objectId.IsValid || objectId.IsErased) { return false; }
                if (objectId.Database != document.Database) { return false; }
                // Passing false for openErased plus the IsErased check rejects erased objects; the
                // as-cast rejects non-entities such as table records.
                Entity entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                return entity != null
                    && !entity.IsErased
                    && object.ReferenceEquals(entity.Database, document.Database)
                    && isAcceptedType(entity);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // An object that cannot be opened counts as ineligible rather than aborting, so it
                // produces InvalidSelection.
                return false;
            }
        }
    }
}
