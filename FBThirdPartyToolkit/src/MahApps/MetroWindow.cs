/*
 * Gives a window its own title bar, driven by the named parts of its template. OnApplyTemplate
 * finds PART_TitleBar, PART_Min, PART_Max and PART_Close, and wires dragging, double-click
 * maximize and the three buttons to WindowState and Close. The show flags and TitleTemplate are
 * dependency properties for the template to bind. On Loaded, the window may also fade in.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace FBThirdPartyToolkit.MahApps
{
    /// <summary>
    /// A window that draws its own title bar: TitleTemplate (given the Title) on the left, the
    /// minimize, maximize/restore and close buttons on the right.
    /// </summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty TitleTemplateProperty = DependencyProperty.Register("TitleTemplate", typeof(DataTemplate), typeof(MetroWindow));
        public static readonly DependencyProperty ShowMinButtonProperty = DependencyProperty.Register("ShowMinButton", typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowMaxRestoreButtonProperty = DependencyProperty.Register("ShowMaxRestoreButton", typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));
        public static readonly DependencyProperty WindowTransitionsEnabledProperty = DependencyProperty.Register("WindowTransitionsEnabled", typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        static MetroWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
        }

        public MetroWindow()
        {
            // The window fades in when it first shows, unless transitions are off.
            Loaded += (sender, e) =>
            {
                // The animation keeps its end value (FillBehavior defaults to HoldEnd), so later
                // local changes to Opacity do not show while it holds.
                if (WindowTransitionsEnabled)
                    BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            };
        }

        public DataTemplate TitleTemplate
        {
            get { return (DataTemplate)GetValue(TitleTemplateProperty); }
            set { SetValue(TitleTemplateProperty, value); }
        }

        public bool ShowMinButton
        {
            get { return (bool)GetValue(ShowMinButtonProperty); }
            set { SetValue(ShowMinButtonProperty, value); }
        }

        public bool ShowMaxRestoreButton
        {
            get { return (bool)GetValue(ShowMaxRestoreButtonProperty); }
            set { SetValue(ShowMaxRestoreButtonProperty, value); }
        }

        public bool WindowTransitionsEnabled
        {
            get { return (bool)GetValue(WindowTransitionsEnabledProperty); }
            set { SetValue(WindowTransitionsEnabledProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Each part is optional; a template that lacks one simply leaves that behaviour
            // unwired.
            if (GetTemplateChild("PART_TitleBar") is UIElement titleBar)
            {
                titleBar.MouseLeftButtonDown += (sender, e) =>
                {
                    // A double click maximizes only when the max/restore button is shown;
                    // otherwise the press starts a drag, which DragMove requires to happen while
                    // the left button is down.
                    if (e.ClickCount == 2 && ShowMaxRestoreButton)
                        ToggleMaximized();
                    else
                        DragMove();
                };
            }
            if (GetTemplateChild("PART_Min") is ButtonBase min)
                min.Click += (sender, e) => WindowState = WindowState.Minimized;
            if (GetTemplateChild("PART_Max") is ButtonBase max)
                max.Click += (sender, e) => ToggleMaximized();
            if (GetTemplateChild("PART_Close") is ButtonBase close)
                close.Click += (sender, e) => Close();
        }

        void ToggleMaximized()
        {
            // Any state other than Maximized goes to Maximized: Normal becomes Maximized,
            // Maximized becomes Normal, and Minimized also becomes Maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
    }
}
