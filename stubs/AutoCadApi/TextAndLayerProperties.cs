// Stand-in for AutoCAD's text, linetype and layer properties the layer and text tools read and copy
// (Autodesk.AutoCAD.DatabaseServices, .Colors). Kept in memory. Not AutoCAD.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1 }

    public sealed partial class LayerTableRecord
    {
        /// <summary>An xref-dependent layer is named "xref|layer".</summary>
        public bool IsDependent => Name != null && Name.IndexOf('|') >= 0;
    }

    public sealed partial class LinetypeTable : SymbolTable { }
    public sealed partial class LinetypeTableRecord : SymbolTableRecord { }

    public abstract partial class Entity
    {
        /// <summary>The linetype record of the entity's linetype name (the record is made on first use).</summary>
        public ObjectId LinetypeId
        {
            get => Database == null ? ObjectId.Null : Database.LinetypeIdOf(Linetype);
            set => Linetype = ((LinetypeTableRecord)value.Target).Name;
        }
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
    }

    public partial class DBText
    {
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    }

    public sealed partial class MText
    {
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    }

    public sealed partial class Database
    {
        private LinetypeTable _linetypes;

        /// <summary>TEXTSIZE of the drawing.</summary>
        public double Textsize { get; set; } = 2.5;

        internal ObjectId LinetypeIdOf(string name)
        {
            if (_linetypes == null) _linetypes = Register(new LinetypeTable());
            SymbolTableRecord record = _linetypes.Find(name);
            if (record == null)
            {
                record = new LinetypeTableRecord { Name = name };
                _linetypes.Records.Add(record);
                record.Owner = _linetypes;
                Register(record);
            }
            return record.ObjectId;
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public sealed partial class Color : IEquatable<Color>
    {
        public bool Equals(Color other) => other != null && other.ColorMethod == ColorMethod && other.ColorIndex == ColorIndex;
        public override bool Equals(object obj) => Equals(obj as Color);
        public override int GetHashCode() => ((int)ColorMethod * 397) ^ ColorIndex;
    }
}
