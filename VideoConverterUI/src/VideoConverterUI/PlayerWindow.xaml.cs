using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using VideoConverterUI.Data;
using System.ComponentModel;
using System.Reflection;
using BBLogLibraryCore;
using PrideVex;

namespace VideoConverterUI
{
    /// <summary>
    /// Логика взаимодействия для PlayerWindow.xaml
    /// </summary>
    public partial class PlayerWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        public VideoConverterUI.Data.VideoPlayer VideoPlayer
        {
            get
            {
                return (VideoConverterUI.Data.VideoPlayer)GetValue(VideoPlayerProperty);
            }
            set
            {
                SetValue(VideoPlayerProperty, value);
            }
        }

        public static readonly DependencyProperty VideoPlayerProperty = DependencyProperty.Register("VideoPlayer", typeof(VideoConverterUI.Data.VideoPlayer), typeof(PlayerWindow));

        private VideoConverterUI.Data.ConversionTaskItem TaskItem;

        private VideoLibrary.AVPlayer pAVPlayer
        {
            get
            {
                return VideoPlayer.pAVPlayer;
            }
        }

        public PlayerWindow(Window owner, VideoConverterUI.Data.ConversionTaskItem taskItem)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            InitializeComponent();

            Owner = owner;
            TaskItem = taskItem;

            Title = System.IO.Path.GetFileName(TaskItem.Task.SourceFile);

            VideoPlayer = new VideoConverterUI.Data.VideoPlayer(taskItem, imgOriginal, null);

            VideoPlayer.PropertyChanged += VideoPlayer_PropertyChanged;
            VideoPlayer.LastFrameEvent += VideoPlayer_LastFrameEvent;

            // The slider range is in the same units as Position and Duration, so slider values
            // pass to the player unchanged.
            slVideoProgress.Maximum = VideoPlayer.Duration;

            UpdateVideoProps();

            // Playback starts only after the handlers are attached and the labels are sized, so
            // the first Position changes already update the labels and slider.
            VideoPlayer.IsPlaying = true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private async void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The handler is async void, so the close is not cancelled or delayed while CloseFile
            // runs. The window may finish closing before the await returns.
            await VideoPlayer.CloseFile();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void VideoPlayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Position")
            {
                // While the flag is set, neither the label nor the slider follows playback.
                if (!disableSliderChangePosition)
                {
                    lblTime.Text = GetTimeStr(VideoPlayer.Position, VideoPlayer.Duration);

                    // The flag makes the slider's ValueChanged ignore this assignment. Without it,
                    // moving the slider to follow playback would write the position back to the
                    // player. It is set again at once afterwards, so the guard covers only this
                    // assignment.
                    disableSliderChangePosition = true;
                    slVideoProgress.Value = VideoPlayer.Position;
                    disableSliderChangePosition = false;
                }
            }
        }

        private bool disableSliderChangePosition = false;

        private void VideoPlayer_LastFrameEvent(object sender, EventArgs e)
        {
            // When the last frame is reached, the player returns to the start rather than staying
            // at the end.
            VideoPlayer.Position = 0;
        }

        private string GetTimeStr(double time, double totalTime)
        {
            return BBUtils.TimeToStringSecondDecimal(time, BBUtils.TimeRoundKind.Up, totalTime);
        }

        private void UpdateVideoProps()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            lblTotalTime.Text = GetTimeStr(VideoPlayer.Duration, VideoPlayer.Duration);
            // NaN means automatic width, so Measure and Arrange below find the text's natural size
            // rather than an earlier fixed width.
            lblTotalTime.Width = Double.NaN;

            Size size = new Size(1, lblTotalTime.ActualHeight);
            lblTotalTime.Measure(size);
            lblTotalTime.Arrange(new Rect(size));
            lblTotalTime.UpdateLayout();

            /* Determine the necessary space for displaying the current time */
            lblTime.Text = new String(lblTotalTime.Text.Select(x => Char.IsDigit(x) ? '0' : x).ToArray());
            lblTime.Width = Double.NaN;

            size = new Size(1, lblTime.ActualHeight);
            lblTime.Measure(size);
            lblTime.Arrange(new Rect(size));
            lblTime.UpdateLayout();

            // The width is fixed before the real text goes in, so later shorter strings keep the
            // same width.
            lblTime.Width = lblTime.ActualWidth;
            lblTime.Text = GetTimeStr(0, VideoPlayer.Duration);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Called when [play pause click].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            VideoPlayer.IsPlaying = !VideoPlayer.IsPlaying;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Called when [rewind click].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnRewind_Click(object sender, RoutedEventArgs e)
        {
            // Skips back five seconds. Any clamping to the valid range is left to the
            // VideoPlayer.Position setter.
            VideoPlayer.Position -= 5.0;
        }

        /// <summary>
        /// Called when [forward click].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnForward_Click(object sender, RoutedEventArgs e)
        {
            VideoPlayer.Position += 5.0;
        }

        /// <summary>
        /// Gets the time from position.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <returns></returns>
        private double GetTimeFromPosition(double x)
        {
            // Maps a mouse X inside the slider to a time, leaving a 5-pixel inset at each end. On
            // a 210-pixel-wide slider with Maximum 100, x = 105 gives (100 / 200) * 100 = 50. The
            // result is clamped to 0..Maximum, so clicks on the inset return the ends.
            double time = (x - 5.0) / (slVideoProgress.ActualWidth - 10) * slVideoProgress.Maximum;

            return Math.Max(0, Math.Min(time, slVideoProgress.Maximum));
        }

        /// <summary>
        /// Handles the ValueChanged event of the slVideoProgress control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{System.Double}"/> instance containing the event data.</param>
        private void slVideoProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!disableSliderChangePosition)
            {
                VideoPlayer.Position = slVideoProgress.Value;
            }
        }

        /// <summary>
        /// Handles the PreviewMouseLeftButtonDown event of the slVideoProgress control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void slVideoProgress_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Capturing the mouse lets PreviewMouseMove keep seeking while the pointer is outside
            // the slider, until the button-up handler releases it.
            slVideoProgress.CaptureMouse();

            // Seeks from the pointer X through the same mapping as dragging, rather than waiting
            // for the slider's own value change.
            VideoPlayer.Position = GetTimeFromPosition(e.GetPosition(slVideoProgress).X);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Handles the PreviewMouseLeftButtonUp event of the slVideoProgress control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void slVideoProgress_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            slVideoProgress.ReleaseMouseCapture();
        }

        /// <summary>
        /// Handles the PreviewMouseMove event of the slVideoProgress control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void slVideoProgress_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (slVideoProgress.IsMouseCaptured)
            {
                VideoPlayer.Position = GetTimeFromPosition(e.GetPosition(slVideoProgress).X);
            }
        }

        public static void Show(Window owner, VideoConverterUI.Data.ConversionTaskItem taskItem)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Modal: returns only after the window has closed.
            new PlayerWindow(owner, taskItem).ShowDialog();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
