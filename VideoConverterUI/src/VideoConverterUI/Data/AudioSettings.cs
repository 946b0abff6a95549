/*
 * Wraps a task's embedded audio tracks as AudioItem entries and keeps the chosen entry in step
 * with the task's AudioTrack. The constructor runs LoadSettings once, which builds the array and
 * then assigns Selected; the Selected setter writes the choice back into the task.
 */
using PrideVex;
using BBLogLibraryCore;
using System;
using System.Linq;
using System.Reflection;
using VCUtils;

namespace VideoConverterUI.Data
{
  public class AudioSettings : BBModelBase
  {
    public ConversionTaskItem TaskItem { get; private set; }
    public AudioItem[] AudioTracksEmbeddedList { get; private set; }

    AudioItem _Selected;
    public AudioItem Selected
    {
      get { return _Selected; }
      set
      {
        SetProperty(ref _Selected, value);
        // A null selection stores a new VCAudioTrack rather than null, so the task always holds a
        // track object.
        TaskItem.Task.AudioTrack = _Selected != null ? _Selected.AudioTrack : new VCAudioTrack();
      }
    }

    public AudioSettings(ConversionTaskItem taskItem)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      TaskItem = taskItem;
      LoadSettings();
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void LoadSettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
      AudioTracksEmbeddedList = TaskItem.Task.AudioTracksEmbedded.Select(x => new AudioItem(this, x)).ToArray();
      // When no item equals the task's current track, FirstOrDefault yields null and the setter
      // replaces that track with a new empty one.
      Selected = AudioTracksEmbeddedList.FirstOrDefault(x => x.AudioTrack.Equals(TaskItem.Task.AudioTrack));
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }
  }
}
