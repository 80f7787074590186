// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime namespace (written from the plug-in's calls; not AutoCAD).
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoPerspective = 8,
        NoMultiple = 16,
        NoTileMode = 32,
        NoPaperSpace = 64,
        NoOem = 256,
        Undefined = 512,
        InProgress = 1024,
        Defun = 2048,
        NoNewStack = 65536,
        NoInternalLock = 131072,
        DocReadLock = 524288,
        DocExclusiveLock = 1048576,
        Session = 2097152,
        Interruptible = 4194304,
        NoHistory = 8388608,
        NoUndoMarker = 16777216,
        NoBlockEditor = 33554432,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            LocalizedNameId = localizedNameId;
            Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed partial class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed partial class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus
    {
        OK = 0,
        NotImplementedYet = 3,
        InvalidInput = 5,
        KeyNotFound = 6,
        DuplicateKey = 7,
        InvalidIndex = 8,
        NullObjectId = 22,
        WasErased = 24,
        NotOpenForWrite = 64,
        OnLockedLayer = 84,
        InvalidLayer = 97,
        FileNotFound = 105,
        FilerError = 113,
        NotApplicable = 120,
        InvalidDxfCode = 130,
        NullObjectPointer = 134,
        WrongObjectType = 156,
        InvalidPlotInfo = 400,
        AbortedBegin = 401,
        UserBreak = 402,
        UserExited = 403,
        UserRejectedChanges = 404,
        UserRejectedOperation = 405,
        UserIgnoredChanges = 406,
    }

    public partial class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.NotApplicable) { }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public partial class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.Get(type);
    }

    public sealed partial class RXClass
    {
        private static readonly System.Collections.Generic.Dictionary<Type, RXClass> Classes = new System.Collections.Generic.Dictionary<Type, RXClass>();
        private RXClass(Type type) { Type = type; }
        internal Type Type { get; }
        /// <summary>
        /// Built from the managed type name, so DBText gives AcDbDBText, where AutoCAD reports the
        /// native class name AcDbText.
        /// </summary>
        public string Name => "AcDb" + Type.Name;
        /// <summary>
        /// Also the upper-cased type name, so Polyline gives POLYLINE and DBText gives DBTEXT,
        /// where AutoCAD's DXF names are LWPOLYLINE and TEXT.
        /// </summary>
        public string DxfName => Type.Name.ToUpperInvariant();
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
        internal static RXClass Get(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out RXClass value)) Classes[type] = value = new RXClass(type);
                return value;
            }
        }
    }

    public partial class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// No native object stands behind a wrapper here, so disposing only sets IsDisposed,
        /// whereas in AutoCAD disposing a DisposableWrapper can release the native object it wraps.
        /// </summary>
        public void Dispose() { if (!IsDisposed) { IsDisposed = true; OnDispose(); } }
        protected virtual void OnDispose() { }
    }
}
