/*
 * Decides what one input at the annotation point prompt means: a mouse-picked annotation point, a
 * positive number to use as text height, a keyboard-entered point, or invalid input.
 * ClassifyArbitraryText handles raw typed text, and ClassifyObservedPoint handles a point together
 * with the flags recorded while it was picked. Both return a decision object whose TextHeight
 * carries the parsed height only for InlineTextHeight and is 0 for every other kind. Neither
 * method keeps state, so they can be called in any order.
 */
using System.Globalization;

namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>取点提示下一次输入的含义。</summary>
    public enum CoordinateAnnotationPointInputKind
    {
        MousePoint,
        InlineTextHeight,
        /// <summary>
        /// A point typed on the keyboard, or one whose coordinates are still being entered. It is
        /// not accepted as the annotation point.
        /// </summary>
        KeyboardPoint,
        Invalid
    }

    public sealed class CoordinateAnnotationPointInputDecision
    {
        /// <summary>
        /// TextHeight is meaningful only when kind is InlineTextHeight; the classifier passes 0.0
        /// for the other kinds.
        /// </summary>
        public CoordinateAnnotationPointInputDecision(CoordinateAnnotationPointInputKind kind, double textHeight)
        {
            Kind = kind;
            TextHeight = textHeight;
        }

        public CoordinateAnnotationPointInputKind Kind { get; private set; }
        public double TextHeight { get; private set; }
    }

    /// <summary>
    /// 区分鼠标单击的标注点与键盘输入：只有鼠标单击被当作标注点；
    /// 键盘输入的单个正数（文字或直接距离输入产生的位移）被当作文字大小。
    /// </summary>
    public static class CoordinateAnnotationPointInputClassifier
    {
        public static CoordinateAnnotationPointInputDecision ClassifyArbitraryText(string text)
        {
            double value;
            // Null yields Invalid. Parsing uses the invariant culture with NumberStyles.Float, so
            // " 2.5 " and "1e1" are accepted while "2,5" fails. Zero, negative, NaN and infinite
            // values are all Invalid.
            if (text != null
                && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && QueryCalculationCore.IsFinite(value)
                && value > 0.0)
            {
                return new CoordinateAnnotationPointInputDecision(CoordinateAnnotationPointInputKind.InlineTextHeight, value);
            }
            return new CoordinateAnnotationPointInputDecision(CoordinateAnnotationPointInputKind.Invalid, 0.0);
        }

        /// <summary>
        /// 按取点监视记录分类：没有监视记录的点不可确认；键盘输入且有正位移时视为直接输入的文字大小；
        /// 其它键盘输入或坐标仍在输入中的点不作为标注点；其余为鼠标单击。
        /// </summary>
        public static CoordinateAnnotationPointInputDecision ClassifyObservedPoint(
            bool hasObservedPoint,
            bool fromKeyboard,
            bool coordinatePending,
            double shift)
        {
            // Without an observation the result is Invalid, whatever the other flags say.
            if (!hasObservedPoint)
            {
                return new CoordinateAnnotationPointInputDecision(CoordinateAnnotationPointInputKind.Invalid, 0.0);
            }
            // This branch must run before the generic keyboard branch. Keyboard input, not
            // pending, with shift 3.5 gives InlineTextHeight 3.5, while the same input with shift
            // 0 falls through to KeyboardPoint.
            if (fromKeyboard && !coordinatePending && QueryCalculationCore.IsFinite(shift) && shift > 0.0)
            {
                return new CoordinateAnnotationPointInputDecision(CoordinateAnnotationPointInputKind.InlineTextHeight, shift);
            }
            // A pending coordinate counts as a keyboard point even when the point did not come
            // from the keyboard.
            if (fromKeyboard || coordinatePending)
            {
                return new CoordinateAnnotationPointInputDecision(CoordinateAnnotationPointInputKind.KeyboardPoint, 0.0);
            }
            // Only an observed point that came neither from the keyboard nor with a pending
            // coordinate is treated as a mouse click.
            return new CoordinateAnnotationPointInputDecision(CoordinateAnnotationPointInputKind.MousePoint, 0.0);
        }
    }
}
