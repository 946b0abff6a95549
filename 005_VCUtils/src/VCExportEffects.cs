using System;

namespace VCUtils
{
    /// <summary>
    /// Holds the effects offered for export.
    /// </summary>
    [Serializable]
    public class VCExportEffects
    {
        public VCActualEffect[] actual_effects;
    }
}
