using System.Windows;

namespace FBThirdPartyToolkit
{
    /// <summary>
    /// Which corner or edge of a tooltip its arrow points from, towards the target.
    /// </summary>
    public enum FBToolTipArrowPlacement
    {
        TopLeft, TopCenter, TopRight, BottomLeft
    }

    /// <summary>
    /// The ArrowPlacement attached property that the tooltip style sets when a tooltip opens and
    /// its template reads.
    /// </summary>
    public static class FBToolTip
    {
        public static readonly DependencyProperty ArrowPlacementProperty = DependencyProperty.RegisterAttached("ArrowPlacement", typeof(FBToolTipArrowPlacement), typeof(FBToolTip),
            new FrameworkPropertyMetadata(FBToolTipArrowPlacement.TopCenter));

        public static FBToolTipArrowPlacement GetArrowPlacement(DependencyObject element)
        {
            return (FBToolTipArrowPlacement)element.GetValue(ArrowPlacementProperty);
        }

        public static void SetArrowPlacement(DependencyObject element, FBToolTipArrowPlacement value)
        {
            element.SetValue(ArrowPlacementProperty, value);
        }
    }
}
