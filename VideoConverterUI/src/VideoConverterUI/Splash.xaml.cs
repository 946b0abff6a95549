/*
 * Splash window with a progress bar stepped through SplashState values and a version label. The
 * di_ methods marshal calls from other threads onto its dispatcher. It refuses to close unless its
 * own Close is called, after which it shuts that dispatcher down.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BBLogLibraryCore;

namespace VideoConverterUI
{
    /// <summary>
    /// Interaction logic for Splash.xaml
    /// </summary>
    public partial class Splash : Window
    {
        private App app = (App)Application.Current;
        /// <summary>
        /// Stays true until the internal Close runs, so OnClosing cancels every other close
        /// request.
        /// </summary>
        private bool skipClose = true;

        public Splash()
        {
            InitializeComponent();
            this.Title = VCUtils.VCConst.AppNameLong;
            // With four SplashState names the maximum is 3, so a state whose value is 3 fills the
            // bar.
            progress.Maximum = Enum.GetNames(typeof (SplashState)).Length - 1;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Hides Window.Close rather than overriding it, so only calls made through a Splash
        /// reference clear the flag; a call through a Window reference is cancelled.
        /// </summary>
        internal new void Close()
        {
            skipClose = false;
            base.Close();
        }

        internal void SetState(SplashState state)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, state: {0}", state);

            progress.Value = (int)state;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void SetVersion(string version)
        {
            version = version.Substring(0, version.LastIndexOf('.'));
            version = version.Substring(0, version.LastIndexOf('.'));
            lblVersion.Text = "V" + version;
        }

        private bool closed = false;

        protected override void OnClosing(CancelEventArgs e)
        {
            if (skipClose)
                e.Cancel = true;
            
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            closed = true;
            // Ends the dispatcher loop of the window's thread; the closed flag set first makes the
            // di_ methods skip further Invoke calls.
            Dispatcher.InvokeShutdown();
        }

        internal void di_Close()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (closed)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Already closed");
                return;
            }
            Dispatcher.Invoke(() =>
            {
                this.Close();
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void di_Visible(bool visible)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, visible: {0}", visible);

            if (!closed)
            {
                Dispatcher.Invoke(() =>
                {
                    this.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                });
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void di_SetState(SplashState state)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!closed)
            {
                Dispatcher.Invoke(() =>
                {
                    SetState(state);
                });
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
