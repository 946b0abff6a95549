/*
 * Picks an arrow placement when a tooltip or popup opens and stores it on the content through
 * FBToolTip.SetArrowPlacement. It compares where the content's corners land relative to the
 * placement target against the configured offsets. Popup_Loaded subscribes Popup_Opened, which
 * forwards to OpenedHandler, so ToolTip and Popup senders share one placement routine.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FBThirdPartyToolkit;
using System.Reflection;
using BBLogLibraryCore;

namespace FBStyleNew
{
    /// <summary>
    /// Interaction logic for StyleToolTip.xaml
    /// </summary>
    public partial class StyleToolTipResourceDictionary : ResourceDictionary
    {
        public StyleToolTipResourceDictionary()
        {
            // Loads the dictionary's XAML content, so it must run before any of its resources are
            // used.
            InitializeComponent();
        }

        /// <summary>
        /// Resets the MinWidth of the tooltip's hosting popup to 0, so the popup can shrink to the
        /// tooltip's own width.
        /// </summary>
        void LoadedHandler(object sender, RoutedEventArgs e)
        {
            (((sender as ToolTip).Parent) as Popup).MinWidth = 0;
        }

        void OpenedHandler(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A ToolTip is itself a ContentControl; a Popup sender falls back to its Child, and
            // only when that child is a ContentControl.
            ContentControl ctrl = sender as ToolTip;
            if (ctrl == null)
            {
                ctrl = ((sender as Popup)?.Child) as ContentControl;
                if (ctrl != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Popup control with ContentControl");
                }
            }
            else
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "ToolTip control");
            }

            if (ctrl != null)
            {
                // When ctrl is set and the sender is not a ToolTip, it is the Popup whose child
                // supplied ctrl.
                UIElement target = ((sender is ToolTip) ? (sender as ToolTip).PlacementTarget : (sender as Popup).PlacementTarget);
                double vo = (sender is ToolTip) ? (sender as ToolTip).VerticalOffset : (sender as Popup).VerticalOffset;
                double ho = (sender is ToolTip) ? (sender as ToolTip).HorizontalOffset : (sender as Popup).HorizontalOffset;
                FBToolTipArrowPlacement arrow = FBToolTipArrowPlacement.TopCenter;
                // Gives the content's bottom-right corner in target coordinates.
                Point adjust = ctrl.TranslatePoint(new Point(ctrl.ActualWidth, ctrl.ActualHeight), target);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Target: {0}, vo: {1}, ho: {2}, adjust: {3}", target, vo, ho, adjust);

                // The check allows a 5-pixel tolerance. With VerticalOffset -10, a bottom edge at
                // Y 12 is at most 15, so the content sits above the target and the arrow points
                // down from BottomLeft.
                if (adjust.Y <= (-vo + 5))
                {
                    arrow = FBToolTipArrowPlacement.BottomLeft;
                }
                else
                {
                    // With HorizontalOffset 0, a right edge at X 3 is at most 5, so the content
                    // lies left of the target and the arrow goes TopRight.
                    if (adjust.X <= (-ho + 5))
                    {
                        arrow = FBToolTipArrowPlacement.TopRight;
                    }
                    else
                    {
                        if (target is FrameworkElement)
                        {
                            // Maps the target's top-right corner into content coordinates. An X at
                            // or below -ho + 5 means the content starts at the target's right
                            // edge, so the arrow goes TopLeft; otherwise TopCenter stays.
                            adjust = (target as FrameworkElement).TranslatePoint(new Point((target as FrameworkElement).ActualWidth, 0), ctrl);
                            if (adjust.X <= (-ho + 5))
                            {
                                arrow = FBToolTipArrowPlacement.TopLeft;
                            }
                        }
                    }
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "Set arrow placement: {0}", arrow);
                FBToolTip.SetArrowPlacement(ctrl, arrow);
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Not a compatible control");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A popup loaded again keeps a single Opened handler, which passes the Popup on, so
        /// OpenedHandler sees the Popup.
        /// </summary>
        private void Popup_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            (sender as Popup).Opened -= Popup_Opened;
            (sender as Popup).Opened += Popup_Opened;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Popup_Opened(object sender, EventArgs e)
        {
            // Popup.Opened supplies EventArgs rather than RoutedEventArgs, so null is passed;
            // OpenedHandler never reads that argument.
            OpenedHandler(sender, null);
        }
    }
}
