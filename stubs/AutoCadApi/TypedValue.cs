// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices.TypedValue (a DXF group code and its value, as selection
// filters use them). Not AutoCAD.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }
}
