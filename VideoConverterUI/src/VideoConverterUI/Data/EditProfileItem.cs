/*
 * Wraps one export profile for editing and checks each choice against the export formats it can
 * use. Checking or unchecking an EncoderItem calls UpdateEncoder, which rewrites the profile's
 * encoder name arrays and clears the cached encoder lists. The video and audio setting lists
 * (dimensions, fps, channels) are built lazily from the selected encoder and cached until their
 * Update method clears them and raises a change notification. Reading such a list can also change
 * the profile: if the stored setting is not in the new list, the getter replaces it with the
 * list's last entry.
 */
using PrideVex;
using System;
using System.Collections.Generic;
using System.Linq;
using VCUtils;

namespace VideoConverterUI.Data
{
    public class EditProfileItem : BBModelBase
    {
        /// <summary>
        /// Every property below reads and writes this profile's fields directly, so edits reach the
        /// profile as they are made.
        /// </summary>
        public VCExportProfile profile { get; private set; }
        /// <summary>
        /// The full catalogue of containers, encoders and setting options; profile names are looked
        /// up here by name.
        /// </summary>
        private VCExportFormats exportFormats;

        public EditProfileItem(VCExportProfile profile, VCExportFormats exportFormats)
        {
            this.profile = profile;
            this.exportFormats = exportFormats;

            // Working sets of selected encoder names, seeded from the profile. Duplicate names in
            // the profile collapse to one entry.
            videoEncodersSet = new HashSet<string>(profile.video_encoders);
            audioEncodersSet = new HashSet<string>(profile.audio_encoders);
        }


        #region Encoders
        /// <summary>
        /// One checkbox row per available encoder. Changing IsSelected goes straight back to the
        /// owning EditProfileItem.
        /// </summary>
        public class EncoderItem<T> : BBModelBase
            where T : struct
        {
            private EditProfileItem Profile;

            public EncoderItem(EditProfileItem profile, T encoder, bool isSelected)
            {
                this.Profile = profile;
                this._IsSelected = isSelected;
                this._Encoder = encoder;
            }

            #region IsSelected
            public bool _IsSelected;
            public bool IsSelected
            {
                get { return _IsSelected; }
                set
                {
                    // UpdateEncoder runs on every assignment, even if SetProperty finds no change.
                    // Adding or removing a name that is already present or absent leaves the set
                    // unchanged.
                    SetProperty(ref _IsSelected, value);
                    this.Profile.UpdateEncoder(this.Encoder, this.IsSelected);
                }
            }
            #endregion

            #region Encoder
            public T _Encoder;
            public T Encoder
            {
                get { return _Encoder; }
                }
            #endregion

            }

        /// <summary>
        /// Chooses the video or audio branch from T alone; a T of any other type changes nothing.
        /// Each branch updates the name set, copies it back to the profile, and then drops any
        /// selected setting the new lists no longer contain.
        /// </summary>
        internal void UpdateEncoder<T>(T encoder, bool isSelected)
        {
            if (typeof(T) == typeof(VCVideoEncoder))
            {
                // The typeof check ensures the boxed encoder already is a VCVideoEncoder, so this
                // only unwraps it to the concrete type.
                VCVideoEncoder _encoder = (VCVideoEncoder)Convert.ChangeType(encoder, typeof(VCVideoEncoder));
                if (isSelected)
                {
                    this.videoEncodersSet.Add(_encoder.name);
                }
                else
                {
                    this.videoEncodersSet.Remove(_encoder.name);
                }

                // The profile array follows the HashSet's enumeration order, not the order in
                // which encoders were checked.
                profile.video_encoders = this.videoEncodersSet.ToArray();
                UpdateVideoEncodersList();

                // This runs in dependency order. Resetting VideoEncoder to default gives it a null
                // name, which makes the encoder getter return default. That default has no
                // dimensions or fps, so the later checks compare against empty lists and reset
                // those settings too.
                if (!this.VideoEncoderList.Contains(this.VideoEncoder)) { this.VideoEncoder = default(VCVideoEncoder); }
                if (!this.DimensionsList.Contains(this.Dimensions)) { this.Dimensions = default(VCVideoDimensions); }
                if (!this.FPSList.Contains(this.FPS)) { this.FPS = default(VCVideoFps); }
            }

            if (typeof(T) == typeof(VCAudioEncoder))
            {
                VCAudioEncoder _encoder = (VCAudioEncoder)Convert.ChangeType(encoder, typeof(VCAudioEncoder));
                if (isSelected)
                {
                    this.audioEncodersSet.Add(_encoder.name);
                }
                else
                {
                    this.audioEncodersSet.Remove(_encoder.name);
                }

                profile.audio_encoders = this.audioEncodersSet.ToArray();
                UpdateAudioEncodersList();

                // Same cascade for audio: a removed encoder resets the encoder and then its
                // channel choice.
                if (!this.AudioEncoderList.Contains(this.AudioEncoder)) { this.AudioEncoder = default(VCAudioEncoder); }
                if (!this.AudioChannelsList.Contains(this.AudioChannels)) { this.AudioChannels = default(VCAudioChannels); }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Shown in upper case; the Container setter lowercases the value before storing it, so
        /// "MP4" is saved as "mp4".
        /// </summary>
        public string[] ContainerList { get { return this.exportFormats.containers.Select(x => x.name.ToUpper()).ToArray(); } }

        public string Container
        {
            get { return profile.container.ToUpper(); }
            set
            {
                SetProperty(ref profile.container, value.ToLower());
            }
        }

        public string Icon
        {
            get { return profile.icon; }
            // Surrounding whitespace is trimmed before storing; a null value would throw here.
            set { SetProperty(ref profile.icon, value.Trim()); }
        }


        #region Video
        private HashSet<string> videoEncodersSet;
        private EncoderItem<VCVideoEncoder>[] _VideoEncodersAvail;
        public EncoderItem<VCVideoEncoder>[] VideoEncodersAvail
        {
            get
            {
                if (this._VideoEncodersAvail == null)
                {
                    // Built once. An encoder checked later is not re-read from the set here,
                    // because each item keeps its own IsSelected state.
                    this._VideoEncodersAvail = this.exportFormats.video_encoders.Select(x => new EncoderItem<VCVideoEncoder>(this, x, this.videoEncodersSet.Contains(x.name))).ToArray();
                }
                return this._VideoEncodersAvail;
            }
        }
        /// <summary>
        /// Example: set {"h264","vp9"} gives "H264, VP9", in set order.
        /// </summary>
        public string VideoEncoderListStr { get { return string.Join(", ", this.videoEncodersSet.Select(x => x.ToUpper())); } }

        private VCVideoEncoder[] _VideoEncoderList;
        public VCVideoEncoder[] VideoEncoderList
        {
            get
            {
                if (this._VideoEncoderList == null)
                {
                    // Each selected name is resolved against the catalogue; a name missing from it
                    // becomes a default entry rather than being skipped.
                    this._VideoEncoderList = this.profile.video_encoders.Select(x => this.exportFormats.video_encoders.FirstOrDefault(y => y.name == x)).ToArray(); ;
                }
                return this._VideoEncoderList;
            }
        }
        public void UpdateVideoEncodersList()
        {
            // Notifies only if a cached list existed, since nothing can be bound to a list that
            // was never read.
            if (this._VideoEncoderList != null)
            {
                this._VideoEncoderList = null;
                OnPropertyChanged("VideoEncoderList");
            }

            OnPropertyChanged("VideoEncoderListStr"); //note: outside the IF because updated in the update function
        }

        public VCVideoEncoder VideoEncoder
        {
            // Returns default when the stored encoder name is not among the selected encoders.
            get { return VideoEncoderList.FirstOrDefault(x => x.name == profile.video_settings.encoder); }
            set
            {
                // Dimension and fps options depend on the encoder, so both caches are cleared only
                // when the name actually changed.
                if (SetProperty(ref profile.video_settings.encoder, value.name))
                {
                    UpdateDimensionsList();
                    UpdateFPSList();
                }
            }
        }

        private VCVideoDimensions[] _DimensionsList;
        /// <summary>
        /// Order is custom dimensions first, then an "Original" entry (0x0), then the encoder's
        /// dimensions resolved by name. Union drops later duplicates.
        /// </summary>
        public VCVideoDimensions[] DimensionsList //postavljanje VideoEncoder-a ima utjecaj na ovu listu
        {
            get
            {
                if (this._DimensionsList == null)
                {
                    // A default (unresolved) encoder has null dimensions, which yields an empty
                    // list.
                    if (this.VideoEncoder.dimensions == null)
                    {
                        this._DimensionsList = new VCVideoDimensions[0];
                    }
                    else
                    {
                        VCVideoDimensions original = new VCVideoDimensions { descr = Properties.Resources.Original, width = 0, height = 0 };
                        this._DimensionsList = new VCVideoDimensions[] { original }
                        .Union(this.VideoEncoder.dimensions.Select(x => this.exportFormats.dimensions.FirstOrDefault(y => y.name == x))).ToArray();

                        if (profile.custom_dimensions != null)
                        {
                            // Custom dimension names are resolved against the same catalogue and
                            // placed in front, so they show first.
                            this._DimensionsList = profile.custom_dimensions.Select(x => this.exportFormats.dimensions.FirstOrDefault(y => y.name == x)).Union(this._DimensionsList).ToArray();
                        }
                    }

                    // Changing the profile from inside the getter keeps the selection valid.
                    // Example: list [Original, 720p, 1080p] with a stored 480p sets 1080p. An
                    // empty list stores the default value.
                    if (!this._DimensionsList.Any(x => x.Equals(profile.video_settings.dimensions))) { this.Dimensions = this._DimensionsList.LastOrDefault(); }
                }
                return this._DimensionsList;
            }
        }
        public void UpdateDimensionsList()
        {
            if (this._DimensionsList != null)
            {
                this._DimensionsList = null;
                OnPropertyChanged("DimensionsList");
            }
        }

        public VCVideoDimensions Dimensions //postavljanje Encoder-a ima utjecaj na ovu listu
        {
            // Returns default when the stored dimensions are not in the list. The lookup may
            // rebuild the list, and that can change the stored value first.
            get { return this.DimensionsList.FirstOrDefault(x => x.Equals(profile.video_settings.dimensions)); }
            set { SetProperty(ref profile.video_settings.dimensions, value); }
        }

        private VCVideoFps[] _FPSList;
        public VCVideoFps[] FPSList //postavljanje VideoEncoder-a ima utjecaj na ovu listu
        {
            get
            {
                if (this._FPSList == null)
                {
                    if (this.VideoEncoder.fps == null)
                    {
                        this._FPSList = new VCVideoFps[0];
                    }
                    else
                    {
                        // An fps of 0/1 marks "Original"; den is 1, not 0, so the fraction stays
                        // defined.
                        VCVideoFps original = new VCVideoFps { descr = Properties.Resources.Original, num = 0, den = 1 };
                        this._FPSList = new VCVideoFps[] { original }
                        .Union(VideoEncoder.fps.Select(x => exportFormats.video_fps.FirstOrDefault(y => y.name == x))).ToArray();
                    }

                    // Same fallback as dimensions: a stored fps missing from the list is replaced
                    // by the last entry, or by default if the list is empty.
                    if (!this._FPSList.Any(x => x.Equals(profile.video_settings.fps))) { this.FPS = this._FPSList.LastOrDefault(); }
                }
                return this._FPSList;
            }
        }
        public void UpdateFPSList()
        {
            if (this._FPSList != null)
            {
                this._FPSList = null;
                OnPropertyChanged("FPSList");
            }
        }

        /// <summary>
        /// Reads the flag from the stored fps value, not from the matching list entry.
        /// </summary>
        public bool IsFPSStrict { get { return profile.video_settings.fps.strict; } }

        public VCVideoFps FPS //postavljanje Encoder-a ima utjecaj na ovu listu
        {
            get { return this.FPSList.FirstOrDefault(x => x.Equals(profile.video_settings.fps)); }
            set { SetProperty(ref profile.video_settings.fps, value); }
        }
        #endregion


        #region Audio
        /// <summary>
        /// True when the profile lists no video encoders. A null profile gives false, because null
        /// does not equal 0.
        /// </summary>
        public bool IsAudioOnly { get { return this.profile?.video_encoders.Length == 0; } }


        private EncoderItem<VCAudioEncoder>[] _AudioEncodersAvail;
        public EncoderItem<VCAudioEncoder>[] AudioEncodersAvail
        {
            get
            {
                if (this._AudioEncodersAvail == null)
                {
                    // Built once; later checks change each item's own IsSelected, not this array.
                    this._AudioEncodersAvail = this.exportFormats.audio_encoders.Select(x => new EncoderItem<VCAudioEncoder>(this, x, this.audioEncodersSet.Contains(x.name))).ToArray();
                }
                return this._AudioEncodersAvail;
            }
        }

        private HashSet<string> audioEncodersSet;
        public string AudioEncoderListStr { get { return string.Join(", ", this.audioEncodersSet.Select(x => x.ToUpper())); } }

        private VCAudioEncoder[] _AudioEncoderList;
        public VCAudioEncoder[] AudioEncoderList
        {
            get
            {
                if (this._AudioEncoderList == null)
                {
                    // Unknown audio encoder names resolve to default entries, as with video.
                    this._AudioEncoderList = this.profile.audio_encoders.Select(x => this.exportFormats.audio_encoders.FirstOrDefault(y => y.name == x)).ToArray();
                }
                return this._AudioEncoderList;
            }
        }
        public void UpdateAudioEncodersList()
        {
            if (this._AudioEncoderList != null)
            {
                this._AudioEncoderList = null;
                OnPropertyChanged("AudioEncoderList");
            }

            OnPropertyChanged("AudioEncoderListStr"); //note: outside the IF because updated in the update function
        }

        public VCAudioEncoder AudioEncoder
        {
            get { return this.AudioEncoderList.FirstOrDefault(x => x.name == profile.audio_settings.encoder); }
            set
            {
                // Only the channel options depend on the audio encoder; bitrate and sample rate
                // lists come from the whole catalogue.
                if (SetProperty(ref profile.audio_settings.encoder, value.name))
                {
                    UpdateAudioChannelsList();
                }
            }
        }


        private VCBitrate[] _AudioBitrateList;
        public VCBitrate[] AudioBitrateList
        {
            get
            {
                if (this._AudioBitrateList == null)
                {
                    VCBitrate auto = new VCBitrate { descr = Properties.Resources.Auto, value = 0 };
                    // A value of 0 is the "Auto" choice. This list never depends on the encoder,
                    // so nothing clears its cache.
                    this._AudioBitrateList = new VCBitrate[] { auto }.Union(exportFormats.audio_bitrates).ToArray();
                }
                return this._AudioBitrateList;
            }
        }

        public bool IsAudioBitrateStrict { get { return profile.audio_settings.bitrate.strict; } }

        public VCBitrate AudioBitrate
        {
            get { return this.AudioBitrateList.FirstOrDefault(x => x.Equals(profile.audio_settings.bitrate)); }
            set { SetProperty(ref profile.audio_settings.bitrate, value); }
        }


        private VCAudioChannels[] _AudioChannelsList;
        public VCAudioChannels[] AudioChannelsList
        {
            get
            {
                if (this._AudioChannelsList == null)
                {
                    // A default encoder has null channels, which yields an empty list and a reset
                    // channel choice below.
                    if (this.AudioEncoder.channels == null)
                    {
                        this._AudioChannelsList = new VCAudioChannels[0];
                    }
                    else
                    {
                        VCAudioChannels original = new VCAudioChannels { descr = Properties.Resources.Original, value = 0 };
                        this._AudioChannelsList = new VCAudioChannels[] { original }
                        .Union(AudioEncoder.channels.Select(x => exportFormats.audio_channels.FirstOrDefault(y => y.name == x))).ToArray();
                    }

                    // A stored channel setting missing from the new list becomes the last listed
                    // option, or default if the list is empty.
                    if (!this._AudioChannelsList.Any(x => x.Equals(profile.audio_settings.channels))) { this.AudioChannels = this._AudioChannelsList.LastOrDefault(); }
                }
                return this._AudioChannelsList;
            }
        }
        public void UpdateAudioChannelsList()
        {
            if (this._AudioChannelsList != null)
            {
                this._AudioChannelsList = null;
                OnPropertyChanged("AudioChannelsList");
            }
        }

        public bool IsAudioChannelsStrict { get { return profile.audio_settings.channels.strict; } }

        public VCAudioChannels AudioChannels
        {
            get { return this.AudioChannelsList.FirstOrDefault(x => x.Equals(profile.audio_settings.channels)); }
            set { SetProperty(ref profile.audio_settings.channels, value); }
        }


        private VCAudioSamplerate[] _AudioSamplerateList;
        public VCAudioSamplerate[] AudioSamplerateList
        {
            get
            {
                if (this._AudioSamplerateList == null)
                {
                    // A value of 0 marks "Original". The rest of the list comes from the catalogue
                    // and does not depend on the encoder.
                    VCAudioSamplerate original = new VCAudioSamplerate { descr = Properties.Resources.Original, value = 0 };
                    this._AudioSamplerateList = new VCAudioSamplerate[] { original }.Union(exportFormats.audio_samplerates).ToArray();
                }
                return this._AudioSamplerateList;
            }
        }

        public bool IsAudioSamplerateStrict { get { return profile.audio_settings.samplerate.strict; } }

        public VCAudioSamplerate AudioSamplerate
        {
            get { return this.AudioSamplerateList.FirstOrDefault(x => x.Equals(profile.audio_settings.samplerate)); }
            set { SetProperty(ref profile.audio_settings.samplerate, value); }
        }
        #endregion


        /// <summary>
        /// Passed through unchanged; unlike Icon, the text is not trimmed.
        /// </summary>
        public string OptionsOverriders
        {
            get { return profile.options_overriders; }
            set { SetProperty(ref profile.options_overriders, value); }
        }
        #endregion
    }
}
