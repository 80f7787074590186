namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>Whether action values are standard (characteristic) values or already factored design values.</summary>
    public enum D30ValueBasis
    {
        Unknown,
        Standard,
        Design
    }

    /// <summary>JTG D30-2015 H.0.1 action category.</summary>
    public enum D30ActionKind
    {
        Unknown,
        Permanent,
        Variable
    }

    /// <summary>
    /// The action rows of the D30 partial-factor table: vertical permanent load (γG), active earth pressure (γQ1),
    /// passive earth pressure (γQ2), buoyancy (γQ3), static water pressure (γQ4) and hydrodynamic pressure (γQ5).
    /// </summary>
    public enum D30EffectKind
    {
        Unknown,
        ActiveEarthPressure,
        PassiveEarthPressure,
        Buoyancy,
        StaticWaterPressure,
        HydrodynamicPressure,
        Other,
        VerticalPermanent
    }

    /// <summary>Scalars are Determined or CannotDetermine; checks are Pass, Fail or CannotDetermine.</summary>
    public enum D30ResultStatus
    {
        Determined,
        CannotDetermine,
        Pass,
        Fail
    }

    /// <summary>Whether an effect increases the action effect being checked (the unfavourable column of the factor table).</summary>
    public enum D30EffectDirection
    {
        Unknown,
        Unfavorable
    }

    /// <summary>JTG D30-2015 H.0.1 action combinations I, II, III and the construction stage.</summary>
    public enum D30CombinationKind
    {
        I,
        II,
        III,
        Construction
    }

    /// <summary>Foundation kind for the base eccentricity limit; Unknown (0) when none was given.</summary>
    public enum D30FoundationKind
    {
        Unknown,
        SoilOrMasonry,
        Rock
    }
}
