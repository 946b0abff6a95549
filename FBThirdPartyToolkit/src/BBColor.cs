/*
 * Holds a Color whose alpha alone is editable; setting Alpha raises change notices for Alpha and
 * for the two views derived from it, so bindings to the colour and the brush refresh too.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace FBThirdPartyToolkit
{
    /// <summary>
    /// A colour whose alpha is edited on its own (a watermark's or subtitle's opacity).
    /// </summary>
    public class BBColor : INotifyPropertyChanged
    {
        Color color;

        public event PropertyChangedEventHandler PropertyChanged;

        public BBColor(Color color)
        {
            this.color = color;
        }

        public byte Alpha
        {
            get { return color.A; }
            set
            {
                if (color.A == value)
                    return;
                // color is a mutable struct field, so this changes the stored value itself.
                color.A = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Alpha)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlphaColor)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlphaColorBrush)));
            }
        }

        public Color AlphaColor => color;

        /// <summary>
        /// A new brush is made on every read, so each notice yields a fresh one.
        /// </summary>
        public Brush AlphaColorBrush => new SolidColorBrush(color);

        /// <summary>
        /// "#AARRGGBB", which ColorConverter reads back.
        /// </summary>
        public override string ToString()
        {
            return color.ToString();
        }
    }
}
