// Stand-in for AutoCAD's block references (Autodesk.AutoCAD.DatabaseServices): an INSERT of a block definition
// (a BLOCK record of the drawing file) at a position, rotation and uniform scale. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [DrawingKind("INSERT")]
    public sealed partial class BlockReference : Entity
    {
        /// <summary>
        /// A block reference here draws the entities of its definition through a transform built
        /// from the definition's base point, a uniform scale, the rotation and the position. After
        /// reading, the definition is resolved by block name. Attribute references hang off the
        /// reference in a collection that is created on first use.
        /// </summary>
        private BlockTableRecord _definition;
        private string _blockName;

        public BlockReference() { }

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            _definition = (BlockTableRecord)blockTableRecord.Target;
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord => Definition == null ? ObjectId.Null : Definition.ObjectId;
        public string Name => Definition?.Name ?? _blockName ?? "";

        /// <summary>Definition coordinates to world: about the definition's base point, scaled, rotated, moved to the position.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = Definition?.Origin ?? Point3d.Origin;
                // Only the X scale factor is used and Normal is ignored. AutoCAD's block transform
                // applies all three scale factors and the normal.
                return Matrix3d.Displacement(Position - Point3d.Origin)
                    * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin)
                    * Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        internal BlockTableRecord Definition
        {
            get
            {
                if (_definition == null && _blockName != null && Database != null)
                    _definition = (BlockTableRecord)Database.BlockTable.Find(_blockName);
                return _definition;
            }
        }

        private IEnumerable<Entity> WorldEntities()
        {
            if (Definition == null) yield break;
            Matrix3d transform = BlockTransform;
            foreach (Entity entity in Definition.Entities.Where(e => !e.IsErased))
                yield return entity.GetTransformedCopy(transform);
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                Extents3d extents = new Extents3d();
                foreach (Entity entity in WorldEntities())
                {
                    Extents3d e = entity.GeometricExtents;
                    extents.AddPoint(e.MinPoint);
                    extents.AddPoint(e.MaxPoint);
                }
                return extents;
            }
        }

        public override object Clone()
        {
            BlockReference copy = (BlockReference)base.Clone();
            copy._definition = Definition;
            return copy;
        }

        internal override IList<Point3d> OutlinePoints() => WorldEntities().SelectMany(e => e.OutlinePoints()).ToList();

        internal override double DistanceToPoint(Point3d p)
        {
            double best = double.MaxValue;
            foreach (Entity entity in WorldEntities()) best = Math.Min(best, entity.DistanceToPoint(p));
            return best;
        }

        internal override void Transform(Matrix3d m)
        {
            Point3d origin = Position.TransformBy(m);
            Vector3d x = new Point3d(Position.X + Math.Cos(Rotation), Position.Y + Math.Sin(Rotation), Position.Z).TransformBy(m) - origin;
            Position = origin;
            Rotation = Math.Atan2(x.Y, x.X);
            ScaleFactors = new Scale3d(ScaleFactors.X * x.Length, ScaleFactors.Y * x.Length, ScaleFactors.Z * x.Length);
        }

        internal override void WriteFields(DrawingRecord r)
        {
            r.Set("block", Name);
            r.SetPoint("position", Position);
            // Only the X scale is written, so separate Y and Z scales do not survive a save and
            // read.
            if (ScaleFactors.X != 1) r.SetDouble("scale", ScaleFactors.X);
            if (Rotation != 0) r.SetDouble("rotation", Rotation);
        }

        internal override void ReadFields(DrawingRecord r)
        {
            _blockName = r.Get("block");
            Position = r.GetPoint("position");
            if (r.Has("scale")) ScaleFactors = new Scale3d(r.GetDouble("scale"));
            Rotation = r.GetDouble("rotation");
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>The attribute references of a block reference (ATTRIB records follow their INSERT in the drawing file).</summary>
    public sealed partial class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        internal readonly List<AttributeReference> Items = new List<AttributeReference>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => Items.Count(a => !a.IsErased);
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            if (_owner.Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "The block reference is not in a database.");
            Attach(attribute);
            _owner.Database.Register(attribute);
            return attribute.ObjectId;
        }
        internal void Attach(AttributeReference attribute)
        {
            Items.Add(attribute);
            attribute.Owner = _owner;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Items.Where(a => !a.IsErased).Select(a => a.ObjectId).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class BlockReference
    {
        private AttributeCollection _attributes;
        public AttributeCollection AttributeCollection => _attributes ?? (_attributes = new AttributeCollection(this));
    }

    [DrawingKind("ATTRIB")]
    public sealed partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        internal override void WriteFields(DrawingRecord r) { base.WriteFields(r); r.Set("tag", Tag); }
        internal override void ReadFields(DrawingRecord r) { base.ReadFields(r); Tag = r.Get("tag") ?? ""; }
    }

    [DrawingKind("ATTDEF")]
    public sealed partial class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        internal override void WriteFields(DrawingRecord r) { base.WriteFields(r); r.Set("tag", Tag); r.Set("prompt", Prompt); }
        internal override void ReadFields(DrawingRecord r) { base.ReadFields(r); Tag = r.Get("tag") ?? ""; Prompt = r.Get("prompt") ?? ""; }
    }
}
