/*
 * Drives an AVPlayer preview of a conversion task and keeps a timeline position that covers only
 * the task's clips. Two clocks are used: local time runs through the clips back to back, and
 * global time is the source position, with both divided by the task speed in UpdateClips. The
 * Position setter converts local time to global and seeks, while the decoder's frame callback
 * converts frame time back to local, seeks over gaps and stops playback after the last clip. The
 * constructor opens the file before UpdateClips because the single-clip fallback needs the file's
 * duration.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using VideoLibrary;

namespace VideoConverterUI.Data
{
	public class VideoPlayer : PrideVex.BBModelBase
	{
		private double TotalDuration = 0;
		/// <summary>
		/// Speed-scaled copy of the task's clips, never empty after UpdateClips; the binary
		/// searches below give correct results only if it is sorted by StartLocal and by Start.
		/// </summary>
		private VCUtils.VCClip[] Clips;

		public AVPlayer pAVPlayer { get; private set; }
		public ConversionTaskItem TaskItem { get; private set; }
		public delegate void LastFrameEventHandler(object sender, EventArgs e);
		public event LastFrameEventHandler LastFrameEvent;

		/// <summary>
		/// Needs Clips to be set; the last clip's local end is the total length of the trimmed
		/// timeline.
		/// </summary>
		public double Duration => Clips[Clips.Length - 1].EndLocal;

		private double _Position = 0;
		public double Position
		{
			get { return _Position; }
			set
			{
				// Clamped to the range 0 to Duration; the player seeks only when the clamped value
				// differs, using its global time.
				value = Math.Min(Duration, Math.Max(0, value));
				if (_Position != value)
				{
					_Position = value;
					pAVPlayer.Position = LocalTimeToGlobal(_Position);
					OnPropertyChanged(nameof(Position));
				}
			}
		}

		public bool _IsPlaying = false;
		public bool IsPlaying
		{
			get { return _IsPlaying; }
			set
			{
				if (SetProperty(ref _IsPlaying, value))
				{
					// Starting playback while parked at the end rewinds to the start first.
					if (_IsPlaying && Position == Duration)
						Position = 0;
					pAVPlayer.Paused = !_IsPlaying;
				}
			}
		}

		public VideoPlayer(ConversionTaskItem taskItem, Image imgOriginal, Image imgPreview)
		{
			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

			TaskItem = taskItem;

			pAVPlayer = new AVPlayer(TaskManager.FFMpegPath, taskItem.TaskManager.ExportEffectsJObject, TaskManager.EffectImagesPath, imgOriginal, imgPreview, OnNewFrame, OnPauseContinue, OnLastFrame);
			// Must run before UpdateClips, whose fallback clip uses TotalDuration.
			OpenFile(TaskItem.Task.SourceFile);

			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Decoded resolution {pAVPlayer.AVDecoder.DecodedWidth}x{pAVPlayer.AVDecoder.DecodedHeight}");

			UpdateClips();
			Refresh();

			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		bool OpenFile(string sFilename)
		{
			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

			bool bRes = pAVPlayer.OpenFile(sFilename, 1, TaskItem.AudioTrackIndex);
			// A failed open leaves TotalDuration at 0, so the fallback clip in UpdateClips has
			// zero length.
			TotalDuration = bRes ? pAVPlayer.AVDecoder.DurationSecs : 0;

			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Exit with result {bRes}");
			return bRes;
		}

		public async Task CloseFile()
		{
			if (pAVPlayer != null)
				await pAVPlayer.CloseFile();
		}

		public void Refresh()
		{
			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			pAVPlayer.Seek(LocalTimeToGlobal(Position));
			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		public void UpdateClips()
		{
			// Every time is divided by the task speed: at speed 2 a clip with source 10 to 20 s
			// and local 0 to 10 s becomes Start 5, End 10, StartLocal 0, EndLocal 5.
			Clips = TaskItem.Task.Clips.Select(x => new VCUtils.VCClip() { Start = x.Start / TaskItem.Task.Speed, StartLocal = x.StartLocal / TaskItem.Task.Speed, End = x.End / TaskItem.Task.Speed, EndLocal = x.EndLocal / TaskItem.Task.Speed }).ToArray();
			// With no clips the whole file forms one clip whose local and global times coincide.
			if (Clips.Length == 0)
				Clips = new[] { new VCUtils.VCClip() { StartLocal = 0, EndLocal = TotalDuration / TaskItem.Task.Speed, Start = 0, End = TotalDuration / TaskItem.Task.Speed } };
		}

		class ClipLocalComparer : System.Collections.Generic.IComparer<VCUtils.VCClip>
		{
			public int Compare(VCUtils.VCClip x, VCUtils.VCClip y)
			{
				return x.StartLocal.CompareTo(y.StartLocal);
			}
		}

		/// <summary>
		/// Returns the clip containing a local time, or, with insideClip false, the next clip after
		/// it (clips.Length when past every clip). BinarySearch gives the exact match or, through
		/// ~, the first clip starting after time, so the previous clip is checked too. Example:
		/// clips local [0,5) and [5,8); time 6 gives insertion point 2, clip 1 contains it, so 1 is
		/// returned; time 8 returns 2 with insideClip false.
		/// </summary>
		private int FindClipByLocalTime(double time, out bool insideClip, VCUtils.VCClip[] clips = null)
		{
			if (clips == null)
				clips = Clips;
			int idx = Array.BinarySearch(clips, new VCUtils.VCClip() { StartLocal = time }, new ClipLocalComparer());
			if (idx < 0)
				idx = ~idx;
			insideClip = false;

			if (idx < clips.Length && time >= clips[idx].StartLocal && (time < clips[idx].EndLocal || (idx == clips.Length - 1 && time == clips[idx].EndLocal)))
				insideClip = true;
			else if (idx > 0 && time >= clips[idx - 1].StartLocal && time < clips[idx - 1].EndLocal)
			{
				insideClip = true;
				idx--;
			}
			return idx;
		}

		class ClipGlobalComparer : System.Collections.Generic.IComparer<VCUtils.VCClip>
		{
			public int Compare(VCUtils.VCClip x, VCUtils.VCClip y)
			{
				return x.Start.CompareTo(y.Start);
			}
		}

		/// <summary>
		/// Same search as FindClipByLocalTime, but on the source-side Start and End.
		/// </summary>
		private int FindClipByGlobalTime(double time, out bool insideClip, VCUtils.VCClip[] clips = null)
		{
			if (clips == null)
				clips = Clips;
			int idx = Array.BinarySearch(clips, new VCUtils.VCClip() { Start = time }, new ClipGlobalComparer());
			if (idx < 0)
				idx = ~idx;
			insideClip = false;

			if (idx < clips.Length && time >= clips[idx].Start && (time < clips[idx].End || (idx == clips.Length - 1 && time == clips[idx].End)))
				insideClip = true;
			else if (idx > 0 && time >= clips[idx - 1].Start && time < clips[idx - 1].End)
			{
				insideClip = true;
				idx--;
			}
			return idx;
		}

		private double LocalTimeToGlobal(double time, VCUtils.VCClip[] clips = null)
		{
			if (clips == null)
				clips = Clips;

			int idx = FindClipByLocalTime(time, out bool insideClip, clips);
			// A time before a clip starts maps to that clip's Start through the Math.Max clamp; a
			// time past every clip maps to the last clip's End. In the speed-2 example, local 3
			// maps to 5 + 3 = 8.
			if (insideClip || idx < clips.Length)
				return clips[idx].Start + Math.Max(0, time - clips[idx].StartLocal);

			return clips[clips.Length - 1].End;
		}

		/// <summary>
		/// One-shot flag: the next first-frame-after-seek callback is dropped without touching
		/// Position, and the flag is then cleared.
		/// </summary>
		private bool skipFirstFrame = false;
		public void SetSkipFirstFrame() => skipFirstFrame = true;

		private void OnNewFrame(double time, bool bFirstFrameAfterSeek)
		{
			if (bFirstFrameAfterSeek && skipFirstFrame)
			{
				skipFirstFrame = false;
				return;
			}

			// _Position is written directly, not through the setter, so reporting a decoded frame
			// does not start another seek.
			int idx = FindClipByGlobalTime(time, out bool insideClip);
			if (insideClip || idx < Clips.Length)
				_Position = Clips[idx].StartLocal + Math.Max(0, time - Clips[idx].Start);
			else
				_Position = Clips[Clips.Length - 1].EndLocal;
			// A frame in a gap makes the player jump to the next clip's Start; a frame past the
			// last clip stops playback.
			if (!insideClip)
			{
				if (idx == Clips.Length)
					IsPlaying = false;
				else
					pAVPlayer.Seek(Clips[idx].Start);
			}

			OnPropertyChanged(nameof(Position));
		}

		private void OnPauseContinue(bool bPaused)
		{
			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), $"Enter bPaused: {bPaused}");
			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void OnLastFrame()
		{
			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// Runs on the application dispatcher through Invoke; the position is set to Duration
			// directly so no seek is issued, then listeners receive LastFrameEvent.
			app.Dispatcher.Invoke(new Action(() =>
			{
				IsPlaying = false;
				_Position = Duration;
				OnPropertyChanged(nameof(Position));
				LastFrameEvent?.Invoke(this, new EventArgs());
			}));
			BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		App app = (App)App.Current;
	}
}
