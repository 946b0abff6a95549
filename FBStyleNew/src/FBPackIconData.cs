/*
 * Holds one icon's fill and stroke path strings with its pen settings as a plain value struct; its
 * only constructor defaults to a 1-wide flat-capped stroke, miter limit 10, on a 16 by 16 canvas.
 */
using System.Windows;
using System.Windows.Media;

namespace FBStyleNew
{
    #pragma warning disable CS1591
    /// <summary>
    /// 图标数据类
    /// </summary>
    internal struct FBPackIconData
    {
        public string StrokeData;

        public string FillData;

        public Thickness Margin;

        public double StrokeWidth;

        public double StrokeMiterLimit;

        public PenLineCap StrokeLineCap;

        public double CanvasWidth;

        public double CanvasHeight;

        public FBPackIconData(string FillData, string StrokeData, Thickness Margin,
            double StrokeWidth = 1,
            double StrokeMiterLimit = 10,
            PenLineCap StrokeLineCap = PenLineCap.Flat,
            double CanvasWidth = 16,
            double CanvasHeight = 16)
        {
            // Null path data is stored as an empty string, so a value built by this constructor
            // never holds a null geometry string.
            this.FillData = FillData??"";
            this.StrokeData = StrokeData??"";
            this.StrokeWidth = StrokeWidth;
            this.StrokeMiterLimit = StrokeMiterLimit;
            this.StrokeLineCap = StrokeLineCap;
            this.CanvasWidth = CanvasWidth;
            this.CanvasHeight = CanvasHeight;
            this.Margin = Margin;
        }
    }
}
