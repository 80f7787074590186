/*
 * Records, read-only, everything a retaining-wall engineering run was given, so the run can be
 * reported later. RetainingWallEngineeringInputSnapshotFactory takes a geometry snapshot and the
 * calculation input, plus a gravity session for gravity runs, and turns each value into a
 * WallInputField. Each field carries its unit, whether it is provided or required-but-missing, and
 * the WallParameterSource it came from. Fields are collected into named WallInputGroups.
 * WallGeometryInput copies the geometry figures and turns every named dimension into a field of
 * its own. All lists are copied at construction and exposed as read-only wrappers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>One input value of a run: numeric or text, provided or missing, with its source.</summary>
    public sealed class WallInputField
    {
        public WallInputField(string id, double? numericValue, string textValue, string unit,
            WallEngineeringDraftAvailability availability, WallParameterSource source)
        {
            // Null id, text and unit become empty strings so readers never see null there, but a
            // null source throws, so every field names where it came from. The constructor does
            // not check that availability agrees with whether a value is set; the factory helpers
            // keep those consistent.
            Id = id ?? string.Empty;
            NumericValue = numericValue;
            TextValue = textValue ?? string.Empty;
            Unit = unit ?? string.Empty;
            Availability = availability;
            Source = source ?? throw new ArgumentNullException("source");
        }

        public string Id { get; private set; }
        public double? NumericValue { get; private set; }
        public string TextValue { get; private set; }
        public string Unit { get; private set; }
        public WallEngineeringDraftAvailability Availability { get; private set; }
        public WallParameterSource Source { get; private set; }
    }

    /// <summary>
    /// A named list of fields. The sequence is copied into a new list, so later changes to the
    /// caller's collection do not show here; a null sequence throws from the List constructor.
    /// </summary>
    public sealed class WallInputGroup
    {
        public WallInputGroup(string name, IEnumerable<WallInputField> fields)
        {
            Name = name ?? string.Empty;
            Fields = new List<WallInputField>(fields).AsReadOnly();
        }

        public string Name { get; private set; }
        public IEnumerable<WallInputField> Fields { get; private set; }
    }

    /// <summary>The geometry part of an input snapshot, read from the RDWALL pipeline.</summary>
    public sealed class WallGeometryInput
    {
        /// <summary>
        /// Copies from a geometry snapshot, which must not be null because it is dereferenced at
        /// once. It is internal, so only the snapshot inside this assembly creates it.
        /// </summary>
        internal WallGeometryInput(RetainingWallGeometrySnapshot geometry)
        {
            Height = geometry.Height;
            BaseWidth = geometry.BaseWidth;
            Area = geometry.Area;
            CentroidFromToe = geometry.CentroidFromToe;
            Outline = new List<Point2D>(geometry.Outline).AsReadOnly();
            // The outline is closed, with its first point repeated at the end, so Count - 1 is the
            // number of distinct vertices: 5 stored points give "4 vertices".
            // RetainingWallGeometrySnapshot accepts only closed outlines of at least 4 points, so
            // this is at least 3.
            CompletionState = "closed RDWALL outline, " + (Outline.Count - 1).ToString(CultureInfo.InvariantCulture) + " vertices";
            CoordinateConvention = "Coordinates: toe bottom at (0, 0), +X from the toe into the fill, +Y upward; metres, per metre of wall.";
            // One source object is shared by every dimension field, since all dimensions come from
            // the same RDWALL settings.
            WallParameterSource source = new WallParameterSource(WallParameterSourceKind.ProjectInput, "RDWALL", "Standard rows and target height of the RDWALL settings.");
            List<WallInputField> dimensions = new List<WallInputField>();
            // Fields follow the enumeration order of the snapshot's dimension dictionary. A key
            // ending in "Slope", in any letter case, gets the unitless "-"; every other key gets
            // metres.
            foreach (KeyValuePair<string, double> pair in geometry.Dimensions)
                dimensions.Add(new WallInputField(pair.Key, pair.Value, null,
                    pair.Key.EndsWith("Slope", StringComparison.OrdinalIgnoreCase) ? "-" : "m", WallEngineeringDraftAvailability.Provided, source));
            Dimensions = dimensions.AsReadOnly();
        }

        public double Height { get; private set; }
        public double BaseWidth { get; private set; }
        public double Area { get; private set; }
        public double CentroidFromToe { get; private set; }
        public string CompletionState { get; private set; }
        public string CoordinateConvention { get; private set; }
        public IList<Point2D> Outline { get; private set; }
        public IEnumerable<WallInputField> Dimensions { get; private set; }
    }

    /// <summary>Everything a run was given: wall type, geometry and the grouped engineering inputs.</summary>
    public sealed class RetainingWallEngineeringInputSnapshot
    {
        /// <summary>
        /// Wall type and geometry are taken from the same snapshot, so they always describe one
        /// section; the groups are copied in the order given.
        /// </summary>
        internal RetainingWallEngineeringInputSnapshot(RetainingWallGeometrySnapshot geometry, IList<WallInputGroup> groups)
        {
            WallType = geometry.WallType;
            Geometry = new WallGeometryInput(geometry);
            Groups = new List<WallInputGroup>(groups).AsReadOnly();
        }

        public RetainingWallType WallType { get; private set; }
        public WallGeometryInput Geometry { get; private set; }
        public IList<WallInputGroup> Groups { get; private set; }
    }

    public static class RetainingWallEngineeringInputSnapshotFactory
    {
        /// <summary>The inputs of a prototype run.</summary>
        public static RetainingWallEngineeringInputSnapshot Create(RetainingWallGeometrySnapshot geometry, RetainingWallCalculationInput input)
        {
            if (geometry == null) throw new ArgumentNullException("geometry");
            if (input == null) throw new ArgumentNullException("input");
            // A prototype run has exactly one group, the soil, wall and foundation inputs,
            // attributed to the workbench draft.
            return new RetainingWallEngineeringInputSnapshot(geometry, new[]
            {
                InputGroup(input, new WallParameterSource(WallParameterSourceKind.ProjectInput, "RDWALLCALC", "Engineering draft of the workbench."))
            });
        }

        /// <summary>The inputs of a gravity-wall engineering run, with its session inputs.</summary>
        public static RetainingWallEngineeringInputSnapshot CreateWithGravitySession(RetainingWallGeometrySnapshot geometry,
            RetainingWallCalculationInput input, GravityWallCalculationSessionInput session)
        {
            if (geometry == null) throw new ArgumentNullException("geometry");
            if (input == null) throw new ArgumentNullException("input");
            if (session == null) throw new ArgumentNullException("session");
            // Two sources are built. Session values are attributed to the session's SourceId,
            // while the foundation kind and approved bearing pressure are attributed to the
            // approved bearing-capacity source.
            WallParameterSource source = new WallParameterSource(WallParameterSourceKind.ProjectInput, session.SourceId, "Explicit session-only engineering input.");
            WallParameterSource bearingSource = new WallParameterSource(WallParameterSourceKind.ProjectInput, session.ApprovedBearingCapacitySource, "Project-approved allowable bearing pressure.");
            // When no approved bearing capacity exists, FoundationKind and ApprovedBearingCapacity
            // are still listed, as RequiredMissing, so the session group always has the same nine
            // fields. The nullable .Value members are read only in the branch where
            // HasApprovedBearingCapacity is true.
            bool bearing = session.HasApprovedBearingCapacity;
            return new RetainingWallEngineeringInputSnapshot(geometry, new[]
            {
                InputGroup(input, source),
                new WallInputGroup("Gravity session", new[]
                {
                    Number("CohesionKiloPascals", session.CohesionKiloPascals, "kPa", source),
                    Text("Combination", session.Combination.ToString(), source),
                    Text("CombinationId", session.CombinationId, source),
                    Text("ValueBasis", session.ValueBasis.ToString(), source),
                    Text("SourceId", session.SourceId, source),
                    Text("ClosedScopeConfirmed", Flag(session.ClosedScopeConfirmed), source),
                    Text("NoSeismicConfirmed", Flag(session.NoSeismicConfirmed), source),
                    bearing ? Text("FoundationKind", session.FoundationKind.Value.ToString(), bearingSource) : Missing("FoundationKind", "-", bearingSource),
                    bearing ? Number("ApprovedBearingCapacity", session.ApprovedBearingCapacity.Value.KiloPascals, "kPa", bearingSource) : Missing("ApprovedBearingCapacity", "kPa", bearingSource)
                })
            });
        }

        /// <summary>
        /// Builds the ten soil, wall and foundation fields in a fixed order. WaterLevel is always
        /// present: with water disabled it carries no number and is marked RequiredMissing instead
        /// of recording the input's level.
        /// </summary>
        private static WallInputGroup InputGroup(RetainingWallCalculationInput input, WallParameterSource source)
        {
            return new WallInputGroup("Soil, wall and foundation", new[]
            {
                Number("WallUnitWeight", input.WallUnitWeight, RetainingWallEngineeringDraftSettings.UnitWeightUnit, source),
                Number("FillUnitWeight", input.FillUnitWeight, RetainingWallEngineeringDraftSettings.UnitWeightUnit, source),
                Number("FillFrictionAngleDegrees", input.FillFrictionAngleDegrees, RetainingWallEngineeringDraftSettings.AngleUnit, source),
                Number("WallBackFrictionAngleDegrees", input.WallBackFrictionAngleDegrees, RetainingWallEngineeringDraftSettings.AngleUnit, source),
                Number("BackfillSlopeAngleDegrees", input.BackfillSlopeAngleDegrees, RetainingWallEngineeringDraftSettings.AngleUnit, source),
                Number("BaseFrictionCoefficient", input.BaseFrictionCoefficient, RetainingWallEngineeringDraftSettings.RatioUnit, source),
                Number("FoundationBearingCapacity", input.FoundationBearingCapacity, RetainingWallEngineeringDraftSettings.StressUnit, source),
                Number("UniformSurcharge", input.UniformSurcharge, RetainingWallEngineeringDraftSettings.StressUnit, source),
                Text("WaterEnabled", Flag(input.WaterEnabled), source),
                input.WaterEnabled
                    ? Number("WaterLevel", input.WaterLevel, RetainingWallEngineeringDraftSettings.LengthUnit, source)
                    : new WallInputField("WaterLevel", null, null, RetainingWallEngineeringDraftSettings.LengthUnit, WallEngineeringDraftAvailability.RequiredMissing, source)
            });
        }

        /// <summary>
        /// Always Provided and numeric only; TextValue ends up empty through the constructor.
        /// </summary>
        private static WallInputField Number(string id, double value, string unit, WallParameterSource source)
        {
            return new WallInputField(id, value, null, unit, WallEngineeringDraftAvailability.Provided, source);
        }

        /// <summary>
        /// Text fields always get the unitless "-" and count as Provided; a null value is stored as
        /// an empty string.
        /// </summary>
        private static WallInputField Text(string id, string value, WallParameterSource source)
        {
            return new WallInputField(id, null, value, "-", WallEngineeringDraftAvailability.Provided, source);
        }

        /// <summary>
        /// A field that is required but has neither number nor text, keeping its unit so the report
        /// can still show it.
        /// </summary>
        private static WallInputField Missing(string id, string unit, WallParameterSource source)
        {
            return new WallInputField(id, null, null, unit, WallEngineeringDraftAvailability.RequiredMissing, source);
        }

        /// <summary>
        /// Writes lowercase "true"/"false", where bool.ToString would give "True"/"False".
        /// </summary>
        private static string Flag(bool value)
        {
            return value ? "true" : "false";
        }
    }
}
