/*
 * Binds a color-adjustment panel to a conversion task, offering either custom hue/saturation,
 * brightness/contrast, color temperature and a two-point tone curve, or a named predefined effect.
 * Each custom getter reads its effect's parameter when the task has that effect, and otherwise
 * reads the default registered in the constructor through DefineEffect. Setters write the
 * parameter and refresh the preview player. The tone curve lives in CurvesDict and is written to
 * the curves effect's "all" string, so ParseCurves must run after anything that replaces that
 * string. Backup, Rollback, Commit and ApplyToTask extend the base versions with the task's
 * predefined-effect flag and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VCUtils;
using System.Reflection;

using BBLogLibraryCore;
using VideoLibrary;
using System.Globalization;

namespace VideoConverterUI.Data
{
    public class AdjustEffectUI : BaseEffectUI
    {
        /// <summary>
        /// Effect names used to look up, define, back up and disable the four custom effects.
        /// </summary>
        private static readonly string HueSaturationName = "huesaturation";
        private static readonly string EqName = "eq";
        private static readonly string ColorTempName = "colortemperature";
        private static readonly string CurvesName = "curves";

        /// <summary>
        /// Only the shadows point at x=0.125 and the highlights point at x=0.875 are moved by the
        /// UI. Min is their output at slider 0, which is the identity, and Max is their output at
        /// slider 1. The highlights Max is below its Min, so raising Highlights pulls that point
        /// down.
        /// </summary>
        private static readonly double CurvesShadowsPoint = 0.125;
        private static readonly double CurvesShadowsPointMin = 0.125;
        private static readonly double CurvesShadowsPointMax = 0.3;
        private static readonly double CurvesHighlightsPoint = 0.875;
        private static readonly double CurvesHighlightsPointMin = 0.875;
        private static readonly double CurvesHighlightsPointMax = 0.7;

        private bool HasHueSaturationEffect { get { return HasEffectOfName(HueSaturationName); } }
        private VCConversionEffect HueSaturationEffect { get { return GetEffectByName(HueSaturationName); } }

        private bool HasEqEffect { get { return HasEffectOfName(EqName); } }
        private VCConversionEffect EqEffect { get { return GetEffectByName(EqName); } }

        private bool HasColorTempEffect { get { return HasEffectOfName(ColorTempName); } }
        private VCConversionEffect ColorTempEffect { get { return GetEffectByName(ColorTempName); } }

        private bool HasCurvesEffect { get { return HasEffectOfName(CurvesName); } }
        private VCConversionEffect CurvesEffect { get { return GetEffectByName(CurvesName); } }

        /// <summary>
        /// True means custom adjustments, and the value is stored inverted in UsePredefinedEffect.
        /// </summary>
        public bool IsAdjust
        {
            get { return !TaskItem.Task.UsePredefinedEffect; }
            set
            {
                // Runs only when the flag really changes. Each custom effect the task has is
                // disabled when switching to predefined mode and enabled again when switching
                // back.
                if (SetProperty(ref TaskItem.Task.UsePredefinedEffect, !value))
                {
                    if (HasHueSaturationEffect)
                        SetEffectDisabledProperty(HueSaturationEffect, !value);
                    if (HasEqEffect)
                        SetEffectDisabledProperty(EqEffect, !value);
                    if (HasColorTempEffect)
                        SetEffectDisabledProperty(ColorTempEffect, !value);
                    if (HasCurvesEffect)
                        SetEffectDisabledProperty(CurvesEffect, !value);
                    UpdateAVPlayer();
                }
            }
        }

        /// <summary>
        /// Built on first read, one item per entry of the task manager's export effects, then
        /// cached for later reads.
        /// </summary>
        public PredefinedEffectItem[] _PredefinedEffectsList;
        public PredefinedEffectItem[] PredefinedEffectsList
        {
            get
            {
                if (_PredefinedEffectsList == null)
                {
                    _PredefinedEffectsList = TaskItem.TaskManager.ExportEffects.actual_effects.
                            Select(x => new PredefinedEffectItem(x)).ToArray();
                }
                return _PredefinedEffectsList;
            }
        }

        public PredefinedEffectItem PredefinedEffect
        {
            // Matches the name stored on the task against each item's Caption, and yields null
            // when no item has that caption.
            get { return PredefinedEffectsList.FirstOrDefault(x => x.Caption == TaskItem.Task.PredefinedEffect); }
            set
            {
                // Only the caption is kept on the task, so value must be non-null.
                if (SetProperty(ref TaskItem.Task.PredefinedEffect, value.Caption))
                    UpdateAVPlayer();
            }
        }

#region Hue&Saturation

        /// <summary>
        /// Default values come from the effects registered in the constructor, not from the task.
        /// </summary>
        public double HueDef { get { return (double)GetDefaultEffectByName(HueSaturationName).Parameters["hue"]; } }
        public double Hue
        {
            get { return HasHueSaturationEffect ? (double)HueSaturationEffect.Parameters["hue"] : HueDef; }
            set
            {
                if (SetEffectProperty(HueSaturationEffect, "hue", value))
                    UpdateAVPlayer();
            }
        }

        public double SaturationDef { get { return (double)GetDefaultEffectByName(HueSaturationName).Parameters["saturation"]; } }
        public double Saturation
        {
            get { return HasHueSaturationEffect ? (double)HueSaturationEffect.Parameters["saturation"] : SaturationDef; }
            set
            {
                if (SetEffectProperty(HueSaturationEffect, "saturation", value))
                    UpdateAVPlayer();
            }
        }

#endregion

#region EQ

        public double BrightnessDef { get { return (double)GetDefaultEffectByName(EqName).Parameters["brightness"]; } }
        public double Brightness
        {
            get { return HasEqEffect ? (double)EqEffect.Parameters["brightness"] : BrightnessDef; }
            set
            {
                if (SetEffectProperty(EqEffect, "brightness", value))
                    UpdateAVPlayer();
            }
        }

        /// <summary>
        /// The UI sees contrast shifted down by one from the eq parameter, so the default eq
        /// contrast of 1 shows as 0. A UI value of 0.3 is stored as 1.3.
        /// </summary>
        public double ContrastDef { get { return (double)GetDefaultEffectByName(EqName).Parameters["contrast"] - 1; } }
        public double Contrast
        {
            get { return HasEqEffect ? (double)EqEffect.Parameters["contrast"] - 1 : ContrastDef; }
            set
            {
                if (SetEffectProperty(EqEffect, "contrast", value + 1))
                    UpdateAVPlayer();
            }
        }

#endregion

#region ColorTemp

        public double TemperatureDef { get { return (double)GetDefaultEffectByName(ColorTempName).Parameters["temperature"]; } }
        public double Temperature
        {
            get { return HasColorTempEffect ? (double)ColorTempEffect.Parameters["temperature"] : TemperatureDef; }
            set
            {
                if (SetEffectProperty(ColorTempEffect, "temperature", value))
                    UpdateAVPlayer();
            }
        }

#endregion

#region Curves

        /// <summary>
        /// Seven points on the identity line from (0,0) to (1,1). The points other than shadows and
        /// highlights are never changed, so they anchor the curve while those two bend it.
        /// </summary>
        private Dictionary<double, double> CurvesDict = new Dictionary<double, double>
                {
                    {0,0},
                    {CurvesShadowsPoint,CurvesShadowsPoint},
                    {0.25*1.5,0.25*1.5},
                    {0.25*2,0.25*2},
                    {0.25*2.5,0.25*2.5},
                    {CurvesHighlightsPoint,CurvesHighlightsPoint},
                    {1,1},
                };

        /// <summary>
        /// Loads the shadows and highlights output values from the "all" string. That string holds
        /// space-separated "x/y" pairs in invariant culture.
        /// </summary>
        private void ParseCurves()
        {
            // The two moved points start from identity, so a task without a curve, after a reset
            // or rollback, does not keep the points of an earlier one.
            CurvesDict[CurvesShadowsPoint] = CurvesShadowsPoint;
            CurvesDict[CurvesHighlightsPoint] = CurvesHighlightsPoint;
            // Without a curves effect both points stay at the identity reset above, so Shadows and
            // Highlights read 0.
            if (HasCurvesEffect)
            {
                try
                {
                    var points = ((string)CurvesEffect.Parameters["all"]).Split(' ');
                    foreach (var item in points)
                    {
                        var xy = item.Split('/');
                        var x = double.Parse(xy[0], CultureInfo.InvariantCulture);
                        var y = double.Parse(xy[1], CultureInfo.InvariantCulture);
                        // Exact comparison works because 0.125 and 0.875 are exact binary
                        // fractions and are written with three decimals. Points at any other x are
                        // skipped because they never move.
                        if ((x == CurvesShadowsPoint) || (x == CurvesHighlightsPoint))
                            CurvesDict[x] = y;
                    }
                }
                catch (Exception ex)
                {
                    // A malformed string is logged and not rethrown, and any point parsed before
                    // the error keeps its new value.
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exception on parsing curves");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }
        }

        /// <summary>
        /// Maps the stored output value back to a slider value, which is 0 to 1 when the point lies
        /// within its min and max. Shadows y 0.2 gives (0.2-0.125)/(0.3-0.125) ≈ 0.43. Highlights y
        /// 0.8 gives (0.8-0.875)/(0.7-0.875) ≈ 0.43.
        /// </summary>
        private double GetCurvesComponent(double p, double min, double max)
        {
            return (CurvesDict[p] - min) / (max - min);
        }

        /// <summary>
        /// This is the inverse mapping: slider 1 on Shadows gives y 0.3, and slider 0.5 on
        /// Highlights gives 0.875 + 0.5*(0.7-0.875) = 0.7875. It reports whether y changed, but
        /// rewrites the whole "all" string either way.
        /// </summary>
        private bool SetCurvesComponent(double p, double min, double max, double v)
        {
            v = v * (max - min) + min;
            var res = CurvesDict[p] != v;
            CurvesDict[p] = v;
            // Every point is written as "x/y" with three decimals and the points are joined by
            // spaces, for example "0.125/0.300", in the form ParseCurves reads back.
            CurvesEffect.Parameters["all"] = String.Join(" ", CurvesDict.Select(x => x.Key.ToString("N3", CultureInfo.InvariantCulture) + "/" + x.Value.ToString("N3", CultureInfo.InvariantCulture)));
            return res;
        }

        public double ShadowsDef { get { return 0; } }
        /// <summary>
        /// Without a curves effect this reads the identity value 0.
        /// </summary>
        public double Shadows
        {
            get { return HasCurvesEffect ? GetCurvesComponent(CurvesShadowsPoint, CurvesShadowsPointMin, CurvesShadowsPointMax) : ShadowsDef; }
            set
            {
                if (SetCurvesComponent(CurvesShadowsPoint, CurvesShadowsPointMin, CurvesShadowsPointMax, value))
                {
                    // The notification is raised here because the value is kept in CurvesDict and
                    // does not pass through SetEffectProperty.
                    OnPropertyChanged("Shadows");
                    UpdateAVPlayer();
                }
            }
        }

        public double HighlightsDef { get { return 0; } }
        public double Highlights
        {
            get { return HasCurvesEffect ? GetCurvesComponent(CurvesHighlightsPoint, CurvesHighlightsPointMin, CurvesHighlightsPointMax) : HighlightsDef; }
            set
            {
                if (SetCurvesComponent(CurvesHighlightsPoint, CurvesHighlightsPointMin, CurvesHighlightsPointMax, value))
                {
                    OnPropertyChanged("Highlights");
                    UpdateAVPlayer();
                }
            }
        }
#endregion

        /// <summary>
        /// Each effect's defaults are registered with DefineEffect before any value is read.
        /// ParseCurves then loads the task's existing curve, and the player is refreshed with
        /// sendEvent set to false.
        /// </summary>
        public AdjustEffectUI(ConversionTaskItem taskItem, AVPlayer pAVPlayer)
            : base(taskItem,pAVPlayer)
        {
            //Hue&Saturation
            var effect = new VCConversionEffect(HueSaturationName);
            effect.Parameters["hue"] = 0d;
            effect.Parameters["saturation"] = 0d;
            effect.Parameters["intensity"] = 0d;
            effect.Parameters["strength"] = 100d;
            effect.Parameters["lightness"] = 0;
            DefineEffect(effect, true);

            //EQ
            effect = new VCConversionEffect(EqName);
            effect.Parameters["contrast"] = 1d;
            effect.Parameters["brightness"] = 0d;
            effect.Parameters["saturation"] = 1d;
            effect.Parameters["gamma"] = 1d;
            DefineEffect(effect, true);

            //ColorTemp
            effect = new VCConversionEffect(ColorTempName);
            effect.Parameters["temperature"] = 6500d;
            effect.Parameters["mix"] = 1d;
            effect.Parameters["pl"] = 1d;
            DefineEffect(effect, true);

            //Curves
            effect = new VCConversionEffect(CurvesName);
            effect.Parameters["preset"] = "none";
            effect.Parameters["master"] = "";
            effect.Parameters["red"] = "";
            effect.Parameters["green"] = "";
            effect.Parameters["blue"] = "";
            effect.Parameters["all"] = "";
            effect.Parameters["psfile"] = "";
            effect.Parameters["interp"] = "natural";
            DefineEffect(effect, true);
            ParseCurves();

            UpdateAVPlayer(false);
        }

        /// <summary>
        /// Notifies every bound property at once after a rollback or reset has replaced the
        /// underlying values together.
        /// </summary>
        private void SignalProperties()
        {
            OnPropertyChanged("IsAdjust");
            OnPropertyChanged("PredefinedEffect");

            OnPropertyChanged("Hue");
            OnPropertyChanged("Saturation");

            OnPropertyChanged("Brightness");
            OnPropertyChanged("Contrast");

            OnPropertyChanged("Temperature");

            OnPropertyChanged("Shadows");
            OnPropertyChanged("Highlights");
        }

        public override void Backup()
        {
            // Besides the base backup, this records the predefined-effect mode and name, which
            // Rollback and Commit compare against later.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            base.Backup();
            backupUsePredefinedEffect = TaskItem.Task.UsePredefinedEffect;
            backupPredefinedEffect = TaskItem.Task.PredefinedEffect;
            BackupEffectByName(HueSaturationName);
            BackupEffectByName(EqName);
            BackupEffectByName(ColorTempName);
            BackupEffectByName(CurvesName);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        private bool backupUsePredefinedEffect;
        private string backupPredefinedEffect;

        public override void Rollback(bool updateAvPlayer = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // ParseCurves runs after base.Rollback so CurvesDict matches the restored curves
            // string before the properties are signalled.
            TaskItem.Task.UsePredefinedEffect = backupUsePredefinedEffect;
            TaskItem.Task.PredefinedEffect = backupPredefinedEffect;
            base.Rollback(updateAvPlayer);
            ParseCurves();
            SignalProperties();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override bool Commit()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var res = base.Commit();
            // Reports a change when the base found one or when either predefined-effect setting
            // differs from the values saved by Backup.
            res |= TaskItem.Task.UsePredefinedEffect != backupUsePredefinedEffect;
            res |= TaskItem.Task.PredefinedEffect != backupPredefinedEffect;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
            return res;
        }

        public override void ResetToDefault()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // A reset returns to custom adjustment mode and stores "Normal" as the chosen preset.
            TaskItem.Task.UsePredefinedEffect = false;
            TaskItem.Task.PredefinedEffect = "Normal";
            base.ResetToDefault();
            ParseCurves();
            SignalProperties();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public bool HasCustomEffect
        {
            get
            {
                return HasHueSaturationEffect || HasEqEffect || HasColorTempEffect || HasCurvesEffect;
            }
        }

        public bool HasPredefinedEffect
        {
            get
            {
                // "Normal" counts as no effect, so choosing it in predefined mode still gives
                // false.
                return TaskItem.Task.UsePredefinedEffect && (TaskItem.Task.PredefinedEffect != "Normal");
            }
        }

        public override void ApplyToTask(ConversionTaskItem task)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            base.ApplyToTask(task);
            // Copies this task's mode and preset name onto the target in addition to what the base
            // copies.
            task.Task.UsePredefinedEffect = TaskItem.Task.UsePredefinedEffect;
            task.Task.PredefinedEffect = TaskItem.Task.PredefinedEffect;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        protected override void UpdateAVPlayer(bool sendEvent = true)
        {
            // Every effect tagged with ActualEffectName is removed first, so switching presets or
            // returning to custom mode drops the previous preset's effects.
            pAVPlayer.EffectsBeforeProfile.RemoveAll(x => x.Parameters.ContainsKey(ActualEffectName));
            if (!IsAdjust && (PredefinedEffect != null))
            {
                var predefined = pAVPlayer.AVEffects.GetPredefinedEffect(PredefinedEffect.Caption);
                // Tagging each added effect is what lets the removal above find it on the next
                // refresh.
                foreach (var item in predefined)
                    item.Parameters[ActualEffectName] = true;
                pAVPlayer.EffectsBeforeProfile.AddRange(predefined);
            }
            base.UpdateAVPlayer(sendEvent);
        }
    }
}
