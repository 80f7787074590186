// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices core: database, object ids, transactions and symbol
// tables, kept in memory and saved in the stand-in's own text drawing format (DrawingFile.cs). Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// This is an in-memory drawing database. Each registered object gets a unique handle and lives
    /// in a symbol table or a block record, and it is opened through ids that point straight at the
    /// object. A stack of transactions records the objects created and erased, so an aborted
    /// transaction can forget the new ones and unerase the others. Files are read and written in
    /// the stub's own text format.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { Current = 0, Newest = 0, AC1015 = 23, AC1018 = 25, AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33 }
    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6, ARXApplication = 7, FontMapFile = 8, UnderlayFile = 9 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
        public static ObjectId Null => new ObjectId(null);
        public bool IsNull => Target == null;
        public bool IsValid => Target != null;
        public bool IsErased => Target != null && Target.IsErased;
        public bool IsEffectivelyErased => IsErased;
        public Database Database => Target?.Database;
        public Handle Handle => Target == null ? new Handle(0) : Target.Handle;
        public RXClass ObjectClass => Target == null ? null : RXClass.Get(Target.GetType());
        /// <summary>
        /// This works with no transaction running. In AutoCAD, ObjectId.GetObject needs an active
        /// top transaction.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Database.TransactionManager.GetObjectInternal(this, mode, false, false);
        public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Target == null ? 0 : Target.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    public partial class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }
        public int Count => _ids.Count;
        public ObjectId this[int index] => _ids[index];
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public bool Contains(ObjectId id) => _ids.Contains(id);
        public void Remove(ObjectId id) => _ids.Remove(id);
        public void Clear() => _ids.Clear();
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class DBObject : RXObject
    {
        internal Database OwnerDatabase;
        internal long HandleValue;
        internal DBObject Owner;
        internal OpenMode OpenedAs = OpenMode.ForWrite;
        public ObjectId ObjectId => OwnerDatabase == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public Database Database => OwnerDatabase;
        public Handle Handle => new Handle(HandleValue);
        public ObjectId OwnerId => Owner == null ? ObjectId.Null : Owner.ObjectId;
        public bool IsErased { get; internal set; }
        public bool IsNewObject => OwnerDatabase == null;
        public bool IsWriteEnabled => OpenedAs == OpenMode.ForWrite || OwnerDatabase == null;
        /// <summary>
        /// This is always true, whatever the open mode.
        /// </summary>
        public bool IsReadEnabled => true;
        public void UpgradeOpen() { OpenedAs = OpenMode.ForWrite; }
        public void DowngradeOpen() { OpenedAs = OpenMode.ForRead; }
        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing)
        {
            if (IsErased == erasing) throw new AcException(erasing ? ErrorStatus.WasErased : ErrorStatus.NotApplicable);
            IsErased = erasing;
            OwnerDatabase?.TransactionManager.NoteErased(this, erasing);
        }
        internal void AssertWrite()
        {
            if (!IsWriteEnabled) throw new AcException(ErrorStatus.NotOpenForWrite);
        }
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<SymbolTableRecord> Records = new List<SymbolTableRecord>();
        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => id.Target is SymbolTableRecord r && Records.Contains(r) && !r.IsErased;
        public ObjectId this[string name]
        {
            get
            {
                SymbolTableRecord record = Find(name);
                if (record == null) throw new AcException(ErrorStatus.KeyNotFound);
                return record.ObjectId;
            }
        }
        public ObjectId Add(SymbolTableRecord record)
        {
            AssertWrite();
            if (string.IsNullOrEmpty(record.Name) || Has(record.Name)) throw new AcException(ErrorStatus.DuplicateKey);
            Records.Add(record);
            record.Owner = this;
            OwnerDatabase.Register(record);
            return record.ObjectId;
        }
        internal SymbolTableRecord Find(string name) =>
            Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class LayerTable : SymbolTable { }
    public sealed partial class TextStyleTable : SymbolTable { }
    public sealed partial class BlockTable : SymbolTable { }

    public sealed partial class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord() { Color = Color.FromColorIndex(ColorMethod.ByAci, 7); }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        /// <summary>
        /// This is fixed at false and has no setter, while AutoCAD's property can be set.
        /// </summary>
        public bool IsHidden => false;
        public bool IsPlottable { get; set; } = true;
        public Color Color { get; set; }
    }

    public sealed partial class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
        public string BigFontFileName { get; set; } = "";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
    }

    public sealed partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        public bool IsLayout => Name != null && Name.StartsWith("*", StringComparison.Ordinal) &&
            (Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase));
        public bool IsAnonymous => Name != null && Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        public bool IsFromExternalReference { get; set; }
        public string PathName { get; set; } = "";
        public Geometry.Point3d Origin { get; set; }
        public ObjectId AppendEntity(Entity entity)
        {
            AssertWrite();
            if (OwnerDatabase == null) throw new AcException(ErrorStatus.NotApplicable, "The block is not in a database.");
            Entities.Add(entity);
            entity.Owner = this;
            OwnerDatabase.Register(entity);
            return entity.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class Database : DisposableWrapper
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 0x10;
        private LayerTableRecord _currentLayer;

        public Database() : this(true, false) { }

        /// <summary>
        /// noDocument has no effect in this stub.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            LayerTable = Register(new LayerTable());
            TextStyleTable = Register(new TextStyleTable());
            BlockTable = Register(new BlockTable());
            if (buildDefaultDrawing) BuildDefaults();
        }

        internal LayerTable LayerTable { get; }
        internal TextStyleTable TextStyleTable { get; }
        internal BlockTable BlockTable { get; }
        public TransactionManager TransactionManager { get; }
        public ObjectId LayerTableId => LayerTable.ObjectId;
        public ObjectId TextStyleTableId => TextStyleTable.ObjectId;
        public ObjectId BlockTableId => BlockTable.ObjectId;
        /// <summary>
        /// This is always model space. In AutoCAD, it is the space of the current layout.
        /// </summary>
        public ObjectId CurrentSpaceId => BlockTable[BlockTableRecord.ModelSpace];
        public string Filename { get; internal set; } = "";
        public string OriginalFileName => Filename;
        public System.Drawing.Bitmap ThumbnailBitmap { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Clayer
        {
            get => _currentLayer == null ? ObjectId.Null : _currentLayer.ObjectId;
            set
            {
                if (!(value.Target is LayerTableRecord layer) || layer.Database != this) throw new AcException(ErrorStatus.InvalidLayer);
                if (layer.IsFrozen) throw new AcException(ErrorStatus.InvalidLayer, "A frozen layer cannot be current.");
                _currentLayer = layer;
            }
        }

        internal void BuildDefaults()
        {
            if (!LayerTable.Has("0")) LayerTable.Add(new LayerTableRecord { Name = "0" });
            if (_currentLayer == null) _currentLayer = (LayerTableRecord)LayerTable.Find("0");
            if (!TextStyleTable.Has("Standard")) TextStyleTable.Add(new TextStyleTableRecord { Name = "Standard" });
            if (Textstyle.IsNull) Textstyle = TextStyleTable["Standard"];
            if (!BlockTable.Has(BlockTableRecord.ModelSpace)) BlockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            if (!BlockTable.Has(BlockTableRecord.PaperSpace)) BlockTable.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
        }

        internal T Register<T>(T obj) where T : DBObject
        {
            obj.OwnerDatabase = this;
            if (obj.HandleValue == 0 || _objects.ContainsKey(obj.HandleValue)) obj.HandleValue = _nextHandle++;
            else _nextHandle = Math.Max(_nextHandle, obj.HandleValue + 1);
            _objects[obj.HandleValue] = obj;
            Modified = true;
            TransactionManager.NoteCreated(obj);
            return obj;
        }

        internal void Forget(DBObject obj)
        {
            _objects.Remove(obj.HandleValue);
            if (obj.Owner is BlockTableRecord block && obj is Entity entity) block.Entities.Remove(entity);
            if (obj.Owner is SymbolTable table && obj is SymbolTableRecord record) table.Records.Remove(record);
        }

        internal long ReserveHandle(long value)
        {
            _nextHandle = Math.Max(_nextHandle, value + 1);
            return value;
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
        {
            if (_objects.TryGetValue(handle.Value, out DBObject obj)) return obj.ObjectId;
            throw new AcException(ErrorStatus.KeyNotFound);
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.TryGetValue(handle.Value, out DBObject obj) ? obj.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>
        /// The stub's own text format is read through DrawingFile, not a DWG file. The share mode,
        /// conversion flag and password are ignored.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new AcException(ErrorStatus.FileNotFound, "File not found: " + fileName);
            DrawingFile.Read(this, fileName);
            Filename = Path.GetFullPath(fileName);
            Modified = false;
        }

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) =>
            ReadDwgFile(fileName, FileShare.Read, allowCPConversion, password);

        /// <summary>
        /// This reads the stub's text format, not DXF, and writes no log.
        /// </summary>
        public void DxfIn(string fileName, string logFilename) => ReadDwgFile(fileName, FileShare.Read, false, "");

        /// <summary>
        /// The version is ignored, and the file is written in the stub's text format rather than
        /// DWG.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            DrawingFile.Write(this, fileName);
            Filename = Path.GetFullPath(fileName);
            Modified = false;
        }

        /// <summary>
        /// bBakAndRename and security are ignored.
        /// </summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security) => SaveAs(fileName, version);

        /// <summary>
        /// This does nothing in this stub.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        internal IEnumerable<DBObject> AllObjects => _objects.Values;

        /// <summary>Changed since it was read or saved (the DBMOD system variable).</summary>
        internal bool Modified { get; set; }
    }

    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }

    public sealed partial class TransactionManager
    {
        private readonly Database _database;
        private readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database database) { _database = database; }
        public int NumberOfActiveTransactions => _stack.Count;
        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];
        public Transaction StartTransaction()
        {
            Transaction transaction = new Transaction(this);
            _stack.Add(transaction);
            return transaction;
        }
        /// <summary>
        /// This returns an ordinary stacked Transaction. AutoCAD returns a separate
        /// OpenCloseTransaction.
        /// </summary>
        public Transaction StartOpenCloseTransaction() => StartTransaction();
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObjectInternal(id, mode, openErased, false);
        public void QueueForGraphicsFlush() { }
        internal void Ended(Transaction transaction) => _stack.Remove(transaction);
        internal Transaction Below(Transaction transaction)
        {
            int index = _stack.IndexOf(transaction);
            return index > 0 ? _stack[index - 1] : null;
        }
        internal void NoteCreated(DBObject obj) => TopTransaction?.Created.Add(obj);
        internal void NoteErased(DBObject obj, bool erasing) { if (erasing) TopTransaction?.Erased.Add(obj); else TopTransaction?.Erased.Remove(obj); }
        internal DBObject GetObjectInternal(ObjectId id, OpenMode mode, bool openErased, bool forceOnLockedLayer)
        {
            if (id.IsNull) throw new AcException(ErrorStatus.NullObjectId);
            DBObject obj = id.Target;
            if (obj.IsErased && !openErased) throw new AcException(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite && !forceOnLockedLayer && obj is Entity entity && entity.IsOnLockedLayer)
                throw new AcException(ErrorStatus.OnLockedLayer);
            obj.OpenedAs = mode;
            if (mode == OpenMode.ForWrite && obj.OwnerDatabase != null) obj.OwnerDatabase.Modified = true;
            return obj;
        }
    }

    /// <summary>
    /// Objects are live in memory; a transaction that is disposed without Commit removes the objects it added and
    /// restores those it erased (changes to properties of existing objects are kept).
    /// </summary>
    public sealed partial class Transaction : DisposableWrapper
    {
        private readonly TransactionManager _manager;
        private bool _ended;
        internal readonly List<DBObject> Created = new List<DBObject>();
        internal readonly HashSet<DBObject> Erased = new HashSet<DBObject>();
        internal Transaction(TransactionManager manager) { _manager = manager; }
        public TransactionManager TransactionManager => _manager;
        public DBObject GetObject(ObjectId id, OpenMode mode) => _manager.GetObjectInternal(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => _manager.GetObjectInternal(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) =>
            _manager.GetObjectInternal(id, mode, openErased, forceOpenOnLockedLayer);
        /// <summary>
        /// This does nothing, because objects already join the top transaction when Register calls
        /// NoteCreated. AutoCAD needs this call to track a new object.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit()
        {
            if (_ended) throw new AcException(ErrorStatus.NotApplicable, "The transaction has ended.");
            _ended = true;
            Transaction parent = ParentOf();
            if (parent != null) { parent.Created.AddRange(Created); foreach (DBObject o in Erased) parent.Erased.Add(o); }
            _manager.Ended(this);
        }
        public void Abort()
        {
            if (_ended) return;
            _ended = true;
            foreach (DBObject obj in Erased) obj.IsErased = false;
            foreach (DBObject obj in Created) obj.OwnerDatabase?.Forget(obj);
            _manager.Ended(this);
        }
        private Transaction ParentOf() => _manager.Below(this);
        protected override void OnDispose() => Abort();
    }

    public partial class HostApplicationServices
    {
        private static readonly HostApplicationServices Instance = new HostApplicationServices();
        public static HostApplicationServices Current => Instance;
        public static Database WorkingDatabase { get; set; }

        /// <summary>Support folders searched after the drawing's folder (set by the host).</summary>
        public static List<string> SupportPaths { get; } = new List<string>();

        /// <summary>
        /// The hint is ignored, and only the drawing's folder and SupportPaths are searched.
        /// </summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (Path.IsPathRooted(fileName) && File.Exists(fileName)) return Path.GetFullPath(fileName);
            List<string> folders = new List<string>();
            if (database != null && !string.IsNullOrEmpty(database.Filename)) folders.Add(Path.GetDirectoryName(database.Filename));
            folders.AddRange(SupportPaths);
            foreach (string folder in folders)
            {
                string candidate = Path.Combine(folder, fileName);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            throw new AcException(ErrorStatus.FileNotFound, "File not found: " + fileName);
        }
    }
}
