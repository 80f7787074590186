// Stand-in for AutoCAD's drawing units and identity (Autodesk.AutoCAD.DatabaseServices): INSUNITS and the unit
// conversion factor, the drawing's fingerprint, the current dimension style id, and copies of text styles. INSUNITS
// and the fingerprint are kept in the drawing file's DRAWING record. Not AutoCAD.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }

    public static partial class UnitsConverter
    {
        /// <summary>The factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to) => Metres(from) / Metres(to);

        private static double Metres(UnitsValue unit)
        {
            switch (unit)
            {
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Meters: return 1.0;
                case UnitsValue.Kilometers: return 1000.0;
                default: return 1.0;
            }
        }
    }

    public sealed partial class Database
    {
        /// <summary>INSUNITS: the unit of the drawing's lengths.</summary>
        public UnitsValue Insunits { get; set; } = UnitsValue.Undefined;
        /// <summary>The drawing's identity, made when the drawing is first created and kept in its file.</summary>
        public string FingerprintGuid { get; set; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        /// <summary>The current dimension style (the stand-in has no dimension style table: null).</summary>
        public ObjectId Dimstyle { get; set; }
    }

    public sealed partial class TextStyleTableRecord
    {
        /// <summary>A copy outside any database.</summary>
        public object Clone()
        {
            var copy = new TextStyleTableRecord();
            copy.CopyFrom(this);
            return copy;
        }

        public void CopyFrom(TextStyleTableRecord other)
        {
            Name = other.Name;
            FileName = other.FileName;
            BigFontFileName = other.BigFontFileName;
            TextSize = other.TextSize;
            XScale = other.XScale;
        }
    }
}
