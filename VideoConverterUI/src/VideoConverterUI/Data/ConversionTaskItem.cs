/*
 * A bindable view-model around one VCConversionTask. It copies name, state and error code into
 * properties whose setters write back into the task, and formats facts about the source file for
 * display. It builds a ProfileItem and per-task subtitle, crop, watermark and audio settings on
 * first use, works out whether a lossless conversion is possible, and estimates the output file
 * size. Task must be assigned before almost any member is used. The first read of Profile runs
 * UpdateProfile, UpdateProfileData and UpdateConversionKind, and every later profile change
 * recomputes the conversion kind and the size estimate.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using VCUtils;
using VideoLibrary;

namespace VideoConverterUI.Data
{
    /// <summary>
    /// Wraps a single VCConversionTask; the TaskManager passed in supplies export formats and the
    /// sibling task list that merge-mode checks consult.
    /// </summary>
    public class ConversionTaskItem : BBModelBase
    {
        private string _Name;
        public TaskManager TaskManager { get; private set; }
		/// <summary>
		/// Reads through to the TaskManager on every access, so it reflects whatever formats the
		/// manager currently holds.
		/// </summary>
		public VCExportFormats ExportFormats
		{
			get
			{
				return TaskManager.ExportFormats;
			}
		}
		/// <summary>
		/// The application object is taken once, when the item is constructed; its
		/// mainSettings.MergeFiles flag changes both the lossless decision and the anullsrc
		/// handling.
		/// </summary>
		App app = (App)Application.Current;
		/// <summary>
		/// Matched against OrigExt, which Update stores upper-cased and without the dot, so entries
		/// must use that same form.
		/// </summary>
		string[] allowedInputContainers = new string[] { "MP4", "MKV", "AVI", "M2TS", "MTS", "MOV", "MPG", "TS", "M4V", "MP3", "MP2", "AAC", "AC3", "WMA", "OGG", "WAV", "FLAC" };
		/// <summary>
		/// Matched against Profile.ContainerExt; for example "TS" is accepted as an input container
		/// but not as an output one.
		/// </summary>
		string[] allowedOutputContainers = new string[] { "MP4", "MKV", "AVI", "MOV", "M4V", "MP3", "MP2", "AAC", "AC3", "WMA", "OGG", "WAV", "FLAC" };
        public ConversionTaskItem(TaskManager taskManager)
        {
            TaskManager = taskManager;
        }

        public string Name
        {
            get { return _Name; }
            // SetProperty's result is ignored, so Task.Name is assigned on every set; a null Task
            // throws here.
            set { SetProperty(ref _Name, value); Task.Name = value; }
        }

        private string _OrigExt;
        public string OrigExt
        {
            get { return _OrigExt; }
            set { SetProperty(ref _OrigExt, value); }
        }

        private string _OrigSizeStr;
        public string OrigSizeStr
        {
            get { return _OrigSizeStr; }
            set { SetProperty(ref _OrigSizeStr, value); }
        }

        private string _OrigDurationStr;
        public string OrigDurationStr
        {
            get { return _OrigDurationStr; }
            set { SetProperty(ref _OrigDurationStr, value); }
        }

        private string _OrigDimensions;
        public string OrigDimensions
        {
            get { return _OrigDimensions; }
            set { SetProperty(ref _OrigDimensions, value); }
        }

        private VCConversionTaskState _State;
        public VCConversionTaskState State
        {
            get { return _State; }
            // Same write-through as Name: the task's own state always follows this property.
            set { SetProperty(ref _State, value); Task.State = value; }
        }

        private VCConversionTaskError _ErrorCode;
        public VCConversionTaskError ErrorCode
        {
            get { return _ErrorCode; }
            set { SetProperty(ref _ErrorCode, value); Task.ErrorCode = value; }
        }

        private ConversionKind _ConversionKind;
        public ConversionKind ConversionKind
        {
            get { return _ConversionKind; }
            // Rebuilding ProgressStr here keeps the progress label's wording in step with the new
            // kind, even when Progress is unchanged.
            set { SetProperty(ref _ConversionKind, value); UpdateProgress(); }
        }

        private int _Progress;
        public int Progress
        {
            get
            {
                return _Progress;
            }
            set
            {
                SetProperty(ref _Progress, value);
                UpdateProgress();
            }
        }

        private string _ProgressStr;
        public string ProgressStr
        {
            get
            {
                return _ProgressStr;
            }
            set
            {
                SetProperty(ref _ProgressStr, value);
            }
        }

        /// <summary>
        /// Chooses one of three localized format strings from ConversionKind and inserts Progress;
        /// every kind other than LosslessPrepare and Lossless, Normal included, uses the generic
        /// converting text.
        /// </summary>
        public void UpdateProgress()
        {
            switch (ConversionKind)
            {
                case ConversionKind.LosslessPrepare:
                    ProgressStr = string.Format(VideoConverterUI.Properties.Resources.Preparing_for_conversion_p, Progress);
                    break;
                case ConversionKind.Lossless:
                    ProgressStr = string.Format(VideoConverterUI.Properties.Resources.Converting_lossless_perc_p, Progress);
                    break;
                default:
                    ProgressStr = string.Format(VideoConverterUI.Properties.Resources.Converting_perc_p, Progress);
					break;
            }
        }

        internal DateTime conversionStartTime;

        private string _ConversionTime;
        public string ConversionTime
        {
            get
            {
                return _ConversionTime;
            }
            set
            {
                SetProperty(ref _ConversionTime, value);
            }
        }

        public string ThumbSource
        {
            // Yields null while Task is unset; UpdateThumb raises the change notification so
            // bindings fetch the path again.
            get { return Task?.GetThumbPath(); }
        }

        private ProfileItem _Profile;
        public ProfileItem Profile
        {
            get
            {
                // The profile is built lazily, and only once a Task exists; while Task is null the
                // getter keeps returning null.
                if (_Profile == null && Task != null)
                {
                    // Built from the task's stored profile, the manager's export formats, the
                    // source data and the selected audio track, which is null when no track is
                    // selected.
                    _Profile = new ProfileItem(Task.Profile, null, TaskManager.ExportFormats, Task.SourceData, AudioSettings.Selected?.AudioTrack);
                    // ResetProfile removes this handler before it drops the cached instance.
                    _Profile.PropertyChanged += _Profile_PropertyChanged;
                    // _Profile is already assigned at this point, so when these calls read Profile
                    // again (UpdateFileSize and the lossless check do) they get this instance
                    // instead of building another one.
                    UpdateProfile();
                    UpdateProfileData();
                    UpdateConversionKind();
                }
                return _Profile;
            }
            private set { SetProperty(ref _Profile, value); }
        }

        SubtitleSettings _Subtitles;
        public SubtitleSettings Subtitles
        {
            get
            {
                // Created on first read with this item as owner; the CropEffectUI,
                // WatermarkEffectUI and AudioSettings accessors below follow the same pattern.
                return _Subtitles ?? (_Subtitles = new SubtitleSettings(this, null));
            }
        }

        CropEffectUI _CropEffectUI;
        public CropEffectUI CropEffectUI
        {
            get
            {
                return _CropEffectUI ?? (_CropEffectUI = new CropEffectUI(this, null));
            }
        }

        WatermarkEffectUI _WatermarkEffectUI;
        public WatermarkEffectUI WatermarkEffectUI
        {
            get
            {
                return _WatermarkEffectUI ?? (_WatermarkEffectUI = new WatermarkEffectUI(this));
            }
        }

        AudioSettings _AudioSettings;
        public AudioSettings AudioSettings
        {
            get
            {
                return _AudioSettings ?? (_AudioSettings = new AudioSettings(this));
            }
        }

        public int AudioTrackIndex
        {
            get
            {
                // A numeric SourceId is parsed into an index, and an empty or null one gives -1;
                // any other text makes int.Parse throw.
                if (!string.IsNullOrEmpty(Task.AudioTrack.SourceId))
                    return int.Parse(Task.AudioTrack.SourceId);
                else
                    return -1;
            }
        }

        public string GetChannelsInfo()
        {
            // With auto channels (value 0) the selected track's layout name is used; otherwise the
            // profile's channel name. If the audio encoder does not list that name, it falls back
            // to "stereo" when listed, else "mono". Example: auto channels, track layout "5.1",
            // encoder listing only "mono" and "stereo", result "stereo".
            string ch_info = (Profile.AudioChannels.value == 0) ? AudioSettings.Selected?.AudioTrack.ChannelsLayout : Profile.AudioChannels.name;
            if (!Profile.AudioEncoder.channels.Contains(ch_info))
            {
                if (Profile.AudioEncoder.channels.Contains("stereo"))
                    ch_info = "stereo";
                else
                    ch_info = "mono";
            }
            return ch_info;
        }

        private string GetEncoderName(VideoLibrary.AVUtils.TAVEncoderID encoderID)
        {
            // Turns a library encoder ID into the naming used by profile encoders so the two can
            // be compared; an empty string marks an unsupported input.
            switch (encoderID)
            {
                case AVUtils.TAVEncoderID.unknown:
                    return "";
                case AVUtils.TAVEncoderID.hevc://HEVC
                    return "h265";
                default:
                    return encoderID.ToString();
            }
        }

        private bool? _IsLosslessCompressionAllowed;
        public bool IsLosslessCompressionAllowed
        {
            get
            {
                // The check result is cached until UpdateConversionKind clears it; either way the
                // property logs the value it used.
                if (!_IsLosslessCompressionAllowed.HasValue)
                {
                    _IsLosslessCompressionAllowed = GetLosslessCompressionAllowed();
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Value: {0}", _IsLosslessCompressionAllowed.Value);
                }
                else
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Cached value: {0}", _IsLosslessCompressionAllowed.Value);
                // The merge condition is applied on every read and is not cached: merging any task
                // count other than exactly one makes the result false, for example three queued
                // files with merge on.
                return _IsLosslessCompressionAllowed.Value && !(app.mainSettings.MergeFiles && TaskManager.Tasks.Count != 1);
            }
        }

        /// <summary>
        /// Runs a chain of checks in order, and the first one that fails logs its reason and
        /// returns false. Audio-only profiles compare the selected track's encoder with the
        /// profile's audio encoder (skipped when no track is selected); other profiles compare the
        /// source video encoder with the profile's video encoder.
        /// </summary>
        private bool GetLosslessCompressionAllowed()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (Profile.IsAudioOnly)
            {
                if (AudioSettings.Selected != null)
                {
                    var inp_encoder = GetEncoderName((AVUtils.TAVEncoderID)AudioSettings.Selected.AudioTrack.AudioEncoderId);
                    if (string.IsNullOrEmpty(inp_encoder))
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, not supported input audio encoder: {0}", AudioSettings.Selected.AudioTrack.AudioEncoderId);
                        return false;
                    }
                    if (Profile.AudioEncoder.name != inp_encoder)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, different audio encoders: input: {0}, output: {1}", inp_encoder, Profile.AudioEncoder.name);
                        return false;
                    }
                }

            }
            else
            {
                var inp_encoder = GetEncoderName((AVUtils.TAVEncoderID)Task.SourceData.VideoEncoderId);
                if (string.IsNullOrEmpty(inp_encoder))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, not supported input video encoder: {0}", Task.SourceData.VideoEncoderId);
                    return false;
                }
                if (Profile.VideoEncoder.name != inp_encoder)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, different video encoders: input: {0}, output: {1}", inp_encoder, Profile.VideoEncoder.name);
                    return false;
                }
            }

            // Both the source extension and the target container must appear in the allowed lists
            // above.
            if (!allowedInputContainers.Contains(OrigExt))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, not supported input container: {0}", OrigExt);
                return false;
            }
            if (!allowedOutputContainers.Contains(Profile.ContainerExt))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, not supported output container: {0}", Profile.ContainerExt);
                return false;
            }
            // With a track selected, the audio bitrate must be auto, and channels and sample rate
            // must each be auto (0) or equal to the track's. Example: profile 44100 against a
            // 48000 track gives false.
            if (AudioSettings.Selected != null)
            {
                if (Profile.AudioBitrate.value != 0)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, non auto audio bitrate is selected: {0}", Profile.AudioBitrate.value);
                    return false;
                }
                if ((Profile.AudioChannels.value != 0) && (Profile.AudioChannels.value != AudioSettings.Selected.AudioTrack.Channels.value))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, different audio channels, input: {0}, output: {1}", AudioSettings.Selected.AudioTrack.Channels.value, Profile.AudioChannels.value);
                    return false;
                }
                if ((Profile.AudioSamplerate.value != 0) && (Profile.AudioSamplerate.value != AudioSettings.Selected.AudioTrack.Samplerate.value))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, different audio samplerates, input: {0}, output: {1}", AudioSettings.Selected.AudioTrack.Samplerate.value, Profile.AudioSamplerate.value);
                    return false;
                }
            }
            // For video, the frame size and frame rate must match the source exactly, and
            // VideoQualityValue must be exactly 8. Any non-"Normal" predefined effect, a
            // pre-profile effect, a watermark, hard subtitles, or a rotated source going to
            // anything but MP4 each rule out lossless conversion.
            if (!Profile.IsAudioOnly)
            {
                if (!Task.SourceData.Dimensions.Equals(Profile.DimensionsFinal))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, different dimensions, input: {0}, output: {1}", Task.SourceData.Dimensions, Profile.DimensionsFinal);
                    return false;
                }
                if (!Task.SourceData.Fps.Equals(Profile.FPSFinal))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, different fps, input: {0}, output: {1}", Task.SourceData.Fps.num/ Task.SourceData.Fps.den, Profile.FPSFinal.num/ Profile.FPSFinal.den);
                    return false;
                }
                if (Profile.VideoQualityValue != 8)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, not supported video quality: {0}", Profile.VideoQualityValue);
                    return false;
                }
                if (Task.UsePredefinedEffect && (Task.PredefinedEffect != "Normal"))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, UsePredefinedEffect");
                    return false;
                }
                if (Task.EffectsBeforeProfile.Count > 0)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, has effects: {0}", string.Join(", ", Task.EffectsBeforeProfile.Select(x => x.Name)));
                    return false;
                }
                if (WatermarkEffectUI.IsEnabled)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, has watermark");
                    return false;
                }
                if ((Subtitles.Selected != null) && (!Subtitles.IsSoftSubs))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, has hardsubs");
                    return false;
                }
                if ((Task.SourceData.RotationAngle != 0) && (Profile.ContainerExt != "MP4"))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, source rotation angle: {0}, output container: {1}", Task.SourceData.RotationAngle, Profile.ContainerExt);
                    return false;
                }
            }
            // Applies to audio and video alike: any playback speed other than exactly 1.0 disables
            // lossless conversion.
            if (Task.Speed != 1.0)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, speed: {0}", Task.Speed);
                return false;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
            return true;
        }

        /// <summary>
        /// Drops the cached profile so the next read of Profile rebuilds it and reruns the whole
        /// update chain; callers can pass false to suppress the "Profile" notification.
        /// </summary>
        public void ResetProfile(bool raisePropertyChange = true)
        {
            if (_Profile != null)
            {
                _Profile.PropertyChanged -= _Profile_PropertyChanged;
            }
            _Profile = null;
            if (raisePropertyChange)
            {
                OnPropertyChanged("Profile");
            }
        }

        public void UpdateThumb()
        {
			OnPropertyChanged("ThumbSource");
		}

        /// <summary>
        /// The new ProfileItem is built from the task's current profile for the watermark
        /// comparison only; it is not stored in _Profile and nothing subscribes to it.
        /// </summary>
        public void UpdateFromProfile(ProfileItem prevProfile)
        {
            var newProfile = new ProfileItem(Task.Profile, null, TaskManager.ExportFormats, Task.SourceData, AudioSettings.Selected?.AudioTrack);
            WatermarkEffectUI.UpdateFromProfile(prevProfile, newProfile);
        }

        /// <summary>
        /// Pushes profile changes into the subtitle, crop and watermark settings, then manages a
        /// single "anullsrc" pre-profile effect. In merge mode, when some queued task has audio and
        /// this one has none, that effect is added if absent and given a channel layout and sample
        /// rate taken from the profile's user audio settings. In every other case any existing one
        /// is removed.
        /// </summary>
        void UpdateProfile()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Subtitles.UpdateProfileContainer();
            CropEffectUI.UpdatePadding();
            WatermarkEffectUI.UpdatePositionAndScale(true);
            var anullsrc = Task.EffectsBeforeProfile.FirstOrDefault(x => x.Name == "anullsrc");
            if (app.mainSettings.MergeFiles && TaskManager.Tasks.Any(x => x.Task.SourceData.HasAudio) && !Task.SourceData.HasAudio)
            {
                if (anullsrc == null)
                {
                    anullsrc = new VCConversionEffect("anullsrc");
                    Task.EffectsBeforeProfile.Add(anullsrc);
                }
                anullsrc.Parameters["channel_layout"] = AVAudio.ChannelsLayoutToString(AVAudio.DefaultChannelsLayout(Task.Profile.user.audio_settings.channels.value));
                anullsrc.Parameters["sample_rate"] = Task.Profile.user.audio_settings.samplerate.value;
            }
            else
            {
                Task.EffectsBeforeProfile.Remove(anullsrc);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// True when the task has any effect in either list, whether applied before or after the
        /// profile.
        /// </summary>
        public bool HasEffects
        {
            get
            {
                return Task.EffectsBeforeProfile.Count > 0 || Task.EffectsAfterProfile.Count > 0;
            }
        }

        public VCConversionTask Task
        {
            get;
            set;
        }

        /// <summary>
        /// Fills every display field from the task and then recomputes the output duration. Name
        /// and State are read from the task and written straight back through their setters.
        /// </summary>
        public void Update()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Name = Task.Name;
            State = Task.State;

            // Example: "clip.mkv" gives ".MKV", and dropping the dot leaves "MKV"; a file without
            // an extension gives "".
            var str = System.IO.Path.GetExtension(Task.SourceFile).ToUpper();
            if (str.Length > 0 && str[0] == '.')
                str = str.Remove(0, 1);
            OrigExt = str;

            OrigDurationStr = BBUtils.TimeToStringTwoZeros(Task.SourceData.Duration, BBUtils.TimeRoundKind.ROUND, TimeSpan.FromHours(2).TotalSeconds);
            OrigSizeStr = BBUtils.GetSizeFormatted(Task.SourceData.Size);
            OrigDimensions = string.Format("{0}x{1}", Task.SourceData.Dimensions.width, Task.SourceData.Dimensions.height);
            UpdateProfileData();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The output duration is the EndLocal of the last clip when clips exist, otherwise the
        /// full source duration; assigning OutDuration also refreshes the size estimate.
        /// </summary>
        public void UpdateProfileData()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (Task.Clips.Count > 0)
                OutDuration = Task.Clips[Task.Clips.Count - 1].EndLocal;
            else
                OutDuration = Task.SourceData.Duration;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Writes the subtitle file before clearing the subtitle cache; Delete instead clears the
        /// cache and removes the overlay, thumbnail, clip-thumbnail folder and subtitle file tied
        /// to this task.
        /// </summary>
        public void Close()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Subtitles.UpdateSubtitleFile();
            Subtitles.ClearCache();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Delete()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Subtitles.ClearCache();
            BBUtils.TryDeleteFile(WatermarkEffectUI.GetSavedOverlayPath());
            BBUtils.TryDeleteFile(Task.GetThumbPath());
            BBUtils.TryDeleteDirectory(Task.GetClipThumbsPath());
            BBUtils.TryDeleteFile(Task.Subtitle.GetPath());
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Any change on the profile re-evaluates lossless eligibility and the size estimate.
        /// </summary>
        void _Profile_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateConversionKind();
            UpdateFileSize();
        }

        public void UpdateConversionKind()
        {
            // Clearing the cache forces the lossless check to run against the current profile;
            // assigning ConversionKind also rewrites ProgressStr.
            _IsLosslessCompressionAllowed = null;
            ConversionKind = IsLosslessCompressionAllowed ? ConversionKind.Lossless : ConversionKind.Normal;
        }

        public string _OutSizeStr;
        public string OutSizeStr
        {
            get { return _OutSizeStr; }
            set { SetProperty(ref _OutSizeStr, value); }
        }

        private double _OutDuration;
        public double OutDuration
        {
            get
            {
                return _OutDuration;
            }
            // The backing field is assigned directly with no notification for OutDuration itself;
            // OutDurationStr and OutSizeStr are the properties that notify.
            set
            {
                _OutDuration = value;
                OutDurationStr = BBUtils.TimeToStringTwoZeros(_OutDuration, BBUtils.TimeRoundKind.ROUND, TimeSpan.FromHours(2).TotalSeconds);
                UpdateFileSize();
            }
        }

        private string _OutDurationStr;
        public string OutDurationStr
        {
            get { return _OutDurationStr; }
            set { SetProperty(ref _OutDurationStr, value); }
        }

        /// <summary>
        /// Estimates the output size as _OutDuration seconds times a bytes-per-second rate chosen
        /// by profile kind and the lossless decision.
        /// </summary>
        void UpdateFileSize()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, isAudio: {0}", Profile.IsAudioOnly);
            double bytesPerSec;
            var losslessConv = IsLosslessCompressionAllowed;
            if (losslessConv)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Lossless conversion");
            }
            if (Profile.IsAudioOnly)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Audio only conversion");
                // Profile audio bitrates are multiplied by 1024 to get bits per second. Example:
                // 128 gives 131072 bits/s, which is 16384 bytes/s, so 60 s comes to 983040 bytes.
                // With auto bitrate and no selected track the rate stays 0 and the estimate is 0.
                int bitrate = Profile.AudioBitrate.value * 1024;
                if (bitrate == 0)
                {
                    if (AudioSettings.Selected != null)
                    {
                        // In a lossless run the track's own bitrate, already in bits per second,
                        // is used as is; otherwise the export format's default for the resolved
                        // channel layout is scaled by 1024.
                        if (losslessConv && (AudioSettings.Selected.AudioTrack.BitrateBitsPerSec > 0))
                        {
                            bitrate = (int)AudioSettings.Selected.AudioTrack.BitrateBitsPerSec;
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Original bitrate for audio: {0}", bitrate);
                        }
                        else
                        {
                            string ch_info = GetChannelsInfo();
                            bitrate = ExportFormats.audio_channels.FirstOrDefault(x => x.name == ch_info).default_bitrate * 1024;
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Default bitrate for audio, channels: {0}, bitrate: {1}", ch_info, bitrate);
                        }
                    }
                }
                bytesPerSec = bitrate / 8.0;
            }
            else if (losslessConv)
            {
                // A lossless video run keeps the source stream, so the size is based on the
                // source's estimated bitrate. Example: 8000 gives 8000*1024/8 = 1024000 bytes/s.
                bytesPerSec = Task.SourceData.EstimatedBitrate * 1024.0 / 8.0;
            }
            else
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Non-lossless conversion");
                BBLog.Info(MethodBase.GetCurrentMethod(), "Original bitrate for video quality: {0}", Profile.VideoQualityValue);
                // A zero final video bitrate means it is derived from frame size, frame rate and
                // quality. Only at quality 0 is the profile audio bitrate added: 2000 video plus
                // 128 audio gives 2128*1024/8 = 272384 bytes/s.
                int bitrate = Profile.VideoBitrateFinal.value;
                if (bitrate == 0)
                    bitrate = AVUtils.GetBitrateKbpsByQuality(Profile.DimensionsWidth, Profile.DimensionsHeight, Profile.FPSFinal.num, Profile.FPSFinal.den, Profile.VideoQualityValue);
                if (Profile.VideoQualityValue == 0)
                {
                    bytesPerSec = (bitrate + Profile.AudioBitrate.value) * 1024.0 / 8.0;
                }
                else
                {
                    bytesPerSec = bitrate * 1024.0 / 8.0;
                }
            }
            // The product is truncated to whole bytes before formatting.
            long fileSize = (long)(_OutDuration * bytesPerSec);
            OutSizeStr = BBUtils.GetSizeFormatted(fileSize);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with size: {0}, str: {1}", fileSize, OutSizeStr);
        }
    }
}
