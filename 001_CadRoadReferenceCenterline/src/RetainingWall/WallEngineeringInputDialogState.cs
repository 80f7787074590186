/*
 * Holds the editable engineering input rows as serializable draft fields that keep a missing value
 * apart from a provided one. The numeric, text and boolean rows share availability and source id
 * from the abstract base, and each enforces one rule in Validate. A RequiredMissing row carries
 * neither a value nor a source, while a Provided row carries a usable value and a non-blank source
 * id. The Provided factories validate before returning, while the RequiredMissing factories and
 * Clone build rows without calling Validate, and the numeric row's static availability and source
 * checks are reused by the other two.
 */
using System;
using System.Runtime.Serialization;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>Editable numeric row.  Missing/null stays separate from provided values.</summary>
    [DataContract]
    public sealed class WallEngineeringNumericDraftField : WallEngineeringDraftField
    {
        /// <summary>
        /// Nullable so that a missing number is null rather than a zero that could be mistaken for
        /// input.
        /// </summary>
        [DataMember(Order = 3, IsRequired = false)] public double? Value { get; set; }
        [DataMember(Order = 4, IsRequired = false)] public string Unit { get; set; }

        /// <summary>
        /// Copies without validating; a null unit or source id is normalized to an empty string in
        /// the copy.
        /// </summary>
        public WallEngineeringNumericDraftField Clone()
        {
            return new WallEngineeringNumericDraftField
            {
                Availability = Availability,
                Value = Value,
                Unit = Unit ?? string.Empty,
                SourceId = SourceId ?? string.Empty
            };
        }

        public static WallEngineeringNumericDraftField RequiredMissing(string unit)
        {
            return new WallEngineeringNumericDraftField
            {
                Availability = WallEngineeringDraftAvailability.RequiredMissing,
                Value = null,
                Unit = unit ?? string.Empty,
                SourceId = string.Empty
            };
        }

        /// <summary>
        /// Validation errors name the parameter "value" even when the source id is the problem. For
        /// example, Provided(3.0, "m", "  ") throws for the blank source, and Provided(double.NaN,
        /// "m", "s1") throws for the non-finite value.
        /// </summary>
        public static WallEngineeringNumericDraftField Provided(double value, string unit, string sourceId)
        {
            var result = new WallEngineeringNumericDraftField
            {
                Availability = WallEngineeringDraftAvailability.Provided,
                Value = value,
                Unit = unit ?? string.Empty,
                SourceId = sourceId
            };
            result.Validate("value");
            return result;
        }

        internal override void Validate(string name)
        {
            // Runs first so that an undefined availability, such as an out-of-range integer read
            // from serialized data, is rejected before the other checks.
            ValidateAvailability(Availability, name);
            // Validate mutates the row: a null source id or unit is replaced by an empty string
            // before the checks and stays normalized after a successful call.
            SourceId = SourceId ?? string.Empty;
            Unit = Unit ?? string.Empty;
            if (Availability == WallEngineeringDraftAvailability.RequiredMissing)
            {
                if (Value.HasValue || SourceId.Length != 0)
                {
                    throw new ArgumentException(
                        "A missing numeric field cannot carry a substitute value or source.",
                        name);
                }
                return;
            }
            // Null, NaN and both infinities are rejected; zero and negative values pass.
            if (!Value.HasValue || double.IsNaN(Value.Value) || double.IsInfinity(Value.Value))
            {
                throw new ArgumentException("A provided numeric field requires a finite value.", name);
            }
            RequireSource(SourceId, name);
        }

        internal static void ValidateAvailability(
            WallEngineeringDraftAvailability availability,
            string name)
        {
            if (availability != WallEngineeringDraftAvailability.RequiredMissing &&
                availability != WallEngineeringDraftAvailability.Provided)
            {
                throw new ArgumentException("Unknown engineering-field availability.", name);
            }
        }

        internal static void RequireSource(string sourceId, string name)
        {
            // Whitespace-only ids count as missing.
            if (string.IsNullOrEmpty(sourceId) || sourceId.Trim().Length == 0)
            {
                throw new ArgumentException("A provided engineering field requires a source id.", name);
            }
        }
    }

    /// <summary>Editable text row.</summary>
    [DataContract]
    public sealed class WallEngineeringTextDraftField : WallEngineeringDraftField
    {
        [DataMember(Order = 3, IsRequired = false)] public string Value { get; set; }

        /// <summary>
        /// Null text becomes an empty string in the copy; the row is not validated.
        /// </summary>
        public WallEngineeringTextDraftField Clone()
        {
            return new WallEngineeringTextDraftField
            {
                Availability = Availability,
                Value = Value ?? string.Empty,
                SourceId = SourceId ?? string.Empty
            };
        }

        public static WallEngineeringTextDraftField RequiredMissing()
        {
            return new WallEngineeringTextDraftField
            {
                Availability = WallEngineeringDraftAvailability.RequiredMissing,
                Value = string.Empty,
                SourceId = string.Empty
            };
        }

        public static WallEngineeringTextDraftField Provided(string value, string sourceId)
        {
            var result = new WallEngineeringTextDraftField
            {
                Availability = WallEngineeringDraftAvailability.Provided,
                Value = value,
                SourceId = sourceId
            };
            // Same flow as the numeric factory: a null value is normalized to an empty string and
            // then rejected as a missing text value.
            result.Validate("value");
            return result;
        }

        internal override void Validate(string name)
        {
            WallEngineeringNumericDraftField.ValidateAvailability(Availability, name);
            SourceId = SourceId ?? string.Empty;
            // Normalizing first lets the missing-row check compare lengths without a null test.
            Value = Value ?? string.Empty;
            if (Availability == WallEngineeringDraftAvailability.RequiredMissing)
            {
                if (Value.Length != 0 || SourceId.Length != 0)
                {
                    throw new ArgumentException("A missing text field cannot carry a substitute value or source.", name);
                }
                return;
            }
            // Provided text must contain a non-whitespace character; the value itself is kept
            // untrimmed.
            if (Value.Trim().Length == 0)
            {
                throw new ArgumentException("A provided text field requires a value.", name);
            }
            WallEngineeringNumericDraftField.RequireSource(SourceId, name);
        }
    }

    /// <summary>Editable explicit boolean row.</summary>
    [DataContract]
    public sealed class WallEngineeringBooleanDraftField : WallEngineeringDraftField
    {
        /// <summary>
        /// Nullable so that "not given" stays distinct from an explicit false.
        /// </summary>
        [DataMember(Order = 3, IsRequired = false)] public bool? Value { get; set; }

        public WallEngineeringBooleanDraftField Clone()
        {
            return new WallEngineeringBooleanDraftField
            {
                Availability = Availability,
                Value = Value,
                SourceId = SourceId ?? string.Empty
            };
        }

        public static WallEngineeringBooleanDraftField RequiredMissing()
        {
            return new WallEngineeringBooleanDraftField
            {
                Availability = WallEngineeringDraftAvailability.RequiredMissing,
                Value = null,
                SourceId = string.Empty
            };
        }

        public static WallEngineeringBooleanDraftField Provided(bool value, string sourceId)
        {
            var result = new WallEngineeringBooleanDraftField
            {
                Availability = WallEngineeringDraftAvailability.Provided,
                Value = value,
                SourceId = sourceId
            };
            result.Validate("value");
            return result;
        }

        internal override void Validate(string name)
        {
            WallEngineeringNumericDraftField.ValidateAvailability(Availability, name);
            SourceId = SourceId ?? string.Empty;
            // Boolean rows have no unit, so only the source id needs normalizing.
            if (Availability == WallEngineeringDraftAvailability.RequiredMissing)
            {
                if (Value.HasValue || SourceId.Length != 0)
                {
                    throw new ArgumentException("A missing boolean field cannot carry a substitute value or source.", name);
                }
                return;
            }
            if (!Value.HasValue)
            {
                throw new ArgumentException("A provided boolean field requires an explicit value.", name);
            }
            WallEngineeringNumericDraftField.RequireSource(SourceId, name);
        }
    }

    /// <summary>
    /// Polymorphic base of the editable numeric, text and boolean fields.
    /// </summary>
    [DataContract]
    [KnownType(typeof(WallEngineeringNumericDraftField))]
    [KnownType(typeof(WallEngineeringTextDraftField))]
    [KnownType(typeof(WallEngineeringBooleanDraftField))]
    public abstract class WallEngineeringDraftField
    {
        /// <summary>
        /// Base members serialize before the derived members that use Order 3 and 4. The KnownType
        /// attributes let a DataContractSerializer round-trip the three derived rows through this
        /// base type.
        /// </summary>
        [DataMember(Order = 1)] public WallEngineeringDraftAvailability Availability { get; set; }
        [DataMember(Order = 2, IsRequired = false)] public string SourceId { get; set; }
        /// <summary>
        /// Internal, so only types in this assembly can implement it; the implementations throw
        /// ArgumentException naming the given field.
        /// </summary>
        internal abstract void Validate(string name);
    }
}
