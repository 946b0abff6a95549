/*
 * Wraps a VCActualEffect and exposes its icon image and caption as read-only properties for
 * display.
 */
using VCUtils;

namespace VideoConverterUI.Data
{
    public class PredefinedEffectItem
    {
        VCActualEffect effect;
        public string IconImage => effect.IconImage;
        public string Caption => effect.caption;
        public PredefinedEffectItem(VCActualEffect effect)
        {
            this.effect = effect;
        }
    }

}
