/*
 * Wraps one audio track together with the AudioSettings it belongs to, and shows the track's own
 * description as the item's text.
 */
using VCUtils;

namespace VideoConverterUI.Data
{
    public class AudioItem
    {
        public VCAudioTrack AudioTrack { get; private set; }
        public AudioSettings Owner { get; private set; }

        public string Description
        {
            get
            {
                return AudioTrack.Description;
            }
        }

        public AudioItem(AudioSettings owner, VCAudioTrack audioTrack)
        {
            Owner = owner;
            AudioTrack = audioTrack;
        }
    }
}
