/*
 * Exposes crop, aspect ratio, rotation and flip settings for one conversion task as bindable
 * properties. Each property reads and writes parameters of named effects ("crop", "pad", "resize",
 * "transpose", "vflip", "hflip") through base-class helpers. Any change to crop or rotation reruns
 * UpdatePadding, which adds or removes pad and resize effects so that the cropped, possibly
 * rotated frame fits the profile's output size. GetCropRectWithAspectRatio is the geometry core:
 * every width, height and aspect change passes its rectangle through it before CropRect is
 * assigned. Backup, Rollback, ResetToDefault and ApplyToTask wrap the base lifecycle and then
 * re-derive padding and raise change notifications.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using VCUtils;
using BBLogLibraryCore;

namespace VideoConverterUI.Data
{
    /// <summary>
    /// Custom class for crop effect
    /// </summary>
    public class CropEffectUI : BaseEffectUI
    {
        /// <summary>
        /// Each of these properties looks the effect up by name on every access; nothing is cached,
        /// so results reflect the current effect list.
        /// </summary>
        private bool HasPadEffect => HasEffectOfName(PadName);
        private VCConversionEffect PadEffect => GetEffectByName(PadName);
        private bool HasResizeEffect => HasEffectOfName(ResizeName);
        private VCConversionEffect ResizeEffect => GetEffectByName(ResizeName);
        private bool HasCropEffect => HasEffectOfName(CropName);
        private VCConversionEffect CropEffect => GetEffectByName(CropName);
        private bool HasTransposeEffect => HasEffectOfName(TransposeName);
        private VCConversionEffect TransposeEffect => GetEffectByName(TransposeName);
        private bool HasHFlipEffect => HasEffectOfName(HFlipName);
        private bool HasVFlipEffect => HasEffectOfName(VFlipName);

        private static readonly string CropName = "crop";
        private static readonly string PadName = "pad";
        private static readonly string ResizeName = "resize";
        private static readonly string TransposeName = "transpose";
        private static readonly string VFlipName = "vflip";
        private static readonly string HFlipName = "hflip";

        /// <summary>
        /// Default crop rectangle for no cropping
        /// </summary>
        public System.Windows.Int32Rect CropRectDef { get; private set; }

        /// <summary>
        /// Current crop rectangle
        /// </summary>
        public System.Windows.Int32Rect CropRect
        {
            // The stored parameters are boxed longs, which Convert.ToInt32 narrows; without a crop
            // effect the full source frame is reported.
            get => HasCropEffect ? new System.Windows.Int32Rect(
                    Convert.ToInt32(CropEffect.Parameters["left"]),
                    Convert.ToInt32(CropEffect.Parameters["top"]),
                    Convert.ToInt32(CropEffect.Parameters["width"]),
                    Convert.ToInt32(CropEffect.Parameters["height"])) :
                    CropRectDef;

            set
            {
                // The non-short-circuit | makes all four SetEffectProperty calls run; with || a
                // change to "left" would skip writing the other three fields.
                if (SetEffectProperty<long>(CropEffect, "left", value.X, nameof(CropRect)) |
                    SetEffectProperty<long>(CropEffect, "top", value.Y, nameof(CropRect)) |
                    SetEffectProperty<long>(CropEffect, "width", value.Width, nameof(CropRect)) |
                    SetEffectProperty<long>(CropEffect, "height", value.Height, nameof(CropRect)))
                {
                    OnPropertyChanged(nameof(CropRectWidth));
                    OnPropertyChanged(nameof(CropRectHeight));

                    // Padding depends on the crop size, so it must be recomputed before the player
                    // is refreshed.
                    UpdatePadding();
                    UpdateAVPlayer(true);
                }
            }
        }

        /// <summary>
        /// Used as the lower bound for both width and height of the crop rectangle.
        /// </summary>
        public static readonly int MinWidth = 30;

        /// <summary>
        /// Current crop rectangle width property
        /// </summary>
        public int CropRectWidth
        {
            get => HasCropEffect ? CropRect.Width : CropRectDef.Width;
            set
            {
                if (CropRect.Width != value)
                {
                    // Clamps to [MinWidth, space right of X]; e.g. source 1920 wide, X = 100,
                    // value 2000 gives min(2000, 1820) = 1820. MinWidth wins if both bounds
                    // conflict.
                    var width = Math.Max(Math.Min(value, CropRectDef.Width - CropRect.X), MinWidth);
                    var rect = new Int32Rect(CropRect.X, CropRect.Y, width, CropRect.Height);
                    // The left edge stays fixed while the height is re-derived from the aspect
                    // ratio.
                    GetCropRectWithAspectRatio(UpdateAspectRatioMode.KeepLeft, ref rect);

                    CropRect = rect;
                }
            }
        }

        /// <summary>
        /// Current crop rectangle height property
        /// </summary>
        public int CropRectHeight
        {
            get => HasCropEffect ? CropRect.Height : CropRectDef.Height;
            set
            {
                if (CropRect.Height != value)
                {
                    // Same clamp as the width setter, bounded by the space below Y and by
                    // MinWidth.
                    var height = Math.Max(Math.Min(value, CropRectDef.Height - CropRect.Y), MinWidth);
                    var rect = new Int32Rect(CropRect.X, CropRect.Y, CropRect.Width, height);
                    GetCropRectWithAspectRatio(UpdateAspectRatioMode.KeepTop, ref rect);

                    CropRect = rect;
                }
            }
        }

        /// <summary>
        /// Aspect Ratio property
        /// </summary>
        public AspectRatioMode AspectRatio
        {
            // The parameter is stored as a boxed long, so it must be unboxed as long before
            // narrowing; a direct (int) cast on the object would throw.
            get => HasCropEffect ? (AspectRatioMode)(int)(long)CropEffect.Parameters["_vc_aspect_ratio"] : AspectRatioMode.None;
            set
            {
                // After the ratio changes, the existing rectangle is refitted with its top edge
                // kept, and CropRect is assigned only when the fit actually changed it.
                if (SetEffectProperty<long>(CropEffect, "_vc_aspect_ratio", (int)value, "AspectRatio"))
                {
                    var rect = CropRect;
                    if (GetCropRectWithAspectRatio(UpdateAspectRatioMode.KeepTop, ref rect))
                    {
                        CropRect = rect;
                    }
                }
            }
        }

        /// <summary>
        /// Returns width divided by height; None gives 1.0, and Original uses the source frame's
        /// proportions.
        /// </summary>
        private double GetAspectModeRatio(AspectRatioMode aspectMode)
        {
            if (aspectMode == AspectRatioMode.None)
                return 1.0;
            else
            {
                double ratioX, ratioY;
                if (aspectMode == AspectRatioMode.Original)
                {
                    ratioX = CropRectDef.Width;
                    ratioY = CropRectDef.Height;
                }
                else
                {
                    // Other modes are parsed from the enum name: one leading character is skipped,
                    // then the digits before 'x' and after it; a name shaped like _4x3 yields 4.0
                    // / 3.0.
                    string s = aspectMode.ToString();
                    int index = s.IndexOf('x');
                    ratioX = double.Parse(s.Substring(1, index - 1));
                    ratioY = double.Parse(s.Substring(index + 1));
                }

                return ratioX / ratioY;
            }
        }

        /// <summary>
        /// Names which edge or corner of the rectangle stays anchored while it is reshaped to the
        /// aspect ratio.
        /// </summary>
        public enum UpdateAspectRatioMode
        {
            None,
            KeepLeft,
            KeepRight,
            KeepTop,
            KeepBottom,
            KeepLeftTop,
            KeepRightTop,
            KeepLeftBottom,
            KeepRightBottom,
        }

        /// <summary>
        /// Reshapes origRect to the current AspectRatio, anchoring the side or corner named by
        /// ratioMode, then pushes it back inside the source frame and up to MinWidth. Writes the
        /// result into origRect and returns true only if it differs. With AspectRatio None the
        /// rectangle is left untouched and false is returned.
        /// </summary>
        public bool GetCropRectWithAspectRatio(UpdateAspectRatioMode ratioMode, ref Int32Rect origRect)
        {
            if (ratioMode == UpdateAspectRatioMode.None)
                return false;

            var rect = origRect;

            if (AspectRatio != AspectRatioMode.None)
            {
                var ratio = GetAspectModeRatio(AspectRatio);

                // Both candidates are computed up front: the height matching the current width,
                // and the width matching the current height.
                var destHeight = rect.Width / ratio;
                var destWidth = rect.Height * ratio;

                switch (ratioMode)
                {
                    case UpdateAspectRatioMode.KeepLeft:
                    case UpdateAspectRatioMode.KeepRight:
                        {
                            var centerY = rect.Y + rect.Height / 2.0;
                            // Width is kept and the new height is centred on the old vertical
                            // centre. E.g. (0,0,1600,900) at 4:3 gives height 1200 and Y =
                            // round(450 - 600) = -150, fixed by the bounds checks below.
                            rect = new Int32Rect(rect.X, (int)Math.Round(centerY - destHeight / 2.0), rect.Width, (int)Math.Round(destHeight));
                            break;
                        }
                    case UpdateAspectRatioMode.KeepTop:
                    case UpdateAspectRatioMode.KeepBottom:
                        {
                            var centerX = rect.X + rect.Width / 2.0;
                            // Height is kept and the new width is centred on the old horizontal
                            // centre.
                            rect = new Int32Rect((int)Math.Round(centerX - destWidth / 2.0), rect.Y, (int)Math.Round(destWidth), rect.Height);
                            break;
                        }
                }

                // Check it is out of bound and apply the aspect ratio toward the other direction
                if (ratioMode == UpdateAspectRatioMode.KeepLeftTop || ratioMode == UpdateAspectRatioMode.KeepLeftBottom ||
                    ratioMode == UpdateAspectRatioMode.KeepRightTop || ratioMode == UpdateAspectRatioMode.KeepRightBottom)
                {
                    // Corner modes shrink rather than grow: if matching the height would widen the
                    // rectangle, the width is kept and height derived from it; otherwise the
                    // height is kept, so the result fits inside the current rectangle.
                    if (destWidth > rect.Width)
                    {
                        destWidth = rect.Width;
                    }
                    else
                    {
                        destHeight = rect.Height;
                    }

                    // Verify that we are not out of bounds
                    if (rect.X + (int)destWidth > CropRectDef.Width)
                    {
                        destWidth = CropRectDef.Width - rect.X;
                        destHeight = (int)destWidth / ratio;
                    }

                    if (rect.Y + (int)destHeight > CropRectDef.Height)
                    {
                        destHeight = CropRectDef.Height - rect.Y;
                        destWidth = (int)destHeight * ratio;
                    }

                    var orgX = rect.X;
                    var orgY = rect.Y;

                    // If we want to set to bottom but the rectangle is out of bounds
                    if (ratioMode == UpdateAspectRatioMode.KeepLeftBottom || ratioMode == UpdateAspectRatioMode.KeepRightBottom)
                    {
                        // Bottom anchors keep the bottom edge in place; if that pushes the top
                        // above 0, the height is cut by the overshoot and width re-derived.
                        orgY = rect.Y + rect.Height - (int)destHeight;
                        if (orgY < 0)
                        {
                            destHeight += orgY;
                            orgY = 0;
                            destWidth = (int)destHeight * ratio;
                        }
                    }

                    // If we want to set to right but the rectangle is out of bounds
                    if (ratioMode == UpdateAspectRatioMode.KeepRightTop || ratioMode == UpdateAspectRatioMode.KeepRightBottom)
                    {
                        // Right anchors keep the right edge in place, with the same overshoot
                        // handling at the left edge.
                        orgX = rect.X + rect.Width - (int)destWidth;
                        if (orgX < 0)
                        {
                            destWidth += orgX;
                            orgX = 0;
                            destHeight = (int)destWidth / ratio;
                        }
                    }

                    rect = new Int32Rect(orgX, orgY, (int)destWidth, (int)destHeight);
                }

                // General out-of-bound handling
                if (rect.X < 0 || rect.X + rect.Width > CropRectDef.Width)
                {
                    rect.X = Math.Max(Math.Min(rect.X, CropRectDef.Width - rect.Width), 0);
                }

                if (rect.Y < 0 || rect.Y + rect.Height > CropRectDef.Height)
                {
                    rect.Y = Math.Max(Math.Min(rect.Y, CropRectDef.Height - rect.Height), 0);
                }

                // Continuing the KeepLeft example with a 1920x1080 source: Y was clamped to 0,
                // height 1200 exceeds 1080, so height becomes 1080, width round(1080 * 4/3) =
                // 1440, giving (0,0,1440,1080).
                if (rect.Width > CropRectDef.Width || rect.Width < MinWidth)
                {
                    rect.Width = Math.Min(Math.Max(rect.Width, MinWidth), CropRectDef.Width);

                    destHeight = Math.Round(rect.Width / ratio);

                    // Update the height and Y
                    if (ratioMode == UpdateAspectRatioMode.KeepBottom || ratioMode == UpdateAspectRatioMode.KeepLeftBottom || ratioMode == UpdateAspectRatioMode.KeepRightBottom)
                    {
                        // Bottom-anchored modes move Y so the bottom edge stays where it was.
                        rect.Y += rect.Height - (int)destHeight;
                    }
                    rect.Height = (int)destHeight;
                }

                if (rect.Height > CropRectDef.Height || rect.Height < MinWidth)
                {
                    rect.Height = Math.Min(Math.Max(rect.Height, MinWidth), CropRectDef.Height);

                    destWidth = Math.Round(rect.Height * ratio);

                    // Update the width and X
                    if (ratioMode == UpdateAspectRatioMode.KeepRight || ratioMode == UpdateAspectRatioMode.KeepRightTop || ratioMode == UpdateAspectRatioMode.KeepRightBottom)
                    {
                        // Right-anchored modes move X so the right edge stays where it was.
                        rect.X += rect.Width - (int)destWidth;
                    }

                    rect.Width = (int)destWidth;
                }
            }
            var res = rect != origRect;
            origRect = rect;
            return res;
        }

        private RotateMode RotateModeFromParam(object param)
        {
            // Maps the stored "dir" value: 1 is Right, 2 is Left, and any other value is None.
            switch (Convert.ToInt32(param))
            {
                case 1:
                    return RotateMode.Right;
                case 2:
                    return RotateMode.Left;
                default:
                    return RotateMode.None;
            }
        }
        /// <summary>
        /// Inverse of RotateModeFromParam; modes other than Right and Left are stored as 0.
        /// </summary>
        private long RotateModeToParam(RotateMode mode)
        {
            switch (mode)
            {
                case RotateMode.Right:
                    return 1;
                case RotateMode.Left:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Current rotation mode
        /// </summary>
        public RotateMode Rotate
        {
            get => HasTransposeEffect ? RotateModeFromParam(TransposeEffect.Parameters["dir"]) : RotateMode.None;
            set
            {
                // Rotation swaps the output dimensions, so padding and resize must be recomputed.
                if (SetEffectProperty<long>(TransposeEffect, "dir", RotateModeToParam(value), "Rotate"))
                {
                    UpdatePadding();
                    UpdateAVPlayer(true);
                }
            }
        }

        /// <summary>
        /// Property for horizontal flip
        /// </summary>
        public bool FlipHorizontal
        {
            get => HasHFlipEffect;
            set
            {
                if (HasHFlipEffect != value)
                {
                    if (value)
                    {
                        // As in the vertical flip setter, this call is relied on to make the hflip
                        // effect present; its return value is unused.
                        GetEffectByName(HFlipName);
                    }
                    else
                    {
                        RemoveEffectByName(HFlipName);
                    }
                    UpdateAVPlayer(true);
                    OnPropertyChanged(nameof(FlipHorizontal));
                }
            }
        }

        /// <summary>
        /// Property for vertical flip
        /// </summary>
        public bool FlipVertical
        {
            get => HasVFlipEffect;
            set
            {
                if (HasVFlipEffect != value)
                {
                    if (value)
                    {
                        // Calling this adds the vflip effect.
                        GetEffectByName(VFlipName);
                    }
                    else
                    {
                        RemoveEffectByName(VFlipName);
                    }
                    UpdateAVPlayer(true);
                    OnPropertyChanged(nameof(FlipVertical));
                }
            }
        }

        /// <summary>
        /// Rounds to the nearest even number, halves away from zero: 1081 becomes 1082, 1439.4
        /// becomes 1440.
        /// </summary>
        private double RoundToEven(double val)
        {
            return Math.Round(val / 2.0, MidpointRounding.AwayFromZero) * 2;
        }

        /// <summary>
        /// Fits the crop to the profile size: pads to the profile's aspect ratio when the ratios
        /// differ, and resizes to the profile's exact size when the dimensions differ. Each
        /// unneeded effect is removed.
        /// </summary>
        public void UpdatePadding()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter, Crop: {0}x{1}", CropRectWidth, CropRectHeight);

            var cropWidth = CropRectWidth;
            var cropHeight = CropRectHeight;
            if (Rotate != RotateMode.None)
            {
                // Any rotation other than None swaps the frame's width and height, so the output
                // is compared in rotated orientation.
                cropWidth = CropRectHeight;
                cropHeight = CropRectWidth;
            }

            // See if we need to pad ...
            var cropRatio = (double)cropWidth / cropHeight;
            var profileRatio = (double)TaskItem.Profile.DimensionsWidth / TaskItem.Profile.DimensionsHeight;
            // An exact floating-point comparison; any difference in ratio, however small, leads to
            // padding.
            if (cropRatio != profileRatio)
            {
                PadEffect.Parameters["dst_left"] = 0L;
                PadEffect.Parameters["dst_top"] = 0L;

                // Only need to compare one since we use Width and Height to compare
                if (profileRatio > cropRatio)
                {
                    // We need to pad on the sides since we want our ratio to be smaller
                    var width = (long)RoundToEven(cropHeight * profileRatio);
                    // E.g. crop 1440x1080 into a 1920x1080 profile: width = RoundToEven(1080 *
                    // 1.7778) = 1920, so dst_left = (1920 - 1440) / 2 = 240 and the output is
                    // 1920x1080.
                    PadEffect.Parameters["dst_left"] = (width - cropWidth) / 2;

                    PadEffect.Parameters["output_width"] = width;
                    PadEffect.Parameters["output_height"] = (long)RoundToEven(cropHeight);
                }
                else
                {
                    // The crop is relatively wider than the profile, so bars go above and below
                    // and the content is centred vertically.
                    var height = (long)RoundToEven(cropWidth / profileRatio);
                    PadEffect.Parameters["dst_top"] = (height - cropHeight) / 2;

                    PadEffect.Parameters["output_width"] = (long)RoundToEven(cropWidth);
                    PadEffect.Parameters["output_height"] = height;
                }

                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Pad needed: {0},{1} {2},{3}",
                    (long)PadEffect.Parameters["dst_left"],
                    (long)PadEffect.Parameters["dst_top"],
                    (long)PadEffect.Parameters["output_width"],
                    (long)PadEffect.Parameters["output_height"]);
            }
            else
            {
                if (HasPadEffect)
                {
                    RemoveEffectByName(PadName);
                }
            }

            // Resize if needed
            if (cropWidth != TaskItem.Profile.DimensionsWidth || cropHeight != TaskItem.Profile.DimensionsHeight)
            {
                ResizeEffect.Parameters["output_width"] = (long)TaskItem.Profile.DimensionsWidth;
                ResizeEffect.Parameters["output_height"] = (long)TaskItem.Profile.DimensionsHeight;

                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Resize needed: {0},{1}",
                    (long)ResizeEffect.Parameters["output_width"],
                    (long)ResizeEffect.Parameters["output_height"]);
            }
            else
            {
                if (HasResizeEffect)
                {
                    RemoveEffectByName(ResizeName);
                }
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Defines every effect this class manipulates, with defaults that leave the frame
        /// unchanged: crop equals the source frame with aspect mode 0, and pad and resize have zero
        /// output sizes.
        /// </summary>
        public CropEffectUI(ConversionTaskItem taskItem, VideoLibrary.AVPlayer pAVPlayer) : base(taskItem, pAVPlayer)
        {
            // The source frame size is the reference for every bounds check in this class.
            CropRectDef = new Int32Rect(0, 0, taskItem.Task.SourceData.Dimensions.width, taskItem.Task.SourceData.Dimensions.height);

            // Crop effect
            VCConversionEffect cropParams = new VCConversionEffect(CropName);
            cropParams.Parameters["left"] = (long)CropRectDef.X;
            cropParams.Parameters["top"] = (long)CropRectDef.Y;
            cropParams.Parameters["width"] = (long)CropRectDef.Width;
            cropParams.Parameters["height"] = (long)CropRectDef.Height;
            cropParams.Parameters["_vc_aspect_ratio"] = 0L; // Default
            DefineEffect(cropParams, true);

            // Padding effect
            cropParams = new VCConversionEffect(PadName);
            cropParams.Parameters["padding_color"] = "000000FF";
            cropParams.Parameters["dst_left"] = 0L;
            cropParams.Parameters["dst_top"] = 0L;
            cropParams.Parameters["output_width"] = 0L;
            cropParams.Parameters["output_height"] = 0L;
            DefineEffect(cropParams, true);

            // Resize effect
            cropParams = new VCConversionEffect(ResizeName);
            cropParams.Parameters["output_width"] = 0L;
            cropParams.Parameters["output_height"] = 0L;
            DefineEffect(cropParams, true);

            // Rotation effect
            cropParams = new VCConversionEffect(TransposeName);
            cropParams.Parameters["dir"] = (long)RotateMode.None;
            DefineEffect(cropParams, true);

            DefineEffect(VFlipName, true);
            DefineEffect(HFlipName, true);

            // Refreshes the player once all effects are defined.
            UpdateAVPlayer(false);
        }

        /// <summary>
        /// Padding is recomputed first so the pad and resize effects match the restored crop and
        /// rotation before bindings re-read the properties.
        /// </summary>
        private void SignalProperties()
        {
            UpdatePadding();

            OnPropertyChanged(nameof(CropRect));
            OnPropertyChanged(nameof(CropRectWidth));
            OnPropertyChanged(nameof(CropRectHeight));
            OnPropertyChanged(nameof(Rotate));
            OnPropertyChanged(nameof(FlipHorizontal));
            OnPropertyChanged(nameof(FlipVertical));
            OnPropertyChanged(nameof(AspectRatio));
        }

        /// <summary>
        /// Backs up each of the six named effects after the base state.
        /// </summary>
        public override void Backup()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            base.Backup();
            BackupEffectByName(CropName);
            BackupEffectByName(PadName);
            BackupEffectByName(ResizeName);
            BackupEffectByName(TransposeName);
            BackupEffectByName(VFlipName);
            BackupEffectByName(HFlipName);

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void Rollback(bool updateAvPlayer = true)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // Restoring effects bypasses the property setters, so change notifications and padding
            // are raised afterwards.
            base.Rollback(updateAvPlayer);
            SignalProperties();

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Return true if the crop has an effect
        /// </summary>
        public bool HasEffect => HasCropEffect || HasTransposeEffect || HasVFlipEffect || HasHFlipEffect;

        /// <summary>
        /// Reset crop to default values
        /// </summary>
        public override void ResetToDefault()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            base.ResetToDefault();
            SignalProperties();

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Apply crop to a task
        /// </summary>
        /// <param name="task"></param>
        public override void ApplyToTask(ConversionTaskItem task)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // The target task's own crop state is backed up before it is overwritten.
            task.CropEffectUI.Backup();

            base.ApplyToTask(task);

            // The target's crop rectangle is then fitted to its own source frame, which may be
            // smaller than this one: with a 1280x720 target, (200,0,1280,720) gets X = max(0,
            // min(200, 0)) = 0.
            task.CropEffectUI.ResetAllEffects();
            var rect = task.CropEffectUI.CropRect;
            rect.X = Math.Max(0, Math.Min(rect.X, task.CropEffectUI.CropRectDef.Width - rect.Width));
            rect.Y = Math.Max(0, Math.Min(rect.Y, task.CropEffectUI.CropRectDef.Height - rect.Height));
            rect.Width = Math.Min(rect.Width, task.CropEffectUI.CropRectDef.Width);
            rect.Height = Math.Min(rect.Height, task.CropEffectUI.CropRectDef.Height);
            // Aspect ratio is re-applied keeping the top edge, then padding is recomputed for the
            // target's profile before its changes are committed.
            task.CropEffectUI.GetCropRectWithAspectRatio(UpdateAspectRatioMode.KeepTop, ref rect);

            task.CropEffectUI.CropRect = rect;
            task.CropEffectUI.UpdatePadding();

            task.CropEffectUI.Commit();

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
