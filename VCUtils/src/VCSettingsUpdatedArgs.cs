using System;

namespace VCUtils
{
    /// <summary>
    /// Raised through VCSettings.Updated when the settings file changed on disk.
    /// </summary>
    public class VCSettingsUpdatedArgs : EventArgs
    {
        public VCSettingsUpdatedArgs(bool externChanged)
        {
            ExternChanged = externChanged;
        }

        /// <summary>
        /// True when the change did not come from a save of this instance.
        /// </summary>
        public bool ExternChanged { get; }
    }
}
