using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BBCustomControlsNew
{
    /// <summary>
    /// Base window of every dialog. Its template (Themes/Generic.xaml) holds the close button
    /// btnClose, which derived dialogs hook in OnApplyTemplate.
    /// </summary>
    public class BBDialogBase : Window
    {
        static readonly List<BBDialogBase> shownDialogs = new List<BBDialogBase>();

        protected Button btnClose;

        static BBDialogBase()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BBDialogBase), new FrameworkPropertyMetadata(typeof(BBDialogBase)));
        }

        /// <summary>
        /// Options applied when the dialog is shown (Topmost).
        /// </summary>
        public BBDialogOptions BaseOptions { get; } = new BBDialogOptions();

        /// <summary>
        /// True while any dialog is open.
        /// </summary>
        public static bool IsDialogShown => shownDialogs.Count > 0;

        /// <summary>
        /// Brings the dialog opened last to the front, so the user sees what waits for an answer.
        /// </summary>
        public static void HighlightTopmostDialog()
        {
            shownDialogs.LastOrDefault()?.Activate();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            btnClose = GetTemplateChild("btnClose") as Button;
            if (GetTemplateChild("PART_TitleBar") is UIElement titleBar)
                titleBar.MouseLeftButtonDown += (sender, e) => DragMove();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            if (BaseOptions.Topmost)
                Topmost = true;
            shownDialogs.Add(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            shownDialogs.Remove(this);
            base.OnClosed(e);
        }
    }
}
