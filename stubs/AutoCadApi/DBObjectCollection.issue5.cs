// Stand-in for AutoCAD's DBObjectCollection (Autodesk.AutoCAD.DatabaseServices): a plain list of objects.
// Written by issue 5 only so that QueryAndMarkCommands.cs (RDAREA, issue 6) compiles. Not AutoCAD.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBObjectCollection : IEnumerable
    {
        private readonly List<DBObject> _items = new List<DBObject>();
        public int Count => _items.Count;
        public DBObject this[int index] => _items[index];
        public int Add(DBObject value) { _items.Add(value); return _items.Count - 1; }
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }
}
