/*
 * Turns an engineering input snapshot, an applicability verdict and calculated result items into a
 * tree-shaped calculation book of labelled text lines. Build sorts each result item into actions,
 * checks or intermediate values by case-insensitive fragments of its formula id. It formats inputs
 * and results as invariant-culture round-trip numbers and adds fixed assumption and conclusion
 * wording that depends on whether the current-standard path is taken. WallCalculationStatusText
 * maps a result status to its display string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CadRoadReferenceCenterline.RetainingWall
{
    internal static class WallCalculationBookBuilder
    {
        /// <summary>
        /// Prototype entry point: passing no combinations and the non-standard path gives the book
        /// a single placeholder combination and prototype wording.
        /// </summary>
        public static WallCalculationBook Build(
            RetainingWallEngineeringInputSnapshot snapshot,
            WallApplicabilityResult applicability,
            IList<RetainingWallCalculationResultItem> items,
            string limitation)
        {
            return Build(
                snapshot,
                applicability,
                items,
                limitation,
                null,
                false);
        }

        public static WallCalculationBook Build(
            RetainingWallEngineeringInputSnapshot snapshot,
            WallApplicabilityResult applicability,
            IList<RetainingWallCalculationResultItem> items,
            string limitation,
            IList<WallCalculationCombination> suppliedCombinations,
            bool currentStandardPath)
        {
            // Without supplied combinations, one PrototypeUnverified placeholder with no actions
            // or references is used. Supplied combinations are copied, so later changes to the
            // caller's list do not alter the book.
            var combinations = suppliedCombinations == null
                ? new List<WallCalculationCombination>
                {
                    new WallCalculationCombination(
                        "PROTO-UNCOMBINED",
                        "Prototype display only; no code action combination",
                        WallCalculationResultStatus.PrototypeUnverified,
                        new string[0],
                        new WallStandardReference[0],
                        "No current-standard combination or partial factors are applied.")
                }
                : new List<WallCalculationCombination>(suppliedCombinations);
            var inputChildren = new List<WallCalculationBookNode>();
            // snapshot, applicability and items are dereferenced directly, so all three must be
            // non-null. One Inputs node is made per snapshot group, in group order.
            foreach (var group in snapshot.Groups)
            {
                var fields = new List<string>();
                foreach (var field in group.Fields) { fields.Add(FormatInput(field)); }
                inputChildren.Add(new WallCalculationBookNode(WallCalculationBookNodeType.Inputs, group.Name, fields, null));
            }
            var geometry = new List<string>();
            geometry.Add("WallType = " + snapshot.WallType);
            // The "R" format with the invariant culture writes a number that parses back to the
            // same double and uses a dot decimal separator, so 0.1 becomes "0.1" on any machine
            // locale.
            geometry.Add("Height = " + snapshot.Geometry.Height.ToString("R", CultureInfo.InvariantCulture) + " m");
            geometry.Add("BaseWidth = " + snapshot.Geometry.BaseWidth.ToString("R", CultureInfo.InvariantCulture) + " m");
            geometry.Add("Area = " + snapshot.Geometry.Area.ToString("R", CultureInfo.InvariantCulture) + " m2/m");
            geometry.Add("CentroidFromToe = " + snapshot.Geometry.CentroidFromToe.ToString("R", CultureInfo.InvariantCulture) + " m");
            geometry.Add("Geometry completeness = " + snapshot.Geometry.CompletionState);
            geometry.Add(snapshot.Geometry.CoordinateConvention);
            // Each outline point carries its index, so point 2 at (1.5, 0) reads "Outline[2] =
            // (1.5, 0) m".
            for (var i = 0; i < snapshot.Geometry.Outline.Count; i++)
            {
                var point = snapshot.Geometry.Outline[i];
                geometry.Add("Outline[" + i.ToString(CultureInfo.InvariantCulture) + "] = (" +
                    point.X.ToString("R", CultureInfo.InvariantCulture) + ", " +
                    point.Y.ToString("R", CultureInfo.InvariantCulture) + ") m");
            }
            foreach (var field in snapshot.Geometry.Dimensions) { geometry.Add(FormatInput(field)); }
            // This node is inserted at index 0 after the group nodes are built, so the geometry
            // snapshot is always the first input child.
            inputChildren.Insert(
                0,
                new WallCalculationBookNode(WallCalculationBookNodeType.Inputs, "Geometry snapshot", geometry, null));
            var actions = new List<string>();
            var checks = new List<string>();
            var intermediates = new List<string>();
            // Action fragments are tested first, so an id that matches both lists, such as one
            // containing WATER and BASE, is filed under actions. Ids that match neither list,
            // including null ids, become intermediate values.
            foreach (var item in items)
            {
                var text = FormatResult(item);
                if (IsAction(item.FormulaId)) { actions.Add(text); }
                else if (IsCheck(item.FormulaId)) { checks.Add(text); }
                else { intermediates.Add(text); }
            }
            var conclusions = new List<string>();
            conclusions.Add("Applicability = " + applicability.Status);
            // The sentence chosen here is the only path-dependent conclusion; the applicability
            // reasons follow it in their original order.
            conclusions.Add(currentStandardPath
                ? "Only the displayed closed D30 checks may be Pass/Fail; no overall compliance conclusion is produced."
                : "No engineering pass/fail or code-compliance conclusion is produced by this foundation model.");
            conclusions.AddRange(applicability.Reasons);
            var combinationText = new List<string>();
            foreach (var combination in combinations)
            {
                // ActionIds are copied to a list only to get an array for string.Join; an empty
                // set prints as "actions=".
                combinationText.Add(combination.Id + ": status=" + combination.Status +
                    "; actions=" + string.Join(",", new List<string>(combination.ActionIds).ToArray()) +
                    "; limitation=" + combination.Limitation);
            }
            // The fixed child order is Inputs, Assumptions, Actions, Combinations, Checks,
            // Intermediate values, Conclusions, Limitations.
            var children = new List<WallCalculationBookNode>();
            children.Add(new WallCalculationBookNode(WallCalculationBookNodeType.Inputs, "Inputs", null, inputChildren));
            children.Add(new WallCalculationBookNode(WallCalculationBookNodeType.Assumptions, "Assumptions",
                currentStandardPath
                    ? new[] { "Current-standard values exist only inside the explicitly confirmed T196 closed scope.", "Session engineering inputs are not persisted and no missing input is replaced by a default.", "Geometry is read from the existing RDWALL pipeline without regeneration." }
                    : new[] { "Existing numerical results remain isolated as PrototypeUnverified.", "No missing engineering input is replaced by a design default.", "Geometry is read from the existing RDWALL pipeline without regeneration." }, null));
            children.Add(new WallCalculationBookNode(WallCalculationBookNodeType.Actions, "Actions", actions, null));
            children.Add(new WallCalculationBookNode(WallCalculationBookNodeType.Combinations, "Combinations", combinationText, null));
            children.Add(new WallCalculationBookNode(WallCalculationBookNodeType.Checks, "Checks", checks, null));
            children.Add(new WallCalculationBookNode(WallCalculationBookNodeType.IntermediateValues, "Intermediate values", intermediates, null));
            children.Add(new WallCalculationBookNode(WallCalculationBookNodeType.Conclusions, "Conclusions", conclusions, null));
            // A null limitation still yields one empty line, so the Limitations node always has
            // exactly one entry.
            children.Add(new WallCalculationBookNode(WallCalculationBookNodeType.Limitations, "Limitations", new[] { limitation ?? string.Empty }, null));

            var root = new WallCalculationBookNode(
                WallCalculationBookNodeType.Run,
                currentStandardPath
                    ? "Gravity-wall closed-scope D30 calculation (not a complete design)"
                    : "Retaining-wall calculation foundation (not engineering-ready)",
                new[] { "Wall type: " + snapshot.WallType },
                children);
            // The book keeps the combination list actually used, whether that is the placeholder
            // or the copy of the supplied list.
            return new WallCalculationBook(root, snapshot, applicability, combinations);
        }

        private static string FormatInput(WallInputField field)
        {
            // A numeric value wins over text. When neither is present, or the text is empty,
            // "<null>" is printed, so a missing numeric field with id H and unit m reads "H =
            // <null> m [...]".
            var value = field.NumericValue.HasValue
                ? field.NumericValue.Value.ToString("R", CultureInfo.InvariantCulture) : field.TextValue;
            if (string.IsNullOrEmpty(value)) { value = "<null>"; }
            return field.Id + " = " + value + " " + field.Unit + " [" + field.Availability +
                "; source=" + field.Source.Kind + "]";
        }

        private static string FormatResult(RetainingWallCalculationResultItem item)
        {
            var value = item.Value.HasValue
                ? item.Value.Value.ToString("R", CultureInfo.InvariantCulture) : "<null>";
            var standards = new List<string>();
            // Each standard reference becomes its id and edition joined by a dash, followed by the
            // clause; several references are joined with commas and no spaces.
            foreach (var standard in item.Trace.Standards) { standards.Add(standard.StandardId + "-" + standard.Edition + " " + standard.ClauseId); }
            var sources = new List<string>();
            foreach (var source in item.Trace.ParameterSources) { sources.Add(source.Kind + ":" + source.SourceId); }
            // Value is "<null>" when absent. The bracket lists status, state, source status,
            // formula, combination, standards, sources and note in that fixed order.
            return item.Name + " = " + value + " " + item.Unit +
                " [status=" + item.Status + "; state=" + item.State + "; sourceStatus=" + item.SourceStatus +
                "; formula=" + item.Trace.FormulaId +
                "; combination=" + item.Trace.CombinationId +
                "; standards=" + string.Join(",", standards.ToArray()) +
                "; sources=" + string.Join(",", sources.ToArray()) +
                "; note=" + item.Note + "]";
        }

        private static bool IsAction(string formulaId)
        {
            return Contains(formulaId, "WEIGHT") || Contains(formulaId, "RANKINE") ||
                Contains(formulaId, "WATER") || Contains(formulaId, "COULOMB") ||
                Contains(formulaId, "FOUND-N") || Contains(formulaId, "FOUND-M");
        }

        private static bool IsCheck(string formulaId)
        {
            return Contains(formulaId, "SLIDE") || Contains(formulaId, "OVERTURN") ||
                Contains(formulaId, "BASE") || Contains(formulaId, "BEARING") ||
                Contains(formulaId, "STRENGTH") || Contains(formulaId, "STABILITY") ||
                Contains(formulaId, "CODE-CHECK");
        }

        private static bool Contains(string value, string fragment)
        {
            // Null ids match nothing. The match is ordinal and ignores case, so "slide" matches
            // SLIDE anywhere in the id.
            return value != null && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static class WallCalculationStatusText
    {
        /// <summary>
        /// Statuses without an explicit case, PrototypeUnverified among them, fall through to the
        /// default text.
        /// </summary>
        public static string Get(WallCalculationResultStatus status)
        {
            switch (status)
            {
                case WallCalculationResultStatus.NotApplicable: return "不适用";
                case WallCalculationResultStatus.CannotDetermine: return "无法判定";
                case WallCalculationResultStatus.Pass: return "通过";
                case WallCalculationResultStatus.Fail: return "不通过";
                default: return "原型/未校核";
            }
        }
    }
}
