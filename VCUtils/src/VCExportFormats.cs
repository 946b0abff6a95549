/*
 * Gathers the export option tables: video and audio encoders, containers, dimensions, frame rates,
 * qualities, bitrates, channel and sample-rate choices, plus profiles and four profile groupings.
 * Only profiles is initialized, to an empty list, so the arrays stay null until they are filled
 * in.
 */
using System;
using System.Collections.Generic;

namespace VCUtils
{
    [Serializable]
    public class VCExportFormats
    {
        public VCVideoEncoder[] video_encoders;
        public VCAudioEncoder[] audio_encoders;
        public VCContainer[] containers;
        public VCVideoDimensions[] dimensions;
        public VCVideoFps[] video_fps;
        public VCVideoQuality[] video_qualities;
        public VCBitrate[] video_bitrates;
        public VCAudioChannels[] audio_channels;
        public VCAudioSamplerate[] audio_samplerates;
        public VCBitrate[] audio_bitrates;

        public List<VCExportProfile> profiles;

        public VCProfileGroup[] file_types;
        public VCProfileGroup[] devices;
        public VCProfileGroup[] platforms;
        public VCProfileGroup[] audio;

        public VCExportFormats()
        {
            profiles = new List<VCExportProfile>();
        }
    }
}
