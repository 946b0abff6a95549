/*
 * Presents one export profile as a bindable model for choosing conversion options. Each option
 * list is built by looking up the profile's or the selected encoder's names in exportFormats. When
 * a setting is not strict, the list also gets a leading zero-valued "Original" or "Auto" entry,
 * which means keep the source value. The selected values are read from and written straight into
 * profile.user, so changes land on the caller's profile object. Lists are built lazily and cached;
 * changing an encoder clears the caches that depend on it. The "Final" properties replace zero
 * values with the source sample's data when it is known.
 */
using PrideVex;
using System;
using System.IO;
using System.Linq;
using VCUtils;

namespace VideoConverterUI.Data
{
    public class ProfileItem : BBModelBase
    {
        VCProfileGroup group;
        VCExportFormats exportFormats;
        VCVideoSampleData? originalData;
        VCAudioTrack? audioTrack;
        public VCExportProfile profile { get; private set; }

        /// <summary>
        /// originalData and audioTrack describe the source being converted and may be null. Without
        /// them the "Original" entries carry no size, rate or layout text, and the "Final"
        /// properties cannot substitute source values.
        /// </summary>
        public ProfileItem(VCExportProfile profile, VCProfileGroup group, VCExportFormats exportFormats, VCVideoSampleData? originalData = null, VCAudioTrack? audioTrack = null)
        {
            this.profile = profile;
            this.group = group;
            this.exportFormats = exportFormats;
            this.originalData = originalData;
            this.audioTrack = audioTrack;

            // Snaps the stored quality onto one of the levels 0, 3, 5 or 8 by rounding up. For
            // example, 4 becomes 5, 7 becomes 8, and -2 becomes 0. This writes into the passed
            // profile itself. VideoBitrateFinal only treats 0 and 8 specially.
            if (profile.user.video_settings.quality.value<=0)
                profile.user.video_settings.quality.value = 0;
            else if (profile.user.video_settings.quality.value <= 3)
                profile.user.video_settings.quality.value = 3;
            else if (profile.user.video_settings.quality.value <= 5)
                profile.user.video_settings.quality.value = 5;
            else
                profile.user.video_settings.quality.value = 8;
        }

        /// <summary>
        /// Cache for DimensionsList; null means not yet built, or invalidated by
        /// UpdateDimensionsList.
        /// </summary>
        VCVideoDimensions[] _DimensionsList;
        public VCVideoDimensions[] DimensionsList
        {
            get
            {
                if (_DimensionsList == null)
                {
                    if (IsAudioOnly)
                        _DimensionsList = new VCVideoDimensions[0];
                    else
                    {
                        // Maps each dimension name allowed by the selected encoder to its
                        // definition, keeping the encoder's order. A name with no definition
                        // yields FirstOrDefault's default.
                        var dims = VideoEncoder.dimensions.Select(x => exportFormats.dimensions.FirstOrDefault(y => y.name == x)).ToArray();
                        if (profile.custom_dimensions != null)
                            dims = profile.custom_dimensions.Select(x => exportFormats.dimensions.FirstOrDefault(y => y.name == x)).Union(dims).ToArray();

                        if (profile.user.video_settings.dimensions.strict)
                            _DimensionsList = dims;
                        else
                        {
                            // A 0x0 entry stands for "keep the source size". Its label appends the
                            // source size when originalData is known.
                            var originalDims = new VCVideoDimensions()
                            {
                                descr = VideoConverterUI.Properties.Resources.Original + (originalData == null ? "" : string.Format(" ({0}x{1})", originalData?.Dimensions.width, originalData?.Dimensions.height)),
                                width = 0,
                                height = 0
                            };
                            _DimensionsList = new[] { originalDims }.Union(dims).ToArray();
                        }

                        // The cache is already assigned here, so this re-read does not rebuild the
                        // list. If the stored size is not among the choices, the last entry is
                        // selected through the Dimensions setter, which also writes it into the
                        // profile.
                        if (!DimensionsList.Any(x => x.Equals(profile.user.video_settings.dimensions)))
                            Dimensions = DimensionsList.LastOrDefault();
                    }
                }
                return _DimensionsList;
            }
        }

        /// <summary>
        /// Clears the cache only if it was built, and raises the change so bound views read the
        /// list again and trigger a rebuild. Nothing is raised if nothing was ever read.
        /// </summary>
        public void UpdateDimensionsList()
        {
            if (_DimensionsList != null)
            {
                _DimensionsList = null;
                OnPropertyChanged("DimensionsList");
            }
        }

        public bool IsDimensionsStrict { get { return profile.user.video_settings.dimensions.strict; } }
        public VCVideoDimensions Dimensions
        {
            get
            {
                // Prefers the list entry so its descr is shown. If the stored size is not in the
                // list, the match has width 0. When the stored width is non-zero (e.g. 1000x500
                // kept from an earlier profile), the stored value is returned as is, rather than
                // showing "Original".
                var res = DimensionsList.FirstOrDefault(x => x.Equals(profile.user.video_settings.dimensions));
                if (res.width == 0 && profile.user.video_settings.dimensions.width != 0)
                    res = profile.user.video_settings.dimensions;
                return res;
            }
            set { SetProperty(ref profile.user.video_settings.dimensions, value, "Dimensions"); }
        }
        public VCVideoDimensions DimensionsFinal
        {
            get
            {
                // Turns the "Original" choice into real pixels. If width or height is 0 and the
                // source is known, the source dimensions are used; otherwise the zero size is
                // returned.
                var res = Dimensions;
                if (res.width == 0 || res.height == 0)
                {
                    if (originalData != null)
                        res = originalData.Value.Dimensions;
                }
                return res;
            }
        }
        public string DimensionsStr
        {
            get
            {
                // Reads the stored setting directly rather than Dimensions. With no originalData
                // the null arguments format as empty text, giving just "x".
                if (profile?.user.video_settings.dimensions.width == 0 || profile?.user.video_settings.dimensions.height == 0)
                    return string.Format("{0}x{1}", originalData?.Dimensions.width, originalData?.Dimensions.height);
                return string.Format("{0}x{1}", profile?.user.video_settings.dimensions.width, profile?.user.video_settings.dimensions.height);
            }
        }

        public int DimensionsWidth { get { return DimensionsFinal.width; } }
        public int DimensionsHeight { get { return DimensionsFinal.height; } }
        public bool IsOriginalDimension { get { return profile?.user.video_settings.dimensions.width == 0 || profile?.user.video_settings.dimensions.height == 0; } }

        /// <summary>
        /// A profile with no video encoders is audio-only. A null profile yields false, because
        /// null does not equal 0.
        /// </summary>
        public bool IsAudioOnly { get { return profile?.video_encoders.Length == 0; } }
        public bool IsCustom { get { return !string.IsNullOrEmpty(profile?.base_profile); } }
        public string Description { get { return profile.descr; } }
        public string FullDescription
        {
            get
            {
                if (group == null)
                    return profile.descr;
                return group.descr + " - " + profile.descr;
            }
        }

        public string ContainerExt { get { return profile.container.ToUpper(); } }
        public VCContainer Container { get { return exportFormats.containers.FirstOrDefault(x => x.name == profile.container); } }

        public string CodecsDescr
        {
            get
            {
                // An empty encoder name (no match in VideoEncoderList, e.g. on an audio-only
                // profile) switches to the audio summary. That summary is empty when both
                // samplerate and channels are 0, i.e. "Original".
                if (string.IsNullOrEmpty(VideoEncoder.name))
                    return (AudioSamplerate.value != 0 || AudioChannels.value != 0) ? (AudioSamplerate.ToString() + ", " + AudioChannels.ToString()) : "";
                return VideoEncoder.name.ToUpper() + ", " + AudioEncoder.name.ToUpper();
            }
        }

        public object IconImage
        {
            get
            {
                // The resource key comes from the icon file name without folder or extension;
                // "icons/mp4.png" gives "VCIconProfile_mp4". A key missing from the application
                // resources gives null, not an error.
                string key = "VCIconProfile_" + Path.GetFileNameWithoutExtension(profile.IconImage);
                if (!System.Windows.Application.Current.Resources.Contains(key))
                    return null;
                return System.Windows.Application.Current.Resources[key];
            }
        }

        public bool IsVideoQualityStrict { get { return profile.user.video_settings.quality.strict; } }
        public int VideoQualityValue
        {
            get { return profile.user.video_settings.quality.value; }
            // Unlike the constructor, the setter does not snap the value onto 0, 3, 5 or 8.
            set { SetProperty(ref profile.user.video_settings.quality.value, value, "VideoQualityValue"); }
        }

        public VCBitrate[] VideoBitrateList
        {
            get { return exportFormats.video_bitrates; }
        }
        public bool IsVideoBitrateStrict { get { return profile.user.video_settings.bitrate.strict; } }
        public VCBitrate VideoBitrate
        {
            get
            {
                // Same lookup as Dimensions: prefer the matching list entry; a stored non-zero
                // bitrate missing from the list is returned unchanged.
                var res = VideoBitrateList.FirstOrDefault(x => x.Equals(profile?.user.video_settings.bitrate));
                if (res.value == 0 && profile.user.video_settings.bitrate.value != 0)
                    res = profile.user.video_settings.bitrate;
                return res;
            }
            set { SetProperty(ref profile.user.video_settings.bitrate, value, "VideoBitrate"); }
        }
        public VCBitrate VideoBitrateFinal
        {
            get
            {
                var res = VideoBitrate;
                // Quality 0 uses the bitrate chosen by the user.
                if (VideoQualityValue == 0)
                    return res;
                // Quality 8 reuses the source's estimated bitrate, truncated to int. This happens
                // only when the output keeps the source size and frame rate. Any other case,
                // including levels 3 and 5, returns an empty VCBitrate.
                if (VideoQualityValue == 8 && originalData != null && DimensionsFinal.Equals(originalData.Value.Dimensions) && FPSFinal.Equals(originalData.Value.Fps))
                    return new VCBitrate()
                    {
                        value = (int)originalData.Value.EstimatedBitrate
                    };
                return new VCBitrate();
            }
        }

        /// <summary>
        /// Cache for FPSList; cleared by UpdateFPSList, which runs whenever the video encoder
        /// changes.
        /// </summary>
        VCVideoFps[] _FPSList;
        public VCVideoFps[] FPSList
        {
            get
            {
                if (_FPSList == null)
                {
                    if (IsAudioOnly)
                        _FPSList = new VCVideoFps[0];
                    else
                    {
                        var fps = VideoEncoder.fps.Select(x => exportFormats.video_fps.FirstOrDefault(y => y.name == x)).ToArray();

                        if (profile.user.video_settings.fps.strict)
                            _FPSList = fps;
                        else
                        {
                            // num 0 marks "keep the source frame rate". den is 1 rather than 0,
                            // and the label shows the source num divided by den when known.
                            var originalFPS = new VCVideoFps()
                            {
                                descr = VideoConverterUI.Properties.Resources.Original + (originalData == null ? "" : string.Format(" ({0})", originalData?.Fps.num / originalData?.Fps.den)),
                                num = 0,
                                den = 1
                            };
                            _FPSList = new[] { originalFPS }.Union(fps).ToArray();
                        }
                    }

                    // Unlike DimensionsList, this check runs for audio-only profiles too. There
                    // the list is empty and LastOrDefault yields the default value, which is then
                    // stored as the FPS.
                    if (!FPSList.Any(x => x.Equals(profile.user.video_settings.fps)))
                        FPS = FPSList.LastOrDefault();
                }
                return _FPSList;
            }
        }

        public void UpdateFPSList()
        {
            if (_FPSList != null)
            {
                _FPSList = null;
                OnPropertyChanged("FPSList");
            }
        }

        public bool IsFPSStrict { get { return profile.user.video_settings.fps.strict; } }
        public VCVideoFps FPS
        {
            get
            {
                // A stored rate missing from the list is returned as is when its num is non-zero,
                // matching the Dimensions getter.
                var res = FPSList.FirstOrDefault(x => x.Equals(profile.user.video_settings.fps));
                if (res.num == 0 && profile.user.video_settings.fps.num != 0)
                    res = profile.user.video_settings.fps;
                return res;
            }
            set { SetProperty(ref profile.user.video_settings.fps, value, "FPS"); }
        }
        public VCVideoFps FPSFinal
        {
            get
            {
                var res = FPS;
                // Only num is tested: num 0 is the "Original" marker, and it is replaced by the
                // source rate when known.
                if (res.num == 0 && originalData != null)
                    res = originalData.Value.Fps;
                return res;
            }
        }

        VCVideoEncoder[] _VideoEncoderList;
        public VCVideoEncoder[] VideoEncoderList
        {
            get
            {
                if (_VideoEncoderList == null)
                {
                    // Resolves the profile's encoder names in profile order. This cache is never
                    // cleared in this class.
                    _VideoEncoderList = profile.video_encoders.Select(x => exportFormats.video_encoders.FirstOrDefault(y => y.name == x)).ToArray();
                }
                return _VideoEncoderList;
            }
        }
        public VCVideoEncoder VideoEncoder
        {
            get { return VideoEncoderList.FirstOrDefault(x => x.name == profile.user.video_settings.encoder); }
            // Only the encoder name is stored. When SetProperty reports a change, the dimension
            // and frame-rate lists are cleared because both are derived from the encoder.
            set { if (SetProperty(ref profile.user.video_settings.encoder, value.name, "VideoEncoder")) { UpdateDimensionsList(); UpdateFPSList(); } }
        }

        VCAudioEncoder[] _AudioEncoderList;
        public VCAudioEncoder[] AudioEncoderList
        {
            get
            {
                if (_AudioEncoderList == null)
                {
                    _AudioEncoderList = profile.audio_encoders.Select(x => exportFormats.audio_encoders.FirstOrDefault(y => y.name == x)).ToArray();
                }
                return _AudioEncoderList;
            }
        }
        public VCAudioEncoder AudioEncoder
        {
            get { return AudioEncoderList.FirstOrDefault(x => x.name == profile.user.audio_settings.encoder); }
            // A changed audio encoder clears only the channels list, the one list built from the
            // encoder's allowed values.
            set { if (SetProperty(ref profile.user.audio_settings.encoder, value.name, "AudioEncoder")) { UpdateAudioChannelsList(); } }
        }
        VCBitrate[] _AudioBitrateList;
        public VCBitrate[] AudioBitrateList
        {
            get
            {
                if (_AudioBitrateList == null)
                {
                    // A strict setting shows the shared format list itself; a non-strict one gets
                    // a leading "Auto" entry with value 0.
                    if (profile.user.audio_settings.bitrate.strict)
                        _AudioBitrateList = exportFormats.audio_bitrates;
                    else
                    {
                        var org = new VCBitrate()
                        {
                            descr = VideoConverterUI.Properties.Resources.Auto,
                            value = 0
                        };
                        _AudioBitrateList = new[] { org }.Union(exportFormats.audio_bitrates).ToArray();
                    }
                }
                return _AudioBitrateList;
            }
        }
        public bool IsAudioBitrateStrict { get { return profile.user.audio_settings.bitrate.strict; } }
        public VCBitrate AudioBitrate
        {
            get
            {
                var res = AudioBitrateList.FirstOrDefault(x => x.Equals(profile.user.audio_settings.bitrate));
                // A stored non-zero bitrate missing from the list is returned unchanged.
                if (res.value == 0 && profile.user.audio_settings.bitrate.value != 0)
                    res = profile.user.audio_settings.bitrate;
                return res;
            }
            set { SetProperty(ref profile.user.audio_settings.bitrate, value, "AudioBitrate"); }
        }

        VCAudioChannels[] _AudioChannelsList;
        public VCAudioChannels[] AudioChannelsList
        {
            get
            {
                if (_AudioChannelsList == null)
                {
                    // Channel choices come from the selected audio encoder's allowed names,
                    // resolved against the format definitions.
                    var channels = AudioEncoder.channels.Select(x => exportFormats.audio_channels.FirstOrDefault(y => y.name == x)).ToArray();

                    if (profile.user.audio_settings.channels.strict)
                        _AudioChannelsList = channels;
                    else
                    {
                        // Labels the "Original" entry with the source track's layout by default.
                        // If a known channel definition equals the track's channels, its descr is
                        // used instead. With no layout at all, the label is just "Original".
                        string channelsLayout = audioTrack?.ChannelsLayout;
                        if (exportFormats.audio_channels.Any(x => x.Equals(audioTrack?.Channels)))
                            channelsLayout = exportFormats.audio_channels.FirstOrDefault(x => x.Equals(audioTrack?.Channels)).descr;
                        var org = new VCAudioChannels()
                        {
                            descr = string.IsNullOrEmpty(channelsLayout) ? VideoConverterUI.Properties.Resources.Original : channelsLayout + " (" + VideoConverterUI.Properties.Resources.Original + ")",
                            value = 0
                        };
                        _AudioChannelsList = new[] { org }.Union(channels).ToArray();
                    }

                    // As in DimensionsList, a stored value outside the choices is replaced by the
                    // last entry through the setter.
                    if (!AudioChannelsList.Any(x => x.Equals(profile.user.audio_settings.channels)))
                        AudioChannels = AudioChannelsList.LastOrDefault();
                }
                return _AudioChannelsList;
            }
        }

        public void UpdateAudioChannelsList()
        {
            if (_AudioChannelsList != null)
            {
                _AudioChannelsList = null;
                OnPropertyChanged("AudioChannelsList");
            }
        }

        public bool IsAudioChannelsStrict { get { return profile.user.audio_settings.channels.strict; } }
        public VCAudioChannels AudioChannels
        {
            get
            {
                var res = AudioChannelsList.FirstOrDefault(x => x.Equals(profile.user.audio_settings.channels));
                // A stored non-zero channel setting missing from the list is returned unchanged.
                if (res.value == 0 && profile.user.audio_settings.channels.value != 0)
                    res = profile.user.audio_settings.channels;
                return res;
            }
            set { SetProperty(ref profile.user.audio_settings.channels, value, "AudioChannels"); }
        }

        VCAudioSamplerate[] _AudioSamplerateList;
        public VCAudioSamplerate[] AudioSamplerateList
        {
            get
            {
                if (_AudioSamplerateList == null)
                {
                    if (profile.user.audio_settings.samplerate.strict)
                        _AudioSamplerateList = exportFormats.audio_samplerates;
                    else
                    {
                        // The label shows the source rate in kHz when a track is known; 48000
                        // gives "48khz (Original)". This list's cache is never cleared in this
                        // class.
                        var org = new VCAudioSamplerate()
                        {
                            descr = audioTrack == null ? VideoConverterUI.Properties.Resources.Original : string.Format("{0}khz ({1})", audioTrack?.Samplerate.value / 1000, VideoConverterUI.Properties.Resources.Original),
                            value = 0
                        };
                        _AudioSamplerateList = new[] { org }.Union(exportFormats.audio_samplerates).ToArray();
                    }
                }
                return _AudioSamplerateList;
            }
        }
        public bool IsAudioSamplerateStrict { get { return profile.user.audio_settings.samplerate.strict; } }
        public VCAudioSamplerate AudioSamplerate
        {
            get
            {
                // The same fallback as the other getters: a stored non-zero rate missing from the
                // list is returned as is.
                var res = AudioSamplerateList.FirstOrDefault(x => x.Equals(profile.user.audio_settings.samplerate));
                if (res.value == 0 && profile.user.audio_settings.samplerate.value != 0)
                    res = profile.user.audio_settings.samplerate;
                return res;
            }
            set { SetProperty(ref profile.user.audio_settings.samplerate, value, "AudioSamplerate"); }
        }
    }
}
