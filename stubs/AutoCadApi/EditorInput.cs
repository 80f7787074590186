// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput: prompts are answered by the lines of the host's script
// (AcCoreConsoleStandIn.HostSession), as a user types at the command line. Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcCoreConsoleStandIn;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK = 5100, Cancel = -5002, None = 5000, Error = -5001, Keyword = -5005, Modeless = 5027, Other = 5028 }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed partial class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string text, Point3d value) : base(status, text) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed partial class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string text, ObjectId id, Point3d picked) : base(status, text) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public sealed partial class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string text, double value) : base(status, text) { Value = value; }
        public double Value { get; }
    }

    public sealed partial class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string text, int value) : base(status, text) { Value = value; }
        public int Value { get; }
    }

    public sealed partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed partial class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public sealed partial class SelectionSet : IEnumerable, IDisposable
    {
        private readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToList(); }
        public int Count => _ids.Count;
        public SelectedObject this[int index] => new SelectedObject(_ids[index]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public IEnumerator GetEnumerator() => _ids.Select(id => new SelectedObject(id)).GetEnumerator();
        public void Dispose() { }
    }

    public enum DxfCode { Start = 0, Text = 1, LayerName = 8 }

    public sealed partial class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values; }
        internal TypedValue[] Values { get; }
        /// <summary>
        /// Only group codes 0 (entity type) and 8 (layer) are checked, by exact comma-separated
        /// names or "*", and any other code lets the entity through. AutoCAD filters on many more
        /// group codes, takes wildcard patterns such as "A*" and honours operator codes like
        /// "&lt;or".
        /// </summary>
        internal bool Accepts(Entity entity)
        {
            foreach (TypedValue v in Values)
            {
                string[] names = Convert.ToString(v.Value, CultureInfo.InvariantCulture).Split(',').Select(s => s.Trim()).ToArray();
                if (v.TypeCode == 0 && !names.Any(n => n == "*" || string.Equals(n, DrawingFile.DxfNameOf(entity), StringComparison.OrdinalIgnoreCase))) return false;
                if (v.TypeCode == 8 && !names.Any(n => string.Equals(n, entity.Layer, StringComparison.OrdinalIgnoreCase))) return false;
            }
            return true;
        }
    }

    public sealed partial class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }

    public sealed partial class KeywordCollection : IEnumerable
    {
        private readonly List<Keyword> _items = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword(globalName, localName, displayName));
        /// <summary>
        /// The visible and enabled arguments are ignored, so the keyword keeps Visible and Enabled
        /// true. AutoCAD sets both from these arguments.
        /// </summary>
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) => Add(globalName, localName, displayName);
        public string Default { get; set; }
        public int Count => _items.Count;
        public Keyword this[int index] => _items[index];
        public void Clear() => _items.Clear();
        /// <summary>
        /// The showNoDefault argument is ignored and every keyword is listed, hidden ones included.
        /// AutoCAD leaves keywords whose Visible is false out of the display string.
        /// </summary>
        public string GetDisplayString(bool showNoDefault) => _items.Count == 0 ? "" : "[" + string.Join("/", _items.Select(k => k.DisplayName)) + "]";
        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        /// <summary>The keyword an answer names: its global or local name, or a unique start of one.</summary>
        internal Keyword Match(string answer)
        {
            if (string.IsNullOrEmpty(answer)) return null;
            string a = answer.TrimStart('_');
            Keyword exact = _items.FirstOrDefault(k => string.Equals(k.GlobalName, a, StringComparison.OrdinalIgnoreCase) || string.Equals(k.LocalName, a, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            List<Keyword> starts = _items.Where(k => k.GlobalName.StartsWith(a, StringComparison.OrdinalIgnoreCase) || k.LocalName.StartsWith(a, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0] : null;
        }
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool AllowNone { get; set; }
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            int open = messageAndKeywords.IndexOf('[');
            Message = messageAndKeywords;
            AppendKeywordsToMessage = false;
            string[] display = open < 0 ? new string[0] : messageAndKeywords.Substring(open + 1).Split(']')[0].Split('/');
            string[] globals = globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < globals.Length; i++) Keywords.Add(globals[i], globals[i], i < display.Length ? display[i] : globals[i]);
        }
        internal string FullMessage => AppendKeywordsToMessage && Keywords.Count > 0
            ? Message.TrimEnd(':', ' ', '：') + " " + Keywords.GetDisplayString(true) + ": " : Message;
    }

    public partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public bool LimitsChecked { get; set; }
    }

    public sealed partial class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
    }

    public sealed partial class PromptEntityOptions : PromptOptions
    {
        private readonly List<KeyValuePair<Type, bool>> _allowed = new List<KeyValuePair<Type, bool>>();
        private string _reject = "\nInvalid selection.";
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowObjectOnLockedLayer { get; set; }
        public void SetRejectMessage(string message) => _reject = message;
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));
        public void RemoveAllowedClass(Type type) => _allowed.RemoveAll(a => a.Key == type);
        internal string RejectMessage => _reject;
        internal bool Allows(Entity entity) => _allowed.Count == 0 ||
            _allowed.Any(a => a.Value ? entity.GetType() == a.Key : a.Key.IsInstanceOfType(entity));
    }

    public sealed partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool AllowSubSelections { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public partial class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public PromptDoubleOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public sealed partial class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public sealed partial class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public sealed partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowArbitraryInput { get; set; }
    }

    public sealed partial class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        /// <summary>
        /// AllowSpaces starts true here. In AutoCAD it starts false, and a space ends the typed
        /// string.
        /// </summary>
        public bool AllowSpaces { get; set; } = true;
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public sealed partial class PointMonitorEventArgs : EventArgs { }
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    public sealed partial class Editor
    {
        private readonly Document _document;
        private ObjectId[] _implied = new ObjectId[0];
        internal Editor(Document document) { _document = document; }

        public Document Document => _document;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public bool IsQuiescent => !HostSession.CommandActive;
        public event PointMonitorEventHandler PointMonitor;

        public void WriteMessage(string message) => HostSession.Write(message);
        public void WriteMessage(string message, params object[] parameter) =>
            HostSession.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        /// <summary>
        /// This method, UpdateScreen and PostCommandPrompt do nothing here. In AutoCAD they
        /// regenerate the drawing, refresh the display and show the command prompt again.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public void PostCommandPrompt() { }

        public PromptSelectionResult SelectImplied()
        {
            ObjectId[] ids = _implied.Where(id => !id.IsNull && !id.IsErased).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects ?? new ObjectId[0];
        public void SetImpliedSelection(SelectionSet selectionSet) => SetImpliedSelection(selectionSet?.GetObjectIds());

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string answer = HostSession.Ask(options.FullMessage);
                if (answer == null) return new PromptPointResult(PromptStatus.Cancel, "", Point3d.Origin);
                if (answer.Length == 0) return new PromptPointResult(PromptStatus.None, "", Point3d.Origin);
                Keyword keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptPointResult(PromptStatus.Keyword, keyword.GlobalName, Point3d.Origin);
                if (ScriptPoint.TryParse(answer, options.UseBasePoint ? options.BasePoint : (Point3d?)null, out Point3d p))
                {
                    MonitorPick(p);
                    return new PromptPointResult(PromptStatus.OK, "", p);
                }
                if (options.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Other, answer, Point3d.Origin);
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptCornerOptions(message, basePoint));
        public PromptPointResult GetCorner(PromptCornerOptions options) => GetPoint(options);

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string answer = HostSession.Ask(options.FullMessage);
                if (answer == null) return new PromptEntityResult(PromptStatus.Cancel, "", ObjectId.Null, Point3d.Origin);
                if (answer.Length == 0) return new PromptEntityResult(PromptStatus.None, "", ObjectId.Null, Point3d.Origin);
                Keyword keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptEntityResult(PromptStatus.Keyword, keyword.GlobalName, ObjectId.Null, Point3d.Origin);
                if (!ScriptPoint.TryParse(answer, null, out Point3d p)) { WriteMessage("\nPoint or option keyword required."); continue; }
                Entity entity = Picking.At(_document.Database, p);
                if (entity == null) { WriteMessage("\nNothing selected."); continue; }
                if (!options.Allows(entity)) { WriteMessage(options.RejectMessage); continue; }
                if (!options.AllowObjectOnLockedLayer && entity.IsOnLockedLayer) { WriteMessage("\nObject is on a locked layer."); continue; }
                return new PromptEntityResult(PromptStatus.OK, "", entity.ObjectId, p);
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            List<ObjectId> chosen = new List<ObjectId>();
            string message = string.IsNullOrEmpty(options.MessageForAdding) ? "\nSelect objects: " : options.MessageForAdding;
            while (true)
            {
                string answer = HostSession.Ask(message);
                if (answer == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (answer.Length == 0) break;
                List<Entity> found = Picking.Select(_document.Database, answer);
                if (found == null) { WriteMessage("\n*Invalid selection*"); continue; }
                found = found.Where(e => filter == null || filter.Accepts(e)).ToList();
                if (options.RejectObjectsOnLockedLayers) found = found.Where(e => !e.IsOnLockedLayer).ToList();
                int added = 0;
                foreach (Entity e in found) if (!chosen.Contains(e.ObjectId)) { chosen.Add(e.ObjectId); added++; }
                WriteMessage("\n" + found.Count + " found" + (added < found.Count ? " (" + (found.Count - added) + " duplicate)" : "") + ", " + chosen.Count + " total");
                if (options.SingleOnly && chosen.Count > 0) break;
            }
            return chosen.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(chosen));
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            List<ObjectId> ids = Picking.Selectable(_document.Database).Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string answer = HostSession.Ask(options.FullMessage);
                if (answer == null) return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
                if (answer.Length == 0)
                    return options.UseDefaultValue ? new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue) : new PromptDoubleResult(PromptStatus.None, "", 0);
                Keyword keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptDoubleResult(PromptStatus.Keyword, keyword.GlobalName, 0);
                if (!double.TryParse(answer, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) { WriteMessage("\nRequires numeric value."); continue; }
                if (!options.AllowNegative && value < 0 || !options.AllowZero && value == 0) { WriteMessage("\nValue must be positive and nonzero."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, "", value);
            }
        }

        /// <summary>
        /// Here the answer must be a typed number, and BasePoint and UseBasePoint are not used.
        /// AutoCAD's GetDistance also accepts two picked points, or one point after the base point,
        /// and returns the distance between them.
        /// </summary>
        public PromptDoubleResult GetDistance(string message) => GetDouble(new PromptDistanceOptions(message));
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) => GetDouble(options);

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                string answer = HostSession.Ask(options.FullMessage);
                if (answer == null) return new PromptIntegerResult(PromptStatus.Cancel, "", 0);
                if (answer.Length == 0)
                    return options.UseDefaultValue ? new PromptIntegerResult(PromptStatus.OK, "", options.DefaultValue) : new PromptIntegerResult(PromptStatus.None, "", 0);
                Keyword keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptIntegerResult(PromptStatus.Keyword, keyword.GlobalName, 0);
                if (!int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) { WriteMessage("\nRequires an integer value."); continue; }
                if (value < options.LowerLimit || value > options.UpperLimit || !options.AllowNegative && value < 0 || !options.AllowZero && value == 0)
                { WriteMessage("\nValue out of range."); continue; }
                return new PromptIntegerResult(PromptStatus.OK, "", value);
            }
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            PromptKeywordOptions options = new PromptKeywordOptions(message);
            foreach (string k in globalKeywords) options.Keywords.Add(k);
            return GetKeywords(options);
        }
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string def = options.Keywords.Default;
                string answer = HostSession.Ask(options.FullMessage);
                if (answer == null) return new PromptResult(PromptStatus.Cancel, "");
                if (answer.Length == 0)
                {
                    if (!string.IsNullOrEmpty(def)) return new PromptResult(PromptStatus.OK, def);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                Keyword keyword = options.Keywords.Match(answer);
                if (keyword != null) return new PromptResult(PromptStatus.OK, keyword.GlobalName);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, answer);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            string answer = HostSession.Ask(options.FullMessage);
            if (answer == null) return new PromptResult(PromptStatus.Cancel, "");
            if (answer.Length == 0 && options.UseDefaultValue) return new PromptResult(PromptStatus.OK, options.DefaultValue);
            if (!options.AllowSpaces) answer = answer.Split(' ')[0];
            return new PromptResult(PromptStatus.OK, answer);
        }
    }

    /// <summary>Script point syntax: "x,y" or "x,y,z"; "@dx,dy" is relative to the prompt's base point.</summary>
    internal static partial class ScriptPoint
    {
        public static bool TryParse(string text, Point3d? basePoint, out Point3d point)
        {
            point = Point3d.Origin;
            string t = text.Trim();
            bool relative = t.StartsWith("@", StringComparison.Ordinal);
            if (relative) t = t.Substring(1);
            string[] parts = t.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            double[] v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            // With "@" and no base point, the offset is taken from the origin here, whereas
            // AutoCAD takes "@" relative to the last point entered. For example, "@3,4" with no
            // base point gives (3,4,0), and with base point (10,0,0) it gives (13,4,0).
            Point3d origin = relative && basePoint.HasValue ? basePoint.Value : Point3d.Origin;
            point = new Point3d(origin.X + v[0], origin.Y + v[1], origin.Z + v[2]);
            return true;
        }
    }

    /// <summary>Picking and window/crossing selection over the model space of a database.</summary>
    internal static partial class Picking
    {
        public static IEnumerable<Entity> Selectable(Database database)
        {
            BlockTableRecord space = (BlockTableRecord)database.CurrentSpaceId.Target;
            foreach (Entity e in space.Entities.ToList())
            {
                if (e.IsErased || !e.Visible) continue;
                if (database.LayerTable.Find(e.Layer) is LayerTableRecord layer && (layer.IsOff || layer.IsFrozen)) continue;
                yield return e;
            }
        }

        /// <summary>The pick radius: 1 % of the larger side of the drawing's extents (at least 1e-6).</summary>
        public static double Aperture(Database database)
        {
            List<Entity> all = Selectable(database).ToList();
            if (all.Count == 0) return 1e-6;
            Extents3d e = new Extents3d();
            foreach (Entity entity in all) e.AddExtents(entity.GeometricExtents);
            return Math.Max(1e-6, 0.01 * Math.Max(e.MaxPoint.X - e.MinPoint.X, e.MaxPoint.Y - e.MinPoint.Y));
        }

        /// <summary>The entity nearest the point within the aperture (the topmost, last drawn, on a tie).</summary>
        public static Entity At(Database database, Point3d p)
        {
            // Here the pick radius is in drawing units and comes from the drawing's extents, while
            // AutoCAD's pick box is a size in screen pixels (PICKBOX). For example, extents 200
            // wide and 50 tall give a radius of 2.
            double aperture = Aperture(database);
            Entity best = null;
            double bestDistance = double.MaxValue;
            foreach (Entity e in Selectable(database))
            {
                double d = e.DistanceToPoint(p);
                if (d <= aperture && d <= bestDistance) { best = e; bestDistance = d; }
            }
            return best;
        }

        /// <summary>"ALL", "W x1,y1 x2,y2", "C x1,y1 x2,y2" or a point; null when the answer is none of these.</summary>
        public static List<Entity> Select(Database database, string answer)
        {
            // Only ALL, W, C and a single point are understood, and there is no removal mode, so
            // MessageForRemoval is never shown. AutoCAD's object selection also takes modes such
            // as Fence, WPolygon, CPolygon, Last, Previous and Remove.
            string[] words = answer.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string mode = words[0].ToUpperInvariant();
            if (mode == "ALL") return Selectable(database).ToList();
            if ((mode == "W" || mode == "C") && words.Length == 3 &&
                ScriptPoint.TryParse(words[1], null, out Point3d a) && ScriptPoint.TryParse(words[2], null, out Point3d b))
            {
                double x1 = Math.Min(a.X, b.X), x2 = Math.Max(a.X, b.X), y1 = Math.Min(a.Y, b.Y), y2 = Math.Max(a.Y, b.Y);
                bool Inside(Point3d p) => p.X >= x1 && p.X <= x2 && p.Y >= y1 && p.Y <= y2;
                return Selectable(database).Where(e =>
                {
                    IList<Point3d> pts = e.OutlinePoints();
                    if (mode == "W") return pts.All(Inside);
                    if (pts.Any(Inside)) return true;
                    for (int i = 0; i + 1 < pts.Count; i++) if (SegmentCrossesBox(pts[i], pts[i + 1], x1, y1, x2, y2)) return true;
                    return e.DistanceToPoint(new Point3d((x1 + x2) / 2, (y1 + y2) / 2, 0)) == 0;
                }).ToList();
            }
            if (words.Length == 1 && ScriptPoint.TryParse(words[0], null, out Point3d point))
            {
                Entity e = At(database, point);
                return e == null ? new List<Entity>() : new List<Entity> { e };
            }
            return null;
        }

        private static bool SegmentCrossesBox(Point3d a, Point3d b, double x1, double y1, double x2, double y2)
        {
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            double[] p = { -dx, dx, -dy, dy }, q = { a.X - x1, x2 - a.X, a.Y - y1, y2 - a.Y };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0) { if (q[i] < 0) return false; continue; }
                double r = q[i] / p[i];
                if (p[i] < 0) t0 = Math.Max(t0, r); else t1 = Math.Min(t1, r);
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}
