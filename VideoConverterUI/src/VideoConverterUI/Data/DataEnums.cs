/*
 * Layout enumerations for alignment, aspect ratio, conversion kind and rotation, each with fixed
 * integer values.
 */
namespace VideoConverterUI.Data
{
    /// <summary>
    /// Members run row by row from the top left, so value = row × 3 + column; e.g. RightCenter is 1
    /// × 3 + 2 = 5.
    /// </summary>
    public enum Align
    {
        LeftTop = 0,
        CenterTop = 1,
        RightTop = 2,
        LeftCenter = 3,
        Center = 4,
        RightCenter = 5,
        LeftBottom = 6,
        CenterBottom = 7,
        RightBottom = 8,
    }

    public enum AspectRatioMode
    {
        None = 0,
        Original = 1,
        R16x9 = 2,
        R9x16 = 3,
        R1x1 = 4,
        R4x3 = 5,
        R3x2 = 6,
        R21x9 = 7,
        R5x4 = 8,
        R4x5 = 9,
        R16x10 = 10,
    }

    public enum ConversionKind
    {
        Normal = 0,
        LosslessPrepare = 1,
        Lossless = 2,
    }

    public enum RotateMode
    {
        None = 0,
        Left = 1,
        Right = 2,
    }
}
