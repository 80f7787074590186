/*
 * Defines the tree that holds a run's calculation book. Each node has a section type, a title, its
 * text lines and child nodes. WallCalculationBook ties the root node to the input snapshot, the
 * applicability result and the load combinations the run used.
 */
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.RetainingWall
{
    public enum WallCalculationBookNodeType
    {
        Run,
        Inputs,
        Assumptions,
        Actions,
        Combinations,
        Checks,
        IntermediateValues,
        Conclusions,
        Limitations
    }

    /// <summary>One section of the calculation book: a title, its lines and its subsections.</summary>
    public sealed class WallCalculationBookNode
    {
        public WallCalculationBookNode(WallCalculationBookNodeType type, string title, IEnumerable<string> lines, IEnumerable<WallCalculationBookNode> children)
        {
            // Null title, lines and children become empty values, and both lists are copied, so a
            // node never changes after construction.
            Type = type;
            Title = title ?? string.Empty;
            Lines = new List<string>(lines ?? new string[0]).AsReadOnly();
            Children = new List<WallCalculationBookNode>(children ?? new WallCalculationBookNode[0]).AsReadOnly();
        }

        public WallCalculationBookNodeType Type { get; private set; }
        public string Title { get; private set; }
        public IList<string> Lines { get; private set; }
        public IList<WallCalculationBookNode> Children { get; private set; }
    }

    /// <summary>The in-memory calculation book of one run (WallCalculationBookBuilder).</summary>
    public sealed class WallCalculationBook
    {
        /// <summary>
        /// Root, snapshot and applicability are stored as given without null checks. Only the
        /// combinations are copied, with null becoming an empty list.
        /// </summary>
        public WallCalculationBook(WallCalculationBookNode root, RetainingWallEngineeringInputSnapshot snapshot,
            WallApplicabilityResult applicability, List<WallCalculationCombination> combinations)
        {
            Root = root;
            Snapshot = snapshot;
            Applicability = applicability;
            Combinations = new List<WallCalculationCombination>(combinations ?? new List<WallCalculationCombination>()).AsReadOnly();
        }

        public WallCalculationBookNode Root { get; private set; }
        public RetainingWallEngineeringInputSnapshot Snapshot { get; private set; }
        public WallApplicabilityResult Applicability { get; private set; }
        public IList<WallCalculationCombination> Combinations { get; private set; }
    }
}
