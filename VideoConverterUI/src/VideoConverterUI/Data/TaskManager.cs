using Microsoft.WindowsAPICodePack.Taskbar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using VCUtils;
using VideoLibrary;
using static VideoLibrary.AVHWEncoders;
using static VideoLibrary.AVUtils;
using VideoConverterUI.Properties;
using System.Windows.Threading;
using System.Globalization;

namespace VideoConverterUI.Data
{
    public class TaskManager : PrideVex.BBModelBase
    {
        private static readonly int MaxCompletedItems = 50;

        public class CreateTaskResult
        {
            public CreateTaskError Result;
            public VCConversionTask Task;
        }

        public enum CreateTaskError
        {
            Success,
            PathNotExist,
            NoVideoStream,
            DRMProtected
        }

        private enum ConvertTaskMode
        {
            Normal,
            ForceNonLossless,
            ForceNonHW
        }

        private enum StopTaskAction
        {
            None,
            Cancel,
            Delete
        }

        private class DynamicContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                // VCUser properties are left out when saving, so the user settings written back in
                // LoadExportFormats are not written to the file.
                return base.CreateProperties(type, memberSerialization).Where(p => p.PropertyType != typeof(VCUser)).ToList();
            }
        }

        private App app = (App)Application.Current;

        private readonly DispatcherTimer progressTimer = new DispatcherTimer();

        private MainWindow mainWindow { get { return app.MainWindow as MainWindow; } }

        private bool _IsConverting = false;
                
        public ObservableCollection<ConversionTaskItem> Tasks { get; private set; } = new ObservableCollection<ConversionTaskItem>();

        public ObservableCollection<CompletedItem> CompletedFiles { get; private set; } = new ObservableCollection<CompletedItem>();

        private VideoLibrary.AVUtils.ContainerAndEncoders[] _avUtilContainers;

        internal VideoLibrary.AVUtils.ContainerAndEncoders[] AVUtilContainers
        {
            get
            {
                if (_avUtilContainers == null)
                    _avUtilContainers = AVUtils.GetContainersAndEncoders().
                        Where(x => x.Extensions != null && x.Encoders.Any(y => y.Type == AVUtils.EncoderType.Video)).ToArray();
                return _avUtilContainers;
            }
        }

        private string[] _AllAllowedExtensions = null;

        internal string[] AllAllowedExtensions
        {
            get
            {
                if (_AllAllowedExtensions == null)
                        _AllAllowedExtensions = AVUtilContainers.SelectMany(x => GetFilterDistinctExt(x).Split(';')).Distinct().ToArray();
                return _AllAllowedExtensions;
            }
        }

        private string _AddVideoFilter = null;

        internal string AddVideoFilter
        {
            get
            {
                if (_AddVideoFilter == null)
                {
                    List<string> filters = new List<string>();
                    if (AVUtilContainers.Length > 0)
                        filters.Add(Resources.All_Supported_Formats + "|" + string.Join(";", AllAllowedExtensions));
                    filters.AddRange(AVUtilContainers.Select(x => x.LongName + " (" + GetFilterDistinctExt(x) + ")|" + GetFilterDistinctExt(x)));
                    filters.Add(Resources.All_Files + " (*.*)|*.*");
                    _AddVideoFilter = string.Join("|", filters);
                }
                return _AddVideoFilter;
            }
        }

        private Tuple<string, string>[] _AddVideoFilterCollection = null;

        internal Tuple<string, string>[] AddVideoFilterCollection
        {
            get
            {
                if (_AddVideoFilterCollection == null)
                {
                    List<Tuple<string, string>> filters = new List<Tuple<string, string>>();
                    if (AVUtilContainers.Length > 0)
                        filters.Add(new Tuple<string, string>(Resources.All_Supported_Formats, string.Join(";", AllAllowedExtensions)));
                    filters.AddRange(AVUtilContainers.Select(x => new Tuple<string, string>(
                        x.LongName + " (" + GetFilterDistinctExt(x) + ")", GetFilterDistinctExt(x))));
                    filters.Add(new Tuple<string, string>(Resources.All_Files + " (*.*)", "*.*"));  
                    _AddVideoFilterCollection = filters.ToArray();
                }
                return _AddVideoFilterCollection;
            }
        }

        private string GetFilterDistinctExt(VideoLibrary.AVUtils.ContainerAndEncoders data)
        {
            return string.Join(";", data.Extensions.Split(',').Select(x => x.Trim()).Distinct().Select(x => "*." + x.ToLower()));
        }

        public VideoLibrary.AVHWEncoders.THardwareEncoder[] SupportedHardwareEncoders { get; private set; }

        public static string FFMpegPath { get { return Path.Combine(App.ExecutionFolderPath, "ffmpeg59\\"); } }

        public static string EffectImagesPath { get { return Path.Combine(App.ExecutionFolderPath, "Effects", "Images\\"); } }

        public VCExportFormats ExportFormats { get; private set; }

        public JObject ExportEffectsJObject { get; private set; }

        public VCExportEffects ExportEffects { get; private set; }

        /// <summary>
        /// This is the fixed filter-graph order for effects. Any effect name missing from this list
        /// makes GetAVEffectOrder throw.
        /// </summary>
        static TaskManager()
        {
            string[] order = new string[] { "anullsrc", "clips", "crop", "transpose", "vflip", "hflip", "rgbashift", "boxblur", "colortemperature", "colorlevels", 
                "curves", "eq", "colorbalance", "blend", "noise", "hue", "huesaturation", BaseEffectUI.ActualEffectName, "pad", "resize", "overlay", "hardsubs" };
            TaskManager.AVEffectsOrderDict = new Dictionary<string, int>();
            for (int i = 0; i < order.Length; i++)
                AVEffectsOrderDict.Add(order[i], i);
        }

        private static Dictionary<string, int> AVEffectsOrderDict;

        public TaskManager()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            FFmpeg.AutoGen.ffmpeg.RootPath = FFMpegPath;
            foreach (KeyValuePair<string, int> library in VideoLibrary.AVUtils.ShippedLibraryVersions)
                FFmpeg.AutoGen.ffmpeg.LibraryVersionMap[library.Key] = library.Value;

            VideoLibrary.AVLog.SetFFMPEGLogCallback();

            this.progressTimer.Interval = TimeSpan.FromSeconds(5);
            this.progressTimer.Tick += new EventHandler(ProgressTimer_Tick);

            LoadSupportedEncoders();
            LoadExportFormats();
            LoadExportEffects();

            // Tasks interrupted by the previous exit are reset to waiting. They are not re-added
            // to the settings, which already hold them.
            foreach (VCConversionTask task in app.conversionList.Tasks)
            {
                if (task.State == VCConversionTaskState.Converting || task.State == VCConversionTaskState.Queued)
                    task.State = VCConversionTaskState.Idle;
                CreateTaskItemInternal(task, false);
            }
            // Each entry is inserted at the front, so the newest entry ends up at the top of the
            // list.
            foreach(VCCompletedFile file in app.completedList.Files)
                this.CompletedFiles.Insert(0, new CompletedItem(file));
            RemoveObsoleteCompletedItems();
            UpdateProps();
            var buf = this.AllAllowedExtensions;
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void Close()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            // Converted tasks are dropped from the queue on close. DeleteTask also removes them
            // from the persisted list.
            foreach (ConversionTaskItem taskItem in this.Tasks)
                taskItem.Close();
            foreach (ConversionTaskItem convertedTaskItem in this.Tasks.Where(x => x.State == VCConversionTaskState.Completed).ToArray())
                DeleteTask(convertedTaskItem, false);

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void LoadSupportedEncoders()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            // This blocks the constructor until each hardware encoder has been probed with ffmpeg.
            SupportedHardwareEncoders = Task.Run(async delegate
            {
                List<THardwareEncoder> supported = new List<THardwareEncoder>();
                foreach (THardwareEncoder encoder in AVHWEncoders.arrSupportedHardwareEncoders)
                    if (await AVHWEncoders.CheckEncoderAsync(TaskManager.FFMpegPath, encoder) == TEncoderCheckResults.Success)
                        supported.Add(encoder);
                return supported.ToArray();
            }).Result;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private string GetHWEncoder(TEncoderType encoderType)
        {
            // HWEncoderType 0 means any hardware vendor, and a positive value selects one vendor.
            // An empty string means software encoding.
            if (app.mainSettings.HWEncoderType == 0)
            {
                if (SupportedHardwareEncoders.Any(x => x.EncoderType == encoderType))
                    return SupportedHardwareEncoders.First(x => x.EncoderType == encoderType).sName;
            }
            else if (app.mainSettings.HWEncoderType > 0)
            {
                if (SupportedHardwareEncoders.Any(x => x.EncoderType == encoderType && (int)x.HardwareType == app.mainSettings.HWEncoderType))
                    return SupportedHardwareEncoders.First(x => x.EncoderType == encoderType && (int)x.HardwareType == app.mainSettings.HWEncoderType).sName;
            }
            return "";
        }

        private string GetH264HWEncoder()
        {
            return GetHWEncoder(TEncoderType.H264);
        }

        private string GetHEVCHWEncoder()
        {
            return GetHWEncoder(TEncoderType.HEVC);
        }

        public bool IsConverting
        {
            get { return _IsConverting; }
            private set
            {
                // A conversion that is still open when the program ends unexpectedly is reported
                // as a crash while converting at the next start.
                if (SetProperty(ref _IsConverting, value))
                {
                    if (value)
                        app.crashStat.BeginState(VCAppState.Converting);
                    else
                        app.crashStat.EndState(VCAppState.Converting);
                }
            }
        }

        internal void LoadExportFormats(bool forceLoadFromLocalFile = false)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            ExportFormats = null;
            // This overwrite means the local file is always tried first. The embedded resource is
            // used only when the file is missing or fails to load.
            forceLoadFromLocalFile = true;

            if(forceLoadFromLocalFile)
            {
                try
                {
                    string fileName = VCSettings.GetPath("export_formats.json");
                    if (System.IO.File.Exists(fileName))
                        ExportFormats = JsonConvert.DeserializeObject<VCExportFormats>(System.IO.File.ReadAllText(fileName));
                }
                catch(Exception ex)
                {
                    BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Failed reading export_formats from file, read from resources");
                }
            }
            
            if (ExportFormats == null)
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VideoConverterUI.Json.export_formats.json"))
                using (StreamReader sr = new StreamReader(stream))
                    ExportFormats = JsonConvert.DeserializeObject<VCExportFormats>(sr.ReadToEnd());
            }

            foreach (VCExportProfile profile in ExportFormats.profiles)
            {
                if (string.IsNullOrEmpty(profile.video_settings.encoder))
                    profile.video_settings.encoder = profile.video_encoders.FirstOrDefault();

                // A quality or bitrate that is not in the known lists falls back to the defaults,
                // 8 and 3000. A zero audio bitrate is kept because it means automatic.
                if (!ExportFormats.video_qualities.Any(x => x.Equals(profile.video_settings.quality)))
                    profile.video_settings.quality = ExportFormats.video_qualities.FirstOrDefault(x => x.value == 8);

                if (!ExportFormats.video_bitrates.Any(x => x.Equals(profile.video_settings.bitrate)))
                    profile.video_settings.bitrate = ExportFormats.video_bitrates.FirstOrDefault(x => x.value == 3000);

                if (string.IsNullOrEmpty(profile.audio_settings.encoder))
                    profile.audio_settings.encoder = profile.audio_encoders.FirstOrDefault();

                if (profile.audio_settings.bitrate.value != 0 && !ExportFormats.audio_bitrates.Any(x => x.Equals(profile.audio_settings.bitrate)))
                    profile.audio_settings.bitrate = ExportFormats.audio_bitrates.FirstOrDefault(x => x.value == 128);

                profile.user.video_settings = profile.video_settings;
                profile.user.audio_settings = profile.audio_settings;
            }

            // The English descriptor is swapped for the localized text after loading, so a saved
            // file keeps the English key.
            foreach (VCExportProfile profile in ExportFormats.profiles.Where(x => x.descr == "Same as source"))
                profile.descr = Resources.Same_as_source;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void SaveExportFormats()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            try
            {
                string fileName = VCSettings.GetPath("export_formats.json");                
                string json = JsonConvert.SerializeObject(ExportFormats, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        ContractResolver = new DynamicContractResolver()
                    });
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, false, Encoding.UTF8))
                {
                    sw.Write(json);
                    sw.Flush();
                }
            }
            catch (Exception ex)
            {
                BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Failed writing export_formats to file");
            }
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void LoadExportEffects()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            string fileName = Path.Combine(App.ExecutionFolderPath, "Effects", "effects.json");
            if (System.IO.File.Exists(fileName))
            {
                string json = System.IO.File.ReadAllText(fileName);
                this.ExportEffects = JsonConvert.DeserializeObject<VCExportEffects>(json);
                this.ExportEffectsJObject = JObject.Parse(json);
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public VCExportProfile GetProfile(string profile)
        {
            VCExportProfile fullProfile = this.app.mainSettings.CustomProfiles.FirstOrDefault(x => x.name == profile);
            if (fullProfile == null)
                fullProfile = ExportFormats.profiles.FirstOrDefault(x => x.name == profile);
            return fullProfile;
        }

        private VCProfileGroup GetProfileGroup(VCProfileGroup[] groups, string profile)
        {
            foreach (VCProfileGroup group in groups)
                if (group.profiles.Contains(profile))
                    return group;
            return null;
        }

        public VCProfileGroup GetProfileGroup(VCExportProfile profile)
        {
            return GetProfileGroup(profile.name);
        }

        public VCProfileGroup GetProfileGroup(string profile)
        {
            VCProfileGroup group = GetProfileGroup(ExportFormats.file_types, profile);
            if (group == null)
                group = GetProfileGroup(ExportFormats.devices, profile);
            if (group == null)
                group = GetProfileGroup(ExportFormats.platforms, profile);
            if (group == null)
                group = GetProfileGroup(ExportFormats.audio, profile);
            return group;
        }

        private void LoadSettings()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if (GetProfile(app.mainSettings.DefaultProfile) == null)
                app.mainSettings.DefaultProfile = ExportFormats.profiles.First().name;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void UpdateProps()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            this.IsConverting = this.Tasks.Any(x => x.State == VCConversionTaskState.Converting || x.State == VCConversionTaskState.Queued);

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private ConversionTaskItem CreateTaskItemInternal(VCConversionTask task, bool addToSettings)
        {
            ConversionTaskItem taskItem = new ConversionTaskItem(this);
            taskItem.Task = task;
            taskItem.Update();
            this.Tasks.Add(taskItem);
            if (addToSettings)
                this.app.conversionList.Tasks.Add(task);
            return taskItem;
        }

        public ConversionTaskItem CreateTaskItem(VCConversionTask task)
        {
            ConversionTaskItem taskItem = CreateTaskItemInternal(task, true);
            UpdateProps();
            return taskItem;
        }

        public void SetTaskProfile(VCConversionTask task, VCExportProfile profile)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            profile = profile.Clone() as VCExportProfile;
            task.Profile = profile;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public async Task<CreateTaskResult> CreateNewTask(string sourcePath, VCExportProfile profile)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            var result = new CreateTaskResult();
            result.Result = CreateTaskError.Success;

            if (!System.IO.File.Exists(sourcePath))
            {
                BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, file doesn't exists: {0}", sourcePath);
                result.Result = CreateTaskError.PathNotExist;
                return result;
            }

            var streams = await Task.Run(() => AVUtils.GetFileInfo(FFMpegPath, sourcePath, true));
            var videoStream = streams.FirstOrDefault(x => x.StreamType == TStreamType.Video);

            if(videoStream == null)
            {
                BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, file doesn't have a video stream");
                result.Result = CreateTaskError.NoVideoStream;
                return result;
            }

            if(videoStream.bDRMProtected)
            {
                BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, file is DRM protected");
                result.Result = CreateTaskError.DRMProtected;
                return result;
            }

            string taskName = Path.GetFileNameWithoutExtension(sourcePath);
            result.Task = new VCConversionTask { Name = taskName, SourceFile = sourcePath };

            UpdateTaskSourceData(result.Task, streams);
            UpdateTaskThumb(result.Task);

            UpdateTaskEmbeddedSubtitles(result.Task, streams);
            UpdateTaskEmbeddedAudioTracks(result.Task, streams);
            if (result.Task.AudioTracksEmbedded.Count > 0)
                result.Task.AudioTrack = result.Task.AudioTracksEmbedded[0];

            SetTaskProfile(result.Task, profile);

            app.vcStats.AddUsageStat(UsageStatAction.AddVideo, "", 1);

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");

            return result;
        }

        private void UpdateTaskSourceData(VCConversionTask task, ListOfStreamInfo streamsInfo)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            task.SourceData.HasVideo = streamsInfo.Any(x => x.StreamType == TStreamType.Video);
            if (task.SourceData.HasVideo)
            {
                TStreamInfo videoStream = streamsInfo.FirstOrDefault(x => x.StreamType == TStreamType.Video);
                task.SourceData.VideoEncoderId = (int)videoStream.AVEncoderID;
                task.SourceData.Dimensions.width = videoStream.iActualWidth;
                task.SourceData.Dimensions.height = videoStream.iActualHeight;
                task.SourceData.Fps.num = videoStream.iAvgFPSNum;
                task.SourceData.Fps.den = videoStream.iAvgFPSDen;
                // For example, 450 degrees becomes 90.
                task.SourceData.RotationAngle = videoStream.iRotation % 360;
                task.SourceData.Duration = videoStream.dDurationSecs;
            }
            task.SourceData.HasAudio = streamsInfo.Any(x => x.StreamType == TStreamType.Audio);
            task.SourceData.Size = streamsInfo.lFileSize;
            task.SourceData.EstimatedBitrate = streamsInfo.lEstimatedVideoBitrateKbps;
            // Lossless merging requires every audio and video stream to start at PTS zero.
            task.SourceData.LosslessMergeAllowed = streamsInfo.Where(
                x => x.StreamType == TStreamType.Video || x.StreamType == TStreamType.Audio).
                All(x => x.firstPacketPTS == TFirstPacketPTS.zero);

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private double GetThumbPosFromDuration(double duration)
        {
            // Thumbnails are taken at 5 seconds, or at the first frame for videos shorter than 6
            // seconds.
            return duration < 6 ? 0 : 5;
        }

        private void UpdateTaskThumb(VCConversionTask task)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            string fileName = VCSettings.GetTempFile("vc_thumb.bmp");
            double pos = GetThumbPosFromDuration(task.SourceData.Duration);
            // When the first clip starts later, its start is used, capped at the duration.
            if (task.Clips.Count > 0 && task.Clips[0].Start > 0)
                pos = task.Clips[0].Start;
            if (AVUtils.GetFrameFromVideo(FFMpegPath, task.SourceFile, 0, Math.Min(pos, task.SourceData.Duration), fileName))
                task.UpdateThumb(fileName);
            PrideVex.BBUtils.TryDeleteFile(fileName);

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private static string GetStremDescriptionFromMetadata(Dictionary<string, string> dict)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            string value = "";
            if (dict.ContainsKey("language"))
            {
                // Only a three-letter language code that matches a neutral culture gives a name.
                // Otherwise only the title is used, or Untitled if there is none.
                value = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c =>
                        c.ThreeLetterISOLanguageName.Equals(dict["language"], StringComparison.InvariantCultureIgnoreCase))?.EnglishName;
            }
            if(dict.ContainsKey("title"))
            {
                if (!string.IsNullOrEmpty(value))
                    value += " - ";
                value += dict["title"];
            }
            if (string.IsNullOrEmpty(value))
                value = Resources.Untitled;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", value);

            return value;
        }

        private void UpdateTaskEmbeddedSubtitles(VCConversionTask task, List<TStreamInfo> streams)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            task.SubtitlesEmbedded.Clear();
            int count = 0;
            foreach (TStreamInfo stream in streams)
            {
                if (stream.StreamType == TStreamType.Subtitle)
                {
                    task.SubtitlesEmbedded.Add(new VCSubtitleBase
                    {
                        SourceId = count.ToString(),
                        Description = GetStremDescriptionFromMetadata(stream.dictMetadata),
                        IsExternal = false
                    });
                    count++;
                }
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }



        private void UpdateTaskEmbeddedAudioTracks(VCConversionTask task, List<TStreamInfo> streams)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            task.AudioTracksEmbedded.Clear();
            int count = 0;
            foreach (TStreamInfo stream in streams)
            {
                if (stream.StreamType == TStreamType.Audio)
                {
                    task.AudioTracksEmbedded.Add(new VCAudioTrack
                    {
                        SourceId = count.ToString(),
                        Description = GetStremDescriptionFromMetadata(stream.dictMetadata),
                        AudioEncoderId = (int)stream.AVEncoderID,
                        Samplerate = new VCAudioSamplerate { value = stream.iAudioSampleRate },
                        Channels = new VCAudioChannels { value = stream.iAudioChannels },
                        ChannelsLayout = stream.sAudioChannelsLayout,
                        BitrateBitsPerSec = stream.lAudioBitrateBps,
                        IsExternal = false
                    });
                    count++;
                }
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void CancelTask(ConversionTaskItem item, bool startNextTask = true)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            lock(this)
            {
                // A running task is stopped through its converter. The actual state change happens
                // in OnComplete, which reads the flags set here.
                if (item.State == VCConversionTaskState.Converting)
                {
                    stopTaskStartNextTask = startNextTask;
                    stopTaskAction = StopTaskAction.Cancel;
                    if (avConverter != null)
                        avConverter.Stop();
                    if (avLosslessConverter != null)
                        avLosslessConverter.Stop();
                    if (avLosslessAudioConverter != null)
                        avLosslessAudioConverter.Stop();
                }
                else
                {
                    if (item.State == VCConversionTaskState.Queued)
                        item.State =  VCConversionTaskState.Idle;
                }
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void ConvertTasks()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            foreach (ConversionTaskItem task in this.Tasks.Where(x => x.State != VCConversionTaskState.Converting))
                task.State = VCConversionTaskState.Queued;
            if (!this.Tasks.Any(x => x.State == VCConversionTaskState.Queued))
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, no tasks to convert");
                return;
            }

            curConvCount = 0;
            curConvTask = null;
            curConvClip = -1;
            StartNextTask(ConvertTaskMode.Normal);

            UpdateProps();
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void CancelTasks()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            foreach (ConversionTaskItem item in this.Tasks)
                CancelTask(item, false);
            UpdateProps();

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public bool DeleteTask(ConversionTaskItem item, bool startNextTask = true)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            lock (this)
            {
                if (item.State == VCConversionTaskState.Converting)
                {
                    stopTaskStartNextTask = startNextTask;
                    stopTaskAction = StopTaskAction.Delete;

                    if (avConverter != null)
                        avConverter.Stop();
                    if (avLosslessConverter != null)
                        avLosslessConverter.Stop();
                    if (avLosslessAudioConverter != null)
                        avLosslessAudioConverter.Stop();
                    BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with false, cancelled task");
                    // false means deletion was deferred until the stopped run completes.
                    return false;
                }
                this.app.conversionList.Tasks.Remove(item.Task);
                this.Tasks.Remove(item);
                item.Delete();
                if (startNextTask)
                {
                    if (this.Tasks.Any(x => x.State == VCConversionTaskState.Queued))
                    {
                        StartNextTask(ConvertTaskMode.Normal);
                        UpdateProps();
                    }
                }
            }
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with true");
            return true;
        }

        public void DeleteTasks()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            int index = 0;
            // Tasks that cannot be deleted yet, because they are running, are skipped by moving
            // the index forward. The others shift down into the same slot.
            while (this.Tasks.Count - index > 0)
            {
                if (!DeleteTask(this.Tasks[index], false))
                    index++;
            }
            UpdateProps();

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private ConvertTaskMode curConvMode;

        private ConversionTaskItem curConvTask = null;
        private int curConvClip = -1;

        private int curConvCount;

        private StopTaskAction stopTaskAction = StopTaskAction.None;
        private bool stopTaskStartNextTask = true;
        private AVClips curAVClips;

        private VideoLibrary.TAVConverter avConverter = null;
        private VideoLibrary.AVLosslessConverterAndMerger avLosslessConverter = null;
        private VideoLibrary.AVLosslessAudioConverterAndMerger avLosslessAudioConverter = null;

        private void StartNextTask(ConvertTaskMode convMode)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            // Only one conversion runs at a time. A call while a task is in Progress is ignored,
            // and OnComplete is what starts the next one.
            if (this.Tasks.Any(x => x.State == VCConversionTaskState.Converting))
            {
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, have conversion task running");
                return;
            }
            this.curConvMode = convMode;
            // In Normal mode the current task is either advanced to its next clip or released. In
            // the fallback modes curConvTask and curConvClip are kept, so the same clip is
            // retried.
            if(this.curConvTask != null && this.curConvMode == ConvertTaskMode.Normal)
            {
                // Per-clip output continues only while the previous clip converted, clips are not
                // merged and another clip remains. For example, with 3 clips curConvClip goes 0,
                // 1, 2 and then the task is released.
                if (curConvTask.State == VCConversionTaskState.Completed && 
                    !this.curConvTask.Task.MergeClips && curConvClip + 1 < this.curConvTask.Task.Clips.Count)
                    curConvClip++;
                else
                {
                    this.curConvTask = null;
                    this.curConvClip = -1;
                }
            }
            if(this.curConvTask == null)
            {
                this.curConvTask = this.Tasks.FirstOrDefault(x => x.State == VCConversionTaskState.Queued);
                if (this.curConvTask != null)
                {
                    curConvClip = -1;
                    if (!this.curConvTask.Task.MergeClips)
                        curConvClip = Math.Min(0, this.curConvTask.Task.Clips.Count - 1);
                    curConvTask.Progress = 0;
                    curConvTask.conversionStartTime = DateTime.Now;
                    this.curConvTask.Task.DestinationFiles.Clear();
                }
            }

            if (this.curConvTask != null)
            {
                curConvTask.State = VCConversionTaskState.Converting;
                int clip = curConvClip;
                // With merged clips curConvClip stays -1 for progress math, but StartConversion
                // still needs a non-negative clip so it builds the clip list from all clips.
                if (clip < 0 && this.curConvTask.Task.Clips.Count > 0)
                    clip = 0;
                // A retry restarts the clip from its beginning, so the bar is reset to where that
                // clip starts on the task timeline. For example, a clip starting at 40 of a
                // 200-second end gives 20%.
                if(this.curConvMode != ConvertTaskMode.Normal)
                {
                    
                    if(this.curConvClip < 0)
                        curConvTask.Progress = 0;
                    else
                    {
                        double progress = curConvTask.Task.Clips[curConvClip].StartLocal / curConvTask.Task.Clips[curConvTask.Task.Clips.Count - 1].EndLocal;
                        curConvTask.Progress = (int)(progress * 100.0);
                    }
                }
                StartConversion(this.curConvTask, clip);
            }
            else if (this.curConvCount > 0)
            {
                this.app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (this.app.mainSettings.MergeFiles)
                        MergeTasksUI();
                    else
                    {
                        this.app.vcStats.ForceProcessStat();
                        this.mainWindow.ShowCompletedFiles();
                    }
                }));
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private string GetNextFileName(string name, string ext, int clip)
        {
            name = PrideVex.BBUtils.GetSafeFileName(name, false);
            int n = 0;
            string fileName;
            do
            {
                // The first free name is picked, such as name, name_1, then _clip_N for per-clip
                // output.
                fileName = Path.Combine(this.app.mainSettings.SavePath,
                    name + (n > 0 ? string.Format("_{0}", n) : "") + (clip >= 0 ? string.Format("_clip_{0}", clip + 1) : "") + "." + ext);
                n++;
            }
            while (System.IO.File.Exists(fileName));
            return fileName;
        }

        private string curDestinationFile = null;

        private string CreateFBWatermark(ConversionTaskItem item, AVEffects avEffects, List<AVEffects.AVEffect> listEffects)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            string fileName = VCSettings.GetTempFile("wm.png");
            BitmapImage thumb = new BitmapImage();
            System.Windows.Resources.StreamResourceInfo imageStreamSource = Application.GetResourceStream(new Uri("Images/FBWatermark.png", UriKind.Relative));
            using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
            {
                using (Stream stream = imageStreamSource.Stream)
                {
                    thumb.BeginInit();
                    thumb.StreamSource = stream;
                    thumb.CacheOption = BitmapCacheOption.OnLoad;
                    thumb.EndInit();
                    thumb.Freeze();

                    // The resource stream is rewound after the bitmap load read it, so the same
                    // bytes can be copied to the temp file.
                    stream.Position = 0;
                    stream.CopyTo(fileStream);
                }
            }

            // The watermark is a third of the frame width for landscape and half for portrait. It
            // is at least 200 pixels, no wider than the frame, and shrunk to fit the height,
            // centered at the top.
            int width = item.Profile.DimensionsWidth /
                (item.Profile.DimensionsWidth > item.Profile.DimensionsHeight ? 3 : 2);
            width = Math.Min(Math.Max(width, 200), item.Profile.DimensionsWidth);
            int height = width * thumb.PixelHeight / thumb.PixelWidth;
            if (height > item.Profile.DimensionsHeight)
            {
                height = item.Profile.DimensionsHeight;
                width = height * thumb.PixelWidth / thumb.PixelHeight;
            }                    
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["x"] = (item.Profile.DimensionsWidth - width) / 2;
            param["y"] = 0;
            param["w"] = width;
            param["h"] = height;
            param["opacity"] = 1.0;
            param["image"] = fileName;
            listEffects.Add(avEffects.CreateEffect("overlay", param));

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
            return fileName;
        }
                
        private string tmpSubtitlesPath = null;
        private string tmpFBWatermarkPath = null;

        private void StartConversion(ConversionTaskItem item, int clip)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter, conversion mode: {0}", this.curConvMode);

            this.stopTaskAction = StopTaskAction.None;
            this.stopTaskStartNextTask = true;

            this.curDestinationFile = null;
            this.progressTimer.Start();

            // Lossless is tried only in Normal mode. When merging several tasks, the source must
            // also have zero first-packet PTS on its audio and video streams.
            bool isLosslessAllowed = this.curConvMode == ConvertTaskMode.Normal && 
                item.IsLosslessCompressionAllowed;
            if (app.mainSettings.MergeFiles && this.Tasks.Count > 1)
                isLosslessAllowed = isLosslessAllowed && item.Task.SourceData.LosslessMergeAllowed;
            item.ConversionKind = isLosslessAllowed ? ConversionKind.Lossless : ConversionKind.Normal;

            item.UpdateProgress();

            if (!System.IO.File.Exists(item.Task.SourceFile))
            {
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, source file doesn't exist");
                OnComplete(false, VCConversionTaskError.NoSourceFile);
                return;
            }

            //Create profile for conversion
            VCExportProfile prf = item.Task.Profile.Clone() as VCExportProfile;

            // A zero width, height or fps in the profile means "same as source", so these are
            // filled from the source data on a clone. The task's own profile stays unchanged.
            if (prf.user.video_settings.dimensions.width == 0 || prf.user.video_settings.dimensions.height == 0)
                prf.user.video_settings.dimensions = item.Task.SourceData.Dimensions;
            if (prf.user.video_settings.fps.num == 0)
                prf.user.video_settings.fps = item.Task.SourceData.Fps;
            prf.user.video_settings.bitrate = item.Profile.VideoBitrateFinal;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Bitrate: {0}, quality: {1}",
                prf.user.video_settings.bitrate.value, prf.user.video_settings.quality.value);

            string ch_info = item.GetChannelsInfo();

            VideoLibrary.AVAudio.ChannelsLayout layout = VideoLibrary.AVAudio.ChannelsLayout.AV_CH_LAYOUT_STEREO;
            try
            {
                layout = VideoLibrary.AVAudio.GetChannelsLayoutByString(ch_info);
            }
            catch(Exception ex)
            {
                BBLogLibraryCore.BBLog.Exception(ex);
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "GetChannelsLayoutByString failed for {0}, use stereo", ch_info);
            }

            // A zero audio bitrate means it is taken from the default for the chosen channel
            // layout.
            if (prf.user.audio_settings.bitrate.value == 0)
                prf.user.audio_settings.bitrate.value = ExportFormats.audio_channels.FirstOrDefault(x => x.name == ch_info).default_bitrate;

            if (prf.user.audio_settings.samplerate.value == 0 && item.AudioSettings.Selected != null)
                prf.user.audio_settings.samplerate = item.AudioSettings.Selected.AudioTrack.Samplerate;

            JObject userJObject = JObject.FromObject(prf);
            JObject exportFormatsJObject = JObject.FromObject(ExportFormats);

            VCContainer container = ExportFormats.containers.FirstOrDefault(x => x.name == prf.container);

            if(string.IsNullOrEmpty(container.ext))
            {
                BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, no container {0}", prf.container);
                OnComplete(false);
                return;
            }
            
            if(!item.Profile.IsAudioOnly)
            {
                VCVideoEncoder vEncoder = ExportFormats.video_encoders.FirstOrDefault(x => x.name == prf.user.video_settings.encoder);

                // The dimensions are checked against the chosen encoder, including hardware
                // encoders unless this is the non-hardware retry. An unsupported size fails before
                // any output file is created.
                var dimensionsLimit = VideoLibrary.AVUtils.CheckSupportedDimensions(FFMpegPath, vEncoder.id, 
                    this.curConvMode != ConvertTaskMode.ForceNonHW ? this.GetH264HWEncoder() : "",
                    this.curConvMode != ConvertTaskMode.ForceNonHW ? this.GetHEVCHWEncoder() : "",
                    prf.user.video_settings.dimensions.width,
                    prf.user.video_settings.dimensions.height);

                if (dimensionsLimit != CheckSupportedDimensionsStatus.Success)
                {
                    string message;
                    switch (dimensionsLimit)
                    {
                        case CheckSupportedDimensionsStatus.InvalidDimensions:
                            message = string.Format(Resources.Failed_conversion_invalid_dimensions_p, Path.GetFileName(item.Task.SourceFile));
                            break;
                        case CheckSupportedDimensionsStatus.InvalidEncoder:
                            message = string.Format(Resources.Failed_conversion_invalid_encoder_p, Path.GetFileName(item.Task.SourceFile));
                            break;
                        default:
                            message = string.Format(Resources.Failed_conversion_undefined_p, Path.GetFileName(item.Task.SourceFile));
                            break;
                    }
                    BBCustomControlsNew.BBDialog.Show(message, VCConst.AppNameLong, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Exclamation);
                    BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, AVUtils.CheckSupportedDimensions returned {0}", dimensionsLimit);
                    OnComplete(false, VCConversionTaskError.NotSupportedDimensions);
                    return;
                }
            }

            // The destination is reserved and recorded before conversion, so failure cleanup and
            // merging can find it.
            this.curDestinationFile = GetNextFileName(item.Task.Name, container.ext, clip);
            item.Task.DestinationFiles.Add(this.curDestinationFile);

            // A limited license converts only a third of each clip, or of the whole file when
            // there are no clips.
            double lengthLimiter = app.IsLicenseLimitedFor(VCLimitation.OneThirdConversion) ? 1.0 / 3 : 1;

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Length limiter: {0}", lengthLimiter);

            //Define clips
            curAVClips = null;
            // Merged clips are all handed over in one list. Otherwise only the current clip is
            // converted into its own file.
            if (clip >= 0)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Convert clip {0}", clip);
                curAVClips = new AVClips(0, 0, 0);
                if (item.Task.MergeClips)
                {
                    foreach(VCClip vcClip in item.Task.Clips)
                        curAVClips.Clips.Add(new AVClips.AVClip(vcClip.Start, (vcClip.End - vcClip.Start) * lengthLimiter));
                }
                else
                    curAVClips.Clips.Add(new AVClips.AVClip(item.Task.Clips[clip].Start, 
                        (item.Task.Clips[clip].End - item.Task.Clips[clip].Start) * lengthLimiter));
            }
            else if (app.IsLicenseLimitedFor(VCLimitation.OneThirdConversion))
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Define clip for a video due to the lengthLimiter");
                curAVClips = new AVClips(0, 0, 0);
                curAVClips.Clips.Add(new AVClips.AVClip(0, item.Task.SourceData.Duration * lengthLimiter));
            }

            if (curAVClips != null)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Export with clips, count: {0}", curAVClips.Clips.Count);
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Clips: {0}",
                    string.Join(", ", curAVClips.Clips.Select(x => x.StartSecs.ToString("0.00", CultureInfo.InvariantCulture) + "-" +
                    (x.StartSecs + x.LengthSecs).ToString("0.00", CultureInfo.InvariantCulture))));
            }
            else
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Export without clips");

            // -1 means no audio track. An audio-only profile cannot run without one.
            int audioTrackIndex = -1;
            if (!string.IsNullOrEmpty(item.Task.AudioTrack.SourceId))
                int.TryParse(item.Task.AudioTrack.SourceId, out audioTrackIndex);
            if (item.Profile.IsAudioOnly)
            {
                if (audioTrackIndex == -1)
                {
                    BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, no audio track for audio only conversion");
                    OnComplete(false, VCConversionTaskError.NoAudioTrack);
                    return;
                }
            }
            else
            {
                item.Subtitles.UpdateSubtitleFile();
                //Create tmp subtitle file (if not exists) for case of clips
                tmpSubtitlesPath = "";
                // Clip conversion shifts the timeline, so the subtitle file is cut and merged to
                // match the clips into a temp file that is used by the hardsubs effect.
                if (this.curAVClips != null)
                {
                    BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Update subtitles for clips");

                    VCConversionEffect subTitlesEffect = item.Task.EffectsAfterProfile.FirstOrDefault(x => x.Name == "hardsubs");
                    if (subTitlesEffect != null && File.Exists(subTitlesEffect.Parameters["subtitles"] as string))
                    {
                        tmpSubtitlesPath = VCSettings.GetTempFile("vc_temp.srt");

                        VideoLibrary.AVSubtitles.CutterAndMerger subTitlesCutter = new VideoLibrary.AVSubtitles.CutterAndMerger(FFMpegPath,
                            "", 0, subTitlesEffect.Parameters["subtitles"] as string,
                            tmpSubtitlesPath, this.curAVClips, null, null);

                        // This blocks the calling thread until the subtitle cut finishes, because
                        // the effect parameters below need the file.
                        Task.Run(async () =>
                        {
                            return await subTitlesCutter.CutAndMergeAsync();
                        }).Wait();

                        if (!System.IO.File.Exists(tmpSubtitlesPath))
                        {
                            tmpSubtitlesPath = null;
                            BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "No subtitle file was created for clips");
                        }
                        else
                            BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Created subtitle file: {0}", tmpSubtitlesPath);
                    }
                    else
                        BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "No subtitle effect");
                }
            }


            this.avConverter = null;
            this.avLosslessConverter = null;
            this.avLosslessAudioConverter = null;

            if (isLosslessAllowed)
            {
                if (item.Profile.IsAudioOnly)
                {
                    try
                    {
                        this.avLosslessAudioConverter = new VideoLibrary.AVLosslessAudioConverterAndMerger(
                            TaskManager.FFMpegPath, item.Task.SourceFile, audioTrackIndex,
                            this.curAVClips, this.curDestinationFile,
                            OnProgress, OnComplete);
                        // Conversion runs in the background. The result comes back only through
                        // the OnProgress and OnComplete callbacks.
                        this.avLosslessAudioConverter.ConvertAsync().ConfigureAwait(false);
                    }
                    catch(Exception ex)
                    {
                        BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, failed creating AVLosslessAudioConverterAndMerger");
                        OnComplete(false);
                        return;
                    }
                }
                else
                {
                    try
                    {

                        this.avLosslessConverter = new VideoLibrary.AVLosslessConverterAndMerger(
                            TaskManager.FFMpegPath, item.Task.SourceFile,
                            audioTrackIndex,
                            this.curAVClips,
                            this.curDestinationFile,
                            OnProgress, OnComplete);
                        this.avLosslessConverter.ConvertAsync().ConfigureAwait(false);
                    }
                    catch(Exception ex)
                    {
                        BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, failed creating AVLosslessConverterAndMerger");
                        OnComplete(false);
                        return;
                    }
                }
            }
            else
            {
                string effects = "";
                List<string> extraInputs = new List<string>();
                if(!item.Profile.IsAudioOnly)
                {
                    if(item.HasEffects || item.Task.UsePredefinedEffect || app.IsLicenseLimitedFor(VCLimitation.FBWatermark))
                    {
                        AVEffects avEffects = new AVEffects(EffectImagesPath);
                        avEffects.Set(this.ExportEffectsJObject);

                        List<AVEffects.AVEffect> preEffects = item.Task.EffectsBeforeProfile.
                            Where(x => !x.Parameters.ContainsKey(BaseEffectUI.DisabledEffectName)).
                            Select(x => avEffects.CreateEffect(x.Name, x.Parameters)).
                            OrderBy(x => GetAVEffectOrder(x)).ToList();
                        
                        if(item.Task.UsePredefinedEffect)
                        {
                            List<AVEffects.AVEffect> predefined = avEffects.GetPredefinedEffect(item.Task.PredefinedEffect);
                            foreach (AVEffects.AVEffect e in predefined)
                                e.Parameters[BaseEffectUI.ActualEffectName] = true;
                            preEffects.AddRange(predefined);
                        }

                        // The presets are merged in and the whole chain is re-sorted by
                        // AVEffectsOrderDict, so the filter order does not depend on the order of
                        // insertion.
                        preEffects = preEffects.OrderBy(x => GetAVEffectOrder(x)).ToList();


                        //Create watermark (if needed) and merge it with predefined and custom after effects
                        List<AVEffects.AVEffect> afterEffects = item.Task.EffectsAfterProfile.
                            Where(x => !x.Parameters.ContainsKey(BaseEffectUI.DisabledEffectName)).
                            Select(x => avEffects.CreateEffect(x.Name, x.Parameters)).ToList();
                        // Hard subtitles use the clip-adjusted temp file when clips are converted,
                        // and the effect's own file otherwise. Without a file the hardsubs effect
                        // is dropped.
                        if(!item.Task.Subtitle.IsSoft)
                        {
                            AVEffects.AVEffect subTitlesEffect = afterEffects.FirstOrDefault(x => x.EffectName == "hardsubs");
                            if (System.IO.File.Exists(tmpSubtitlesPath))
                                subTitlesEffect.Parameters["subtitles"] = tmpSubtitlesPath;
                            else if (this.curAVClips != null || !System.IO.File.Exists(subTitlesEffect?.Parameters["subtitles"] as string))
                                afterEffects.Remove(subTitlesEffect);
                        }

                        if (app.IsLicenseLimitedFor(VCLimitation.FBWatermark))
                            tmpFBWatermarkPath = CreateFBWatermark(item, avEffects, afterEffects);

                        effects = AVEffects.GenerateCommandLineArguments(EffectImagesPath, avEffects, item.Task.SourceData.Dimensions.width, item.Task.SourceData.Dimensions.height, preEffects,
                            userJObject, exportFormatsJObject, System.Windows.Media.Colors.Black, afterEffects, out extraInputs);
                    }                    
                }

                try
                {
                    this.avConverter = new VideoLibrary.TAVConverter(TaskManager.FFMpegPath, item.Task.SourceFile, extraInputs, this.curAVClips,
                        effects, AVProfile.ProfileToOptions(userJObject, exportFormatsJObject, 
                        this.curConvMode != ConvertTaskMode.ForceNonHW ? this.GetH264HWEncoder() : "",
                        this.curConvMode != ConvertTaskMode.ForceNonHW ? this.GetHEVCHWEncoder() : ""
                        ),
                        !item.Profile.IsAudioOnly, audioTrackIndex, layout, 1.0 / item.Task.Speed, this.curDestinationFile,
                        OnProgress, OnComplete);
                    this.avConverter.ConvertAsync().ConfigureAwait(false);
                }
                catch(Exception ex)
                {
                    BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, failed creating TAVConverter");
                    OnComplete(false);
                    return;
                }
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with true");
        }

        public static int GetAVEffectOrder(AVEffects.AVEffect effect)
        {
            try
            {
                // Effects marked as predefined all share one sort position, so a preset keeps its
                // internal order.
                if (effect.Parameters.ContainsKey(BaseEffectUI.ActualEffectName))
                    return AVEffectsOrderDict[BaseEffectUI.ActualEffectName];
                return AVEffectsOrderDict[effect.EffectName];
            }
            catch
            {
                // An unknown effect name is reported as NotImplementedException instead of
                // KeyNotFoundException.
                throw new NotImplementedException("GetAVEffectOrder not implemented for " + effect.EffectName + " effect");
            }            
        }        

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            // Fake progress while no OnProgress has arrived yet. It is capped at 100 so the bar
            // never overflows.
            curConvTask.Progress = Math.Min(curConvTask.Progress + 1, 100);
        }

        public bool OnProgress(double current, double total)
        {
            current = Math.Max(current, 0);
            current = Math.Min(current, total);

            // A finished clip forces a ratio of exactly 1, even when total is 0, so the division
            // below cannot produce NaN.
            if (current == total)
                current = total = 1.0;
            // Per-clip progress is mapped onto the whole task timeline. For example, in a clip
            // with StartLocal 40 and EndLocal 80, halfway through gives 60, and with a last
            // EndLocal of 200 that shows 30%.
            if (curConvClip != -1)
            {
                double clipDuration = curConvTask.Task.Clips[curConvClip].EndLocal - curConvTask.Task.Clips[curConvClip].StartLocal;
                current = curConvTask.Task.Clips[curConvClip].StartLocal + clipDuration * current / total;
                total = curConvTask.Task.Clips[curConvTask.Task.Clips.Count - 1].EndLocal;
            }

            curConvTask.Progress = (int)(100 * current / total);
            curConvTask.ConversionKind = this.avLosslessConverter != null || this.avLosslessAudioConverter != null ? 
                                            ConversionKind.Lossless : ConversionKind.Normal;
            // The first real progress report stops the timer that nudges the bar up by 1% every 5
            // seconds while the converter is silent.
            this.progressTimer.Stop();
            return true;
        }

        private void OnComplete(bool result)
        {
            OnComplete(result, VCConversionTaskError.Undefined);
        }

        private void OnComplete(bool result, VCConversionTaskError errorCode)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter, result {0}", result);

            this.progressTimer.Stop();
            if (result)
            {
                this.app.vcStats.AddUsageStat(UsageStatAction.Convert, "", 1);
                if (this.avLosslessConverter != null || this.avLosslessAudioConverter != null)
                    this.app.vcStats.AddUsageStat(UsageStatAction.LosslessConvert, "", 1);
            }
            // Captured before the converter references are cleared, because the fallback ladder
            // below needs to know whether this run was lossless.
            bool wasLossless = this.avLosslessConverter != null || this.avLosslessAudioConverter != null;
            this.avConverter = null;
            this.avLosslessConverter = null;
            this.avLosslessAudioConverter = null;

            //Delete tmp FB watermark
            if (System.IO.File.Exists(this.tmpFBWatermarkPath))
                PrideVex.BBUtils.TryDeleteFile(this.tmpFBWatermarkPath);
            this.tmpFBWatermarkPath = null;

            // The finished task is found by its Progress state, so this must run before item.State
            // is changed below.
            ConversionTaskItem item = this.Tasks.FirstOrDefault(x => x.State == VCConversionTaskState.Converting);
            // Soft subtitles are muxed into the finished output as a second pass. They go to a
            // "_subs" file first and replace the output only if that pass succeeded.
            if(result && !item.Profile.IsAudioOnly && item.HasEffects && item.Task.Subtitle.IsSoft && item.Subtitles.IsSoftAllowed)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Has soft subtitles");

                string subTitlesFile;
                if (this.curAVClips != null)
                    subTitlesFile = this.tmpSubtitlesPath;
                else
                    subTitlesFile = item.Task.EffectsAfterProfile.FirstOrDefault(x => x.Name == "hardsubs")?.Parameters["subtitles"] as string;

                if(System.IO.File.Exists(subTitlesFile))
                {
                    BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Create soft subtitles");

                    string fileExt = Path.GetExtension(this.curDestinationFile);
                    string filePathWithoutExt = Path.Combine(Path.GetDirectoryName(this.curDestinationFile), Path.GetFileNameWithoutExtension(this.curDestinationFile));
                    string destFile = filePathWithoutExt + "_subs" + fileExt;
                    int n = 0;
                    // The first free name is picked, such as "_subs", then "_subs_1", "_subs_2",
                    // so an existing file is never overwritten.
                    while(System.IO.File.Exists(destFile))
                        destFile = filePathWithoutExt + string.Format("_subs_{0}", ++n) + fileExt;
                                        
                    try
                    {
                        if (new VideoLibrary.AVSubtitles.SoftSubs(FFMpegPath, 
                            this.curDestinationFile, subTitlesFile, item.Profile.Container.scodec, destFile).ExecuteAsync().Result)
                        {
                            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Subtitles created successfully");
                            System.IO.File.Delete(this.curDestinationFile);
                            System.IO.File.Move(destFile, this.curDestinationFile);
                        }
                        else
                        {
                            BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Failed creating soft subtitles");
                            System.IO.File.Delete(destFile);
                        }
                    }
                    catch(Exception ex)
                    {
                        BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
                    }
                    BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Done with soft subtitles");
                }
                else
                    BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "No subtitle file: {0}", subTitlesFile);
            }
            else
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "No soft subtitles");

            if(!string.IsNullOrEmpty(this.tmpSubtitlesPath))
                PrideVex.BBUtils.TryDeleteFile(this.tmpSubtitlesPath);

            item.ConversionTime = PrideVex.BBUtils.TimeToStringSecondDecimal((DateTime.Now - item.conversionStartTime).TotalSeconds, PrideVex.BBUtils.TimeRoundKind.Hundredth, 0, true);
            item.State = result ? VCConversionTaskState.Completed : VCConversionTaskState.Error;
            item.ErrorCode = errorCode;
            // A failed run, or a run stopped by cancel or delete, drops its partial output file. A
            // successful run is counted for the end-of-batch merge and recorded as completed.
            if (!result || this.stopTaskAction != StopTaskAction.None)
            {
                PrideVex.BBUtils.TryDeleteFile(this.curDestinationFile);
                item.Task.DestinationFiles.Remove(this.curDestinationFile);
            }
            else
            {
                this.curConvCount++;
                // The completed list is an ObservableCollection bound to the UI, so it must be
                // changed on the dispatcher thread.
                this.app.Dispatcher.Invoke(new Action(() =>
                {
                    CreateCompletedItem(this.curDestinationFile, item.Profile);
                }));
            }

            // The stop action is applied after the state is set above: cancel returns the task to
            // waiting, and delete removes it. DeleteTask only removes the task because its state
            // is no longer Progress.
            switch(this.stopTaskAction)
            {
                case StopTaskAction.Cancel:
                    item.State = VCConversionTaskState.Idle;
                    break;
                case StopTaskAction.Delete:
                    app.Dispatcher.Invoke(new Action(() =>
                    {
                        DeleteTask(item, false);
                    }));
                    break;
            }

            if (this.stopTaskStartNextTask)
            {
                if (!result && this.stopTaskAction == StopTaskAction.None && this.curConvMode < ConvertTaskMode.ForceNonHW)
                {                    
                    // Failure fallback ladder: a failed run that cancel or delete did not stop
                    // moves Normal to ForceNonLossless to ForceNonHW, then gives up. If the
                    // failed run was not lossless, ForceNonLossless would repeat the same
                    // attempt, so it is skipped straight to ForceNonHW. The enum order carries
                    // this logic, so new modes must be added in escalation order.
                    this.curConvMode++;
                    if (this.curConvMode == ConvertTaskMode.ForceNonLossless && !wasLossless)
                        this.curConvMode++;
                    // The failed task is set back to pending so the StartNextTask call below picks
                    // it up again under the stronger mode instead of moving on.
                    item.State = VCConversionTaskState.Queued;
                }
                else
                    this.curConvMode = ConvertTaskMode.Normal;
                StartNextTask(this.curConvMode);
            }
            else
            {
                this.curConvTask = null;
                this.curConvClip = -1;
                this.app.vcStats.ForceProcessStat();
            }
            UpdateProps();


            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void UpdateTasksProfile(VCExportProfile profile)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if (this.Tasks.Count == 0)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, empty tasks list");
                return;
            }

            foreach (ConversionTaskItem task in this.Tasks)
            {
                ProfileItem tmpProfile = task.Profile;

                SetTaskProfile(task.Task, profile);
                task.ResetProfile(false);
                task.UpdateFromProfile(tmpProfile);
                task.ResetProfile(true);
            }

            if(this.app.mainSettings.MergeFiles && this.Tasks.Count > 1)
            {
                if(this.Tasks.Any(x => x.Task.SourceData.HasVideo))
                {
                    // When merging, any "same as source" value is set to the largest among the
                    // sources, so all outputs match for the merger.
                    if(profile.video_settings.dimensions.width == 0 || profile.video_settings.dimensions.height == 0)
                    {
                        bool first = this.Tasks[0].Task.SourceData.HasVideo;
                        VCVideoDimensions largest = this.Tasks[0].Task.SourceData.Dimensions;
                        for(int i = 1; i < this.Tasks.Count; i++)
                        {
                            if(this.Tasks[i].Task.SourceData.HasVideo)
                            {
                                // Until a task with video has seeded the value, the first one
                                // found replaces whatever a first task without video gave.
                                if (!first ||
                                    this.Tasks[i].Task.SourceData.Dimensions.width > largest.width ||
                                    (this.Tasks[i].Task.SourceData.Dimensions.width == largest.width &&
                                        this.Tasks[i].Task.SourceData.Dimensions.height > largest.height))
                                    largest = this.Tasks[i].Task.SourceData.Dimensions;
                                first = true;
                            }
                        }
                        foreach (ConversionTaskItem task in this.Tasks)
                            task.Profile.Dimensions = largest;
                    }
                    if(profile.video_settings.fps.num == 0)
                    {
                        bool first = this.Tasks[0].Task.SourceData.HasVideo;
                        VCVideoFps largest = this.Tasks[0].Task.SourceData.Fps;
                        for(int i = 1; i < this.Tasks.Count; i++)
                        {
                            if(this.Tasks[i].Task.SourceData.HasVideo)
                            {
                                if (!first ||
                                    this.Tasks[i].Task.SourceData.Fps.num / (double)this.Tasks[i].Task.SourceData.Fps.den >
                                        largest.num / (double)largest.den)
                                    largest = this.Tasks[i].Task.SourceData.Fps;
                                first = true;
                            }
                        }
                        foreach (ConversionTaskItem task in this.Tasks)
                            task.Profile.FPS = largest;
                    }
                    // Quality 8 means a bitrate-driven run. Every task is raised to the highest
                    // final bitrate, and quality is cleared when that bitrate is non-zero.
                    if(profile.video_settings.quality.value == 8)
                    {
                        VCBitrate largest = this.Tasks[0].Profile.VideoBitrateFinal;
                        for(int i = 1; i < this.Tasks.Count; i++)
                        {
                            VCBitrate bitrate = this.Tasks[i].Profile.VideoBitrateFinal;
                            if (bitrate.value > largest.value)
                                largest = bitrate;
                        }
                        foreach (ConversionTaskItem task in this.Tasks.Where(x => !x.Profile.VideoBitrateFinal.Equals(largest)))
                        {
                            if (largest.value != 0)                                    
                                task.Profile.VideoQualityValue = 0;
                            task.Profile.VideoBitrate = largest;
                        }
                    }
                }
                if (this.Tasks.Any(x => x.Task.SourceData.HasAudio))
                {
                    if(profile.audio_settings.channels.value == 0)
                    {
                        bool first = this.Tasks[0].AudioSettings.Selected != null;
                        VCAudioChannels largest = this.Tasks[0].AudioSettings.Selected == null ? new VCAudioChannels() :
                            this.Tasks[0].AudioSettings.Selected.AudioTrack.Channels;
                        for(int i = 1; i < this.Tasks.Count; i++)
                        {
                            bool have = this.Tasks[i].AudioSettings.Selected != null;
                            VCAudioChannels bbb = this.Tasks[i].AudioSettings.Selected == null ? new VCAudioChannels() :
                                this.Tasks[i].AudioSettings.Selected.AudioTrack.Channels;
                            if (have)
                            {
                                if (!first || bbb.value > largest.value)
                                    largest = bbb;
                                first = true;
                            }
                        }
                        foreach(ConversionTaskItem task in this.Tasks)
                            task.Profile.AudioChannels = largest;
                    }
                    if(profile.audio_settings.samplerate.value == 0)
                    {
                        bool first = this.Tasks[0].AudioSettings.Selected != null;
                        VCAudioSamplerate largest = this.Tasks[0].AudioSettings.Selected == null ? new VCAudioSamplerate() :
                            this.Tasks[0].AudioSettings.Selected.AudioTrack.Samplerate;
                        for(int i = 1; i < this.Tasks.Count; i++)
                        {
                            bool have = this.Tasks[i].AudioSettings.Selected != null;
                            VCAudioSamplerate bbb = this.Tasks[i].AudioSettings.Selected == null ? new VCAudioSamplerate() :
                                this.Tasks[i].AudioSettings.Selected.AudioTrack.Samplerate;
                            if (have)
                            {
                                if(!first || bbb.value > largest.value)
                                    largest = bbb;
                                first = true;
                            }
                        }
                        foreach(ConversionTaskItem task in this.Tasks)
                            task.Profile.AudioSamplerate = largest;
                    }
                }
                foreach(ConversionTaskItem task in this.Tasks)
                    SetTaskProfile(task.Task, task.Profile.profile);

                foreach (ConversionTaskItem task in this.Tasks)
                    task.ResetProfile(true);
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MergeTasksUI()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if(app.IsLicenseTrial)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, not allowed for trial license");
                return;
            }

            ConversionTaskItem[] videos = this.Tasks.Where(x => x.State == VCConversionTaskState.Completed).ToArray();
            List<string> files = new List<string>();
            foreach(ConversionTaskItem video in videos)
                files.AddRange(video.Task.DestinationFiles);

            // A single output is not merged.
            if(files.Count <= 1)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, no files to merge");
                this.mainWindow.ShowCompletedFiles();
                return;
            }

            BBCustomControlsNew.BBProgressDialog progressDlg = BBCustomControlsNew.BBProgressDialog.Create(new BBCustomControlsNew.BBProgressDialogOptions
            {
                Caption = VCConst.AppNameLong,
                Text = Resources.Merging_files_d
            });
            VCExportFormats vExportFormats = this.ExportFormats;
            VCContainer container = vExportFormats.containers.FirstOrDefault(x => x.name == videos[0].Task.Profile.container);
            string dstPath = GetNextFileName(videos[0].Task.Name + "_merged", container.ext, -1);

            bool merged = progressDlg.ShowWithAsyncTask((BBCustomControlsNew.BBProgressDialog dlg, object prm) =>
                {
                    return new VideoLibrary.AVMerger(TaskManager.FFMpegPath, files, 0, true, dstPath, null,
                        "", "", (double current, double total) =>
                        {
                            if (dlg.CancelToken.IsCancellationRequested)
                                return false;
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                dlg.Maximum = total;
                                dlg.Progress = current;
                            }));
                            return true;
                        }, null).MergeAsync().Result;
                }, null);
            // A result counts only if the merged file exists and the user did not cancel.
            merged &= System.IO.File.Exists(dstPath) && !progressDlg.CancelToken.IsCancellationRequested;

            if (merged)
            {
                CreateCompletedItem(dstPath, videos[0].Profile);
                app.vcStats.AddUsageStat(UsageStatAction.Merge, "", 1);
            }
            else
            {
                PrideVex.BBUtils.TryDeleteFile(dstPath);
                if (!progressDlg.CancelToken.IsCancellationRequested)
                {
                    BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Failed merging files");
                    BBCustomControlsNew.BBDialog.Show(Resources.Failed_merging_files, VCConst.AppNameLong, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Exclamation);
                }
                else
                    BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Cancelled merging files");
            }

            // The per-task outputs are removed even when the merge fails, so after merging only
            // the merged file, if any, is kept.
            foreach (string file in files)
            {
                PrideVex.BBUtils.TryDeleteFile(file);
                RemoveCompletedItem(file);
            }
            foreach (ConversionTaskItem video in videos)
                video.Task.DestinationFiles.Clear();

            app.vcStats.ForceProcessStat();
            if (merged)
                this.mainWindow.ShowCompletedFiles();

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void RemoveCompletedItem(string filePath)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            foreach (CompletedItem completedItem in this.CompletedFiles.Where(x => x.IsPathEqual(filePath)).ToArray())
                this.CompletedFiles.Remove(completedItem);
            app.completedList.RemoveFile(filePath);

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void RemoveAllCompletedItems()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            app.completedList.Clear();
            this.CompletedFiles.Clear();

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void RemoveObsoleteCompletedItems()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            // The persisted list drops its oldest entries from the front, and the view drops them
            // from the end, because the view is newest first.
            while (app.completedList.Files.Count > MaxCompletedItems)
                app.completedList.RemoveFile(app.completedList.Files[0]);
            while (this.CompletedFiles.Count > MaxCompletedItems)
                this.CompletedFiles.RemoveAt(this.CompletedFiles.Count - 1);

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void CreateCompletedItem(string filePath, ProfileItem profile)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            // Any earlier entry for the same path is removed, so re-creating a file does not
            // duplicate it.
            RemoveCompletedItem(filePath);
            try
            {
                VCCompletedFile completedFile = new VCCompletedFile();
                completedFile.Name = Path.GetFileNameWithoutExtension(filePath);
                completedFile.Path = filePath;
                completedFile.Container = profile.Container;
                completedFile.Dimensions = profile.DimensionsFinal;
                completedFile.Duration = AVUtils.GetMovieLength(filePath, FFMpegPath);
                completedFile.Size = new FileInfo(filePath).Length;
                completedFile.IsAudioOnly = profile.IsAudioOnly;
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "File size updated");

                if (!profile.IsAudioOnly)
                {
                    string thumbFile = VCSettings.GetTempFile("vc_thumb.bmp");
                    BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Before GetFrameFromVideo");
                    double pos = GetThumbPosFromDuration(completedFile.Duration);
                    if (AVUtils.GetFrameFromVideo(FFMpegPath, filePath, 0, pos, thumbFile))
                        completedFile.UpdateThumb(thumbFile);
                    PrideVex.BBUtils.TryDeleteFile(thumbFile);
                }

                app.completedList.Files.Add(completedFile);
                this.CompletedFiles.Insert(0, new CompletedItem(completedFile));
                RemoveObsoleteCompletedItems();
            }
            catch (Exception ex)
            {
                BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void SplitTaskByClips(ConversionTaskItem task)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if (!task.Task.MergeClips && task.Task.Clips.Count > 1)
            {
                int taskIndex = this.Tasks.IndexOf(task) + 1;
                int settingsIndex = app.conversionList.Tasks.IndexOf(task.Task) + 1;
                for (int i = 1; i < task.Task.Clips.Count; i++)
                {
                    VCConversionTask newTask = task.Task.Clone() as VCConversionTask;
                    newTask.Clips.Clear();
                    VCClip clip = task.Task.Clips[i];
                    // This clip object is shared with the original list. Rebasing it to local time
                    // 0 is safe only because it is then removed from the original task.
                    clip.StartLocal = 0;
                    clip.EndLocal = clip.End - clip.Start;
                    newTask.Clips.Add(clip);

                    ConversionTaskItem newTaskItem = new ConversionTaskItem(this);
                    newTaskItem.Task = newTask;
                    UpdateTaskThumb(newTask);
                    SetTaskProfile(newTask, task.Profile.profile);
                    newTaskItem.Update();
                    newTaskItem.WatermarkEffectUI.ResetToDefault();
                    task.WatermarkEffectUI.ApplyToTask(newTaskItem);
                    task.CropEffectUI.ApplyToTask(newTaskItem);

                    app.conversionList.Tasks.Insert(settingsIndex++, newTask);
                    this.Tasks.Insert(taskIndex++, newTaskItem);
                }
                // The original task keeps only its first clip, and each later clip now belongs to
                // its own new task.
                task.Task.Clips.RemoveRange(1, task.Task.Clips.Count - 1);
            }
            else
            {
                UpdateTaskThumb(task.Task);
                task.UpdateThumb();
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
