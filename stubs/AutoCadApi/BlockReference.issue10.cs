// Stand-in for AutoCAD's block references and their attributes (Autodesk.AutoCAD.DatabaseServices): an insertion
// of a named block at a point with tagged attribute texts, kept in the drawing file. Written by issue 10 only for
// RDWALLELEVATION's terrain points (blocks with a "height" attribute); block references are issue 11's. Not AutoCAD.
//   INSERT  handle=30  layer=0  name=GCD  position=10,5,0  attributes=1  att0.tag=height  att0.text=123.45
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [DrawingKind("INSERT")]
    public sealed partial class BlockReference : Entity
    {
        private readonly List<AttributeReference> _attributes = new List<AttributeReference>();
        public Point3d Position { get; set; }
        public string Name { get; set; } = "";
        public AttributeCollection AttributeCollection => new AttributeCollection(this, _attributes);
        internal override IList<Point3d> OutlinePoints() => new[] { Position };
        internal override void Transform(Matrix3d m)
        {
            Position = Position.TransformBy(m);
            foreach (AttributeReference attribute in _attributes) attribute.Transform(m);
        }
        internal override void WriteFields(DrawingRecord r)
        {
            r.Set("name", Name);
            r.SetPoint("position", Position);
            r.Set("attributes", _attributes.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < _attributes.Count; i++)
            {
                r.Set("att" + i + ".tag", _attributes[i].Tag);
                r.Set("att" + i + ".text", _attributes[i].TextString);
            }
        }
        internal override void ReadFields(DrawingRecord r)
        {
            Name = r.Get("name") ?? "";
            Position = r.GetPoint("position");
            int count = r.Has("attributes") ? int.Parse(r.Get("attributes"), CultureInfo.InvariantCulture) : 0;
            for (int i = 0; i < count; i++)
                _attributes.Add(new AttributeReference { Tag = r.Get("att" + i + ".tag") ?? "", TextString = r.Get("att" + i + ".text") ?? "", Position = Position, AlignmentPoint = Position });
        }
    }

    /// <summary>A tagged text of a block reference.</summary>
    public sealed partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
    }

    /// <summary>The attributes of a block reference, as object ids opened through a transaction.</summary>
    public sealed partial class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        private readonly IList<AttributeReference> _attributes;
        internal AttributeCollection(BlockReference owner, IList<AttributeReference> attributes) { _owner = owner; _attributes = attributes; }
        public int Count => _attributes.Count;
        public IEnumerator GetEnumerator()
        {
            foreach (AttributeReference attribute in _attributes)
            {
                attribute.OwnerDatabase = _owner.Database;
                attribute.Owner = _owner;
            }
            return _attributes.Select(a => new ObjectId(a)).ToList().GetEnumerator();
        }
    }
}
