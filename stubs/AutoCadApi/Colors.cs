// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors namespace (ACI colours only; not AutoCAD).
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByBlock = 192, ByLayer = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, None = 200 }

    public sealed partial class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public static Color FromColorIndex(ColorMethod method, short index) =>
            new Color(method, method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index);
        internal static Color FromIndex(short index) =>
            index == 256 ? FromColorIndex(ColorMethod.ByLayer, 256) : index == 0 ? FromColorIndex(ColorMethod.ByBlock, 0) : FromColorIndex(ColorMethod.ByAci, index);
        public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorIndex.ToString();
    }
}
