  /*
   * Runs a modal editor for one conversion task's crop, watermark, colour adjustment, speed and
   * subtitle settings, with a live preview player. The constructor connects the task's effect
   * objects to the player and snapshots them. Effect objects that raise OnAVPlayerUpdated all lead
   * into UpdatePlayerEffects, which reorders the player's filter lists and redraws the frame.
   * Mouse drags on the crop rectangle and watermark overlays are tracked in screen units as
   * margins and scale transforms, and are turned back into source or profile pixels when the
   * button is released. On close, the snapshot is either committed, with usage statistics and an
   * optional copy to all other tasks, or rolled back, depending on DialogResult.
   */
  using System;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Media;
  using System.Windows.Input;
  using System.Windows.Shapes;
  using FBThirdPartyToolkit.MahApps;
  using BBCustomControlsNew;
  using VCUtils;
  using PrideVex;
  using VideoConverterUI.Properties;
  using Microsoft.Win32;
  using BBLogLibraryCore;
  using System.ComponentModel;
  
  namespace VideoConverterUI
  {
      public partial class EffectsSettings : MetroWindow
      {
          /// <summary>
          /// Holds a new adjust-effect object built in the constructor. Crop, watermark and
          /// subtitles, by contrast, are the task's own instances. All four are dependency
          /// properties so the XAML can bind to them.
          /// </summary>
          public static readonly DependencyProperty AdjustEffectUIProperty = DependencyProperty.Register ("AdjustEffectUI", typeof (VideoConverterUI.Data.AdjustEffectUI), typeof (EffectsSettings));
          public VideoConverterUI.Data.AdjustEffectUI AdjustEffectUI
          {
              get
              {
                  return (VideoConverterUI.Data.AdjustEffectUI)GetValue (AdjustEffectUIProperty);
              }
              set
              {
                  SetValue (AdjustEffectUIProperty, value);
              }
          }
  
          /// <summary>
          /// The task's own crop object. Its PropertyChanged redraws the crop overlay, and the
          /// handlers are detached in MetroWindow_Closed.
          /// </summary>
          public static readonly DependencyProperty CropEffectUIProperty = DependencyProperty.Register ("CropEffectUI", typeof (VideoConverterUI.Data.CropEffectUI), typeof (EffectsSettings));
          public VideoConverterUI.Data.CropEffectUI CropEffectUI
          {
              get
              {
                  return (VideoConverterUI.Data.CropEffectUI)GetValue (CropEffectUIProperty);
              }
              set
              {
                  SetValue (CropEffectUIProperty, value);
              }
          }
  
          public static readonly DependencyProperty WatermarkEffectUIProperty = DependencyProperty.Register ("WatermarkEffectUI", typeof (VideoConverterUI.Data.WatermarkEffectUI), typeof (EffectsSettings));
          public VideoConverterUI.Data.WatermarkEffectUI WatermarkEffectUI
          {
              get
              {
                  return (VideoConverterUI.Data.WatermarkEffectUI)GetValue (WatermarkEffectUIProperty);
              }
              set
              {
                  SetValue (WatermarkEffectUIProperty, value);
              }
          }
  
          public static readonly DependencyProperty SubtitlesProperty = DependencyProperty.Register("Subtitles", typeof(VideoConverterUI.Data.SubtitleSettings), typeof(EffectsSettings));
          public VideoConverterUI.Data.SubtitleSettings Subtitles
          {
              get
              {
                  return (VideoConverterUI.Data.SubtitleSettings)GetValue(SubtitlesProperty);
              }
              set
              {
                  SetValue(SubtitlesProperty, value);
              }
          }
  
          /// <summary>
          /// IsAtStart and IsAtEnd are recomputed on each player position notification by exact
          /// comparison with 0 and with Duration. The constructor sets IsAtStart to true before any
          /// playback.
          /// </summary>
          public static readonly DependencyProperty IsAtStartProperty = DependencyProperty.Register("IsAtStart", typeof(bool), typeof(EffectsSettings));
          public bool IsAtStart
          {
              get
              {
                  return (bool)GetValue(IsAtStartProperty);
              }
              set
              {
                  SetValue(IsAtStartProperty, value);
              }
          }
  
          public static readonly DependencyProperty IsAtEndProperty = DependencyProperty.Register("IsAtEnd", typeof(bool), typeof(EffectsSettings));
          public bool IsAtEnd
          {
              get
              {
                  return (bool)GetValue(IsAtEndProperty);
              }
              set
              {
                  SetValue(IsAtEndProperty, value);
              }
          }
  
          /// <summary>
          /// Speed defaults to 1, and each change runs SpeedChanged, which snaps the value to a
          /// step and writes it to the task. A change callback only fires when the value really
          /// changes, so assigning 1 while Speed is already 1 does nothing.
          /// </summary>
          public static readonly DependencyProperty SpeedProperty = DependencyProperty.Register("Speed", typeof(double), typeof(EffectsSettings), new PropertyMetadata((double)1, new PropertyChangedCallback(SpeedChanged)));
          public double Speed
          {
              get
              {
                  return (double)GetValue(SpeedProperty);
              }
              set
              {
                  SetValue(SpeedProperty, value);
              }
          }
  
          public static readonly DependencyProperty VideoPlayerProperty = DependencyProperty.Register("VideoPlayer", typeof (VideoConverterUI.Data.VideoPlayer), typeof (EffectsSettings));
          public VideoConverterUI.Data.VideoPlayer VideoPlayer
          {
              get
              {
                  return (VideoConverterUI.Data.VideoPlayer)GetValue (VideoPlayerProperty);
              }
              set
              {
                  SetValue (VideoPlayerProperty, value);
              }
          }

          /// <summary>
          /// The task being edited. It is set once in the constructor and read by the sizing,
          /// commit, rollback and apply-to-all code.
          /// </summary>
          VideoConverterUI.Data.ConversionTaskItem TaskItem;
  
          /// <summary>
          /// Null whenever the application's main window is not a MainWindow, because of the
          /// as-cast.
          /// </summary>
          MainWindow mainWindow
          {
              get
              {
                  return Application.Current.MainWindow as MainWindow;
              }
          }

          /// <summary>
          /// The cast runs when the window is constructed. The field is used only to record usage
          /// statistics in CommitSettings.
          /// </summary>
          App app = (App)Application.Current;
          
          /// <summary>
          /// Reads through VideoPlayer, so it throws a null reference until the constructor has
          /// assigned VideoPlayer. That is why the player is created before any effect object is
          /// connected.
          /// </summary>
          VideoLibrary.AVPlayer pAVPlayer
          {
              get
              {
                  return VideoPlayer.pAVPlayer;
              }
          }
  
          /// <summary>
          /// Screen pixels per output-profile pixel in the preview pane. It is computed only in
          /// UpdateSizes, so it stays 0 until the window has loaded.
          /// </summary>
          double PreviewImageUIScale;
          /// <summary>
          /// Fit-inside scale from decoded source pixels to gridContainer, taking the smaller of
          /// the two axis ratios and recomputed from current layout on each read. Example: an
          /// 800x450 container and a 1440x1080 source give min(0.556, 0.417) = 0.417, so the image
          /// is shown at 600x450.
          /// </summary>
          double OrigImageUIScale
          {
              get
              {
                  return Math.Min(gridContainer.ActualWidth / pAVPlayer.AVDecoder.DecodedWidth, gridContainer.ActualHeight / pAVPlayer.AVDecoder.DecodedHeight);
              }
          }
          double OrigImageUIWidth
          {
              get
              {
                  return pAVPlayer.AVDecoder.DecodedWidth * OrigImageUIScale;
              }
          }
          double OrigImageUIHeight
          {
              get
              {
                  return pAVPlayer.AVDecoder.DecodedHeight * OrigImageUIScale;
              }
          }
          /// <summary>
          /// Drag state shared by the crop and watermark handlers. thumbMargin is the overlay's
          /// margin and thumbPnt the cursor position at mouse down. Each MouseMove measures its
          /// offset from these values, not from the previous move, so rounding does not build up
          /// during a drag.
          /// </summary>
          Thickness thumbMargin;
          Point thumbPnt;
          /// <summary>
          /// Raised while code sets the slider itself. It stops slVideoProgress_ValueChanged from
          /// seeking the player to that value, and position notifications that arrive meanwhile are
          /// ignored.
          /// </summary>
          bool disableSliderChangePosition = false;
          /// <summary>
          /// Task speed at the last backup or commit. It is restored on rollback and compared
          /// against when recording the speed statistic.
          /// </summary>
          double backupSpeed = 1;
  
          /// <summary>
          /// The order of steps matters. VideoPlayer comes first because pAVPlayer reads through
          /// it, then the effect objects are attached to the player. BackupSettings runs before
          /// Speed is assigned because SpeedChanged may overwrite the task's speed with a snapped
          /// value. UpdatePlayerEffects then applies the sorted filters once.
          /// </summary>
          public EffectsSettings(Window owner, VideoConverterUI.Data.ConversionTaskItem taskItem)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              InitializeComponent();
  
              Owner = owner;

              TaskItem = taskItem;
              Title = System.IO.Path.GetFileName(taskItem.Task.SourceFile);
              
              VideoPlayer = new VideoConverterUI.Data.VideoPlayer(taskItem, imgOriginal, imgPreview);
              VideoPlayer.PropertyChanged += VideoPlayer_PropertyChanged;
              // The slider range uses the same units as VideoPlayer.Position. SpeedChanged resets
              // it whenever the duration changes.
              slVideoProgress.Maximum = VideoPlayer.Duration;
  
              // adjust
              AdjustEffectUI = new VideoConverterUI.Data.AdjustEffectUI(taskItem, pAVPlayer);
              AdjustEffectUI.OnAVPlayerUpdated += Effect_OnAVPlayerUpdated;
  
              // Crop and watermark objects belong to the task, so edits made here change the task
              // directly until RollbackSettings restores them.
              CropEffectUI = TaskItem.CropEffectUI;
              CropEffectUI.PropertyChanged += Effect_PropertyChanged;
              CropEffectUI.OnAVPlayerUpdated += Effect_OnAVPlayerUpdated;
              CropEffectUI.SetAVPlayer(pAVPlayer);
              
              WatermarkEffectUI = TaskItem.WatermarkEffectUI;
              WatermarkEffectUI.PropertyChanged += Effect_PropertyChanged;
  
              Subtitles = TaskItem.Subtitles;
              Subtitles.OnAVPlayerUpdated += Effect_OnAVPlayerUpdated;
              Subtitles.SetAVPlayer(pAVPlayer);

              BackupSettings();
              UpdateVideoProps();
              IsAtStart = true;
              // Any value other than the current 1 fires SpeedChanged, which snaps it to a step,
              // writes it back to the task and resynchronises the player and slider.
              Speed = TaskItem.Task.Speed;
              UpdatePlayerEffects();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          /// <summary>
          /// Layout sizes exist only after loading, so this is the first point at which the
          /// overlays can be placed.
          /// </summary>
          private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              UpdateSizes();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e)
          {
              UpdateSizes();
          }
          
          /// <summary>
          /// Puts the player below the tab headers and fits the preview pane to the output
          /// profile's aspect ratio. It then redraws all overlays, because they depend on both
          /// scales. Example: a 1280x720 profile in an 800x600 container gives scale min(0.625,
          /// 0.833) = 0.625 and an 800x450 pane.
          /// </summary>
          private void UpdateSizes()
          {
              // The header height comes from the TabPanel that is the parent of the selected
              // TabItem. If no tab is selected, the as-casts give null and the next line throws.
              TabPanel tabPanel = TreeHelper.GetParentObject(tabControl.SelectedItem as TabItem) as TabPanel;
              gridPlayer.Margin = new Thickness(8, tabPanel.ActualHeight + 8, 0, 8);
  
              PreviewImageUIScale = Math.Min(gridContainer.ActualWidth / TaskItem.Profile.DimensionsWidth, gridContainer.ActualHeight / TaskItem.Profile.DimensionsHeight);
              gridPreviewContainer.Width = TaskItem.Profile.DimensionsWidth * PreviewImageUIScale;
              gridPreviewContainer.Height = TaskItem.Profile.DimensionsHeight * PreviewImageUIScale;
  
              UpdateCropUI(CropEffectUI.CropRect);
              UpdateWatermarkTextUI();
              UpdateWatermarkImageUI();
          }
  
          /// <summary>
          /// Releases the player's open file as the window closes. The close itself is not
          /// cancelled.
          /// </summary>
          private async void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

              await VideoPlayer.CloseFile();
  
              BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
          }
          
          /// <summary>
          /// Detaches this window's handlers and the player from the task-owned effect objects
          /// before committing or rolling back, so changes made by commit or rollback no longer
          /// reach this window. Only a DialogResult of true commits; any other value rolls back.
          /// </summary>
          private void MetroWindow_Closed(object sender, EventArgs e)
          {
              BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
                      
              CropEffectUI.PropertyChanged -= Effect_PropertyChanged;
              CropEffectUI.OnAVPlayerUpdated -= Effect_OnAVPlayerUpdated;
              CropEffectUI.SetAVPlayer(null);
              WatermarkEffectUI.PropertyChanged -= Effect_PropertyChanged;
              Subtitles.SetAVPlayer(null);
              Subtitles.OnAVPlayerUpdated -= Effect_OnAVPlayerUpdated;
              
              if (DialogResult == true)
                  CommitSettings();
              else
                  RollbackSettings();
  
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          /// <summary>
          /// Keeps the time label, start/end flags and slider in step with playback. The flag is
          /// raised around the slider update so its ValueChanged handler does not seek the player
          /// to the value the player just reported.
          /// </summary>
          void VideoPlayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
          {
              if ((e.PropertyName == "Position") && !disableSliderChangePosition)
              {
                  lblTime.Text = GetTimeStr(VideoPlayer.Position, VideoPlayer.Duration);
  
                  IsAtStart = VideoPlayer.Position == 0;
                  IsAtEnd = VideoPlayer.Position == VideoPlayer.Duration;

                  disableSliderChangePosition = true;
                  slVideoProgress.Value = VideoPlayer.Position;
                  disableSliderChangePosition = false;
              }
          }
          
          /// <summary>
          /// Raised by the adjust, crop and subtitle objects when their change affects the player's
          /// filters.
          /// </summary>
          private void Effect_OnAVPlayerUpdated(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
              
              UpdatePlayerEffects();
  
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          /// <summary>
          /// Redraws only the overlay whose geometry changed and ignores other property names. The
          /// two checks are separate because the sender is compared with each object in turn.
          /// </summary>
          private void Effect_PropertyChanged(object sender, PropertyChangedEventArgs e)
          {
              if (sender == CropEffectUI)
              {
                  if ((e.PropertyName == "CropRect") || (e.PropertyName == "CropRectWidth") || (e.PropertyName == "CropRectHeight"))
                      UpdateCropUI(CropEffectUI.CropRect);
              }
  
              if (sender == WatermarkEffectUI)
              {
                  if ((e.PropertyName == "TextBoundingBox") || (e.PropertyName == "TextScale"))
                      UpdateWatermarkTextUI();
                  else if ((e.PropertyName == "ImageBoundingBox") || (e.PropertyName == "ImageScale") || (e.PropertyName == "ImageDPIScale"))
                      UpdateWatermarkImageUI();
              }
          }
  
          /// <summary>
          /// Orders the filters by TaskManager.GetAVEffectOrder before the player rebuilds them.
          /// The before-profile list is sorted in place with List.Sort, which does not keep the
          /// order of equal keys, while the after-profile list is replaced by a stable OrderBy
          /// copy. Refresh then redraws the current frame with the new filters.
          /// </summary>
          private void UpdatePlayerEffects()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
              
              pAVPlayer.EffectsBeforeProfile.Sort((x, y) => VideoConverterUI.Data.TaskManager.GetAVEffectOrder(x).CompareTo(VideoConverterUI.Data.TaskManager.GetAVEffectOrder(y)));
              pAVPlayer.EffectsAfterProfile = pAVPlayer.EffectsAfterProfile.OrderBy(x => VideoConverterUI.Data.TaskManager.GetAVEffectOrder(x)).ToList();
              pAVPlayer.UpdateFilters();
              
              VideoPlayer.Refresh();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          /// <summary>
          /// Snapshots each effect object and the task speed so that RollbackSettings can restore
          /// them. It runs once, from the constructor.
          /// </summary>
          private void BackupSettings()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              CropEffectUI.Backup();
              WatermarkEffectUI.Backup();
              AdjustEffectUI.Backup();
              backupSpeed = TaskItem.Task.Speed;
              Subtitles.Backup();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          /// <summary>
          /// Restores the snapshots from BackupSettings. The subtitle object is passed true where
          /// the other three are passed false.
          /// </summary>
          private void RollbackSettings()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              CropEffectUI.Rollback(false);
              WatermarkEffectUI.Rollback(false);
              AdjustEffectUI.Rollback(false);
              TaskItem.Task.Speed = backupSpeed;
              Subtitles.Rollback(true);

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          /// <summary>
          /// Finalises each effect and records a usage statistic only when its Commit returns true
          /// and it still has an effect. A predefined adjust filter is counted in preference to a
          /// custom one. Speed is counted when it differs from the backup and is not 1.0, so 1.0 to
          /// 1.5 counts but 1.5 to 1.0 does not. Profile data and conversion kind are refreshed
          /// after all commits so that they see the final values.
          /// </summary>
          private void CommitSettings()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              if (CropEffectUI.Commit() && CropEffectUI.HasEffect)
                app.vcStats.AddUsageStat(UsageStatAction.Crop);
                
              if (WatermarkEffectUI.Commit() && WatermarkEffectUI.HasEffect)
                app.vcStats.AddUsageStat(UsageStatAction.Watermark);

              if (AdjustEffectUI.Commit())
              {
                if (AdjustEffectUI.HasPredefinedEffect)
                  app.vcStats.AddUsageStat(UsageStatAction.Filter);
                else if (AdjustEffectUI.HasCustomEffect)
                  app.vcStats.AddUsageStat(UsageStatAction.CustomFilter);
              }

              if (backupSpeed != TaskItem.Task.Speed && TaskItem.Task.Speed != 1.0)
                app.vcStats.AddUsageStat(UsageStatAction.Speed);
              backupSpeed = TaskItem.Task.Speed;

              if (Subtitles.Commit() && Subtitles.HasEffect)
                app.vcStats.AddUsageStat(UsageStatAction.Subtitles);

              TaskItem.UpdateProfileData();
              TaskItem.UpdateConversionKind();
  
              // Subtitles are not copied to other tasks, and the checkbox is hidden on the
              // subtitle tab.
              if (cbApplyToAll.IsChecked == true)
                  ApplyToAll();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }

          /// <summary>
          /// Resets only the effect on the selected tab. Setting Speed to 1.0 goes through
          /// SpeedChanged, so the player and slider resync, and nothing happens if Speed is already
          /// 1.0.
          /// </summary>
          private void btnReset_Click(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              if (tiCrop.IsSelected)
                  CropEffectUI.ResetToDefault();
              else if (tiWatermark.IsSelected)
                  WatermarkEffectUI.ResetToDefault();
              else if (tiEffect.IsSelected)
                  AdjustEffectUI.ResetToDefault();
              else if (tiSpeed.IsSelected)
                  Speed = 1.0;
              else if (tiSubtitle.IsSelected)
                  Subtitles.ResetToDefault();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          /// <summary>
          /// Copies this task's crop, watermark, adjust and speed settings onto every other task in
          /// the manager, skipping this task by reference. It then refreshes each target's profile
          /// data and conversion kind.
          /// </summary>
          private void ApplyToAll()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              foreach (VideoConverterUI.Data.ConversionTaskItem item in TaskItem.TaskManager.Tasks)
              {
                  if (item != TaskItem)
                  {
                      CropEffectUI.ApplyToTask(item);
                      WatermarkEffectUI.ApplyToTask(item);
                      AdjustEffectUI.ApplyToTask(item);
                      item.Task.Speed = TaskItem.Task.Speed;
                      item.UpdateProfileData();
                      item.UpdateConversionKind();
                  }
              }
              
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
              // SelectionChanged is a routed event, so it can also arrive from selectors inside
              // the tabs. The handler reads tabControl.SelectedItem directly, so the result is the
              // same either way.
              cbApplyToAll.Visibility = tabControl.SelectedItem == tiSubtitle ? Visibility.Collapsed : Visibility.Visible;
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          private void btnOk_Click(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
              // Setting DialogResult closes the modal window, and MetroWindow_Closed then commits.
              DialogResult = true;
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          private void btnCancel_Click(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
              DialogResult = false;
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          /// <summary>
          /// Double-clicking a slider's thumb restores the default value kept in its Tag. The Tag
          /// must hold a boxed double or the cast throws. Double-clicks on the track outside the
          /// thumb are ignored.
          /// </summary>
          private void Slider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
          {
              Slider s = sender as Slider;
              Track t = s.Template.FindName("PART_Track", s) as Track;
              if (t.Thumb.IsMouseOver)
                  s.Value = (double)s.Tag;
          }
  
          #region crop & watermark
  

          /// <summary>
          /// Routes a press on a crop or watermark handle to the matching handler, which records
          /// the start point and margin. It then captures the mouse so that moves and the release
          /// arrive here even after the cursor leaves the handle.
          /// </summary>
          private void rectThumb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              FrameworkElement ctrl = sender as FrameworkElement;
              if (ctrl == gridCropMove || gridCropResizeGrips.Children.Contains(ctrl))
                  CropRectMouseLeftButtonDown(ctrl, e);
              else if (ctrl == gridWTResize || gridWTResizeGrips.Children.Contains(ctrl))
                  WatermarkTextMouseLeftButtonDown(ctrl, e);
              else if (ctrl == gridWIResize || gridWIResizeGrips.Children.Contains(ctrl))
                  WatermarkImageMouseLeftButtonDown(ctrl, e);
              
              ctrl.CaptureMouse();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          
          /// <summary>
          /// Releases capture first, then lets the matching handler turn the dragged overlay back
          /// into effect settings. A release without capture is ignored.
          /// </summary>
          private void rectThumb_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              FrameworkElement ctrl = sender as FrameworkElement;
              if (ctrl.IsMouseCaptured)
              {
                  ctrl.ReleaseMouseCapture();

                    if (ctrl == gridCropMove || gridCropResizeGrips.Children.Contains(ctrl))
                      CropRectMouseLeftButtonUp(ctrl, e);
                  else if (ctrl == gridWTResize || gridWTResizeGrips.Children.Contains(ctrl))
                      WatermarkTextMouseLeftButtonUp(ctrl, e);
                  else if (ctrl == gridWIResize || gridWIResizeGrips.Children.Contains(ctrl))
                      WatermarkImageMouseLeftButtonUp(ctrl, e);
              }

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          
          private void rectThumb_MouseMove(object sender, MouseEventArgs e)
          {
              FrameworkElement ctrl = sender as FrameworkElement;
              // Only a captured element is dragged, so hovering over a handle with the button up
              // changes nothing.
              if (ctrl.IsMouseCaptured)
              {
                  if (ctrl == gridCropMove || gridCropResizeGrips.Children.Contains(ctrl))
                      CropRectMouseMove(ctrl, e);
                  else if (ctrl == gridWTResize || gridWTResizeGrips.Children.Contains(ctrl))
                      WatermarkTextMouseMove(ctrl, e);
                  else if (ctrl == gridWIResize || gridWIResizeGrips.Children.Contains(ctrl))
                      WatermarkImageMouseMove(ctrl, e);
              }
          }
          
          private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
          {
              // Clicking a preset tile selects the predefined effect bound to it. A DataContext of
              // any other type gives null.
              AdjustEffectUI.PredefinedEffect = (sender as FrameworkElement).DataContext as VideoConverterUI.Data.PredefinedEffectItem;
          }
          
          #endregion
  
          #region video player
  
          string GetTimeStr(double time, double totalTime)
          {
              return BBUtils.TimeToString(time, BBUtils.TimeRoundKind.Seconds, totalTime, false);
          }
          
          /// <summary>
          /// Fills in the source size and total time, then fixes the width of the running-time
          /// label.
          /// </summary>
          private void UpdateVideoProps()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              lblOriginalSize.Text = string.Format(Properties.Resources.Original_size_p, pAVPlayer.AVDecoder.DecodedWidth, pAVPlayer.AVDecoder.DecodedHeight);
              
              // time
              
              lblTotalTime.Text = GetTimeStr(VideoPlayer.Duration, VideoPlayer.Duration);
              // Width NaN lets the label size itself to its text. Measuring and arranging straight
              // away updates ActualWidth before the next step reads it.
              lblTotalTime.Width = Double.NaN;
              Size size = new Size(1, lblTotalTime.ActualHeight);
              lblTotalTime.Measure(size);
              lblTotalTime.Arrange(new Rect(size));
              lblTotalTime.UpdateLayout();
              
              // Replaces each digit of the total-time text with '0' and measures that, then pins
              // the resulting width. This keeps the running-time label at one width as its digits
              // change; for example, text 1:23:45 would be measured as 0:00:00.
              lblTime.Text = new string(lblTotalTime.Text.ToArray().Select(x => Char.IsDigit(x) ? '0' : x).ToArray());
              lblTime.Width = Double.NaN;
              size = new Size(1, lblTime.ActualHeight);
              lblTime.Measure(size);
              lblTime.Arrange(new Rect(size));
              lblTime.UpdateLayout();
              lblTime.Width = lblTime.ActualWidth;
              
              // Shows zero time after measuring; the pinned width stays in place.
              lblTime.Text = GetTimeStr(0, VideoPlayer.Duration);

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          private void btnPlayPause_Click(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              VideoPlayer.IsPlaying = !VideoPlayer.IsPlaying;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          private void btnRewind_Click(object sender, RoutedEventArgs e)
          {
              // Steps 5.0 in the units of Position, the same units used for Duration and the
              // slider.
              VideoPlayer.Position -= 5.0;
          }
  
          private void btnForward_Click(object sender, RoutedEventArgs e)
          {
              VideoPlayer.Position += 5.0;
          }
  
          /// <summary>
          /// Maps an x coordinate on the slider to a time, with a 5-pixel inset at each end, and
          /// clamps the result to [0, Duration]. Example: width 410, x 205 and duration 60 give
          /// (205 - 5) / 400 * 60 = 30; x = 2 gives a negative time, which returns 0.
          /// </summary>
          private double GetTimeFromPosition(double x)
          {
              double time = (x - 5) / (slVideoProgress.ActualWidth - 10) * VideoPlayer.Duration;
              return Math.Max(0.0, Math.Min(time, VideoPlayer.Duration));
          }
          
          /// <summary>
          /// Slider changes made by the user seek the player. Changes made by code under
          /// disableSliderChangePosition are skipped.
          /// </summary>
          private void slVideoProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
          {
              if (!disableSliderChangePosition)
                  VideoPlayer.Position = slVideoProgress.Value;
          }
  
          /// <summary>
          /// Seeks straight to the clicked point and captures the mouse, so PreviewMouseMove keeps
          /// seeking while the cursor is dragged outside the slider.
          /// </summary>
          private void slVideoProgress_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              slVideoProgress.CaptureMouse();
              VideoPlayer.Position = GetTimeFromPosition(e.GetPosition(slVideoProgress).X);

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          private void slVideoProgress_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
          {
              slVideoProgress.ReleaseMouseCapture();
          }
  
          private void slVideoProgress_PreviewMouseMove(object sender, MouseEventArgs e)
          {
              if (slVideoProgress.IsMouseCaptured)
                  VideoPlayer.Position = GetTimeFromPosition(e.GetPosition(slVideoProgress).X);
          }
  
          /// <summary>
          /// Snaps the new value down to the nearest step among 0.25, 0.5, 0.75, 1, 1.25, 1.5,
          /// 1.75, 2 and 3; for example, 1.6 becomes 1.5 and 2.7 becomes 2.0. Values below 0.25
          /// reset Speed to 1, which runs this callback again. Only the task receives the snapped
          /// value; outside that reset, the Speed property keeps the raw value.
          /// </summary>
          private static void SpeedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              EffectsSettings wnd = d as EffectsSettings;
              double val = (double)e.NewValue;
              if (val < 0.25)
              {
                  wnd.Speed = 1.0;
                  BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, val < 0.25");
                  return;
              }
              else if (val < 0.5)
                  val = 0.25;
              else if (val < 0.75)
                  val = 0.5;
              else if (val < 1.0)
                  val = 0.75;
              else if (val < 1.25)
                  val = 1.0;
              else if (val < 1.5)
                  val = 1.25;
              else if (val < 1.75)
                  val = 1.5;
              else if (val < 2.0)
                  val = 1.75;
              else if (val < 3.0)
                  val = 2.0;
              else
                  val = 3.0;
              
              // Saves the position as a fraction of duration, because UpdateClips can change the
              // duration. For example, 30 of 60 is stored as 0.5 and restored as half the new
              // duration.
              double currentPosition = wnd.VideoPlayer.Position / wnd.VideoPlayer.Duration;
  
              wnd.TaskItem.Task.Speed = val;
              wnd.VideoPlayer.UpdateClips();
  
              // Changing Maximum can coerce the slider's Value and raise ValueChanged, and the
              // flag keeps that from seeking the player.
              wnd.disableSliderChangePosition = true;
              wnd.slVideoProgress.Maximum = wnd.VideoPlayer.Duration;
              wnd.disableSliderChangePosition = false;

              wnd.VideoPlayer.SetSkipFirstFrame();
              wnd.VideoPlayer.Position = currentPosition * wnd.VideoPlayer.Duration;
              wnd.slVideoProgress.Value = wnd.VideoPlayer.Position;

              // Labels are re-measured because the total-time text can change along with the
              // duration.
              wnd.UpdateVideoProps();

              // The player's multiplier is the inverse of the speed: 2.0 gives 0.5, and 0.25 gives
              // 4.
              wnd.pAVPlayer.SpeedMultiplier = 1 / val;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
  
          #endregion
  
          #region crop
          /// <summary>
          /// Clamps a crop rectangle in decoded source pixels to the frame with at least a 1x1
          /// size, then shows it as margins in screen units. Example for 1920x1080: X -10 with
          /// width 2000 becomes X 0 with width 1920, and X 1950 becomes 1919 with width 1.
          /// Int32Rect is a struct, so clamping the argument leaves CropEffectUI.CropRect
          /// unchanged.
          /// </summary>
          private void UpdateCropUI(System.Windows.Int32Rect rect)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              // Without a decoder the source size is unknown, so the overlay is left as it is.
              if (pAVPlayer.AVDecoder == null) {
                  BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, pAVPlayer.AVDecoder == null");
                  return;
              }
              
              rect.X = Math.Min(Math.Max(rect.X, 0), pAVPlayer.AVDecoder.DecodedWidth - 1);
              rect.Y = Math.Min(Math.Max(rect.Y, 0), pAVPlayer.AVDecoder.DecodedHeight - 1);
              rect.Width = Math.Min(Math.Max(rect.Width, 1), pAVPlayer.AVDecoder.DecodedWidth - rect.X);
              rect.Height = Math.Min(Math.Max(rect.Height, 1), pAVPlayer.AVDecoder.DecodedHeight - rect.Y);
              Rect cr = new Rect(rect.X * OrigImageUIScale, rect.Y * OrigImageUIScale,
                                 rect.Width * OrigImageUIScale, rect.Height * OrigImageUIScale);
              // Margins are measured from the edges of the displayed image: right is shown width
              // minus rect right, and bottom is shown height minus rect bottom.
              gridCropRect.Margin = new Thickness(cr.X, cr.Y,
                                                  OrigImageUIWidth - cr.Right, OrigImageUIHeight - cr.Bottom);

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }

          /// <summary>
          /// Reverses UpdateCropUI by reading the overlay margins and dividing by OrigImageUIScale
          /// with rounding. For example, a left margin of 100 at scale 0.4167 gives X = 240. If the
          /// crop object adjusts the rectangle for its aspect ratio in the given anchor mode, the
          /// overlay is redrawn. CropRect is stored only when updateCropRect is true, which happens
          /// on release and not during the drag.
          /// </summary>
          private void UpdateCropEffect(VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode aspectRatioMode, bool updateCropRect)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              Rect r = new Rect(gridCropRect.Margin.Left, gridCropRect.Margin.Top,
                                OrigImageUIWidth - gridCropRect.Margin.Left - gridCropRect.Margin.Right,
                                OrigImageUIHeight - gridCropRect.Margin.Top - gridCropRect.Margin.Bottom);
              System.Windows.Int32Rect rect = new System.Windows.Int32Rect((int)Math.Round(r.Left / OrigImageUIScale), (int)Math.Round(r.Top / OrigImageUIScale),
                                             (int)Math.Round(r.Width / OrigImageUIScale), (int)Math.Round(r.Height / OrigImageUIScale));
              if (CropEffectUI.GetCropRectWithAspectRatio(aspectRatioMode, ref rect))
                  UpdateCropUI(rect);
              if (updateCropRect)
                  CropEffectUI.CropRect = rect;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }

          /// <summary>
          /// Records the start point in gridContainer coordinates and the crop margins at the
          /// moment of the press.
          /// </summary>
          private void CropRectMouseLeftButtonDown(FrameworkElement gripControl, MouseEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              thumbPnt = e.GetPosition(gridContainer);
              thumbMargin = gridCropRect.Margin;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }

          private void CropRectMouseLeftButtonUp(FrameworkElement gripControl, MouseEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              // On release, the dragged rectangle is stored in CropRect with no aspect-ratio
              // anchor.
              UpdateCropEffect(VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.None, true);

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }

          /// <summary>
          /// Moves or resizes the crop overlay using the offset since the press. UpdateCropEffect
          /// then applies the aspect ratio, holding fixed the side or corner opposite the grip; the
          /// rectangle is not stored until release.
          /// </summary>
          private void CropRectMouseMove(FrameworkElement gripControl, MouseEventArgs e)
          {
              Point pnt = e.GetPosition(gridContainer);

              double dx = pnt.X - thumbPnt.X;
              double dy = pnt.Y - thumbPnt.Y;

              VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode arm = VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.None;

              if (gripControl == gridCropMove)
              {
                  // A move keeps the size and shifts the rectangle back inside the image if any
                  // edge has left it.
                  Rect r = new Rect(thumbMargin.Left + dx , thumbMargin.Top  + dy,
                                    OrigImageUIWidth - thumbMargin.Left - thumbMargin.Right, OrigImageUIHeight - thumbMargin.Top - thumbMargin.Bottom);
                  if (r.Left < 0)
                      r.Offset(-r.Left, 0);
                  if (r.Top < 0)
                      r.Offset(0, -r.Top);
                  if (r.Right > OrigImageUIWidth)
                      r.Offset(OrigImageUIWidth - r.Right, 0);
                  if (r.Bottom > OrigImageUIHeight)
                      r.Offset(0, OrigImageUIHeight - r.Bottom);
                  gridCropRect.Margin = new Thickness(r.X , r.Y,
                                                      OrigImageUIWidth - r.Right, OrigImageUIHeight - r.Bottom);
              }
              else
              {
                  // Each dragged edge is clamped between the image border and MinWidth source
                  // pixels, scaled to screen, from the opposite edge; the same minimum applies to
                  // height. Example: shown width 600, right margin 100 and a minimum of 20 keep
                  // the left margin between 0 and 480.
                  double minWidth = VideoConverterUI.Data.CropEffectUI.MinWidth * OrigImageUIScale;
                  double rl = Math.Min(Math.Max(0, thumbMargin.Left + dx), OrigImageUIWidth  - thumbMargin.Right - minWidth);
                  double rr = Math.Min(Math.Max(0, thumbMargin.Right - dx), OrigImageUIWidth  - thumbMargin.Left - minWidth);
                  double rt = Math.Min(Math.Max(0, thumbMargin.Top + dy), OrigImageUIHeight - thumbMargin.Bottom - minWidth);
                  double rb = Math.Min(Math.Max(0, thumbMargin.Bottom - dy), OrigImageUIHeight - thumbMargin.Top - minWidth);

                  if (gripControl == rectLeftCenter)
                      gridCropRect.Margin = new Thickness(rl, thumbMargin.Top, thumbMargin.Right, thumbMargin.Bottom);
                  else if (gripControl == rectLeftTop)
                      gridCropRect.Margin = new Thickness(rl, rt, thumbMargin.Right, thumbMargin.Bottom);
                  else if (gripControl == rectCenterTop)
                      gridCropRect.Margin = new Thickness(thumbMargin.Left, rt, thumbMargin.Right, thumbMargin.Bottom);
                  else if (gripControl == rectRightTop)
                      gridCropRect.Margin = new Thickness(thumbMargin.Left, rt, rr, thumbMargin.Bottom);
                  else if (gripControl == rectRightCenter)
                      gridCropRect.Margin = new Thickness(thumbMargin.Left, thumbMargin.Top, rr, thumbMargin.Bottom);
                  else if (gripControl == rectRightBottom)
                      gridCropRect.Margin = new Thickness(thumbMargin.Left, thumbMargin.Top, rr, rb);
                  else if (gripControl == rectCenterBottom)
                      gridCropRect.Margin = new Thickness(thumbMargin.Left, thumbMargin.Top, thumbMargin.Right, rb);
                  else if (gripControl == rectLeftBottom)
                      gridCropRect.Margin = new Thickness(rl, thumbMargin.Top, thumbMargin.Right, rb);

                  // The mode names the side or corner opposite the grip, which is the one kept in
                  // place when the aspect ratio forces a change.
                  if (gripControl == rectLeftCenter)
                      arm= VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.KeepRight;
                  else if (gripControl == rectRightCenter)
                      arm = VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.KeepLeft;
                  else if (gripControl == rectCenterTop)
                      arm = VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.KeepBottom;
                  else if (gripControl == rectCenterBottom)
                      arm = VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.KeepTop;
                  else if (gripControl == rectLeftTop)
                      arm = VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.KeepRightBottom;
                  else if (gripControl == rectLeftBottom)
                      arm = VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.KeepRightTop;
                  else if (gripControl == rectRightTop)
                      arm = VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.KeepLeftBottom;
                  else if (gripControl == rectRightBottom)
                      arm = VideoConverterUI.Data.CropEffectUI.UpdateAspectRatioMode.KeepLeftTop;
              }

              UpdateCropEffect(arm, false);
          }
  
          private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
          {
              // Enter pushes the text box's value to its binding source at once.
              if (e.Key == Key.Return)
                  (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
          }
  
          /// <summary>
          /// Undoes any text that is not a whole number, including empty text and a lone minus
          /// sign. The Undo is queued on the dispatcher so it runs after the current text change
          /// has finished.
          /// </summary>
          private void TextBoxInt_TextChanged(object sender, TextChangedEventArgs e)
          {
              TextBox tb = sender as TextBox;
              int val;
              if (!Int32.TryParse(tb.Text, out val))
                  Dispatcher.BeginInvoke((Action)(() => tb.Undo()));
          }
  
          private void btnCenterCrop_Click(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

                // Centres the current crop size within CropRectDef using integer division.
                // Example: default 1920x1080 and crop 1280x720 give X 320 and Y 180; an odd
                // difference drops half a pixel.
                CropEffectUI.CropRect = new System.Windows.Int32Rect((CropEffectUI.CropRectDef.Width - CropEffectUI.CropRect.Width) / 2, (CropEffectUI.CropRectDef.Height - CropEffectUI.CropRect.Height) / 2,
                                                                     CropEffectUI.CropRect.Width, CropEffectUI.CropRect.Height);
              UpdateCropUI(CropEffectUI.CropRect);

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          #endregion
  
          #region watermark
          /// <summary>
          /// Places the text overlay from its bounding box in profile pixels and scales the label
          /// by TextScale times the preview scale. Only the left and top margins are set. Example:
          /// preview scale 0.5, X 100 and TextScale 2 give margin 50 and scale 1.
          /// </summary>
          private void UpdateWatermarkTextUI()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              System.Windows.Int32Rect r = WatermarkEffectUI.TextBoundingBox;
              double x = r.X * PreviewImageUIScale;
              double y = r.Y * PreviewImageUIScale;
              gridWatermarkText.Margin = new Thickness(x, y, 0, 0);
              ScaleTransform lt = lblWatermarkText.LayoutTransform as ScaleTransform;
              lt.ScaleX = lt.ScaleY = WatermarkEffectUI.TextScale * PreviewImageUIScale;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          /// <summary>
          /// Reverses UpdateWatermarkTextUI after a drag. Margins divided by the preview scale and
          /// rounded give X and Y, and the label's scale divided by the preview scale gives
          /// TextScale. The box's width and height are kept.
          /// </summary>
          private void UpdateWatermarkTextEffect()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              System.Windows.Int32Rect r = WatermarkEffectUI.TextBoundingBox;
              r.X = (int)Math.Round(gridWatermarkText.Margin.Left / PreviewImageUIScale);
              r.Y = (int)Math.Round(gridWatermarkText.Margin.Top  / PreviewImageUIScale);
              WatermarkEffectUI.TextScale = (lblWatermarkText.LayoutTransform as ScaleTransform).ScaleX / PreviewImageUIScale;
              WatermarkEffectUI.TextBoundingBox = r;

              WatermarkEffectUI.UpdatePositionAndScale(false);

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          /// <summary>
          /// The overlay carries only left and top margins, so right and bottom are derived from
          /// the box size times the current display scale. This gives the resize code all four
          /// distances to the pane edges.
          /// </summary>
          private void WatermarkTextMouseLeftButtonDown(FrameworkElement gripControl, MouseEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              thumbPnt = e.GetPosition(gridPreviewContainer);
              thumbMargin = gridWatermarkText.Margin;
              System.Windows.Int32Rect r = WatermarkEffectUI.TextBoundingBox;
              thumbMargin.Right = gridPreviewContainer.ActualWidth - r.X * PreviewImageUIScale - r.Width * (lblWatermarkText.LayoutTransform as ScaleTransform).ScaleX;
              thumbMargin.Bottom = gridPreviewContainer.ActualHeight - r.Y * PreviewImageUIScale - r.Height * (lblWatermarkText.LayoutTransform as ScaleTransform).ScaleY;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          private void WatermarkTextMouseLeftButtonUp(FrameworkElement gripControl, MouseEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              UpdateWatermarkTextEffect();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          private void WatermarkTextMouseMove(FrameworkElement gripControl, MouseEventArgs e)
          {
              Point pnt = e.GetPosition(gridPreviewContainer);

              double dx = pnt.X - thumbPnt.X;
              double dy = pnt.Y - thumbPnt.Y;

              // The body grip moves the text, clamped so its scaled box stays inside the preview
              // pane. Corner grips resize at a fixed aspect ratio through UpdateWatermarkControl,
              // with a DPI factor of 1.
              if (gripControl == gridWTResize)
              {                  
                  System.Windows.Int32Rect r = WatermarkEffectUI.TextBoundingBox;
                  double x = Math.Min(gridPreviewContainer.ActualWidth - r.Width * WatermarkEffectUI.TextScale * PreviewImageUIScale, Math.Max(0, thumbMargin.Left + dx));
                  double y = Math.Min(gridPreviewContainer.ActualHeight - r.Height * WatermarkEffectUI.TextScale * PreviewImageUIScale, Math.Max(0, thumbMargin.Top + dy));
                  gridWatermarkText.Margin = new Thickness(x, y, 0, 0);
              }
              else
              {
                  UpdateWatermarkControl(gripControl, pnt, WatermarkEffectUI.TextBoundingBox, 1, gridWatermarkText, lblWatermarkText.LayoutTransform as ScaleTransform);
              }
          }
  
          /// <summary>
          /// Resizes a watermark overlay from a corner grip, keeping the box's aspect ratio and
          /// staying inside the preview pane. Each edge is limited by the pane, a minimum size and
          /// the room left on the other axis. The result is stored only as a left/top margin and a
          /// uniform scale: displayed width over bb.Width, times dpiScale.
          /// </summary>
          private void UpdateWatermarkControl(FrameworkElement gripControl, Point pnt, System.Windows.Int32Rect bb, double dpiScale, FrameworkElement watermarkControl, ScaleTransform lt)
          {
              double dx = pnt.X - thumbPnt.X;
              double dy = pnt.Y - thumbPnt.Y;
              
              // The shorter side gets the MinWidth minimum and the longer side is scaled up by the
              // aspect ratio. Example: a 200x100 box with a minimum of 10 screen pixels has ratio
              // 2, minimum height 10 and minimum width 20.
              double minWidth = VideoConverterUI.Data.WatermarkEffectUI.MinWidth * PreviewImageUIScale;
              double minHeight = VideoConverterUI.Data.WatermarkEffectUI.MinWidth * PreviewImageUIScale;
              double aspectRatio = (double)bb.Width / bb.Height;
              if (aspectRatio > 1)
                  minWidth = minHeight * aspectRatio;
              else
                  minHeight = minWidth / aspectRatio;
              
              // pl and pt start as the box's current left and top, and pw and ph as its width and
              // height, all in preview-pane pixels.
              double pl = thumbMargin.Left;
              double pt = thumbMargin.Top;
              double pw = gridPreviewContainer.ActualWidth  - pl - thumbMargin.Right;
              double ph = gridPreviewContainer.ActualHeight - pt - thumbMargin.Bottom;

              if (gripControl == rectWTLeftBottom || gripControl == rectWTLeftTop || gripControl == rectWILeftBottom || gripControl == rectWILeftTop)
              {
                  pl = Math.Min(Math.Max(0, thumbMargin.Left + dx), gridPreviewContainer.ActualWidth - thumbMargin.Right - minWidth);
                  pl = Math.Max(pl, gridPreviewContainer.ActualWidth - thumbMargin.Right - (gridPreviewContainer.ActualHeight - thumbMargin.Top) * aspectRatio);
                  pw = gridPreviewContainer.ActualWidth - pl - thumbMargin.Right;
              }
              if (gripControl == rectWTRightTop || gripControl == rectWTLeftTop || gripControl == rectWIRightTop || gripControl == rectWILeftTop)
              {
                  pt = Math.Min(Math.Max(0, thumbMargin.Top + dy), gridPreviewContainer.ActualHeight - thumbMargin.Bottom - minHeight);
                  pt = Math.Max(pt, gridPreviewContainer.ActualHeight - thumbMargin.Bottom - (gridPreviewContainer.ActualWidth - thumbMargin.Left) / aspectRatio);
                  ph = gridPreviewContainer.ActualHeight - pt - thumbMargin.Bottom;
              }
              // For right and bottom grips, pw and ph first hold the new right or bottom margin.
              // They are then turned into the resulting width or height, capped by what fits on
              // the other axis.
              if (gripControl == rectWTRightTop || gripControl == rectWTRightBottom || gripControl == rectWIRightTop || gripControl == rectWIRightBottom)
              {
                  pw = Math.Min(Math.Max(0, thumbMargin.Right - dx), gridPreviewContainer.ActualWidth - thumbMargin.Left - minWidth);
                  pw = Math.Min(gridPreviewContainer.ActualWidth - pw - thumbMargin.Left, (gridPreviewContainer.ActualHeight - thumbMargin.Top) * aspectRatio);
              }
              if (gripControl == rectWTLeftBottom || gripControl == rectWTRightBottom || gripControl == rectWILeftBottom || gripControl == rectWIRightBottom)
              {
                  ph = Math.Min(Math.Max(0, thumbMargin.Bottom - dy), gridPreviewContainer.ActualHeight - thumbMargin.Top - minHeight);
                  ph = Math.Min(gridPreviewContainer.ActualHeight - ph - thumbMargin.Top, (gridPreviewContainer.ActualWidth - thumbMargin.Left) / aspectRatio);
              }

              // Here h is a candidate width derived from ph and w a candidate height derived from
              // pw, and the larger box wins. Example: ratio 2, pw 300 and ph 120 give h = 240,
              // which is not above 300, so the width is 300 and the height 150.
              double w = pw / aspectRatio;
              double h = ph * aspectRatio;
              if (h > pw)
                  w = ph;
              else
                  h = pw;
              
              // Shrinks the box proportionally if it would cross the right or bottom edge of the
              // pane.
              if (pl + h > gridPreviewContainer.ActualWidth)
              {
                  h = gridPreviewContainer.ActualWidth - pl;
                  w = h / aspectRatio;
              }
              if (pt + w > gridPreviewContainer.ActualHeight)
              {
                  w = gridPreviewContainer.ActualHeight - pt;
                  h = w * aspectRatio;
              }

              // Top and left grips keep the opposite edge fixed. The new top is the old bottom
              // minus the height, and the new left is the old right minus the width, shrinking
              // again if either falls below zero.
              double np = pl;
              double nt = pt;
              if (gripControl == rectWTRightTop || gripControl == rectWTLeftTop || gripControl == rectWIRightTop || gripControl == rectWILeftTop)
              {
                  nt = pt + ph - w;
                  if (nt < 0)
                  {
                      w += nt;
                      nt = 0;
                      h = w * aspectRatio;
                  }
              }
              if (gripControl == rectWTLeftBottom || gripControl == rectWTLeftTop || gripControl == rectWILeftBottom || gripControl == rectWILeftTop)
              {
                  np = pl + pw - h;
                  if (np < 0)
                  {
                      h += np;
                      np = 0;
                      w = h / aspectRatio;
                  }
              }

              watermarkControl.Margin = new Thickness(np, nt, 0, 0);
              // For the 200-wide box in the example with a new width of 300, the scale is 1.5
              // times dpiScale.
              lt.ScaleX = lt.ScaleY = h / bb.Width * dpiScale;
          }
  
          /// <summary>
          /// Works like the text version, but the image scale also includes ImageDPIScale, which
          /// UpdateWatermarkImageEffect divides out again.
          /// </summary>
          private void UpdateWatermarkImageUI()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              System.Windows.Int32Rect r = WatermarkEffectUI.ImageBoundingBox;
              double x = r.X * PreviewImageUIScale;
              double y = r.Y * PreviewImageUIScale;
              gridWatermarkImage.Margin = new Thickness(x, y, 0, 0);
              ScaleTransform lt = imageWatermark.LayoutTransform as ScaleTransform;
              lt.ScaleX = lt.ScaleY = WatermarkEffectUI.ImageScale * WatermarkEffectUI.ImageDPIScale * PreviewImageUIScale;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          private void UpdateWatermarkImageEffect()
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              System.Windows.Int32Rect r = WatermarkEffectUI.ImageBoundingBox;
              r.X = (int)Math.Round(gridWatermarkImage.Margin.Left / PreviewImageUIScale);
              r.Y = (int)Math.Round(gridWatermarkImage.Margin.Top / PreviewImageUIScale);
              // Both the preview scale and the DPI factor are divided out of the displayed scale
              // to recover ImageScale.
              WatermarkEffectUI.ImageScale = (imageWatermark.LayoutTransform as ScaleTransform).ScaleX / PreviewImageUIScale / WatermarkEffectUI.ImageDPIScale;
              WatermarkEffectUI.ImageBoundingBox = r;

              WatermarkEffectUI.UpdatePositionAndScale(false);

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          private void WatermarkImageMouseLeftButtonDown(FrameworkElement gripControl, MouseEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              thumbPnt = e.GetPosition(gridPreviewContainer);
              thumbMargin = gridWatermarkImage.Margin;
              System.Windows.Int32Rect r = WatermarkEffectUI.ImageBoundingBox;
              // Right and bottom distances divide the display scale by ImageDPIScale, matching how
              // UpdateWatermarkImageUI builds that scale.
              thumbMargin.Right = gridPreviewContainer.ActualWidth - r.X * PreviewImageUIScale - r.Width * (imageWatermark.LayoutTransform as ScaleTransform).ScaleX / WatermarkEffectUI.ImageDPIScale;
              thumbMargin.Bottom = gridPreviewContainer.ActualHeight - r.Y * PreviewImageUIScale - r.Height * (imageWatermark.LayoutTransform as ScaleTransform).ScaleY / WatermarkEffectUI.ImageDPIScale;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          private void WatermarkImageMouseLeftButtonUp(FrameworkElement gripControl, MouseEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              UpdateWatermarkImageEffect();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          private void WatermarkImageMouseMove(FrameworkElement gripControl, MouseEventArgs e)
          {
              Point pnt = e.GetPosition(gridPreviewContainer);

              double dx = pnt.X - thumbPnt.X;
              double dy = pnt.Y - thumbPnt.Y;

              // Body drags clamp using ImageScale and the preview scale without the DPI factor.
              // Corner grips pass ImageDPIScale so that the final scale includes it.
              if (gripControl == gridWIResize)
              {
                  System.Windows.Int32Rect r = WatermarkEffectUI.ImageBoundingBox;
                  double x = Math.Min(gridPreviewContainer.ActualWidth - r.Width * WatermarkEffectUI.ImageScale * PreviewImageUIScale, Math.Max(0, thumbMargin.Left + dx));
                  double y = Math.Min(gridPreviewContainer.ActualHeight - r.Height * WatermarkEffectUI.ImageScale * PreviewImageUIScale, Math.Max(0, thumbMargin.Top + dy));
                  gridWatermarkImage.Margin = new Thickness(x, y, 0, 0);
              }
              else
              {
                  UpdateWatermarkControl(gripControl, pnt, WatermarkEffectUI.ImageBoundingBox, WatermarkEffectUI.ImageDPIScale, gridWatermarkImage, imageWatermark.LayoutTransform as ScaleTransform);
              }
          }
  
          /// <summary>
          /// Opens a file picker and lets the watermark object load the chosen image. A failed load
          /// shows an error box, and cancelling the picker changes nothing.
          /// </summary>
          private void btnAddWatermarkImage_Click(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              OpenFileDialog ofd = new OpenFileDialog();
              ofd.Title = Properties.Resources.Select_Image;
              ofd.Filter = Properties.Resources.Dialog_image_filter;
              if (ofd.ShowDialog() == true)
              {
                  if (!WatermarkEffectUI.LoadImage(ofd.FileName))
                      BBDialog.Show(Properties.Resources.Failed_loading_image, VCConst.AppNameLong, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
              }
              
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          #endregion

          #region subtitle

          private void Subtitle_Click(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              // Selects the subtitle bound to the clicked radio button. It clears the selection
              // when the button is unchecked or carries no subtitle item, then closes the
              // dropdown.
              RadioButton rb = sender as RadioButton;
              VideoConverterUI.Data.SubtitleItem si = rb.DataContext as VideoConverterUI.Data.SubtitleItem;
              if (rb.IsChecked == true && si != null)
                  Subtitles.Selected = si;
              else
                  Subtitles.Selected = null;
              pbSubtitle.IsPopupOpen = false;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }

          private void btnLoadSubtitles_Click(object sender, RoutedEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              Subtitles.LoadFromExternalFile();

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }

          /// <summary>
          /// Each position tile has a bool Tag from a binding whose ConverterParameter names an
          /// Align member. Clicking a tile whose Tag is false parses that name and sets the
          /// subtitle alignment. Enum.Parse throws if the parameter is not a valid member name.
          /// </summary>
          private void borderPosition_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              Border b = sender as Border;
              if (!(bool)b.Tag)
              {
                  System.Windows.Data.BindingExpression be = b.GetBindingExpression(TagProperty);
                  VideoConverterUI.Data.Align a = (VideoConverterUI.Data.Align)Enum.Parse(typeof(VideoConverterUI.Data.Align), be.ParentBinding.ConverterParameter as string);
                  Subtitles.Alignment = a;
              }

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
          }
          #endregion

          /// <summary>
          /// Opens the editor modally on the given tab and returns true only when the user
          /// accepted. By the time it returns, MetroWindow_Closed has already committed or rolled
          /// back the settings.
          /// </summary>
          public static bool Show(Window owner, VideoConverterUI.Data.ConversionTaskItem taskItem, int tabIndex = 0)
          {
              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

              EffectsSettings settingsWindow = new EffectsSettings(owner, taskItem);
              settingsWindow.tabControl.SelectedIndex = tabIndex;
              var res = settingsWindow.ShowDialog() == true;

              BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", res);
              return res;
          }

    }
  }
