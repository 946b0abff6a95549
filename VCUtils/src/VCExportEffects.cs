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

    /// <summary>
    /// A predefined look from the actual_effects list of effects.json.
    /// </summary>
    [Serializable]
    public class VCActualEffect
    {
        public string caption;
        public string icon;

        /// <summary>
        /// Ignored by the JSON serializer because it is computed from icon; an empty or null icon
        /// gives "custom".
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string IconImage { get { if (!string.IsNullOrEmpty(icon)) return icon; else return "custom"; } }
    }
}
