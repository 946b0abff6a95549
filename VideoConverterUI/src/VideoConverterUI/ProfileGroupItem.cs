/*
 * Pairs a profile group with the task manager so that the group's profile names can be resolved to
 * export profiles, and gives the group's ToString text as its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VCUtils;
using VideoConverterUI.Data;

namespace VideoConverterUI
{
    public class ProfileGroupItem
    {
        /// <summary>
        /// Information about a profile group assigned to this item
        /// </summary>
        public VCProfileGroup profileGroup { get; private set; }

        TaskManager taskManager;
        IEnumerable<VCExportProfile> _Profiles = null;
        public IEnumerable<VCExportProfile> Profiles
        {
            get
            {
                // The cached value is the deferred Select query rather than its results, so each
                // enumeration repeats the name lookup, and a name with no matching profile yields
                // a null element.
                if (_Profiles == null)
                    _Profiles = profileGroup.profiles.Select(x => taskManager.ExportFormats.profiles.FirstOrDefault(y => y.name.Equals(x)));

                return _Profiles;
            }
        }

        public string Name
        {
            get
            {
                return profileGroup.ToString();
            }
        }

        public ProfileGroupItem(TaskManager taskManager, VCProfileGroup profileGroup)
        {
            this.taskManager = taskManager;
            this.profileGroup = profileGroup;
        }
    }
}
