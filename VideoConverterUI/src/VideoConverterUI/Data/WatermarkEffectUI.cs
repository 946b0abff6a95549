/*
 * Exposes one overlay effect, named by OverlayName, as bindable watermark settings for either text
 * or an image. The settings are stored as "_vc_"-prefixed entries in the effect's Parameters
 * dictionary and are read and written through BaseEffectUI helpers. Setters refresh the player
 * only when the helper returns true. Text edits also re-measure the text and fit it back inside
 * the task profile. Commit turns these settings into the unprefixed "image", "x", "y", "w", "h"
 * and "opacity" entries, rendering text to a PNG in the overlays folder and tracking that file so
 * earlier renders are deleted. Backup, Rollback, ResetToDefault and ApplyToTask wrap the base
 * versions and re-raise notifications or re-fit the overlay.
 */
using PrideVex;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VCUtils;

namespace VideoConverterUI.Data
{
    public class WatermarkEffectUI : BaseEffectUI
    {
        // SE: Section Helpers
        #region Section Helpers

        // Const
        private static readonly string OverlayName = "overlay";
        public static readonly double MinWidth = 50;

        // Var
        private BBColor _Foreground = null;

        #endregion // Section Helpers

        // SE: Watermark

        // SE: IsEnabled
        #region IsEnabled

        // Data Helpers
        private bool HasOverlayEffect { get { return HasEffectOfName(OverlayName); } }
        /// <summary>
        /// Each getter below checks HasOverlayEffect first and returns a fallback, so bindings can
        /// read values before the overlay effect exists.
        /// </summary>
        private VCConversionEffect OverlayEffect { get { return GetEffectByName(OverlayName); } }

        // Data Properties
        public bool IsEnabled
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return false;
                }

                // The stored flag means disabled, so it is inverted here.
                return !GetEffectDisabledProperty(OverlayEffect, "IsEnabled");
            }
            set
            {
                // changed starts true when no overlay effect exists yet, so the first assignment
                // refreshes the player even if the helper returns false. In that case the
                // IsEnabled notification is raised directly.
                bool changed = !HasOverlayEffect;
                if (SetEffectDisabledProperty(OverlayEffect, !value, "IsEnabled"))
                {
                    changed = true;
                }
                else if (changed)
                {
                    OnPropertyChanged("IsEnabled");
                }

                if (changed)
                {
                    UpdateAVPlayer();
                }
            }
        }

        #endregion // IsEnabled

        // SE: Text
        #region Text
        public bool IsText
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    // With no overlay effect, text mode is the default.
                    return true;
                }

                return (bool)OverlayEffect.Parameters["_vc_is_text"];
            }
            set
            {
                if (SetEffectProperty(OverlayEffect, "_vc_is_text", value, "IsText"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        public string Text
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return "";
                }

                return (string)OverlayEffect.Parameters["_vc_text"];
            }
            set
            {
                if (SetEffectProperty(OverlayEffect, "_vc_text", value, "Text"))
                {
                    // New text changes the rendered size, so the box is re-measured first and then
                    // fitted to the profile before the player refresh.
                    UpdateTextBoundingBox();
                    UpdatePositionAndScale();
                    UpdateAVPlayer();
                }
            }
        }

        public string FontDef
        {
            get
            {
                VCConversionEffect overlayDef = GetDefaultEffectByName(OverlayName);
                // Always reads the default overlay definition, whatever the current font is.
                return (string)overlayDef.Parameters["_vc_font"];
            }
        }

        public string Font
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return FontDef;
                }

                return (string)OverlayEffect.Parameters["_vc_font"];
            }
            set
            {
                if (SetEffectProperty(OverlayEffect, "_vc_font", value, "Font"))
                {
                    // Unlike Text, a font change re-measures the box but does not call
                    // UpdatePositionAndScale.
                    UpdateTextBoundingBox();
                    UpdateAVPlayer();
                }
            }
        }

        public double FontSize
        {
            // The rendered font size is fixed, so TextScale is the only control over text size.
            get { return 52; }
        }

        private BBColor ColorFromString(string value)
        {
            return new BBColor((Color)ColorConverter.ConvertFromString(value));
        }

        private string ColorToString(BBColor value)
        {
            return value.ToString();
        }

        public BBColor Foreground
        {
            get
            {
                // Built lazily from the stored "#AARRGGBB" string, or from the default definition
                // when no overlay exists. The object is kept until SignalProperties discards it.
                if (_Foreground == null)
                {
                    // fore color

                    _Foreground = ColorFromString((string)(HasOverlayEffect ? OverlayEffect.Parameters["_vc_foreground"] : GetDefaultEffectByName(OverlayName).Parameters["_vc_foreground"]));
                    // Any later change to this colour object, such as an alpha change from
                    // TextOpacity, is written back to "_vc_foreground" through
                    // Color_PropertyChanged.
                    _Foreground.PropertyChanged += Color_PropertyChanged;
                }
                return _Foreground;
            }
        }

        public double TextOpacity
        {
            get { return Foreground.Alpha / 255.0; }
            // The value is truncated to a byte. For example, 0.5 × 255 = 127.5 becomes alpha 127.
            set { Foreground.Alpha = (byte)(value * 255.0); }
        }

        public double TextScale
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return 1;
                }

                // Multiplies the unscaled TextBoundingBox size. Commit uses the product for "w"
                // and "h" and for the render scale.
                return (double)OverlayEffect.Parameters["_vc_text_scale"];
            }
            set
            {
                if (SetEffectProperty(OverlayEffect, "_vc_text_scale", value, "TextScale"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        public Int32Rect TextBoundingBox
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return new Int32Rect();
                }

                return new Int32Rect(Convert.ToInt32(OverlayEffect.Parameters["_vc_text_left"]),
                                        Convert.ToInt32(OverlayEffect.Parameters["_vc_text_top"]),
                                        Convert.ToInt32(OverlayEffect.Parameters["_vc_text_width"]),
                                        Convert.ToInt32(OverlayEffect.Parameters["_vc_text_height"]));
            }
            set
            {
                // The non-short-circuit | makes all four setters run even after one returns true,
                // so every coordinate is stored.
                if (SetEffectProperty<long>(OverlayEffect, "_vc_text_left", value.X, "TextBoundingBox") |
                    SetEffectProperty<long>(OverlayEffect, "_vc_text_top", value.Y, "TextBoundingBox") |
                    SetEffectProperty<long>(OverlayEffect, "_vc_text_width", value.Width, "TextBoundingBox") |
                    SetEffectProperty<long>(OverlayEffect, "_vc_text_height", value.Height, "TextBoundingBox"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        private FrameworkElement CreateWatermarkTextBlock(double scale = 1)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            Grid grid = new Grid();

            TextBlock textBlock = new TextBlock();
            // The shared style is applied first, and the explicit padding, font, size and brush
            // set after it take precedence.
            textBlock.Style = Application.Current.Resources["VCTextBlockSize14Normal"] as Style;
            textBlock.Padding = new Thickness(0);
            textBlock.FontFamily = new FontFamily(this.Font);
            textBlock.FontSize = this.FontSize;
            textBlock.Foreground = this.Foreground.AlphaColorBrush;
            textBlock.Text = this.Text;

            if (scale != 1)
            {
                // LayoutTransform, unlike RenderTransform, changes the measured size, so the grid
                // and the PNG rendered from it take the scaled dimensions.
                textBlock.LayoutTransform = new ScaleTransform(scale, scale);
            }

            grid.Children.Add(textBlock);
            // UpdateTextBoundingBox reads the grid's ActualWidth and ActualHeight after this call.
            grid.UpdateWPFContolActualSize();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

            return grid;
        }

        /// <summary>
        /// Must be called whenever a property that influences the size of the text block is changed
        /// ie. Text, Font, FontSize, etc
        /// </summary>
        private void UpdateTextBoundingBox()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            // Measured at scale 1, so the box stores the unscaled size and TextScale is applied
            // separately.
            FrameworkElement grid = CreateWatermarkTextBlock();

            // X and Y are kept, and only the size is replaced with the measured one.
            Int32Rect bb = this.TextBoundingBox;
            bb.Width = (int)grid.ActualWidth;
            bb.Height = (int)grid.ActualHeight;
            this.TextBoundingBox = bb;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }


        #endregion // Text

        // SE: Image
        #region Image
        public string Image
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return "";
                }

                return (string)OverlayEffect.Parameters["_vc_image"];
            }
            set
            {
                if (SetEffectProperty(OverlayEffect, "_vc_image", value, "Image"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        public bool LoadImage(string path)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            bool result = false;

            try
            {
                // The file is opened only to read its pixel size and resolution, and it is
                // disposed before the re-fit below.
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(path))
                {
                    // Set the image the parameters and overlay

                    Int32Rect bb = ImageBoundingBox;
                    bb.Width = image.Width;
                    bb.Height = image.Height;
                    Image = path;
                    ImageBoundingBox = bb;
                    ImageScale = 1;
                    // For example, a 144 dpi image gives 144 / 96 = 1.5.
                    ImageDPIScale = image.HorizontalResolution / 96.0; // DPI of this image
                }

                UpdatePositionAndScale();

                // Any exception, such as a missing or non-image file, is swallowed and leaves
                // result false. Properties assigned before the failure keep their new values.
                result = true;
            }
            catch
            {

            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);

            return result;
        }

        public double ImageOpacity
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return 1;
                }

                return (double)OverlayEffect.Parameters["_vc_image_opacity"];
            }
            set
            {
                if (SetEffectProperty(OverlayEffect, "_vc_image_opacity", value, "ImageOpacity"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        public double ImageScale
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return 1;
                }

                return (double)OverlayEffect.Parameters["_vc_image_scale"];
            }
            set
            {
                if (SetEffectProperty(OverlayEffect, "_vc_image_scale", value, "ImageScale"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        public double ImageDPIScale
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return 1;
                }

                return (double)OverlayEffect.Parameters["_vc_image_dpi_scale"];
            }
            set
            {
                if (SetEffectProperty(OverlayEffect, "_vc_image_dpi_scale", value, "ImageDPIScale"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        public Int32Rect ImageBoundingBox
        {
            get
            {
                if (!HasOverlayEffect)
                {
                    return new Int32Rect();
                }

                return new Int32Rect(Convert.ToInt32(OverlayEffect.Parameters["_vc_image_left"]),
                                 Convert.ToInt32(OverlayEffect.Parameters["_vc_image_top"]),
                                 Convert.ToInt32(OverlayEffect.Parameters["_vc_image_width"]),
                                 Convert.ToInt32(OverlayEffect.Parameters["_vc_image_height"]));
            }
            set
            {
                if (SetEffectProperty<long>(OverlayEffect, "_vc_image_left", value.X, "ImageBoundingBox") |
                    SetEffectProperty<long>(OverlayEffect, "_vc_image_top", value.Y, "ImageBoundingBox") |
                    SetEffectProperty<long>(OverlayEffect, "_vc_image_width", value.Width, "ImageBoundingBox") |
                    SetEffectProperty<long>(OverlayEffect, "_vc_image_height", value.Height, "ImageBoundingBox"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        #endregion // Image

        /// <summary>
        /// Only the cached foreground colour is mirrored into the effect parameters. Other senders
        /// are ignored.
        /// </summary>
        private void Color_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            BBColor color = sender as BBColor;

            if (color == _Foreground)
            {
                if (SetEffectProperty(OverlayEffect, "_vc_foreground", ColorToString(color), "Color_PropertyChanged"))
                {
                    UpdateAVPlayer();
                }
            }
        }

        public WatermarkEffectUI(ConversionTaskItem taskItem) : base(taskItem, null)
        {
            // Initialize

            VCConversionEffect overlayEffect = new VCConversionEffect(WatermarkEffectUI.OverlayName);

            // const: _vc_
            overlayEffect.Parameters["_vc_is_text"] = true;
            overlayEffect.Parameters["_vc_text"] = "";
            overlayEffect.Parameters["_vc_text_scale"] = 1.0;
            // Box coordinates are stored as long, which matches the SetEffectProperty<long> calls
            // in the bounding-box setters. The getters convert them back with Convert.ToInt32.
            overlayEffect.Parameters["_vc_text_left"] = 0L;
            overlayEffect.Parameters["_vc_text_top"] = 0L;
            overlayEffect.Parameters["_vc_text_width"] = 0L;
            overlayEffect.Parameters["_vc_text_height"] = 0L;
            overlayEffect.Parameters["_vc_font"] = "Calibri";
            overlayEffect.Parameters["_vc_foreground"] = "#FFFFFFFF";
            overlayEffect.Parameters["_vc_image"] = "";
            overlayEffect.Parameters["_vc_image_scale"] = 1.0; // After pre scaling the image by _vc_image_dpi_scale, scale it again by this scale
            overlayEffect.Parameters["_vc_image_dpi_scale"] = 1.0; // Scale the image by the DPI of the image DPI / 96
            overlayEffect.Parameters["_vc_image_left"] = 0L;
            overlayEffect.Parameters["_vc_image_top"] = 0L;
            overlayEffect.Parameters["_vc_image_width"] = 0L;
            overlayEffect.Parameters["_vc_image_height"] = 0L;
            overlayEffect.Parameters["_vc_image_opacity"] = 1.0;

            // const:
            overlayEffect.Parameters["image"] = "";

            DefineEffect(overlayEffect, false);

            UpdateAVPlayer(false); // Update it so that the disabled value is set
        }

        public void UpdateFromProfile(ProfileItem prevProfile, ProfileItem newProfile)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            // Rescaling applies only to an enabled watermark whose profile dimensions actually
            // changed.
            if (!IsEnabled)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, watermark is disabled");
                return;
            }

            if (prevProfile.DimensionsWidth == newProfile.DimensionsWidth &&
                prevProfile.DimensionsHeight == newProfile.DimensionsHeight)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, prev profile and new profile width/height are the same");
                return;
            }

            // The rescale is bracketed by Backup and Commit so the new values are committed
            // together.
            Backup();

            int newWidth = newProfile.DimensionsWidth;
            int newHeight = newProfile.DimensionsHeight;
            // For example, going from 1920×1080 to 1280×720 gives 0.667 for both ratios, so a box
            // at (960, 540) moves to (640, 360).
            double scaleWidth = (double)newWidth / (double)prevProfile.DimensionsWidth;
            double scaleHeight = (double)newHeight / (double)prevProfile.DimensionsHeight;

            Int32Rect bb = TextBoundingBox;

            bb.X = (int)(bb.X * scaleWidth);
            bb.Y = (int)(bb.Y * scaleHeight);
            TextBoundingBox = bb;

            // Both scales follow only the width ratio, so an aspect change moves the positions but
            // does not distort the overlay.
            TextScale *= scaleWidth;

            bb = ImageBoundingBox;

            bb.X = (int)(bb.X * scaleWidth);
            bb.Y = (int)(bb.Y * scaleHeight);
            ImageBoundingBox = bb;

            ImageScale *= scaleWidth;

            Commit();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void UpdatePositionAndScale(bool updateOverlayIfNeeded = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            if (!IsEnabled)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, watermark is disabled");
                return;
            }

            // Fits against the task's current profile, not a profile passed in.
            int profileWidth = TaskItem.Profile.DimensionsWidth;
            int profileHeight = TaskItem.Profile.DimensionsHeight;

            // TEXT

            bool changedScale = false;

            Int32Rect bb = TextBoundingBox;

            // For example, with width 1280, X 1200, box width 200 and scale 1, 1400 > 1280, so X
            // becomes max(0, min(1200, 1080)) = 1080.
            if (bb.X + (int)(bb.Width * TextScale) > profileWidth)
            {
                bb.X = Math.Max(0, Math.Min(bb.X, (profileWidth - (int)(bb.Width * TextScale))));
            }

            if (bb.Y + (int)(bb.Height * TextScale) > profileHeight)
            {
                bb.Y = Math.Max(0, Math.Min(bb.Y, (profileHeight - (int)(bb.Height * TextScale))));
            }

            // The position is stored before any scale reduction, so it was clamped using the old
            // scale.
            TextBoundingBox = bb;


            // For example, a box 2000 wide in a 1280-wide profile gives TextScale 1280 / 2000 =
            // 0.64.
            if ((int)(bb.Width * TextScale) > profileWidth)
            {
                TextScale = (double)profileWidth / (double)bb.Width;

                changedScale = true;
            }

            // This check uses TextScale after any width reduction, so the final scale fits both
            // dimensions.
            if ((int)(bb.Height * TextScale) > profileHeight)
            {
                TextScale = (double)profileHeight / (double)bb.Height;

                changedScale = true;
            }

            // The image box is fitted the same way whether or not text mode is active.
            bb = ImageBoundingBox;

            if (bb.X + (int)(bb.Width * ImageScale) > profileWidth)
            {
                bb.X = Math.Max(0, Math.Min(bb.X, (profileWidth - (int)(bb.Width * ImageScale))));
            }

            if (bb.Y + (int)(bb.Height * ImageScale) > profileHeight)
            {
                bb.Y = Math.Max(0, Math.Min(bb.Y, (profileHeight - (int)(bb.Height * ImageScale))));
            }

            ImageBoundingBox = bb;


            if ((int)(bb.Width * ImageScale) > profileWidth)
            {
                ImageScale = (double)profileWidth / (double)bb.Width;

                changedScale = true;
            }

            if ((int)(bb.Height * ImageScale) > profileHeight)
            {
                ImageScale = (double)profileHeight / (double)bb.Height;

                changedScale = true;
            }


            // COMMIT

            if (changedScale && updateOverlayIfNeeded)
            {
                // Commits only when a scale was reduced and the caller asked for it. Position-only
                // clamps are left for a later Commit.
                Commit();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void SignalProperties()
        {
            if (_Foreground != null)
            {
                // The handler is detached and the cache cleared so the next Foreground read
                // rebuilds the colour from the current parameters.
                _Foreground.PropertyChanged -= Color_PropertyChanged;
                _Foreground = null;
            }

            // Re-raised because the effect parameters may have been replaced under the bindings.
            OnPropertyChanged("IsEnabled");
            OnPropertyChanged("IsText");
            OnPropertyChanged("Text");
            OnPropertyChanged("Font");
            OnPropertyChanged("Foreground");
            OnPropertyChanged("Image");
            OnPropertyChanged("TextOpacity");
            OnPropertyChanged("ImageOpacity");
            OnPropertyChanged("ImageDPIScale");
            OnPropertyChanged("TextScale");
            OnPropertyChanged("TextBoundingBox");
            OnPropertyChanged("ImageScale");
            OnPropertyChanged("ImageBoundingBox");

        }

        public override void Backup()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            base.Backup();

            // The overlay effect is backed up on top of whatever the base class saves.
            BackupEffectByName(OverlayName);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override void Rollback(bool updateAvPlayer = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            base.Rollback(updateAvPlayer);

            // After the base restores the parameters, the cached colour and all bindings are
            // refreshed.
            SignalProperties();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public string GetSavedOverlayPath()
        {
            // Returns the "image" path only when that file lies directly in the overlays folder,
            // which is where Commit writes rendered text. A user's image elsewhere yields null, so
            // it is never deleted here.
            if (HasOverlayEffect && !string.IsNullOrEmpty(OverlayEffect.Parameters["image"] as string))
            {
                if (BBUtils.PathsEqual(VCConversionList.GetOverlaysPath(), Path.GetDirectoryName(OverlayEffect.Parameters["image"] as string)))
                {
                    return OverlayEffect.Parameters["image"] as string;
                }
            }
            return null;
        }

        public override bool Commit()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            // Captured before any parameter changes, because the "image" entry may be overwritten
            // below.
            string prevPath = GetSavedOverlayPath();

            // Only if effect is enabled
            if (IsEnabled)
            {
                // Text
                if (IsText)
                {
                    if (Text != "")
                    {
                        // Rendered at TextScale, so the PNG's pixel size matches the "w" and "h"
                        // values written below.
                        FrameworkElement grid = CreateWatermarkTextBlock(TextScale);

                        PngBitmapEncoder bmp = new PngBitmapEncoder();
                        grid.ControlToImage(bmp);

                        // A new GUID name each time, so the earlier render is still on disk for
                        // the comparison below.
                        string path = Path.Combine(VCConversionList.GetOverlaysPath(), Guid.NewGuid().ToString() + ".png");
                        using (FileStream fileStream = File.OpenWrite(path))
                        {
                            bmp.Save(fileStream);
                        }

                        Int32Rect bb = TextBoundingBox;

                        // Use the _image_ params
                        OverlayEffect.Parameters["x"] = (long)bb.X;
                        OverlayEffect.Parameters["y"] = (long)bb.Y;
                        OverlayEffect.Parameters["w"] = (long)(bb.Width * TextScale);
                        OverlayEffect.Parameters["h"] = (long)(bb.Height * TextScale);
                        // Opacity stays at 1 because the text's transparency is already in the
                        // foreground brush alpha.
                        OverlayEffect.Parameters["opacity"] = 1.0;

                        // If the new file is the same as the old one and the old one still exists, delete the new one
                        if (File.Exists(prevPath) && BBUtils.FilesEqual(path, prevPath))
                        {
                            // When the render is identical to the previous one, the new file is
                            // dropped and "image" keeps the old path.
                            BBUtils.TryDeleteFile(path);
                        }
                        else
                        {
                            // Otherwise the new render is adopted and the previous one is removed.
                            // File.Exists returns false for a null prevPath.
                            OverlayEffect.Parameters["image"] = path;

                            if (File.Exists(prevPath))
                            {
                                BBUtils.TryDeleteFile(prevPath);
                            }
                        }
                    }
                    else
                    {
                        // Empty text disables the watermark instead of producing an overlay.
                        IsEnabled = false;
                    }
                }
                // Image
                else
                {
                    // Image mode points the overlay at the user's file directly, and no copy is
                    // made.
                    if (File.Exists(Image))
                    {

                        Int32Rect bb = ImageBoundingBox;

                        // Use the _image_ params
                        OverlayEffect.Parameters["x"] = (long)bb.X;
                        OverlayEffect.Parameters["y"] = (long)bb.Y;
                        OverlayEffect.Parameters["w"] = (long)(bb.Width * ImageScale);
                        OverlayEffect.Parameters["h"] = (long)(bb.Height * ImageScale);
                        OverlayEffect.Parameters["opacity"] = ImageOpacity;

                        OverlayEffect.Parameters["image"] = Image;
                    }
                    else
                    {
                        // A missing image file disables the watermark.
                        IsEnabled = false;
                    }
                }
            }

            if (!IsEnabled || !IsText)
            {
                // Once the watermark is disabled or in image mode, any previously rendered text
                // PNG is removed.
                BBUtils.TryDeleteFile(prevPath);
            }

            bool result = base.Commit();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

            return result;
        }

        public bool HasEffect
        {
            get
            {
                // True only while the overlay effect exists and is not disabled.
                return IsEnabled && HasOverlayEffect;
            }
        }

        public override void ResetToDefault()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            base.ResetToDefault();

            // Defaults replace the parameters, so the cached colour and bindings are refreshed.
            SignalProperties();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override void ApplyToTask(ConversionTaskItem task)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod());

            // If we have an image copied, disable so we don't copy over it
            task.WatermarkEffectUI.Backup();
            // Disabling and committing the target first removes its own rendered PNG through the
            // disabled branch of Commit.
            task.WatermarkEffectUI.IsEnabled = false;
            task.WatermarkEffectUI.Commit();

            base.ApplyToTask(task);

            // If we saved an image, clear the image path

            if (!string.IsNullOrEmpty(task.WatermarkEffectUI.GetSavedOverlayPath()))
            {
                // Clearing this makes the target's GetSavedOverlayPath return null. Its Commit
                // then writes a fresh PNG and deletes nothing it finds through "image".
                task.WatermarkEffectUI.OverlayEffect.Parameters["image"] = "";
            }

            task.WatermarkEffectUI.ResetAllEffects();

            // Re-fits the text and image boxes to the target task's profile before the final
            // commit.
            task.WatermarkEffectUI.UpdatePositionAndScale();

            task.WatermarkEffectUI.Commit();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
