/*
 * Exposes one clip's time bounds for binding in the clipper window. Each setter writes straight
 * into the wrapped clip's field through SetProperty, so the clip and the view stay in step. The
 * labels, width and thumbnail are computed from the clip and the owner window on every read, so
 * they update only when RefreshUI or the Index setter raises their notices.
 */
using PrideVex;
using System.Windows;
using VCUtils;

namespace VideoConverterUI
{
    public class ClipItem : BBModelBase
    {
        VCClip clip;
        ClipperWindow owner;

        public double Start { get => clip.Start; set => SetProperty(ref clip.Start, value); }
        public double End { get => clip.End; set => SetProperty(ref clip.End, value); }
        public double StartLocal { get => clip.StartLocal; set => SetProperty(ref clip.StartLocal, value); }
        public double EndLocal { get => clip.EndLocal; set => SetProperty(ref clip.EndLocal, value); }
        /// <summary>
        /// Both bounds use nearest rounding and the same owner end time, joined by a hyphen.
        /// </summary>
        public string TimeRange => BBUtils.TimeToStringSecondDecimal(clip.Start, BBUtils.TimeRoundKind.Nearest, owner.EndTime)
            + " - " + BBUtils.TimeToStringSecondDecimal(clip.End, BBUtils.TimeRoundKind.Nearest, owner.EndTime);

        public string Duration => BBUtils.TimeToString(clip.End - clip.Start, BBUtils.TimeRoundKind.Nearest, 0);

        int _Index;

        public int Index
        {
            get => _Index;
            set
            {
                // Name is built from Index, so its notice is raised only when SetProperty reports
                // that the value changed.
                if (SetProperty(ref _Index, value))
                    OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Index is zero-based, so index 0 shows as the first clip.
        /// </summary>
        public string Name => string.Format(Properties.Resources.Clip_p, Index + 1);

        public ClipperWindow Owner => owner;

        /// <summary>
        /// Scales the clip's local span to the timeline canvas: a 10 s span of a 40 s duration on
        /// an 800 px canvas gives 200 px.
        /// </summary>
        public double Width => (EndLocal - StartLocal) * Owner.cvTimeline.ActualWidth / Owner.Duration;

        public bool IsLastItem => EndLocal == Owner.Duration;

        public string Image => owner.GetThumbByTime(StartLocal);

        /// <summary>
        /// Raises notices for values read from the owner window, whose changes this item does not
        /// observe itself.
        /// </summary>
        public void RefreshUI()
        {
            OnPropertyChanged(nameof(Owner));
            OnPropertyChanged(nameof(Image));
            OnPropertyChanged(nameof(Width));
        }

        public ClipItem(ClipperWindow owner, VCClip clip, int index)
        {
            // Writes the field directly so construction raises no notice.
            _Index = index;
            this.owner = owner;
            this.clip = clip;

        }
    }
}
