/*
 * Holds one audio track, embedded in a source or taken from an external file, along with its
 * encoding settings. Equality and hashing use only IsExternal and SourceId, so tracks that differ
 * only in encoder, sample rate, channels or bitrate count as equal. ToString shows the
 * Description.
 */
using System;

namespace VCUtils
{
    [Serializable]
    public struct VCAudioTrack
    {
        public string SourceId;
        public bool IsExternal;
        public string Description;

        public int AudioEncoderId;
        public VCAudioSamplerate Samplerate;
        public VCAudioChannels Channels;
        public string ChannelsLayout;
        public long BitrateBitsPerSec;

        public override string ToString()
        {
            return (Description);
        }

        public override bool Equals(Object obj)
        {
            if (obj != null && (obj.GetType() == typeof(VCAudioTrack)))
            {
                VCAudioTrack v = (VCAudioTrack)obj;

                if (IsExternal == v.IsExternal && SourceId == v.SourceId)
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }

            return (false);
        }

        public override int GetHashCode()
        {
            // http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode

            int hash = 17;

            hash = (hash * 31) + IsExternal.GetHashCode();
            // A null SourceId adds 0 to the hash, which matches Equals, where two null ids compare
            // equal.
            hash = (hash * 31) + (SourceId != null ? SourceId.GetHashCode() : 0);

            return (hash);
        }
    }
}
