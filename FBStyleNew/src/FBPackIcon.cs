/*
 * Turns a Kind value into drawable shapes. The icons table maps each kind to an FBPackIconData,
 * whose two path strings UpdateData parses into the read-only FillGeometry and StrokeGeometry
 * properties. The control's template can then draw those geometries. UpdateData runs once at
 * construction and again each time Kind changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FBStyleNew
{
    /// <summary>
    /// An icon of the product's set, drawn from its FBPackIconData in the Foreground colour.
    /// </summary>
    public class FBPackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register("Kind", typeof(FBPackIconKind), typeof(FBPackIcon),
            new PropertyMetadata(FBPackIconKind.Videos, (d, e) => ((FBPackIcon)d).UpdateData()));
        /// <summary>
        /// Only this class holds the key, so it alone can set the geometry, while templates can
        /// still bind to the public FillGeometryProperty.
        /// </summary>
        static readonly DependencyPropertyKey FillGeometryPropertyKey = DependencyProperty.RegisterReadOnly("FillGeometry", typeof(Geometry), typeof(FBPackIcon), new PropertyMetadata(null));
        public static readonly DependencyProperty FillGeometryProperty = FillGeometryPropertyKey.DependencyProperty;
        static readonly DependencyPropertyKey StrokeGeometryPropertyKey = DependencyProperty.RegisterReadOnly("StrokeGeometry", typeof(Geometry), typeof(FBPackIcon), new PropertyMetadata(null));
        public static readonly DependencyProperty StrokeGeometryProperty = StrokeGeometryPropertyKey.DependencyProperty;

        /// <summary>
        /// The drawings of the kinds the program shows.
        /// </summary>
        static readonly Dictionary<FBPackIconKind, FBPackIconData> icons = new Dictionary<FBPackIconKind, FBPackIconData>()
        {
            // A film frame with a play mark.
            { FBPackIconKind.Videos, new FBPackIconData("M6.5,5.5 L11,8 L6.5,10.5 Z", "M1.5,2.5 H14.5 V13.5 H1.5 Z", new Thickness(0)) },
        };

        static FBPackIcon()
        {
            // Makes WPF look up the control's default style under this type, in the theme
            // dictionary that the assembly's ThemeInfo places in this assembly.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FBPackIcon), new FrameworkPropertyMetadata(typeof(FBPackIcon)));
        }

        public FBPackIcon()
        {
            // The Kind change callback does not fire for the default value (Videos), so without
            // this call a new icon would have no geometry.
            UpdateData();
        }

        public FBPackIconKind Kind
        {
            get { return (FBPackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        public Geometry FillGeometry => (Geometry)GetValue(FillGeometryProperty);
        public Geometry StrokeGeometry => (Geometry)GetValue(StrokeGeometryProperty);

        void UpdateData()
        {
            icons.TryGetValue(Kind, out FBPackIconData data);
            // An empty or null path string gives a null geometry instead of being passed to
            // Geometry.Parse.
            SetValue(FillGeometryPropertyKey, string.IsNullOrEmpty(data.FillData) ? null : Geometry.Parse(data.FillData));
            SetValue(StrokeGeometryPropertyKey, string.IsNullOrEmpty(data.StrokeData) ? null : Geometry.Parse(data.StrokeData));
        }
    }
}
