namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;

    /// <summary>
    /// The orientation an Office page setup unit keeps when it is re-applied before output.
    /// </summary>
    internal enum OfficeEffectiveOrientation
    {
        Portrait,
        Landscape
    }

    /// <summary>
    /// One Word section or Excel worksheet page setup, read and written through Office COM.
    /// </summary>
    internal interface IOfficePageSetupUnit : IDisposable
    {
        OfficePageSetupSnapshot Capture();

        void Apply(OfficePageSetupSnapshot source, OfficeEffectiveOrientation orientation);
    }
}
