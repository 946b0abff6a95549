/*
 * Keeps a conversion task's named effect lists in step with editing screens and mirrors them into
 * a preview player. A subclass registers effect names with DefineEffect, each tied to the
 * before-profile or after-profile list. GetEffectByName finds or creates the effect in that list
 * and caches it, and the property helpers edit its parameters and raise change notifications.
 * Backup, BackupEffectByName, Rollback and Commit frame an editing session around snapshots kept
 * in backupEffects. UpdateAVPlayer then copies the enabled effects into the player's lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Drawing;
using VideoLibrary;
using PrideVex;
using BBLogLibraryCore;
using VCUtils;

namespace VideoConverterUI.Data
{
    /// <summary>
    /// Pixel font size that converts to long implicitly and from long only by an explicit cast; a
    /// size of 12 prints as "12px".
    /// </summary>
    public struct FontSize
    {
        public long Size { get; set; }

        public FontSize(long size)
        {
            Size = size;
        }

        public override string ToString()
        {
            return $"{Size}px";
        }

        public static implicit operator long(FontSize fs)
        {
            return fs.Size;
        }

        public static explicit operator FontSize(long n)
        {
            return new FontSize(n);
        }
    }

    /// <summary>
    /// Registration record: an optional template effect, which may be null, and whether the effect
    /// lives in the before-profile list or the after-profile list.
    /// </summary>
    public struct DefinedEffectItem
    {
        public VCConversionEffect Effect { get; set; }
        public bool IsBeforeList { get; set; }

        public DefinedEffectItem(VCConversionEffect effect, bool isBeforeList)
        {
            Effect = effect;
            IsBeforeList = isBeforeList;
        }
    }

    public class BaseEffectUI : BBModelBase
    {
        /// <summary>
        /// Marker parameter keys. Only the presence of DisabledEffectName matters, not its value,
        /// and player effects that carry ActualEffectName are skipped when UpdateAVPlayer looks for
        /// the entry to update.
        /// </summary>
        public static readonly string DisabledEffectName = "_vc_disabled";
        public static readonly string ActualEffectName = "_vc_actual_effect";

        /// <summary>
        /// Read once, when the type is initialized, from the installed font families.
        /// </summary>
        public static string[] FontNameList = FontFamily.Families.Select(x => x.Name).ToArray(); 

        public ConversionTaskItem TaskItem { get; private set; }

        protected AVPlayer pAVPlayer;

        /// <summary>
        /// Maps a name to the very instance held in the task list. An entry must be dropped with
        /// ResetEffectByName whenever that list entry is removed or replaced, or later reads return
        /// a stale object.
        /// </summary>
        private Dictionary<string, VCConversionEffect> cachedEffects = new Dictionary<string, VCConversionEffect>();
        /// <summary>
        /// Its keys decide which names every loop below visits.
        /// </summary>
        private Dictionary<string, DefinedEffectItem> definedEffects = new Dictionary<string, DefinedEffectItem>();
        /// <summary>
        /// A null value records that the effect was absent when the snapshot was taken.
        /// </summary>
        private Dictionary<string, VCConversionEffect> backupEffects = new Dictionary<string, VCConversionEffect>();
        
        protected bool backupExists;

        public event RoutedEventHandler OnAVPlayerUpdated;

        public BaseEffectUI(ConversionTaskItem taskItem, AVPlayer pAVPlayer)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.TaskItem = taskItem;
            this.pAVPlayer = pAVPlayer;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Pushes the current effects into the new player without raising OnAVPlayerUpdated.
        /// </summary>
        public void SetAVPlayer(AVPlayer avPlayer)
        {
            pAVPlayer = avPlayer;
            if (pAVPlayer != null)
            {
                UpdateAVPlayer(false);
            }
        }

        /// <summary>
        /// Defining a name twice overwrites the earlier definition. Without a template,
        /// GetEffectByName creates a blank effect for that name.
        /// </summary>
        protected void DefineEffect(string name, bool isBeforeList = true)
        {
            definedEffects[name] = new DefinedEffectItem(null, isBeforeList);
        }
        protected void DefineEffect(VCConversionEffect effect, bool isBeforeList = true)
        {
            definedEffects[effect.Name] = new DefinedEffectItem(effect, isBeforeList);
        }

        /// <summary>
        /// Returns null both for undefined names and for name-only definitions. Commit compares the
        /// live effect against this value.
        /// </summary>
        protected VCConversionEffect GetDefaultEffectByName(string name)
        {
            if (!definedEffects.ContainsKey(name))
            {
                return null;
            }

            return definedEffects[name].Effect;
        }

        /// <summary>
        /// Uses the default equality comparer, so storing 12 over an existing 12 changes nothing
        /// and raises no notification. Through CallerMemberName, the notification names the calling
        /// UI property.
        /// </summary>
        protected bool SetEffectProperty<T>(VCConversionEffect effect, string name, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals((T) effect.Parameters[name], value))
            { // don't update property if value was changed to be same as previous
                return false;
            }
            
            effect.Parameters[name] = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// An effect counts as disabled when the marker key is present.
        /// </summary>
        protected bool GetEffectDisabledProperty(VCConversionEffect effect, [CallerMemberName] string propertyName = "")
        {
            return effect.Parameters.ContainsKey(DisabledEffectName);
        }

        /// <summary>
        /// Compares key presence with the requested state: true adds the marker and false removes
        /// it. A caller can pass an empty name to change the state without any notification.
        /// </summary>
        protected bool SetEffectDisabledProperty(VCConversionEffect effect, bool value, [CallerMemberName] string propertyName = "")
        {
            if (effect.Parameters.ContainsKey(DisabledEffectName) == value)
            { // don't update property if value was changed to be same as previous
                return false;
            }
            if (value)
            {
                effect.Parameters[DisabledEffectName] = true;
            }
            else
            {
                effect.Parameters.Remove(DisabledEffectName);
            }
            // [CallerMemberName] propertyName - isn't always needed
            if (!String.IsNullOrEmpty(propertyName))
            {
                OnPropertyChanged(propertyName);
            }
            return true;
        }

        /// <summary>
        /// Returns false and raises no notification when the parameter is absent.
        /// </summary>
        protected bool RemoveEffectProperty<T>(VCConversionEffect effect, string name, [CallerMemberName] string propertyName = "")
        {
            if (!effect.Parameters.ContainsKey(name))
            {
                return false;
            }
            effect.Parameters.Remove(name);
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Only looks in the list; unlike GetEffectByName, it never creates the effect.
        /// </summary>
        protected bool HasEffectOfName(string name)
        {
            if (!definedEffects.ContainsKey(name))
            {
                return false;
            }
            
            var profileList = definedEffects[name].IsBeforeList ? TaskItem.Task.EffectsBeforeProfile : TaskItem.Task.EffectsAfterProfile;
            return profileList.Any(x => x.Name == name);
        }

        /// <summary>
        /// Has a side effect: when the list lacks the effect, a clone of the template (so the
        /// template stays unchanged) or a blank effect is appended. After that call,
        /// HasEffectOfName is true. Null is returned only for undefined names.
        /// </summary>
        protected VCConversionEffect GetEffectByName(string name)
        {
            if (cachedEffects.ContainsKey(name))
            {
                return cachedEffects[name];
            }

            if (!definedEffects.ContainsKey(name))
            {
                return null;
            }

            var profileList = definedEffects[name].IsBeforeList
                ? TaskItem.Task.EffectsBeforeProfile
                : TaskItem.Task.EffectsAfterProfile;
            var effect = profileList.FirstOrDefault(x => x.Name == name);
            if (effect == null)
            {
                if (definedEffects[name].Effect != null)
                {
                    effect = definedEffects[name].Effect.Clone() as VCConversionEffect;    
                }
                else
                {
                    effect = new VCConversionEffect(name);
                }
                profileList.Add(effect);
            }

            cachedEffects[name] = effect;
            return effect;
        }

        /// <summary>
        /// Returns true only if a matching effect was found and removed; the cache entry is dropped
        /// either way.
        /// </summary>
        protected bool RemoveEffectByName(string name)
        {
            if (!definedEffects.ContainsKey(name))
            {
                return false;
            }

            var profileList = definedEffects[name].IsBeforeList
                ? TaskItem.Task.EffectsBeforeProfile
                : TaskItem.Task.EffectsAfterProfile;
            var effect = profileList.FirstOrDefault(x => x.Name == name);
            
            profileList.Remove(effect);
            ResetEffectByName(name);
            
            return effect != null;
        }

        protected void ResetEffectByName(string name)
        {
            cachedEffects.Remove(name);
        }

        /// <summary>
        /// Stores a clone so later edits do not alter the snapshot, or null when the effect is
        /// absent.
        /// </summary>
        protected void BackupEffectByName(string name)
        {
            if (!definedEffects.ContainsKey(name))
            {
                return;
            }

            var profileList = definedEffects[name].IsBeforeList
                ? TaskItem.Task.EffectsBeforeProfile
                : TaskItem.Task.EffectsAfterProfile;
                
            VCConversionEffect effect = profileList.FirstOrDefault(x => x.Name == name);
            if (effect != null)
            { // if True than just object may not exists 
                effect = effect.Clone() as VCConversionEffect;
            }
            backupEffects[name] = effect;
        }

        /// <summary>
        /// Only sets the flag. The snapshots themselves come from BackupEffectByName, and Rollback
        /// skips any name without one.
        /// </summary>
        public virtual void Backup()
        {
            backupExists = true;
        }

        /// <summary>
        /// For each name with a snapshot, a null snapshot removes the current effect, a present
        /// effect is replaced in place by index, and an absent one is appended. Each restore uses a
        /// fresh clone, and backupExists stays set, so the same snapshot can be rolled back again.
        /// </summary>
        public virtual void Rollback(bool updateAvPlayer = true)
        {
            if (!backupExists) { return; }

            foreach (var name in definedEffects.Keys)
            {
                if (!backupEffects.ContainsKey(name))
                {
                    continue;
                }

                var profileList = definedEffects[name].IsBeforeList
                    ? TaskItem.Task.EffectsBeforeProfile
                    : TaskItem.Task.EffectsAfterProfile;
                
                if (backupEffects[name] == null)
                { // remove effect from profile
                    if (HasEffectOfName(name))
                    {
                        profileList.Remove(GetEffectByName(name));
                    }
                }
                else if (HasEffectOfName(name))
                { // update effect profile
                    int index = profileList.FindIndex(x => x.Name == name);
                    profileList[index] = backupEffects[name].Clone() as VCConversionEffect;
                }
                else
                { // add effect to profile
                    profileList.Add(backupEffects[name].Clone() as VCConversionEffect);
                }
                // The list entry was removed or replaced, so the cached instance would be stale.
                ResetEffectByName(name);
            }

            if (updateAvPlayer)
            {
                UpdateAVPlayer();
            }
        }

        /// <summary>
        /// Reads backupEffects for every defined name, so each one needs a snapshot first, or the
        /// dictionary indexer throws. The XOR marks a change when presence differs: a null snapshot
        /// with the effect now present counts as changed. When the effect is present both times,
        /// the two are compared with Equals.
        /// </summary>
        public virtual bool Commit()
        {
            bool applyChanges = true;
            bool changed = false;
            backupExists = false;
            foreach (var name in definedEffects.Keys)
            {
                if ((backupEffects[name] != null) ^ (HasEffectOfName(name)))
                { // changes done
                    changed |= applyChanges;
                }
                else if (HasEffectOfName(name))
                {
                    changed |= !GetEffectByName(name).Equals(backupEffects[name]);
                }

                #region CLEAR_DEFAULT_EFFECTS
                // After the change check, an effect equal to its default template is removed, so
                // the task keeps only effects that differ from their defaults.
                var profileList = definedEffects[name].IsBeforeList
                    ? TaskItem.Task.EffectsBeforeProfile
                    : TaskItem.Task.EffectsAfterProfile;
            
                if (HasEffectOfName(name) && GetEffectByName(name).Equals(GetDefaultEffectByName(name)))
                {
                    profileList.Remove(GetEffectByName(name));
                    ResetEffectByName(name);
                }
                #endregion
            }
            return changed;
        }

        /// <summary>
        /// Removes every defined effect from the task, then refreshes the player and raises the
        /// event.
        /// </summary>
        public virtual void ResetToDefault()
        {
            foreach (var name in definedEffects.Keys)
            {
                var profileList = definedEffects[name].IsBeforeList
                    ? TaskItem.Task.EffectsBeforeProfile
                    : TaskItem.Task.EffectsAfterProfile;
            
                if (HasEffectOfName(name))
                {
                    profileList.Remove(GetEffectByName(name));
                    ResetEffectByName(name);
                }
            }
            UpdateAVPlayer();
        }

        /// <summary>
        /// Clears only the cache for the defined names; the task lists are left as they are.
        /// </summary>
        protected void ResetAllEffects()
        {
            foreach (var name in definedEffects.Keys)
            {
                ResetEffectByName(name);
            }
        }

        /// <summary>
        /// Copies this item's state for each defined name into another task. An existing effect
        /// there receives a new dictionary built from these parameters; the values themselves are
        /// shared. A missing effect is added as a clone. An effect absent here is removed there;
        /// when it is also absent there, the Remove call is given null.
        /// </summary>
        public virtual void ApplyToTask(ConversionTaskItem task)
        {
            foreach (var name in definedEffects.Keys)
            {
                var profileList = definedEffects[name].IsBeforeList
                    ? TaskItem.Task.EffectsBeforeProfile
                    : TaskItem.Task.EffectsAfterProfile;

                var profileItem = definedEffects[name].IsBeforeList
                    ? task.Task.EffectsBeforeProfile
                    : task.Task.EffectsAfterProfile;

                var curEffect = profileItem.FirstOrDefault(x => x.Name == name);

                if (HasEffectOfName(name))
                {
                    if (curEffect != null)
                    {
                        curEffect.Parameters = new Dictionary<string, object>(GetEffectByName(name).Parameters);
                    }
                    else
                    {
                        curEffect = GetEffectByName(name).Clone() as VCConversionEffect;
                        profileItem.Add(curEffect);
                    }
                }
                else
                {
                    profileItem.Remove(curEffect);
                }
            }
        }

        /// <summary>
        /// Looks up the player's effect by name while skipping entries marked with
        /// ActualEffectName. An effect counts as enabled when it is present in the task and lacks
        /// the disabled marker. Enabled effects are created or have their parameters updated, and
        /// all others are removed. The event is raised only when sendEvent is true.
        /// </summary>
        protected virtual void UpdateAVPlayer(bool sendEvent = true)
        {
            if (pAVPlayer == null) { return; }

            foreach (var name in definedEffects.Keys)
            {
                var profileList = definedEffects[name].IsBeforeList
                    ? pAVPlayer.EffectsBeforeProfile
                    : pAVPlayer.EffectsAfterProfile;
            
                var profileItem = profileList.FirstOrDefault(x => x.EffectName == name && !x.Parameters.ContainsKey(ActualEffectName));

                // enabled
                if (HasEffectOfName(name) && !GetEffectByName(name).Parameters.ContainsKey(DisabledEffectName))
                {
                    if (profileItem == null)
                    {
                        profileList.Add(pAVPlayer.AVEffects.CreateEffect(name,
                            GetEffectByName(name).Parameters));
                    }
                    else // just update
                    {
                        profileItem.UpdateParameters(profileItem.BaseEffect, GetEffectByName(name).Parameters);
                    }
                }
                else
                {
                    profileList.Remove(profileItem);
                }
            }
            if (sendEvent)
            {
                OnAVPlayerUpdated?.Invoke(this, new RoutedEventArgs());
            }
        }
    }
}
