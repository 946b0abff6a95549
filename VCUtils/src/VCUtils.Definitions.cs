using System;


namespace VCUtils
{
    /// <summary>
    /// VCUser - user structure with general app settings
    /// </summary>
    [Serializable]    
    public struct VCUser
    {
        /// <summary>
        /// VCUser is a struct, so assigning it copies both settings structs; changing a copy leaves
        /// the source unchanged.
        /// </summary>
        public VCVideoSettings video_settings;
        public VCAudioSettings audio_settings;
    }

    /// <summary>
    /// VCVideoSettings - video encoding settings
    /// </summary>
    [Serializable]
    public struct VCVideoSettings
    {
        /// <summary>
        /// In a default VCVideoSettings this string is null, so read it with a null check.
        /// </summary>
        public string encoder;
        public VCVideoDimensions dimensions;
        public VCVideoFps fps;
        public VCBitrate bitrate;
        public VCVideoQuality quality;
    }

    /// <summary>
    /// VCAudioSettings - audio encoding settings
    /// </summary>
    [Serializable]
    public struct VCAudioSettings
    {
        /// <summary>
        /// In a default VCAudioSettings this string is null, so read it with a null check.
        /// </summary>
        public string encoder;
        public VCBitrate bitrate;
        public VCAudioChannels channels;
        public VCAudioSamplerate samplerate;
    }

    /// <summary>
    /// VCConversionTaskState - states of conversion task
    /// </summary>
    public enum VCConversionTaskState
    {
        /// <summary>
        /// Error is set to -1 so that it stays outside the implicit 0-based sequence that follows
        /// it.
        /// </summary>
        Error = -1,
        /// <summary>
        /// Idle is 0, so a default or zeroed state reads as Idle. Queued, Converting and Completed
        /// take 1, 2 and 3 from their order, so inserting a member here renumbers every later one.
        /// </summary>
        Idle = 0, Queued, Converting, Completed
    }

	/// <summary>
	/// VCConversionTaskError - errors occured while conversion
	/// </summary>
    public enum VCConversionTaskError
    {
        /// <summary>
        /// Undefined is 0, so a default value of this enum reads as Undefined.
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// The values after Undefined are implicit (NoSourceFile is 1, and so on), so reordering or
        /// inserting members changes any stored or compared numbers.
        /// </summary>
        NoSourceFile,
        NotSupportedDimensions,
        NoAudioTrack
    }

    /// <summary>
    /// VCSubtitleBase - subtitle source description
    /// </summary>
    [Serializable]
    public struct VCSubtitleBase
    {
        /// <summary>
        /// Source identifier
        /// </summary>
        public string SourceId;

        /// <summary>
        /// Is subtitle external?
        /// </summary>
        public bool IsExternal;

        /// <summary>
        /// Description
        /// </summary>
        public string Description;
    }

    /// <summary>
    /// VCVideoSampleData
    /// </summary>
    [Serializable]
    public struct VCVideoSampleData
    {
        /// <summary>
        /// Does sample contains a video stream?
        /// </summary>
        public bool HasVideo;

        /// <summary>
        /// Does sample contains an audio stream?
        /// </summary>
        public bool HasAudio;

        /// <summary>
        /// Video codec
        /// </summary>
        public int VideoEncoderId;

        /// <summary>
        /// Image dimensions
        /// </summary>
        public VCVideoDimensions Dimensions;

        /// <summary>
        /// FPS
        /// </summary>
        public VCVideoFps Fps;

        /// <summary>
        /// File size
        /// </summary>
        public long Size;

        /// <summary>
        /// Esimated bitrate
        /// </summary>
        public long EstimatedBitrate;

        /// <summary>
        /// Duration
        /// </summary>
        public double Duration;

        /// <summary>
        /// Rotation angle
        /// </summary>
        public int RotationAngle;

        /// <summary>
        /// Lossless merge allowed?
        /// </summary>
        public bool LosslessMergeAllowed;
               
    }

    /// <summary>
    /// VCSettingsUpdatedHandler
    /// </summary>
    public delegate void VCSettingsUpdatedHandler(object sender, VCSettingsUpdatedArgs e);
}
