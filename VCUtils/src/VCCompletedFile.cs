/*
 * Records a produced file with its path, container, size, dimensions, duration and an audio-only
 * flag, plus a JPEG thumbnail kept in the folder given by VCCompletedList.GetThumbsPath. A new
 * instance gets a fresh Id and an empty ThumbId. UpdateThumb takes a thumb id on first use and
 * writes a resized JPEG from a bitmap path, which GetThumbPath then locates.
 */
using PrideVex;
using BBLogLibraryCore;

using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace VCUtils
{
    [Serializable]
    public class VCCompletedFile
    {
        public Guid Id;
        public string Name;
        public string ThumbId;

        public string Path;
        public VCContainer Container;
        public long Size;
        public VCVideoDimensions Dimensions;
        public double Duration;

        public bool IsAudioOnly;

        public VCCompletedFile()
        {
            Id = Guid.NewGuid();
            ThumbId = "";
        }

        public string GetThumbPath()
        {
            return (System.IO.Path.Combine(VCCompletedList.GetThumbsPath(), ThumbId + ".jpg"));
        }

        public void UpdateThumb(string bmpPath)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (string.IsNullOrEmpty(ThumbId))
            {
                // Once set, ThumbId is kept, so later calls overwrite the same JPEG instead of
                // leaving old ones behind.
                ThumbId = Guid.NewGuid().ToString();
            }

            System.Drawing.Imaging.EncoderParameters jpegEncParams = new System.Drawing.Imaging.EncoderParameters(1);
            jpegEncParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);

            BBUtils.ResizeImageFile(bmpPath, GetThumbPath(), 640, 0, System.Drawing.Imaging.ImageFormat.Jpeg, jpegEncParams);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
