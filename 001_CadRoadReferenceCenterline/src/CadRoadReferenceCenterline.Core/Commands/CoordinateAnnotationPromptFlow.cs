/*
 * State machine for the point-picking prompt. It starts in SelectPoint with the given text height.
 * The S keyword moves to EnterTextHeight, and a valid height returns it to SelectPoint. A positive
 * inline number changes the height only while in SelectPoint. Submitting a point stores it and
 * moves to Complete. Cancel moves to Cancelled from any state. After Complete or Cancelled, every
 * Submit call is ignored or returns false, so the caller loops until Action leaves SelectPoint and
 * EnterTextHeight.
 */
namespace CadRoadReferenceCenterline.Algorithms
{
    /// <summary>坐标标注取点阶段的状态。</summary>
    public enum CoordinateAnnotationPromptAction
    {
        SelectPoint,
        EnterTextHeight,
        Complete,
        Cancelled
    }

    /// <summary>
    /// 坐标标注的取点与文字大小设置流程：先等待标注点，可随时用 S 设置文字大小，
    /// 或在取点提示下直接输入正数作为文字大小；取到标注点后结束。
    /// </summary>
    public sealed class CoordinateAnnotationPromptFlow
    {
        /// <summary>
        /// The initial height is not validated; it stays as passed until a valid height is
        /// submitted.
        /// </summary>
        public CoordinateAnnotationPromptFlow(double textHeight)
        {
            TextHeight = textHeight;
            Action = CoordinateAnnotationPromptAction.SelectPoint;
        }

        public CoordinateAnnotationPromptAction Action { get; private set; }
        public double TextHeight { get; private set; }
        /// <summary>
        /// This stays the default (0, 0, 0) point until SubmitPoint moves the flow to Complete.
        /// </summary>
        public CoordinateAnnotationPoint MarkedPoint { get; private set; }

        public bool CanAcceptInlineTextHeight
        {
            get { return Action == CoordinateAnnotationPromptAction.SelectPoint; }
        }

        /// <summary>
        /// Returns false and leaves the height unchanged in any state other than SelectPoint, or
        /// when the value is not positive and finite.
        /// </summary>
        public bool SubmitInlineTextHeight(double textHeight)
        {
            return CanAcceptInlineTextHeight && TrySetTextHeight(textHeight);
        }

        /// <summary>
        /// Ignored silently outside SelectPoint, so a second point after Complete does not replace
        /// the first.
        /// </summary>
        public void SubmitPoint(CoordinateAnnotationPoint point)
        {
            if (Action != CoordinateAnnotationPromptAction.SelectPoint)
            {
                return;
            }
            MarkedPoint = point;
            Action = CoordinateAnnotationPromptAction.Complete;
        }

        public void SubmitSizeKeyword()
        {
            if (Action == CoordinateAnnotationPromptAction.SelectPoint)
            {
                Action = CoordinateAnnotationPromptAction.EnterTextHeight;
            }
        }

        /// <summary>
        /// On an invalid height the flow stays in EnterTextHeight, so the caller can prompt again.
        /// </summary>
        public bool SubmitTextHeight(double textHeight)
        {
            if (Action != CoordinateAnnotationPromptAction.EnterTextHeight || !TrySetTextHeight(textHeight))
            {
                return false;
            }
            Action = CoordinateAnnotationPromptAction.SelectPoint;
            return true;
        }

        public void Cancel()
        {
            Action = CoordinateAnnotationPromptAction.Cancelled;
        }

        private bool TrySetTextHeight(double textHeight)
        {
            if (!QueryCalculationCore.IsFinite(textHeight) || textHeight <= 0.0)
            {
                return false;
            }
            TextHeight = textHeight;
            return true;
        }
    }
}
