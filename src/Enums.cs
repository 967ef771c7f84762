/*
 * Small option sets used elsewhere: where a caption sits, how a check ended, and how a photo is
 * fitted to the screen.
 */
namespace NorreTix
{
    /// <summary>
    /// Off is zero, so a default value shows no caption.
    /// </summary>
    internal enum CaptionPos
    {
        Off = 0,
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        BottomLeft = 4,
        BottomCenter = 5,
        BottomRight = 6,
    }

    internal enum CheckResult
    {
        Ok = 0,
        Refused = 1,
        Unreachable = 2,
    }

    internal enum FitMode
    {
        Whole = 0,
        Crop = 1,
        Together = 2,
    }
}
