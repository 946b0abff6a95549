/*
 * Manages the subtitle choice for one conversion task and the style parameters of a named hardsubs
 * effect. SubtitleItem wraps each embedded or external subtitle and records in Cache the file path
 * actually handed to the effect. SubtitleSettings keeps two observable lists of these items,
 * extracts embedded streams to temporary SRT files on demand, and maps font, size, colors and
 * alignment between UI types and the effect's string and long parameters. Selection and style
 * edits write straight into the effect and refresh the preview player. Backup, Rollback and Commit
 * snapshot and restore that state, and UpdateSubtitleFile pushes a changed choice into the task.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using VCUtils;
using VideoConverterUI.Properties;
using VideoLibrary;
using static VideoLibrary.AVSubtitles;
using static BBCustomControlsNew.BBProgressDialog;

namespace VideoConverterUI.Data
{
  /// <summary>
  /// Pairs a subtitle description from the task with Cache, the file path given to the hardsubs
  /// effect; external items start with their own source path, and embedded ones stay empty until
  /// copied or extracted.
  /// </summary>
  public class SubtitleItem : ICloneable
  {
    public VCSubtitleBase SubtitleBase { get; private set; }
    public SubtitleSettings Owner { get; private set; }

    public string Description { get { return SubtitleBase.Description; } }
    public string Cache { get; set; }

    public SubtitleItem(SubtitleSettings owner, VCSubtitleBase subtitleBase)
    {
      Owner = owner;
      SubtitleBase = subtitleBase;
      if (subtitleBase.IsExternal)
        Cache = subtitleBase.SourceId;
    }

    /// <summary>
    /// MemberwiseClone copies references, so the clone shares SubtitleBase and Owner with the
    /// original.
    /// </summary>
    public object Clone()
    {
      return MemberwiseClone();
    }
  }

  public class SubtitleSettings : BaseEffectUI
  {
    static readonly string HardSubsName = "hardsubs";

    /// <summary>
    /// Selection as of the last load or UpdateSubtitleFile call; UpdateSubtitleFile compares
    /// against it to skip unchanged choices.
    /// </summary>
    private SubtitleItem origSelectedSubtitle = null;
    public ObservableCollection<SubtitleItem> SubtitlesEmbeddedList { get; private set; }
    public ObservableCollection<SubtitleItem> SubtitlesExternalList { get; private set; }

    private SubtitleItem _SelectedSubtitle;
    public SubtitleItem Selected
    {
      get { return _SelectedSubtitle; }
      set
      {
        // Runs only on a real change. PrepareSubtitle can itself set Selected to null on failure
        // or cancel, re-entering this setter; the outer call then reads the field, now null, and
        // clears the effect's path.
        if (SetProperty(ref _SelectedSubtitle, value))
        {
          PrepareSubtitle();
          HardSubsEffect.Parameters["subtitles"] = _SelectedSubtitle != null ? _SelectedSubtitle.Cache : "";
          UpdateDisabledSubs();
          UpdateAVPlayer();
        }
      }
    }

    private void UpdateDisabledSubs()
    {
      // The hardsubs effect is marked disabled when no subtitle is chosen or soft subtitles are
      // selected.
      SetEffectDisabledProperty(HardSubsEffect, _SelectedSubtitle == null || TaskItem.Task.Subtitle.IsSoft, "UpdateDisabledSubs");
    }

    bool HasHardSubsEffect { get { return HasEffectOfName(HardSubsName); } }
    VCConversionEffect HardSubsEffect { get { return GetEffectByName(HardSubsName); } }

    /// <summary>
    /// Soft subtitles need a subtitle codec in the profile's container; an empty or null scodec
    /// disallows them.
    /// </summary>
    public bool IsSoftAllowed { get { return !string.IsNullOrEmpty(TaskItem.Profile.Container.scodec); } }

    public bool IsSoftSubs
    {
      get { return TaskItem.Task.Subtitle.IsSoft; }
      set
      {
        // Writes directly into the task's Subtitle.IsSoft field, so the task and this view model
        // share one value.
        if (SetProperty(ref TaskItem.Task.Subtitle.IsSoft, value))
        {
          UpdateDisabledSubs();
          UpdateAVPlayer();
        }
      }
    }

    public static FontSize[] FontSizeList;

    public string FontDef
    {
      get { return (string)GetDefaultEffectByName(HardSubsName).Parameters["font_name"]; }
    }

    public string Font
    {
      // When no hardsubs effect is present, the default's value is shown; edits go through
      // SetEffectProperty on HardSubsEffect.
      get { return !HasHardSubsEffect ? FontDef : (string)HardSubsEffect.Parameters["font_name"]; }
      set
      {
        if (SetEffectProperty(HardSubsEffect, "font_name", value))
          UpdateAVPlayer();
      }
    }

    public FontSize FontSizeDef
    {
      get { return new FontSize((long)GetDefaultEffectByName(HardSubsName).Parameters["font_size"]); }
    }

    public FontSize FontSize
    {
      // Same fallback as Font; the parameter is stored as a long and wrapped in FontSize, and the
      // setter stores Size back.
      get { return !HasHardSubsEffect ? FontSizeDef : new FontSize((long)HardSubsEffect.Parameters["font_size"]); }
      set
      {
        if (SetEffectProperty(HardSubsEffect, "font_size", value.Size))
          UpdateAVPlayer();
      }
    }

    /// <summary>
    /// Parses the effect's hex color strings, ordered alpha, blue, green, red with alpha inverted,
    /// into an ARGB BBColor. Eight digits carry all four, six give colors at full alpha, two give
    /// only alpha over black, and any other length yields opaque black. Example: "00112233" gives
    /// a=255-0=255, b=0x11, g=0x22, r=0x33, so "#FF332211". Non-hex digits make Convert.ToByte
    /// throw.
    /// </summary>
    BBColor ColorFromString(string value)
    {
      byte a = 255;
      byte r = 0;
      byte g = 0;
      byte b = 0;

      if (value.Length == 8)
      {
        a = Convert.ToByte(value.Substring(0, 2), 16);
        a = (byte)(255 - a);
        b = Convert.ToByte(value.Substring(2, 2), 16);
        g = Convert.ToByte(value.Substring(4, 2), 16);
        r = Convert.ToByte(value.Substring(6, 2), 16);
      }
      else if (value.Length == 6)
      {
        b = Convert.ToByte(value.Substring(0, 2), 16);
        g = Convert.ToByte(value.Substring(2, 2), 16);
        r = Convert.ToByte(value.Substring(4, 2), 16);
      }
      else if (value.Length == 2)
      {
        a = Convert.ToByte(value, 16);
        a = (byte)(255 - a);
      }

      // Rebuilt as #AARRGGBB, the form ColorConverter parses.
      value = $"#{a:X2}{r:X2}{g:X2}{b:X2}";
      return new BBColor((Color)ColorConverter.ConvertFromString(value));
    }

    string ColorToString(BBColor value)
    {
      // Reverses ColorFromString: alpha is inverted back and R and B are swapped into the Color,
      // so Color.ToString's #AARRGGBB text reads alpha, blue, green, red; an opaque color with
      // R=0x33, G=0x22, B=0x11 becomes "00112233".
      Color color = Color.FromArgb((byte)(255 - value.AlphaColor.A), value.AlphaColor.B, value.AlphaColor.G, value.AlphaColor.R);
      string ret = color.ToString().Replace("#", "");
      return ret;
    }

    BBColor _Foreground = null;
    public BBColor Foreground
    {
      get
      {
        // Created once on first read from the effect's value, or the default when the effect is
        // absent, and observed so edits made on the color object reach the effect;
        // SignalProperties drops this cache.
        if (_Foreground == null)
        {
          _Foreground = ColorFromString(HasHardSubsEffect
                            ? (string)HardSubsEffect.Parameters["primary_color"]
                            : (string)GetDefaultEffectByName(HardSubsName).Parameters["primary_color"]);
          _Foreground.PropertyChanged += Color_PropertyChanged;
        }
        return _Foreground;
      }
    }

    BBColor _Background = null;
    public BBColor Background
    {
      get
      {
        // Same lazy pattern as Foreground, reading back_color.
        if (_Background == null)
        {
          _Background = ColorFromString(HasHardSubsEffect
                            ? (string)HardSubsEffect.Parameters["back_color"]
                            : (string)GetDefaultEffectByName(HardSubsName).Parameters["back_color"]);
          _Background.PropertyChanged += Color_PropertyChanged;
        }
        return _Background;
      }
    }

    /// <summary>
    /// Decodes the alignment number: bit 4 selects the top row, bit 8 the middle row, neither the
    /// bottom row, and the low two bits pick left (1), center (2) or right (3). Example: 10 has bit
    /// 8 and low bits 2, giving Center. If both 4 and 8 are set the top row wins, and low bits 0
    /// fall through to CenterBottom.
    /// </summary>
    Align AlignFromLong(long value)
    {
      if ((value & 4) != 0)
      {
        switch (value & 3)
        {
          case 1: return Align.LeftTop;
          case 2: return Align.CenterTop;
          case 3: return Align.RightTop;
          default: break;
        }
      }
      else if ((value & 8) != 0)
      {
        switch (value & 3)
        {
          case 1: return Align.LeftCenter;
          case 2: return Align.Center;
          case 3: return Align.RightCenter;
          default: break;
        }
      }
      else
      {
        switch (value & 3)
        {
          case 1: return Align.LeftBottom;
          case 2: return Align.CenterBottom;
          case 3: return Align.RightBottom;
          default: break;
        }
      }

      return Align.CenterBottom;
    }

    /// <summary>
    /// Inverse of AlignFromLong, so each Align round-trips; for example RightTop is 4|3 = 7.
    /// Unknown values map to 2, the same CenterBottom default.
    /// </summary>
    long AlignToLong(Align value)
    {
      switch (value)
      {
        case Align.LeftTop: return 5;
        case Align.CenterTop: return 6;
        case Align.RightTop: return 7;
        case Align.LeftCenter: return 9;
        case Align.Center: return 10;
        case Align.RightCenter: return 11;
        case Align.LeftBottom: return 1;
        case Align.CenterBottom: return 2;
        case Align.RightBottom: return 3;
        default: break;
      }
      return 2;
    }

    public Align AlignmentDef
    {
      get { return AlignFromLong((long)GetDefaultEffectByName(HardSubsName).Parameters["alignment"]); }
    }

    public Align Alignment
    {
      get { return !HasHardSubsEffect ? AlignmentDef : AlignFromLong((long)HardSubsEffect.Parameters["alignment"]); }
      set
      {
        if (SetEffectProperty(HardSubsEffect, "alignment", AlignToLong(value)))
          UpdateAVPlayer();
      }
    }

    /// <summary>
    /// Guards Color_PropertyChanged against re-entry while it writes to the effect.
    /// </summary>
    bool disableColorPropertyChange = false;

    /// <summary>
    /// Routes a change on either cached color object to the matching effect parameter. Foreground
    /// sets primary_color and secondary_color to the same string; the non-short-circuit | makes
    /// both writes happen even when the first reports a change. Senders matching neither cache are
    /// ignored.
    /// </summary>
    void Color_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (disableColorPropertyChange) return;
      disableColorPropertyChange = true;
      BBColor def = sender as BBColor;
      if (def == _Foreground)
      {
        string value = ColorToString(def);
        if (SetEffectProperty(HardSubsEffect, "primary_color", value) | SetEffectProperty(HardSubsEffect, "secondary_color", value))
          UpdateAVPlayer();
      }
      else if (def == _Background)
      {
        if (SetEffectProperty(HardSubsEffect, "back_color", ColorToString(def)))
          UpdateAVPlayer();
      }
      disableColorPropertyChange = false;
    }

    /// <summary>
    /// Builds the selectable font sizes 8 through 200 inclusive, 193 entries, converting each to
    /// long before the explicit cast to FontSize.
    /// </summary>
    static SubtitleSettings()
    {
      List<double> list = new List<double>();
      for (int i = 8; i <= 200; i++)
        list.Add(i);
      FontSizeList = list.Select(x => (FontSize)(long)x).ToArray();
    }

    public SubtitleSettings(ConversionTaskItem taskItem, AVPlayer pAVPlayer)
    : base(taskItem, pAVPlayer)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      // Default parameter set for the hardsubs effect. Numbers are long literals because the
      // getters unbox them with (long) casts, which an int value would make throw; colors are hex
      // strings in the format ColorFromString reads.
      VCUtils.VCConversionEffect vcEffect = new VCUtils.VCConversionEffect(HardSubsName);
      vcEffect.Parameters["font_name"] = "Calibri";
      vcEffect.Parameters["font_size"] = 20L;
      vcEffect.Parameters["primary_color"] = "00FFFFFF";
      vcEffect.Parameters["secondary_color"] = "00FFFFFF";
      vcEffect.Parameters["back_color"] = "B3000000";
      vcEffect.Parameters["bold"] = false;
      vcEffect.Parameters["italic"] = false;
      vcEffect.Parameters["underline"] = false;
      vcEffect.Parameters["strikeout"] = false;
      vcEffect.Parameters["border_style"] = 4L;
      vcEffect.Parameters["outline"] = 0L;
      vcEffect.Parameters["outline_color"] = "B3000000";
      vcEffect.Parameters["shadow"] = 4L;
      vcEffect.Parameters["alignment"] = 2L;
      vcEffect.Parameters["marginl"] = 10L;
      vcEffect.Parameters["marginr"] = 10L;
      vcEffect.Parameters["marginv"] = 10L;
      vcEffect.Parameters["subtitles"] = "";
      DefineEffect(vcEffect, false);
      LoadSettings();
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    void LoadSettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      // External items take their source path as Cache; embedded ones get theirs in
      // UpdateSelectedFile or PrepareSubtitle.
      SubtitlesExternalList = new ObservableCollection<SubtitleItem>(TaskItem.Task.SubtitlesExternal.Select(x => new SubtitleItem(this, x)));
      SubtitlesEmbeddedList = new ObservableCollection<SubtitleItem>(TaskItem.Task.SubtitlesEmbedded.Select(x => new SubtitleItem(this, x)));
      UpdateSelectedFile();
      // Baseline for the change check in UpdateSubtitleFile.
      origSelectedSubtitle = Selected;
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    public void UpdateProfileContainer()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      // Switching to a container without a subtitle codec forces soft subtitles off.
      if (!IsSoftAllowed)
        IsSoftSubs = false;
      OnPropertyChanged("IsSoftAllowed");
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void UpdateSelectedFile()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      // Writes the backing field directly so the Selected setter's extraction and player refresh
      // do not run during loading. External matches are tried first; an embedded match reuses the
      // task's existing subtitle file by copying it to a temp file, and is dropped when that file
      // does not exist.
      _SelectedSubtitle = SubtitlesExternalList.FirstOrDefault(x => x.SubtitleBase.SourceId == TaskItem.Task.Subtitle.SourceId);
      if (_SelectedSubtitle == null)
      {
        _SelectedSubtitle = SubtitlesEmbeddedList.FirstOrDefault(x => x.SubtitleBase.SourceId == TaskItem.Task.Subtitle.SourceId);
        if (_SelectedSubtitle != null)
        {
          if (File.Exists(TaskItem.Task.Subtitle.GetPath()))
          {
            _SelectedSubtitle.Cache = VCSettings.GetTempFile("vc_subtitle.srt");
            File.Copy(TaskItem.Task.Subtitle.GetPath(), _SelectedSubtitle.Cache);
          }
          else
            _SelectedSubtitle = null;
        }
      }
      // An empty string means the effect has no subtitle file.
      HardSubsEffect.Parameters["subtitles"] = _SelectedSubtitle != null ? _SelectedSubtitle.Cache : "";

      UpdateDisabledSubs();
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Drops the cached color objects and their handlers so the next Foreground or Background read
    /// rebuilds them from the restored effect, then tells bindings to re-read each edited property.
    /// </summary>
    void SignalProperties()
    {
      if (_Foreground != null)
      {
        _Foreground.PropertyChanged -= Color_PropertyChanged;
        _Foreground = null;
      }
      if (_Background != null)
      {
        _Background.PropertyChanged -= Color_PropertyChanged;
        _Background = null;
      }
      OnPropertyChanged("Selected");
      OnPropertyChanged("IsSoftSubs");
      OnPropertyChanged("Font");
      OnPropertyChanged("FontSize");
      OnPropertyChanged("Foreground");
      OnPropertyChanged("Background");
      OnPropertyChanged("Alignment");
    }

    /// <summary>
    /// Snapshot taken by Backup; the array copy keeps the external items even if the live
    /// collection later changes.
    /// </summary>
    SubtitleItem[] backupExternalList;
    SubtitleItem backupSelected;

    public override void Backup()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      base.Backup();
      BackupEffectByName(HardSubsName);
      backupExternalList = SubtitlesExternalList.ToArray();
      backupSelected = Selected;
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    public override void Rollback(bool updateAvPlayer = true)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, backupExists: {0}", backupExists);
      base.Rollback(updateAvPlayer);
      if (backupExists)
      {
        // Restores the task's list and the UI list from the same snapshot so they stay aligned by
        // index, which the trimming in LoadFromExternalFile relies on.
        TaskItem.Task.SubtitlesExternal.Clear();
        TaskItem.Task.SubtitlesExternal.AddRange(backupExternalList.Select(x => x.SubtitleBase));
        SubtitlesExternalList.Clear();
        foreach (var item in backupExternalList)
          SubtitlesExternalList.Add(item);
        // Reselects by SourceId rather than by reference, trying external items before embedded
        // ones; going through the setter re-extracts and refreshes the player as needed.
        Selected = SubtitlesExternalList.FirstOrDefault(x => x.SubtitleBase.SourceId == backupSelected?.SubtitleBase.SourceId);
        if (Selected == null)
          Selected = SubtitlesEmbeddedList.FirstOrDefault(x => x.SubtitleBase.SourceId == backupSelected?.SubtitleBase.SourceId);
      }
      SignalProperties();
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    public override bool Commit()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, backupExists: {0}", backupExists);
      bool res = base.Commit();
      // Reference comparison: any different selection since Backup counts as a change.
      res |= (Selected != backupSelected);
      if (backupExists)
      {
        backupExternalList = null;
        backupSelected = null;
      }
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
      return res;
    }

    public bool HasEffect { get { return Selected != null && HasHardSubsEffect; } }

    public override void ResetToDefault()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      base.ResetToDefault();
      // Clears the external lists but keeps embedded items; setting Selected to null clears the
      // effect's subtitles path before SignalProperties refreshes bindings.
      TaskItem.Task.SubtitlesExternal.Clear();
      SubtitlesExternalList.Clear();
      Selected = null;
      SignalProperties();
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    public void UpdateSubtitleFile()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      // Reference compare against the baseline set in LoadSettings or by the previous call.
      if (Selected == origSelectedSubtitle)
      {
        BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, subtitled not changed");
        return;
      }
      
      // Passes the cached file and the subtitle description, both null when nothing is chosen.
      TaskItem.Task.UpdateSubtitle(Selected?.Cache, Selected?.SubtitleBase);
      // With no selection the hardsubs effect is removed from the task; otherwise the effect is
      // pointed at the path the task now reports for its subtitle.
      if (Selected == null && HasHardSubsEffect)
        TaskItem.Task.EffectsAfterProfile.Remove(HardSubsEffect);
      else if (Selected != null)
        HardSubsEffect.Parameters["subtitles"] = TaskItem.Task.Subtitle.GetPath();

      origSelectedSubtitle = Selected;
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    public void ClearCache()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      // Only embedded caches are deleted, because an external item's Cache is the user's own file.
      foreach (var item in SubtitlesEmbeddedList)
        BBUtils.TryDeleteFile(item.Cache);
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private bool PrepareSubtitle()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      bool res = true;
      // Extraction runs only for an embedded subtitle whose cache file does not exist; external
      // files and already-extracted streams return true unchanged.
      if (Selected != null && !Selected.SubtitleBase.IsExternal && !File.Exists(Selected.Cache))
      {

        var pDlgCnf = new BBProgressDialogOptions();
        pDlgCnf.Caption = VCConst.AppNameLong;
        pDlgCnf.Text = Resources.Reading_subtitles_d;
        var pDlg = BBProgressDialog.Create(pDlgCnf);

        // Values are captured into locals so the worker lambda reads no view-model state.
        string outFile = VCSettings.GetTempFile("vc_embedded.srt");
        string sourcePath = TaskItem.Task.SourceFile;
        string sourceId = Selected.SubtitleBase.SourceId;
        res = pDlg.ShowWithAsyncTask((BBProgressDialog dlg, object prm) =>
        {
          bool res1 = true;
          // The embedded SourceId must parse as an int. The progress callback records cancellation
          // in res1 and returns false, and posts progress to the UI thread with BeginInvoke; Wait
          // blocks the dialog's task until extraction ends.
          new Extractor(TaskManager.FFMpegPath, sourcePath, int.Parse(sourceId), outFile,
           (double current, double total) =>
           {
             if (dlg.CancelToken.IsCancellationRequested)
             {
               res1 = false;
               return res1;
             }
             Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
             {
               dlg.Maximum = total;
               dlg.Progress = current;
             }));
             return true;
           }, null).ExtractAsync().Wait();
          return res1;
        });

        // On success the temp file becomes the item's cache; on failure or cancel the selection is
        // cleared, which re-enters the setter, and the partial file is deleted.
        if (res)
          Selected.Cache = outFile;
        else
        {
          Selected = null;
          BBUtils.TryDeleteFile(outFile);
        }
      }
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
      return res;
    }

    public bool LoadFromExternalFile()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      Microsoft.Win32.OpenFileDialog od = new Microsoft.Win32.OpenFileDialog();
      od.Title = Resources.Select_File;
      od.Filter = Resources.Dialog_SRT_filter;
      bool res = od.ShowDialog() == true;
      if (res)
      {
        bool cleanup = false;
        // Picking a file that is already listed reuses its item instead of adding a duplicate;
        // paths are compared with PathsEqual.
        SubtitleItem subtitle = SubtitlesExternalList.FirstOrDefault(x => x.SubtitleBase.IsExternal && BBUtils.PathsEqual(x.SubtitleBase.SourceId, od.FileName));
        if (subtitle == null)
        {
          VCSubtitleBase newBase = new VCSubtitleBase()
          {
            SourceId = od.FileName,
            Description = Path.GetFileName(od.FileName),
            IsExternal = true,
          };
          // Added to the task and the UI list together so the two stay aligned by index.
          TaskItem.Task.SubtitlesExternal.Add(newBase);

          subtitle = new SubtitleItem(this, newBase);
          SubtitlesExternalList.Add(subtitle);
          cleanup = true;
        }
        Selected = subtitle;

        // Keeps at most 10 external entries by dropping the oldest from the front of both lists,
        // only after an addition; the new item is last, so it survives the trim.
        while (cleanup && SubtitlesExternalList.Count > 10)
        {
          SubtitlesExternalList.RemoveAt(0);
          TaskItem.Task.SubtitlesExternal.RemoveAt(0);
        }
      }
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
      return res;
    }
  }
}
