/*
 * Runs a modal editor that lets the user split a source video into clips, drop some of them and
 * write the result back to a ConversionTaskItem. Every clip carries a span in source time (Start,
 * End) and a span on the edited timeline (StartLocal, EndLocal), where the kept clips sit end to
 * end. Position, the timeline and the thumbnails all work in local time and convert through
 * LocalTimeToGlobal before seeking the player or naming thumbnail files. Clip arrays live in an
 * undo manager; each edit pushes a new array and then reruns the same refresh steps. Thumbnails
 * are extracted on a background task that is cancelled and awaited before it restarts, and the
 * player's frame callbacks move the playhead and skip the gaps between clips during playback.
 */
using PrideVex;
using BBLogLibraryCore;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using VCUtils;
using VideoConverterUI.Data;
using VideoLibrary;

namespace VideoConverterUI
{
    public partial class ClipperWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        /// <summary>
        /// Setting IsPlaying pauses or resumes the player through IsPlayingChanged, so playback is
        /// started and stopped by setting this property rather than by calling the player.
        /// </summary>
        public static readonly DependencyProperty IsPlayingProperty = DependencyProperty.Register("IsPlaying", typeof(bool), typeof(ClipperWindow), new PropertyMetadata(false, IsPlayingChanged));
        /// <summary>
        /// Holds the history of clip arrays; the Clips property reads its Current entry, so it must
        /// be set before anything reads Clips or Duration.
        /// </summary>
        public static readonly DependencyProperty UndoManagerProperty = DependencyProperty.Register("UndoManager", typeof(BBUndoManager<VCClip[]>), typeof(ClipperWindow));
        /// <summary>
        /// Recomputed by UpdateTimelinePos only while paused: true when the playhead lies strictly
        /// inside a clip, not on its start or end.
        /// </summary>
        public static readonly DependencyProperty IsCutAllowedProperty = DependencyProperty.Register("IsCutAllowed", typeof(bool), typeof(ClipperWindow));
        /// <summary>
        /// True when a clip is selected and more than one clip remains, matching DeleteClip's
        /// refusal to delete the only clip.
        /// </summary>
        public static readonly DependencyProperty IsDeleteAllowedProperty = DependencyProperty.Register("IsDeleteAllowed", typeof(bool), typeof(ClipperWindow));
        /// <summary>
        /// False only while a single clip spans the whole source from 0 to TotalDuration, which is
        /// the state Restore produces and the state OK stores as an empty list.
        /// </summary>
        public static readonly DependencyProperty IsRestoreAllowedProperty = DependencyProperty.Register("IsRestoreAllowed", typeof(bool), typeof(ClipperWindow));
        public static readonly DependencyProperty ClipItemProperty = DependencyProperty.Register("ClipItem", typeof(ClipItem), typeof(ClipperWindow));
        /// <summary>
        /// Multiplies the number of precomputed thumbnail times and divides their spacing in
        /// UpdateThumbs; at 1 neither changes.
        /// </summary>
        private static readonly int ThumbsExtraCountFactor = 1;

        /// <summary>
        /// Orders clips by Start so Array.BinarySearch can look up a source time; the probe clip
        /// has only Start set, and the array must already be sorted by Start.
        /// </summary>
        private class ClipGlobalComparer : IComparer<VCClip>
        {
            public int Compare(VCClip x, VCClip y)
            {
                return x.Start.CompareTo(y.Start);
            }
        }

        /// <summary>
        /// Same ordering on StartLocal, for searches on the edited timeline.
        /// </summary>
        private class ClipLocalComparer : IComparer<VCClip>
        {
            public int Compare(VCClip x, VCClip y)
            {
                return x.StartLocal.CompareTo(y.StartLocal);
            }
        }

        /// <summary>
        /// Decodes the source, draws frames into imgOriginal and reports each frame through
        /// OnNewFrame; it is set to null when the window closes, which UpdateThumbs and
        /// UpdateThumbsUI check.
        /// </summary>
        private AVPlayer pAVPlayer = null;
        private App app = ((App)System.Windows.Application.Current);
        /// <summary>
        /// The task being edited; its clip list and merge flag are written back only in
        /// btnOK_Click.
        /// </summary>
        private ConversionTaskItem TaskItem;
        /// <summary>
        /// Local times, ascending, at which thumbnail files are kept. They are computed for the
        /// full screen width, so resizing the window only re-picks from them, and the ascending
        /// order is what GetThumbByTime's binary search needs.
        /// </summary>
        private double[] allThumbs = null;

        /// <summary>
        /// One item per clip, in Clips order, rebuilt by UpdateClips after every change.
        /// </summary>
        public ObservableCollection<ClipItem> ClipsUI { get; private set; } = new ObservableCollection<ClipItem>();
        public bool IsPlaying
        {
            get { return (bool)GetValue(IsPlayingProperty); }
            set { SetValue(IsPlayingProperty, value); }
        }
        public BBUndoManager<VCClip[]> UndoManager
        {
            get { return (BBUndoManager<VCClip[]>)GetValue(UndoManagerProperty); }
            set { SetValue(UndoManagerProperty, value); }
        }
        public bool IsCutAllowed
        {
            get { return (bool)GetValue(IsCutAllowedProperty); }
            set { SetValue(IsCutAllowedProperty, value); }
        }
        public bool IsDeleteAllowed
        {
            get { return (bool)GetValue(IsDeleteAllowedProperty); }
            set { SetValue(IsDeleteAllowedProperty, value); }
        }
        public bool IsRestoreAllowed
        {
            get { return (bool)GetValue(IsRestoreAllowedProperty); }
            set { SetValue(IsRestoreAllowedProperty, value); }
        }
        public ClipItem SelectedClip
        {
            get { return (ClipItem)GetValue(ClipItemProperty); }
            set { SetValue(ClipItemProperty, value); }
        }
        /// <summary>
        /// The visible thumbnail strip, rebuilt for the current strip width by UpdateThumbsUI.
        /// </summary>
        public ObservableCollection<ThumbUIItem> ThumbsUI { get; private set; } = new ObservableCollection<ThumbUIItem>();
        /// <summary>
        /// Length of the edited timeline, taken as the last clip's EndLocal, so at least one clip
        /// must exist. Example: clips kept at source 5–15 s and 30–40 s give 20 s.
        /// </summary>
        public double Duration
        {
            get { return Clips[Clips.Length - 1].EndLocal; }
        }
        public double EndTime
        {
            get { return Clips[Clips.Length - 1].End; }
        }
        /// <summary>
        /// Length of the source file in seconds, or 0 when opening failed; it bounds the default
        /// single clip and the restore test.
        /// </summary>
        private double TotalDuration;
        private VCClip[] Clips
        {
            get { return UndoManager.Current; }
        }
        private double _Position;
        /// <summary>
        /// Playhead in local seconds. The setter clamps the value to 0..Duration, seeks the player
        /// to the matching source time and updates the time label and selected clip. It does not
        /// move the playhead element; UpdateTimelinePos does that, and OnNewFrame, OnLastFrame and
        /// the edit handlers call it.
        /// </summary>
        private double Position
        {
            get { return _Position; }
            set
            {
                if (_Position == value) return;
                _Position = Math.Min(Duration, Math.Max(0, value));
                pAVPlayer.Position = LocalTimeToGlobal(_Position);
                lblTime.Text = GetTimeStr(_Position, Duration);
                SelectClipByTime(_Position);
            }
        }

        /// <summary>
        /// Cancellation source and task of the running thumbnail extraction; CancelThumbsGeneration
        /// cancels and waits on them.
        /// </summary>
        private CancellationTokenSource generateThumbsTaskToken = null;
        private Task generateThumbsTask = null;
        /// <summary>
        /// One-shot flag set when OnNewFrame seeks over a gap, so that the first frame reported
        /// after that seek is ignored.
        /// </summary>
        private bool disableUpdatePos = false;

        public ClipperWindow(Window owner, ConversionTaskItem taskItem)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();

            Owner = owner;

            TaskItem = taskItem;
            string str = System.IO.Path.GetFileName(taskItem.Task.SourceFile);
            Title = string.Format(Properties.Resources.Cut_p, str);
            pAVPlayer = new AVPlayer(TaskManager.FFMpegPath, null, null, imgOriginal, null, OnNewFrame, OnPauseContinue, OnLastFrame);
            // The file is opened before the clips are built, because the default clip spans
            // TotalDuration, which OpenFile sets.
            OpenFile(TaskItem.Task.SourceFile);

            // A task without clips stands for the whole source; it becomes one clip covering
            // 0..TotalDuration in both time bases.
            VCClip[] clips = TaskItem.Task.Clips.ToArray();
            if (clips.Length == 0)
                clips = new VCClip[] { new VCClip { StartLocal = 0, EndLocal = TotalDuration, Start = 0, End = TotalDuration } };
            // Clips, Duration and every refresh below read UndoManager, so it is created before
            // them.
            UndoManager = new BBUndoManager<VCClip[]>(clips);
            tbMergeClips.IsChecked = TaskItem.Task.MergeClips;

            UpdateClips();
            UpdateVideoProps();
            // Seeks the player to the start and selects the first clip.
            UpdatePosition(0);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // A single clip covering the whole source is stored as an empty list, the form the
            // constructor turns back into one full clip.
            VCClip[] clips = new VCClip[0];
            if (Clips.Length > 1 || (Clips[0].Start != 0 || Clips[0].End != TotalDuration))
                clips = Clips;

            // When the counts differ, only a non-empty result counts as a change, so restoring
            // from 3 stored clips to none gives false while going from none to 2 gives true. Equal
            // counts are compared clip by clip.
            bool changed = false;
            if (clips.Length != TaskItem.Task.Clips.Count)
                changed = (clips.Length != 0);
            else
            {
                for (int i = 0; i < clips.Length; i++)
                    if (!clips[i].Equals(TaskItem.Task.Clips[i]))
                    {
                        changed = true;
                        break;
                    }
            }

            if (changed)
                app.vcStats.AddUsageStat(UsageStatAction.Clip, "", 1);

            // The stored list is replaced wholesale, then the task recomputes its profile data and
            // conversion kind from it.
            TaskItem.Task.Clips.Clear();
            TaskItem.Task.Clips.AddRange(clips);
            TaskItem.Task.MergeClips = tbMergeClips.IsChecked.Value;
            TaskItem.UpdateProfileData();
            TaskItem.UpdateConversionKind();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Clips: {0}", string.Join(", ", TaskItem.Task.Clips.Select(x => $"{x.Start.ToString("0.00", CultureInfo.InvariantCulture)}-{x.End.ToString("0.00", CultureInfo.InvariantCulture)}")));

            DialogResult = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, changed: {0}", changed);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            DialogResult = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private async void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Background extraction is stopped first because it reads TaskItem and posts UI
            // refreshes; then the player is closed and set to null before the collections are
            // emptied.
            CancelThumbsGeneration();
            await CloseFile();
            ClipsUI.Clear();
            ThumbsUI.Clear();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Thumbnails are set up here rather than in the constructor because UpdateThumbs reads
            // the window handle to find its screen, and that handle is not created until the
            // window is shown.
            UpdateThumbs();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Marks and labels depend on the canvas width and are redrawn; thumbnail files stay,
            // since allThumbs was sized for the whole screen, and only the visible strip is
            // rebuilt.
            RedrawTimeline();

            //Thumbs
            UpdateTimelinePos();
            UpdateThumbsUI();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateClips()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Items are rebuilt from Clips with their position in the array as index, then the
            // summary label shows the clip count and Duration.
            ClipsUI.Clear();
            int index = 0;
            foreach (VCClip clip in Clips)
                ClipsUI.Add(new ClipItem(this, clip, index++));

            if (Clips.Length == 1)
                lblClipsText.Text = string.Format(Properties.Resources.One_clip_duration_p, GetTimeStr(Duration, Duration));
            else
                lblClipsText.Text = string.Format(Properties.Resources.p_clips_duration_p, Clips.Length, GetTimeStr(Duration, Duration));

            UpdateRestoreAllowed();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private string GetThumbName(double time)
        {
            // Names come from the source time and the full source length rather than the edited
            // timeline, so a frame keeps the same file name across cuts, deletes and undo, and
            // UpdateThumbs can reuse the file. Colons and dots are replaced to form a file name.
            string sThumbName = GetTimeStr(time, pAVPlayer != null ? TotalDuration : 0).Replace(":", "_").Replace(".", "_") + ".jpg";
            return sThumbName;
        }

        private void CancelThumbsGeneration()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Cancellation is checked only between thumbnails, so Wait blocks the UI thread until
            // the frame being extracted finishes; the worker posts its UI work with BeginInvoke
            // and so does not wait on this thread.
            if (generateThumbsTaskToken != null)
                generateThumbsTaskToken.Cancel();
            if ((generateThumbsTask != null) && (!generateThumbsTask.IsCompleted))
                generateThumbsTask.Wait();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void GetThumbsCountAndLength(double width, out int count, out double length)
        {
            // Thumbnails are 48 units high, and their width follows the decoded aspect ratio,
            // rounded up to a half unit. Example: 1920×1080 gives 85.33, rounded to 85.5; a
            // 1280-wide strip then needs ceil(14.97) = 15 thumbs, and with Duration 600 s each
            // covers 600 × 85.5 / 1280 ≈ 40.1 s.
            double h = 48;
            double w = Math.Ceiling(((double)pAVPlayer.AVDecoder.DecodedWidth / pAVPlayer.AVDecoder.DecodedHeight) * h * 2) / 2;
            count = (int)Math.Ceiling(width / w);
            length = Duration * w / width;
        }

        private void UpdateThumbs()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (pAVPlayer == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), $"Exit, {nameof(pAVPlayer)} == null");
                return;
            }

            //Dirty Thumbs removal
            CancelThumbsGeneration();
            // Any running extraction is stopped before the strip and the time list are replaced.
            ThumbsUI.Clear();

            //Full working area
            var wpfScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
            // The working area of the window's screen, converted from pixels to WPF units, is the
            // widest the strip can get, so the precomputed times cover any window size on that
            // screen.
            System.Windows.Rect wpfScreenDimensions = BBUtils.PixelsToWPF(wpfScreen, new System.Windows.Rect(wpfScreen.WorkingArea.X, wpfScreen.WorkingArea.Y, wpfScreen.WorkingArea.Width, wpfScreen.WorkingArea.Height));
            double grid = 0;
            int count = 0;
            GetThumbsCountAndLength(wpfScreenDimensions.Width, out count, out grid);
            count = count * ThumbsExtraCountFactor;
            grid = grid / ThumbsExtraCountFactor;
            // Thumb i sits at local time i × grid, which keeps the array ascending.
            allThumbs = new double[count];
            for (int i = 0; i < count; i++)
                allThumbs[i] = i * grid;

            //Remove dirty thumbs
            if (!Directory.Exists(TaskItem.Task.GetClipThumbsPath()))
                Directory.CreateDirectory(TaskItem.Task.GetClipThumbsPath());
            // Files whose names match one of the new times are taken off the delete list and later
            // skipped by GenerateThumbs; every other file in the folder is deleted.
            List<string> dirtyThumbs = Directory.EnumerateFiles(TaskItem.Task.GetClipThumbsPath()).ToList();
            foreach (double time in allThumbs)
            {
                double globalTime = LocalTimeToGlobal(time);
                dirtyThumbs.Remove(System.IO.Path.Combine(TaskItem.Task.GetClipThumbsPath(), GetThumbName(globalTime)));
            }
            foreach (string dirtyThumb in dirtyThumbs)
                BBUtils.TryDeleteFile(dirtyThumb);

            //Run background task
            generateThumbsTaskToken = new CancellationTokenSource();
            // The previous run was cancelled and awaited at the top of this method, so only one
            // run writes files at a time.
            generateThumbsTask = GenerateThumbs(generateThumbsTaskToken.Token);
            // Clears the fields once the task ends so CancelThumbsGeneration has nothing to wait
            // on. This runs on a pool thread, and leaves the fields of a newer task alone.
            generateThumbsTask.ContinueWith(t =>
            {
                if (generateThumbsTask == t)
                {
                    generateThumbsTaskToken = null;
                    generateThumbsTask = null;
                }
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private Task GenerateThumbs(CancellationToken cancellationToken)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Clips is read here on the UI thread because it goes through a dependency property,
            // which cannot be read from a pool thread; the worker maps every time with this
            // snapshot.
            var clips = Clips;
            Task t = Task.Run(() =>
            {
                // The loop walks the array that is current when it starts; a later UpdateThumbs
                // cancels and waits for this run before replacing allThumbs.
                foreach (double time in allThumbs)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    double globalTime = LocalTimeToGlobal(time, clips);
                    string sThumbName = GetThumbName(globalTime);
                    // Frames already on disk are not extracted again. A new frame goes to a temp
                    // bitmap, AddClipThumb files it under the computed name, and the temp file is
                    // deleted whether or not extraction succeeded.
                    if (!File.Exists(Path.Combine(TaskItem.Task.GetClipThumbsPath(), sThumbName)))
                    {
                        string tempThumb = VCSettings.GetTempFile("vc_clip_thumb.bmp");
                        if (AVUtils.GetFrameFromVideo(TaskManager.FFMpegPath, TaskItem.Task.SourceFile, 0, globalTime, tempThumb))
                            TaskItem.Task.AddClipThumb(tempThumb, sThumbName);
                        BBUtils.TryDeleteFile(tempThumb);
                    }

                    // The strip is rebuilt after every thumbnail, existing or new, so images
                    // appear as they become available; a refresh queued before cancellation is
                    // dropped when it runs.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!cancellationToken.IsCancellationRequested)
                            UpdateThumbsUI();
                    }));
                }
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return t;
        }

        private void UpdateThumbsUI()
        {
            if (pAVPlayer == null)
                return;

            int count = 0;
            double step = 0;
            // The strip is normally no wider than the screen's working area, so this step is no
            // smaller than the allThumbs spacing, and each slot takes the precomputed thumb at or
            // after its time.
            GetThumbsCountAndLength(gridThumbs.ActualWidth, out count, out step);

            double time = 0;
            ThumbsUI.Clear();
            for (int i = 0; ((i < count) && (allThumbs != null)); i++)
            {
                ThumbsUI.Add(new ThumbUIItem(GetThumbByTime(time), ThumbsUI.Count > 0 ? ThumbsUI[0] : null, TaskItem));
                time += step;
            }
            UpdateClipsUI();
        }

        private void UpdateClipsUI()
        {
            foreach (ClipItem item in ClipsUI)
                item.RefreshUI();
        }

        internal string GetThumbByTime(double time)
        {
            if (allThumbs == null || allThumbs.Length == 0)
                return null;
            // An exact match uses that entry; otherwise the complement gives the first later
            // entry, clamped to the last. Example: with times 0, 40 and 80, a time of 50 picks 80,
            // and so does 100. The returned path may not exist yet while GenerateThumbs is
            // running.
            var index = Array.BinarySearch(allThumbs, time);
            if (index < 0)
            {
                index = ~index;
                index = Math.Min(index, allThumbs.Length - 1);
            }

            double globalTime = LocalTimeToGlobal(allThumbs[index]);
            string sThumbName = GetThumbName(globalTime);
            return Path.Combine(TaskItem.Task.GetClipThumbsPath(), sThumbName);
        }

        private static double RoundMarksTime(double value)
        {
            if (value == 0)
                return 0;
            // Rounds to one significant digit, then snaps that digit up to 1, 2, 5 or 10 while
            // keeping the power of ten. Example: 42 has offset -1, 42/10 rounds to 4, which
            // becomes 5 and is returned as 50; 0.042 has offset 2 and returns 0.05; 1.4 stays 1.
            // Zero is returned early because its logarithm is undefined.
            int offset = -(int)Math.Floor(Math.Log10(Math.Abs(value)));
            double rounded = ((offset >= 0) ? Math.Round(value, offset) : Math.Round(value / Math.Pow(10, -offset)) * Math.Pow(10, -offset)) * Math.Pow(10, offset);
            if (rounded > 5)
                rounded = 10;
            else if (rounded > 2)
                rounded = 5;
            return rounded / Math.Pow(10, offset);
        }

        private string MarkTimeFormat(double time, double MajorMarkTime, bool roundCeil = false)
        {
            if (roundCeil)
                time = Math.Ceiling(time);
            else
            {
                // Label times pick up floating-point error as RedrawTimeline steps x, so the
                // fraction is snapped to tenths below a 0.2 s step, to fifths below 0.5 s, and to
                // halves otherwise. Example: 49.9999 with a 50 s step becomes 50.
                double frac = time - Math.Round(time);
                if (MajorMarkTime < 0.2)
                    time = Math.Round(time, 1);
                else if (MajorMarkTime < 0.5)
                    time = Math.Round(time) + Math.Round(frac / 2, 1) * 2;
                else
                    time = Math.Round(time) + Math.Round(frac / 5, 1) * 5;
            }
            var ts = TimeSpan.FromSeconds(time);
            int hours = ts.Hours;
            int minutes = ts.Minutes;
            int seconds = ts.Seconds;
            int decimals = ts.Milliseconds / 100;
            // Leading units are dropped: 3725 s shows 1:02:05, 65 s shows 1:05, 2.5 s shows 2.5
            // and 7 s shows 7, so tenths appear only under a minute.
            string format;
            if (hours > 0)
                format = "{0}:{1:00}:{2:00}";
            else if (minutes > 0)
                format = "{1}:{2:00}";
            else if (decimals > 0)
                format = "{2}.{3}";
            else
                format = "{2}";

            return string.Format(format, hours, minutes, seconds, decimals);
        }

        private void RedrawTimeline()
        {
            Typeface face = new Typeface((System.Windows.Application.Current.Resources["VCFontFamily"] as FontFamily), FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);

            var width = cvTimeline.ActualWidth;
            var height = cvTimeline.ActualHeight;
            // Labelled marks aim for about 70 pixels apart, rounded to a 1-2-5 step; MinorMarkTime
            // and TinyMarkTime are spacings in pixels. Example: Duration 600 s over 1000 px gives
            // 0.6 s per pixel, 42 s rounds to 50 s, so labelled marks are 83.3 px apart and tiny
            // marks fall every 5 s, 8.33 px apart.
            var SecondsPerPixel = Duration / width;
            var MajorMarkTime = RoundMarksTime(SecondsPerPixel * 7 * 10);
            var PixelsPerSecond = 1 / SecondsPerPixel;
            var TinyMarkTime = MajorMarkTime / 10 / SecondsPerPixel;
            var MinorMarkTime = MajorMarkTime * PixelsPerSecond;

            //Draw marks
            StreamGeometry geometry = pathTimelineMarks.Data as StreamGeometry;
            // The geometry held by the XAML path is cleared and refilled, so each redraw replaces
            // the previous marks.
            geometry.Clear();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                // Tiny marks are 3 units tall on the bottom edge; the marks at MinorMarkTime
                // spacing are 6 tall and start one unit higher.
                double y1 = height - 1;
                double x = 0;
                while (x < width)
                {
                    ctx.BeginFigure(new Point(x, height), false, false);
                    ctx.LineTo(new Point(x, height - 3), true, false);
                    x += TinyMarkTime;
                }
                x = 0;
                while (x < width)
                {
                    ctx.BeginFigure(new Point(x, y1), false, false);
                    ctx.LineTo(new Point(x, y1 - 6), true, false);
                    x += MinorMarkTime;
                }
            }

            //Draw text
            GeometryGroup group = pathTimelineTime.Data as GeometryGroup;
            group.Children.Clear();
            {
                double x = 0;
                while (x < width)
                {
                    double time = x / PixelsPerSecond;

                    FormattedText text = new FormattedText(MarkTimeFormat(time, MajorMarkTime, false), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, 10, Brushes.White);
                    // Each label is centred on its mark but shifted left when it would run past
                    // the right edge.
                    double x1 = x - text.Width / 2;
                    x1 = Math.Min(x1, width - text.Width);
                    Geometry g1 = text.BuildGeometry(new Point(x1, -2));
                    group.Children.Add(g1);

                    x += MinorMarkTime;
                }
            }
        }

        private int FindClipByGlobalTime(double time, out bool insideClip, VCClip[] clips = null)
        {
            if (clips == null)
                clips = Clips;
            // The search yields an exact match or the first clip starting later. The first test
            // holds only when time equals that clip's Start, and a time inside the previous clip
            // moves back to it. Example with clips 0–10 and 20–30: 20 gives 1 inside, 5 gives 0
            // inside, 15 gives 1 outside (the next clip) and 30 gives 2, past the end, outside.
            int index = Array.BinarySearch(clips, new VCClip { Start = time }, new ClipGlobalComparer());
            if (index < 0)
                index = ~index;

            insideClip = false;
            if ((index < clips.Length) && (time >= clips[index].Start) && ((time < clips[index].End) || (index == clips.Length - 1 && time == clips[index].End)))
                insideClip = true;
            else if (index > 0 && (time >= clips[index - 1].Start) && (time < clips[index - 1].End))
            {
                insideClip = true;
                index--;
            }

            return index;
        }

        private int FindClipByLocalTime(double time, out bool insideClip, VCClip[] clips = null)
        {
            if (clips == null)
                clips = Clips;
            // Same search on StartLocal and EndLocal, used by the playhead and the edits, which
            // work in local time.
            int index = Array.BinarySearch(clips, new VCClip { StartLocal = time }, new ClipLocalComparer());
            if (index < 0)
                index = ~index;

            insideClip = false;
            if ((index < clips.Length) && (time >= clips[index].StartLocal) && ((time < clips[index].EndLocal) || (index == clips.Length - 1 && time == clips[index].EndLocal)))
                insideClip = true;
            else if (index > 0 && (time >= clips[index - 1].StartLocal) && (time < clips[index - 1].EndLocal))
            {
                insideClip = true;
                index--;
            }

            return index;
        }

        private double LocalTimeToGlobal(double time, VCClip[] clips = null)
        {
            if (clips == null)
                clips = Clips;
            bool insideClip = false;
            int index = FindClipByLocalTime(time, out insideClip, clips);
            // A time inside a clip keeps its offset from the clip start, a time before a clip maps
            // to that clip's Start, and a time past every clip maps to the last End. Example:
            // local 0–10 at source 5–15 and local 10–20 at source 30–40 map local 12 to 32 and
            // local 20 to 40.
            if (insideClip || index < clips.Length)
                return clips[index].Start + Math.Max(0, time - clips[index].StartLocal);
            else
                return clips[clips.Length - 1].End;
        }

        private double GlobalTimeToLocal(double time, VCClip[] clips = null)
        {
            if (clips == null)
                clips = Clips;
            bool insideClip = false;
            int index = FindClipByGlobalTime(time, out insideClip, clips);
            if (insideClip || index < clips.Length)
                return clips[index].StartLocal + Math.Max(0, time - clips[index].Start);
            else
                return clips[clips.Length - 1].EndLocal;
        }

        /// <summary>
        /// Linear mapping between local time and canvas x, used both ways: with Duration 600 s on a
        /// 1200-wide canvas, 150 s is at x 300.
        /// </summary>
        private double TimeToPos(double time)
        {
            return time * cvTimeline.ActualWidth / Duration;
        }

        private double PosToTime(double pos)
        {
            return pos * Duration / cvTimeline.ActualWidth;
        }

        private void UpdateTimelinePos()
        {
            double time = Position;
            double pos = TimeToPos(time);
            // The left margin centres the playhead element on the position.
            gridTimelinePos.Margin = new Thickness(pos - gridTimelinePos.ActualWidth / 2, 0, -16, 0);

            // During playback IsCutAllowed keeps its last value; when paused, a position on a clip
            // boundary disables cutting, since one part would be empty.
            if (!IsPlaying)
            {
                bool insideClip = false;
                int index = FindClipByLocalTime(time, out insideClip);
                IsCutAllowed = insideClip && (time > Clips[index].StartLocal) && (time < Clips[index].EndLocal);
            }
        }

        private void gridTimeline_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving here when the
            // pointer leaves the timeline during a drag.
            gridTimeline.CaptureMouse();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void gridTimeline_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (gridTimeline.IsMouseCaptured)
            {
                var curPos = e.GetPosition(gridTimeline);
                Position = PosToTime(curPos.X);

                gridTimeline.ReleaseMouseCapture();
                Keyboard.Focus(gridTimelinePos);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void gridTimeline_MouseMove(object sender, MouseEventArgs e)
        {
            // Scrubs only while a drag that started on the timeline holds capture; every move
            // seeks the player through Position.
            if (gridTimeline.IsMouseCaptured)
            {
                var curPos = e.GetPosition(gridTimeline);
                Position = PosToTime(curPos.X);
            }
        }

        private void SelectClipByTime(double time)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool insideClip = false;
            int index = FindClipByLocalTime(time, out insideClip);
            // A time past every clip selects the last clip. The item is matched by StartLocal, so
            // ClipsUI must be in step with Clips.
            index = Math.Min(index, Clips.Length - 1);
            ClipItem clip = ClipsUI.FirstOrDefault(x => x.StartLocal == Clips[index].StartLocal);

            // The list is scrolled and refreshed only when the selection changes, since OnNewFrame
            // calls this for every frame.
            if (clip != SelectedClip)
            {
                SelectedClip = clip;
                BBUtils.BringControlIntoView(icClips, SelectedClip);
                UpdateClipsUI();
                UpdateDeleteAllowed();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateDeleteAllowed()
        {
            IsDeleteAllowed = (SelectedClip != null) && (Clips.Length > 1);
        }

        private void UpdateRestoreAllowed()
        {
            IsRestoreAllowed = Clips.Length > 1 || Clips[0].Start != 0 || Clips[0].End != TotalDuration;
        }

        private void UpdatePosition(double time)
        {
            // The setter keeps the position at 0 or above, so -1 makes its equality test fail and
            // it seeks again even for the same time, as needed after the clip set changes and the
            // same local time maps to another source time.
            _Position = -1;
            Position = time;
        }

        private void btnCutClip_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool insideClip = false;
            int index = FindClipByLocalTime(Position, out insideClip);
            // Cutting at a clip's start would leave an empty first part, so nothing happens there.
            if (insideClip && (Position != Clips[index].StartLocal))
            {
                double posInPixels = TimeToPos(Position);

                List<VCClip> clips = Clips.ToList();
                // The clip is duplicated; the first copy ends at the position and the second
                // starts there, each keeping its offset between time bases. Example: local 0–10 at
                // source 5–15 cut at 4 gives local 0–4 at source 5–9 and local 4–10 at source
                // 9–15.
                clips.Insert(index, clips[index]);
                VCClip clip = clips[index];
                clip.EndLocal = Position;
                clip.End = clip.Start + clip.EndLocal - clip.StartLocal;
                clips[index] = clip;

                clip = clips[index + 1];
                clip.StartLocal = Position;
                clip.Start = clip.End - clip.EndLocal + clip.StartLocal;
                clips[index + 1] = clip;

                // A cut leaves Duration and the time mapping unchanged, so thumbnails and marks
                // are not rebuilt; UpdateTimelinePos then disables a second cut at the same spot,
                // which is now a clip start.
                UndoManager.CreateUndo(clips.ToArray());
                UpdateClips();
                UpdatePosition(PosToTime(posInPixels));
                UpdateTimelinePos();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void DeleteClip(ClipItem clip)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (clip == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, clip == null");
                return;
            }
            if (Clips.Length < 2)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, can't delete single clip");
                return;
            }

            // The playhead keeps its pixel rather than its time, because Duration changes.
            // Example: at x 300 of a 1200-wide timeline with Duration 600 s it is at 150 s; after
            // Duration drops to 400 s it sits at 100 s.
            double posInPixels = TimeToPos(Position);

            CancelThumbsGeneration();
            int clipIndex = Array.FindIndex(Clips, x => x.Start == clip.Start);
            List<VCClip> clips = Clips.ToList();
            clips.RemoveAt(clipIndex);

            // Local times are rebuilt from 0 so the remaining clips sit end to end. Example: clips
            // at source 0–10, 20–30 and 40–50 with the middle one deleted leave local 0–10 and
            // 10–20.
            double localTime = 0;
            for (int i = 0; i < clips.Count; i++)
            {
                VCClip localClip = clips[i];
                localClip.StartLocal = localTime;
                localClip.EndLocal = localClip.StartLocal + localClip.End - localClip.Start;
                clips[i] = localClip;
                localTime = localClip.EndLocal;
            }

            // The new array becomes the undo state; labels, marks and thumbnails are then
            // refreshed, since Duration and the mapping to source time changed.
            UndoManager.CreateUndo(clips.ToArray());
            UpdateClips();
            UpdateVideoProps();
            RedrawTimeline();
            UpdateThumbs();

            UpdatePosition(PosToTime(posInPixels));
            UpdateTimelinePos();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnDeleteSelectedClip_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            DeleteClip(SelectedClip);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnDeleteClip_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            ClipItem item = ((sender as FrameworkElement).DataContext as ClipItem);
            DeleteClip(item);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnUndo_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Undo, Redo and Restore follow DeleteClip's sequence: keep the playhead pixel, stop
            // thumbnail work, change the state, refresh everything that depends on Duration or the
            // mapping, then seek again.
            double posInPixels = TimeToPos(Position);
            CancelThumbsGeneration();
            UndoManager.Undo();
            UpdateClips();
            UpdateVideoProps();
            RedrawTimeline();
            UpdateThumbs();

            UpdatePosition(PosToTime(posInPixels));
            UpdateTimelinePos();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnRedo_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            double posInPixels = TimeToPos(Position);
            CancelThumbsGeneration();
            UndoManager.Redo();
            UpdateClips();
            UpdateVideoProps();
            RedrawTimeline();
            UpdateThumbs();

            UpdatePosition(PosToTime(posInPixels));
            UpdateTimelinePos();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            double posInPixels = TimeToPos(Position);
            CancelThumbsGeneration();
            // Restore pushes the full-source clip as a new state, so the restore itself can be
            // undone.
            VCClip[] clips = new VCClip[] { new VCClip { StartLocal = 0, EndLocal = TotalDuration, Start = 0, End = TotalDuration } };
            UndoManager.CreateUndo(clips);
            UpdateClips();
            UpdateVideoProps();
            RedrawTimeline();
            UpdateThumbs();

            UpdatePosition(PosToTime(posInPixels));
            UpdateTimelinePos();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void brdClipItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Selecting by click refreshes only the newly selected and previously selected items
            // and leaves the playhead where it is.
            ClipItem prevSel = SelectedClip;
            SelectedClip = ((sender as FrameworkElement).DataContext as ClipItem);
            SelectedClip.RefreshUI();

            if (prevSel != null)
                prevSel.RefreshUI();

            UpdateDeleteAllowed();
        }

        private static void IsPlayingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            ClipperWindow that = (d as ClipperWindow);
            // Starting playback at the end first moves to 0, which seeks the player, so play
            // restarts from the beginning.
            if (that.IsPlaying && (that.Position == that.Duration))
                that.Position = 0;
            that.pAVPlayer.Paused = !that.IsPlaying;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal string GetTimeStr(double time, double totalTime)
        {
            return BBUtils.TimeToStringSecondDecimal(time, BBUtils.TimeRoundKind.Milliseconds, totalTime);
        }

        private void UpdateVideoProps()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            lblTotalTime.Text = GetTimeStr(Duration, Duration);

            // Resetting the width to NaN lets the label size to its new text before it is
            // measured.
            lblTotalTime.Width = Double.NaN;
            Size availableSize = new Size { Width = 1, Height = lblTotalTime.ActualHeight };
            lblTotalTime.Measure(availableSize);
            lblTotalTime.Arrange(new Rect(availableSize));
            lblTotalTime.UpdateLayout();

            // The running time label is laid out with the total time's text, every digit set to 0,
            // and its width is then fixed to that result so it keeps one width as the digits
            // change.
            lblTime.Text = new string(lblTotalTime.Text.Select(x => (Char.IsDigit(x) ? '0' : x)).ToArray());

            lblTime.Width = Double.NaN;
            availableSize = new Size { Width = 1, Height = lblTime.ActualHeight };
            lblTime.Measure(availableSize);
            lblTime.Arrange(new Rect(availableSize));
            lblTime.UpdateLayout();
            lblTime.Width = lblTime.ActualWidth;

            lblTime.Text = GetTimeStr(0, Duration);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private bool OpenFile(string sFilename)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool ret = false;
            ret = pAVPlayer.OpenFile(sFilename, 1, TaskItem.AudioTrackIndex);
            // On failure TotalDuration is 0, so the default clip built in the constructor is
            // empty.
            TotalDuration = ret ? pAVPlayer.AVDecoder.DurationSecs : 0;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", ret);

            return ret;
        }

        private async Task CloseFile()
        {
            if (pAVPlayer != null)
                await pAVPlayer.CloseFile();
            // A null player makes UpdateThumbs and UpdateThumbsUI return early after the window
            // closes.
            pAVPlayer = null;
        }

        private void OnNewFrame(double time, bool bFirstFrameAfterSeek)
        {
            // The first frame reported after a gap-skipping seek issued below is ignored once, and
            // the flag is cleared.
            if (bFirstFrameAfterSeek && disableUpdatePos)
            {
                disableUpdatePos = false;
                return;
            }

            // A frame in a gap maps to the next clip's StartLocal and one past every clip maps to
            // Duration. _Position is written directly so the setter does not seek the player back
            // on every frame.
            bool insideClip = false;
            int index = FindClipByGlobalTime(time, out insideClip);
            if (insideClip || index < Clips.Length)
                _Position = Clips[index].StartLocal + Math.Max(0, time - Clips[index].Start);
            else
                _Position = Clips[Clips.Length - 1].EndLocal;
            lblTime.Text = GetTimeStr(_Position, Duration);
            SelectClipByTime(_Position);
            UpdateTimelinePos();

            // A frame outside every kept clip means playback ran into a removed stretch: past the
            // last clip playback stops, otherwise the player jumps to the next clip's Start.
            // Example: with clips at source 0–10 and 20–30, a frame at 10.04 seeks to 20 and one
            // at 30.04 stops playback.
            if (!insideClip)
            {
                if (index == Clips.Length)
                {
                    IsPlaying = false;
                    return;
                }
                disableUpdatePos = true;
                pAVPlayer.Seek(Clips[index].Start);
            }
        }

        private void OnPauseContinue(bool bPaused)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter bPaused: {0}", bPaused);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void OnLastFrame()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The update is posted to the dispatcher; it stops playback and parks the playhead at
            // Duration without seeking the player.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                IsPlaying = false;
                _Position = Duration;
                lblTime.Text = GetTimeStr(_Position, Duration);
                SelectClipByTime(_Position);
                UpdateTimelinePos();
            }));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            IsPlaying = !IsPlaying;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnRewind_Click(object sender, RoutedEventArgs e)
        {
            bool insideClip = false;
            int index = FindClipByLocalTime(Position, out insideClip);
            // Moves to the start of the current clip, or to the previous clip's start when already
            // there. Example: with clips local 0–10 and 10–20, pressing from 15 goes to 10 and
            // pressing again goes to 0.
            index = Math.Max(Math.Min(index, Clips.Length - 1), 0);
            if ((index > 0) && (Position == Clips[index].StartLocal))
                index--;
            Position = Clips[index].StartLocal;
        }

        private void btnForward_Click(object sender, RoutedEventArgs e)
        {
            bool insideClip = false;
            int index = FindClipByLocalTime(Position, out insideClip);
            index = Math.Max(Math.Min(index, Clips.Length - 1), 0);
            // The end of the current clip equals the next clip's StartLocal; at Duration the
            // past-the-end index is clamped to the last clip, so the playhead stays put.
            Position = Clips[index].EndLocal;
        }

        private void btnRewindSmall_Click(object sender, RoutedEventArgs e)
        {
            // Steps of 1 s here and 0.1 s in MetroWindow_KeyDown; the Position setter clamps them
            // to 0..Duration.
            Position -= 1.0;
        }

        private void btnForwardSmall_Click(object sender, RoutedEventArgs e)
        {
            Position += 1.0;
        }

        private void MetroWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left)
            {
                Position -= 0.1;
                e.Handled = true;
            }

            if (e.Key == Key.Right)
            {
                Position += 0.1;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the editor modally for the task and returns true only when OK set DialogResult,
        /// which is also the only path that updates the task.
        /// </summary>
        public static bool Show(Window owner, ConversionTaskItem taskItem)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            ClipperWindow ClipperWindow = new ClipperWindow(owner, taskItem);
            bool result = ((ClipperWindow.ShowDialog() == true));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }
    }
}
