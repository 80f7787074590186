/*
 * Defines the immutable records that a wall calculation run produces. Each result item carries a
 * value, a result status, a source status and trace metadata naming its formula, clauses,
 * parameter sources and combination. RetainingWallCalculationResult gathers the items with the
 * geometry, input and action records, and its constructors build the calculation book at once, so
 * the book reflects exactly the items and notice passed in. Null strings and collections become
 * empty values, and incoming collections are copied into read-only lists.
 */
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>Outcome of one result item; only closed D30 checks are Pass or Fail.</summary>
    public enum WallCalculationResultStatus
    {
        /// <summary>
        /// This is the default enum value (0), so an uninitialised status reads as unverified
        /// rather than as Pass or Fail.
        /// </summary>
        PrototypeUnverified,
        CannotDetermine,
        NotApplicable,
        Pass,
        Fail
    }

    /// <summary>Where a result item's model comes from.</summary>
    public enum WallCalculationSourceStatus
    {
        CurrentStandard,
        ProjectSpecific,
        PrototypeUnverified,
        NotImplemented
    }

    /// <summary>
    /// Distinguishes parameters entered for the project from parameters taken from a standard
    /// clause.
    /// </summary>
    public enum WallParameterSourceKind
    {
        ProjectInput,
        StandardClause
    }

    public sealed class WallStandardReference
    {
        /// <summary>
        /// Null arguments are stored as empty strings, so consumers can read every property without
        /// null checks.
        /// </summary>
        public WallStandardReference(string standardId, string edition, string clauseId, string description)
        {
            StandardId = standardId ?? string.Empty;
            Edition = edition ?? string.Empty;
            ClauseId = clauseId ?? string.Empty;
            Description = description ?? string.Empty;
        }

        public string StandardId { get; private set; }
        public string Edition { get; private set; }
        public string ClauseId { get; private set; }
        public string Description { get; private set; }
    }

    public sealed class WallParameterSource
    {
        public WallParameterSource(WallParameterSourceKind kind, string sourceId, string description)
        {
            Kind = kind;
            SourceId = sourceId ?? string.Empty;
            Description = description ?? string.Empty;
        }

        public WallParameterSourceKind Kind { get; private set; }
        public string SourceId { get; private set; }
        public string Description { get; private set; }
    }

    /// <summary>Formula, clauses, parameter sources and combination behind one result item.</summary>
    public sealed class WallTraceMetadata
    {
        public WallTraceMetadata(string formulaId, string unit, WallStandardReference[] standards,
            IList<WallParameterSource> parameterSources, string combinationId, bool intermediate)
        {
            FormulaId = formulaId ?? string.Empty;
            Unit = unit ?? string.Empty;
            // Copying into a new list and wrapping it read-only means neither the caller's array
            // nor consumers can change the trace afterwards; a null array gives an empty list.
            Standards = new List<WallStandardReference>(standards ?? new WallStandardReference[0]).AsReadOnly();
            ParameterSources = new List<WallParameterSource>(parameterSources ?? new WallParameterSource[0]).AsReadOnly();
            CombinationId = combinationId ?? string.Empty;
            Intermediate = intermediate;
        }

        public string FormulaId { get; private set; }
        public string Unit { get; private set; }
        public IList<WallStandardReference> Standards { get; private set; }
        public IList<WallParameterSource> ParameterSources { get; private set; }
        public string CombinationId { get; private set; }
        public bool Intermediate { get; private set; }
    }

    public sealed class RetainingWallCalculationResultItem
    {
        /// <summary>A prototype item: PrototypeUnverified values stay unverified, anything else cannot be determined.</summary>
        public RetainingWallCalculationResultItem(string name, double? value, string unit, string formulaId,
            WallCalculationSourceStatus sourceStatus, string state, string note)
            : this(name, value, unit, formulaId, sourceStatus,
                sourceStatus == WallCalculationSourceStatus.PrototypeUnverified ? WallCalculationResultStatus.PrototypeUnverified : WallCalculationResultStatus.CannotDetermine,
                state, note, new WallTraceMetadata(formulaId, unit, new WallStandardReference[0], new WallParameterSource[0], "PROTO-UNCOMBINED", false))
        {
        }

        /// <summary>
        /// Status is stored as given, independent of sourceStatus; null strings become empty, but
        /// trace may not be null.
        /// </summary>
        public RetainingWallCalculationResultItem(string name, double? value, string unit, string formulaId,
            WallCalculationSourceStatus sourceStatus, WallCalculationResultStatus status, string state, string note, WallTraceMetadata trace)
        {
            Name = name ?? string.Empty;
            Value = value;
            Unit = unit ?? string.Empty;
            FormulaId = formulaId ?? string.Empty;
            SourceStatus = sourceStatus;
            Status = status;
            State = state ?? string.Empty;
            Note = note ?? string.Empty;
            // A null trace throws ArgumentNullException, so every item has trace metadata.
            Trace = trace ?? throw new ArgumentNullException("trace");
        }

        public string Name { get; private set; }
        public double? Value { get; private set; }
        public string Unit { get; private set; }
        public string FormulaId { get; private set; }
        public WallCalculationSourceStatus SourceStatus { get; private set; }
        public WallCalculationResultStatus Status { get; private set; }
        public string State { get; private set; }
        public string Note { get; private set; }
        public WallTraceMetadata Trace { get; private set; }
    }

    /// <summary>Whether the selected path applies to the wall, with the reasons.</summary>
    public sealed class WallApplicabilityResult
    {
        /// <summary>
        /// Reasons are copied into a read-only list, and null gives no reasons.
        /// </summary>
        public WallApplicabilityResult(RetainingWallType wallType, WallCalculationResultStatus status, string[] reasons)
        {
            WallType = wallType;
            Status = status;
            Reasons = new List<string>(reasons ?? new string[0]).AsReadOnly();
        }

        public RetainingWallType WallType { get; private set; }
        public WallCalculationResultStatus Status { get; private set; }
        public IEnumerable<string> Reasons { get; private set; }
    }

    /// <summary>One action combination of a run and the actions it holds.</summary>
    public sealed class WallCalculationCombination
    {
        public WallCalculationCombination(string id, string title, WallCalculationResultStatus status, string[] actionIds,
            WallStandardReference[] standards, string limitation)
        {
            Id = id ?? string.Empty;
            Title = title ?? string.Empty;
            Status = status;
            // Action ids and standards are copied into read-only lists, with null giving empty
            // ones.
            ActionIds = new List<string>(actionIds ?? new string[0]).AsReadOnly();
            Standards = new List<WallStandardReference>(standards ?? new WallStandardReference[0]).AsReadOnly();
            Limitation = limitation ?? string.Empty;
        }

        public string Id { get; private set; }
        public string Title { get; private set; }
        public WallCalculationResultStatus Status { get; private set; }
        public IEnumerable<string> ActionIds { get; private set; }
        public IList<WallStandardReference> Standards { get; private set; }
        public string Limitation { get; private set; }
    }

    /// <summary>The items of one calculation run and its calculation book.</summary>
    public sealed class RetainingWallCalculationResult
    {
        /// <summary>A prototype run: no code combination, the book says so.</summary>
        public RetainingWallCalculationResult(RetainingWallGeometrySnapshot geometry, RetainingWallCalculationInput input,
            IList<RetainingWallCalculationResultItem> items, string notice)
        {
            // On the prototype path the items are still copied, but no combinations or action
            // records are kept. The book is built from a snapshot made out of the geometry and
            // input themselves.
            Geometry = geometry ?? throw new ArgumentNullException("geometry");
            // The result keeps the Clone() of the input, not the caller's instance; a null input
            // throws before Clone is reached.
            Input = (input ?? throw new ArgumentNullException("input")).Clone();
            // A null items list throws here from the List constructor, after Geometry and Input
            // have been checked.
            Items = new List<RetainingWallCalculationResultItem>(items).AsReadOnly();
            Notice = notice ?? string.Empty;
            // Prototype runs have no action records, so Actions is an empty read-only list rather
            // than null.
            Actions = new List<GravityWallActionRecord>().AsReadOnly();
            // Items and Notice are assigned first, so the book builder receives the read-only copy
            // and the null-normalised notice. Applicability is fixed to PrototypeUnverified with
            // no reasons, and the four-argument Build overload is used, with no combinations and
            // no standard-path flag.
            Book = WallCalculationBookBuilder.Build(RetainingWallEngineeringInputSnapshotFactory.Create(geometry, input),
                new WallApplicabilityResult(geometry.WallType, WallCalculationResultStatus.PrototypeUnverified, new string[0]),
                Items, Notice);
        }

        /// <summary>An engineering run with its input snapshot, applicability, combinations and action records.</summary>
        public RetainingWallCalculationResult(RetainingWallGeometrySnapshot geometry, RetainingWallCalculationInput input,
            IList<RetainingWallCalculationResultItem> items, string notice, RetainingWallEngineeringInputSnapshot snapshot,
            WallApplicabilityResult applicability, WallCalculationCombination[] combinations, bool currentStandardPath,
            IList<GravityWallActionRecord> actions)
        {
            Geometry = geometry ?? throw new ArgumentNullException("geometry");
            Input = (input ?? throw new ArgumentNullException("input")).Clone();
            Items = new List<RetainingWallCalculationResultItem>(items).AsReadOnly();
            Notice = notice ?? string.Empty;
            // Null actions give an empty list, unlike items, which must be non-null.
            Actions = new List<GravityWallActionRecord>(actions ?? new GravityWallActionRecord[0]).AsReadOnly();
            // The snapshot, applicability, combinations and standard-path flag are not kept on the
            // result itself; they reach only the book, which is built from the read-only Items and
            // the normalised Notice.
            Book = WallCalculationBookBuilder.Build(snapshot, applicability, Items, Notice, combinations, currentStandardPath);
        }

        public RetainingWallGeometrySnapshot Geometry { get; private set; }
        public RetainingWallCalculationInput Input { get; private set; }
        public IList<RetainingWallCalculationResultItem> Items { get; private set; }
        public string Notice { get; private set; }
        public IList<GravityWallActionRecord> Actions { get; private set; }
        public WallCalculationBook Book { get; private set; }
    }
}
