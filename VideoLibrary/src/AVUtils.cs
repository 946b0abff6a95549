/*
 * Holds shared FFmpeg helpers. These are enums and data holders describing media streams, thin
 * wrappers over native FFmpeg pointers, geometry for display-rotation matrices, aspect ratios and
 * rotated rectangles, and routines that run ffmpeg.exe or ffprobe.exe as child processes and
 * inspect what they print. The process routines follow one pattern: standard error is drained on a
 * Task through ReadErrorOutput while the calling thread reads standard output to its end, and the
 * task is waited before the collected error text is searched. The wrappers that hold native
 * resources share a dispose pattern whose bDisposed flag lets FreeAVObjects run at most once, from
 * either Dispose or the finalizer. The tool paths are built by appending the executable name
 * straight to sFFMPEGPath, so that argument must be empty or end with a directory separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;

using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Globalization;

using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

using Newtonsoft.Json;
using BBLogLibraryCore;
using System.Reflection;

namespace VideoLibrary
{
    public partial class AVUtils
    {
        public enum FindDirection
        {
            Backward,
            Forward
        }

        /// <summary>
        /// Value returned by Encoder.Type; Unknown covers every codec media type other than video
        /// and audio.
        /// </summary>
        public enum EncoderType
        {
            Unknown=0,
            Video,
            Audio
        };

        /// <summary>
        /// Kind recorded in TStreamInfo.StreamType; Unknown is the zero value, so a TStreamInfo
        /// whose kind was never assigned reads as Unknown.
        /// </summary>
        public enum TStreamType
        {
            Unknown = 0,
            Video,
            Audio,
            Subtitle
        };

        /// <summary>
        /// Kept beside TStreamInfo.lFirstPacketPTS; the field starts at unknown until something
        /// classifies the first packet's timestamp.
        /// </summary>
        public enum TFirstPacketPTS
        {
            unknown = 0,
            zero,
            non_zero,
            negative
        };

        /// <summary>
        /// Members carry fixed numbers, so casting an integer such as TStreamInfo.iAVEncoderID to
        /// this enum gives a named member only when it equals one of these values; any other number
        /// casts to an unnamed value, not to unknown.
        /// </summary>
        public enum TAVEncoderID
        {
            unknown = 0,
            h264 = 27, // common to Windows and Mac
            hevc = 173, //common to Windows and Mac
            aac = 86018,    //common to Windows and Mac
            ac3 = 86019,    //common to Windows and Mac
            mp3 = 86017,     //common to Windows and Mac
            vorbis = 86021
        };

        public partial class AVFrameWrap : IDisposable
        {
            /// <summary>
            /// Set after the first release so a repeated Dispose(bool) call does nothing.
            /// </summary>
            private bool bDisposed = false;
            /// <summary>
            /// The wrapper keeps the pointer exactly as passed to the constructor; it does not
            /// allocate a frame of its own.
            /// </summary>
            public unsafe AVFrame* pAVFrame = null;

            public unsafe AVFrameWrap(AVFrame* pAVFrame)
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    this.pAVFrame = pAVFrame;
                }
            }

            /// <summary>
            /// Reached only when Dispose was never called, because Dispose suppresses finalization;
            /// it passes false, yet Dispose(bool) releases in both cases.
            /// </summary>
            ~AVFrameWrap()
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    this.Dispose(false);

                }
            }

            public void Dispose()
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    this.Dispose(true);
                    GC.SuppressFinalize(this);

                }
            }

            /// <summary>
            /// The explicit and the finalizer paths both end in FreeAVObjects; the flag is set only
            /// after it returns, so if FreeAVObjects throws, a later call tries again.
            /// </summary>
            protected virtual void Dispose(bool bDisposing)
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    if (!this.bDisposed)
                    {
                        FreeAVObjects();
                        this.bDisposed = true;
                    }
                }
            }
        }

        // kernel32 exports these as RtlMoveMemory and RtlFillMemory; only .NET Framework mapped
        // the CopyMemory and FillMemory names to them.
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", CallingConvention = CallingConvention.Winapi, SetLastError = false)]
        public static unsafe extern void CopyMemory(byte* destination,
             byte* source,
             [MarshalAs(UnmanagedType.U4)] uint length
             );

        /// <summary>
        /// RtlFillMemory takes the length before the fill byte, so the parameter order differs from
        /// memset.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory", CallingConvention = CallingConvention.Winapi, SetLastError = false)]
        public static unsafe extern void FillMemory(byte* destination,
             [MarshalAs(UnmanagedType.U4)] uint length,
             [MarshalAs(UnmanagedType.U1)] byte fill
             );

        /// <summary>
        /// Writes each channel as two lowercase hex digits in R, G, B, A order, so opaque red (255,
        /// 0, 0, 255) becomes "ff0000ff" and the alpha comes last.
        /// </summary>
        public static string ColorRGBAToString(System.Windows.Media.Color PaddingColor)
        {
            return string.Format("{0:x2}{1:x2}{2:x2}{3:x2}",
                                    PaddingColor.R,
                                    PaddingColor.G,
                                    PaddingColor.B,
                                    PaddingColor.A);
        }

        /// <summary>
        /// Describes one stream of a media file; only the constructor's index is required, and
        /// every other field keeps its default until filled. The fractional pairs (frame rate,
        /// aspect ratio) start with a denominator of 1, so a ratio read before they are set divides
        /// by one rather than zero.
        /// </summary>
        public class TStreamInfo
        {
            public int iStreamIndex = -1;
            public TStreamType StreamType;
            public double dDurationSecs;
            public int iAVEncoderID = -1;
            public TAVEncoderID AVEncoderID;
            public int iWidth;
            public int iHeight;
            public int iActualWidth;        //it's for anamorphic videos
            public int iActualHeight;        //it's for anamorphic videos

            public int iAvgFPSNum;
            public int iAvgFPSDen = 1;

            public int iRotation;
            public int iAspectRatioNum;
            public int iAspectRatioDen = 1;

            /// <summary>
            /// Timebase as numerator over denominator; both stay 0 until assigned, which makes
            /// FirstPacketSecs a double division by zero giving NaN or infinity instead of an
            /// exception.
            /// </summary>
            public long lTimebaseNum;
            public long lTimebaseDen;

            //only for audio
            public Int32 iAudioSampleRate;
            /// <summary>
            /// Defaults to mono; iAudioChannels and sAudioChannelsLayout start empty and are not
            /// kept in step with this field here.
            /// </summary>
            public AVAudio.ChannelsLayout ChannelsLayout = AVAudio.ChannelsLayout.AV_CH_LAYOUT_MONO;
            public int iAudioChannels;
            public string sAudioChannelsLayout = "";
            public Int64 lAudioBitrateBps;
            //end

            public TFirstPacketPTS firstPacketPTS = TFirstPacketPTS.unknown;
            public Int64 lFirstPacketPTS = 0;
            /// <summary>
            /// Converts the first packet timestamp to seconds as PTS times timebase: with PTS 3003
            /// and timebase 1/90000 it gives 3003 * 1 / 90000, about 0.0334 s. The first
            /// multiplication is already in double, so large PTS values do not overflow a long.
            /// </summary>
            public double FirstPacketSecs
            {
                get
                {
                    return (double)lFirstPacketPTS * lTimebaseNum / lTimebaseDen;
                }
            }
            public bool bDRMProtected = false;
            /// <summary>
            /// Free-form key/value pairs for the stream; ToString skips this field.
            /// </summary>
            public Dictionary<string, string> dictMetadata = new Dictionary<string, string>();

            public TStreamInfo(int iStreamIndex)
            {
                this.iStreamIndex = iStreamIndex;
            }

            /// <summary>
            /// this function is only for debug
            /// </summary>
            public override string ToString()
            {
                string s = "";

                // Lists public fields through reflection, so properties such as FirstPacketSecs
                // are left out; each entry is written as name=value; with invariant formatting.
                foreach (System.Reflection.FieldInfo fi in this.GetType().GetFields())
                {
                    if (fi.FieldType == typeof(Dictionary<string, string>))
                        continue;
                    s += String.Format(CultureInfo.InvariantCulture, "{0}={1};", fi.Name, fi.GetValue(this));
                }

                return s;
            }
        };

        /// <summary>
        /// Stream list plus two file-wide values, the file size and an estimated video bitrate,
        /// which the list itself does not compute.
        /// </summary>
        public class ListOfStreamInfo : List<TStreamInfo>
        {
            public Int64 lFileSize;
            public Int64 lEstimatedVideoBitrateKbps;
            public ListOfStreamInfo() : base()
            {
            }

            /// <summary>
            /// this function is only for debug
            /// </summary>
            public override string ToString()
            {
                string s = "";
                foreach (TStreamInfo stream in this)
                {
                    // Each stream's text is wrapped in square brackets, giving "[...][...]" with
                    // no separator between streams.
                    s += String.Format(CultureInfo.InvariantCulture, "[{0}]", stream.ToString());
                }

                return s;
            }

        }

        /// <summary>
        /// Computes sqrt(x*x + y*y) without squaring the larger value. The larger magnitude is
        /// factored out, so for 3 and 4 the values swap to x = 4 and y = 0.75, then 4 * sqrt(1 +
        /// 0.5625) = 5. An infinite input returns positive infinity before any arithmetic, and a
        /// zero input returns the other magnitude directly.
        /// </summary>
        private static double hypot(double x, double y)
        {
            x = Math.Abs(x);
            y = Math.Abs(y);

            if (double.IsInfinity(x) || double.IsInfinity(y))
                return double.PositiveInfinity;
            if (x == 0 || y == 0)
            {
                return x + y;
            }
            if (x < y)
            {
                double tmp = x;
                x = y;
                y = tmp;
            }
            y /= x;
            return x * Math.Sqrt(1 + y * y);
        }

        /// <summary>
        /// Reads a 16.16 fixed-point integer as a double by dividing by 65536, so 65536 becomes 1.0
        /// and -32768 becomes -0.5.
        /// </summary>
        private static double CONV_FP(double x)
        {
            double ret;
            ret = ((double)x) / (1 << 16);
            return ret;
        }

        /// <summary>
        /// Returns the rotation angle in degrees from a display matrix of at least five fixed-point
        /// entries, using elements 0, 1, 3 and 4 as the 2x2 rotation and scale part. Each column is
        /// normalised by its length, and NaN is returned when a column has zero length. Example:
        /// entries 0, 65536, _, -65536, 0 give scale 1 for both columns and -atan2(1, 0) = -90
        /// degrees.
        /// </summary>
        private static double av_display_rotation_get(int[] matrix)
        {
            double[] scale = new double[2];

            scale[0] = AVUtils.hypot(CONV_FP(matrix[0]), CONV_FP(matrix[3]));
            scale[1] = AVUtils.hypot(CONV_FP(matrix[1]), CONV_FP(matrix[4]));

            if (scale[0] == 0.0 || scale[1] == 0.0)
                return Double.NaN;

            return -Math.Atan2(CONV_FP(matrix[1]) / scale[1], CONV_FP(matrix[0]) / scale[0]) * 180 / Math.PI;
        }

        /// <summary>
        /// Walks the bytes up to the first zero and turns each byte into one char, so a multi-byte
        /// UTF-8 sequence becomes several separate characters rather than one decoded character.
        /// </summary>
        public static unsafe string BytePtrToString(byte* pBuffer)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sResult = "";
                byte* pTmp = pBuffer;
                // A byte is unsigned, so "> 0" stops exactly at the terminating zero.
                while (*pTmp > 0)
                {
                    sResult += ((char)*pTmp).ToString();
                    pTmp++;
                }

                return sResult;
            }
        }

        /// <summary>
        /// True only when both conditions hold; a recognised codec with one of these tags, or an
        /// unknown codec with any other tag, gives false.
        /// </summary>
        public static bool IsDRMProtected(AVCodecID codecId, System.UInt32 iCodecTag)
        {
            System.UInt32[] iProtectedTags = new System.UInt32[] { 0x696D7264u /* "drmi" */, 0x736D7264u /* "drms" */ };
            if (codecId == AVCodecID.AV_CODEC_ID_NONE && iProtectedTags.Contains(iCodecTag))
                return true;

            return false;
        }

        /// <summary>
        /// Fills the out pair with the display aspect ratio, width * SAR over height * SAR, reduced
        /// by av_reduce with both terms kept within 1024 * 1024. A zero numerator or denominator is
        /// treated as square pixels and written back to the caller's ref arguments as 1:1. Example:
        /// 720x576 with SAR 16:15 gives 11520/8640, which reduces to 4:3.
        /// </summary>
        public static unsafe void GetActualAspectRatio(ref int SampleAspectRatioNum, ref int SampleAspectRatioDen, int iSampleWidth, int iSampleHeight, out int iActualAspectRatioNum, out int iActualAspectRatioDen)
        {
            if ((SampleAspectRatioNum == 0) || (SampleAspectRatioDen == 0))
            {
                SampleAspectRatioNum = 1;
                SampleAspectRatioDen = 1;
            }

            fixed (int* num = &iActualAspectRatioNum, den = &iActualAspectRatioDen)
            {
                ffmpeg.av_reduce(num, den, iSampleWidth * SampleAspectRatioNum, iSampleHeight * SampleAspectRatioDen, 1024 * 1024);
            }
        }

        /// <summary>
        /// Keeps the stored height and derives the width from the aspect ratio; if that width would
        /// be narrower than the stored one, it keeps the stored width and derives the height
        /// instead, so neither dimension ever shrinks. Integer division truncates. 720x576 at 4:3
        /// gives 768x576, while 720x480 at 4:3 first gives 640, which is too narrow, so the result
        /// is 720x540. A zero denominator, or a zero numerator that reaches the second branch,
        /// throws DivideByZeroException.
        /// </summary>
        public static void GetActualWidthAndHeight(int iWidth, int iHeight, int iAspectRatioNum, int iAspectRatioDen, out int iActualWidth, out int iActualHeight)
        {
            iActualHeight = iHeight;
            iActualWidth = iActualHeight * iAspectRatioNum / iAspectRatioDen;
            if (iActualWidth < iWidth)
            {
                iActualWidth = iWidth;
                iActualHeight = iActualWidth * iAspectRatioDen / iAspectRatioNum;
            }
        }

        /// <summary>
        /// http://en.wikipedia.org/wiki/Rotation_(mathematics)
        ///   x' = x cos @ - y sin @
        ///   y' = x sin @ + y cos @
        /// </summary>
        public static Rect RotateBack(System.Int32 iLeft, System.Int32 iTop, System.Int32 iWidth, System.Int32 iHeight, System.Int32 iCanvasWidthBeforeRotation, System.Int32 iCanvasHeightBeforeRotation, System.Int32 iRotation)
        {
            // Any multiple of 360, negative ones included, returns the rectangle unchanged without
            // touching the matrix.
            if ((iRotation % 360) == 0)
                return new Rect(iLeft, iTop, iWidth, iHeight);

            Matrix mtxRotate = new Matrix();
            // The first pass rotates the unrotated canvas corners about the canvas centre only to
            // learn where the rotated canvas starts; dXDiff and dYDiff are that top-left offset.
            mtxRotate.RotateAt(iRotation, iCanvasWidthBeforeRotation / 2.0, iCanvasHeightBeforeRotation / 2.0);
            Point[] path_points = { new Point(0.0, 0.0), new Point(iCanvasWidthBeforeRotation, iCanvasHeightBeforeRotation) };
            mtxRotate.Transform(path_points);

            double dXDiff = Math.Min(path_points[0].X, path_points[1].X);
            double dYDiff = Math.Min(path_points[0].Y, path_points[1].Y);

            mtxRotate = new Matrix();
            // Matrix.Translate followed by RotateAt appends the operations, so the point is first
            // moved into the rotated canvas's own coordinates and then rotated back by -iRotation
            // about the original centre. Example for a 1920x1080 canvas and 90 degrees: the offset
            // is (420, -420), and the rotated full-frame rectangle (0, 0, 1080, 1920) maps back to
            // (0, 0, 1920, 1080).
            mtxRotate.Translate(dXDiff, dYDiff);
            mtxRotate.RotateAt(-iRotation, iCanvasWidthBeforeRotation / 2.0, iCanvasHeightBeforeRotation / 2.0);


            Point pStart = new Point(iLeft, iTop);
            Point pEnd = new Point(iLeft + iWidth, iTop + iHeight);

            // Only two opposite corners are transformed, which fully describes the box for quarter
            // turns; for other angles the result is the box spanned by these two corners alone.
            path_points[0] = pStart;
            path_points[1] = pEnd;
            mtxRotate.Transform(path_points);


            double dX = Math.Min(path_points[0].X, path_points[1].X);
            double dY = Math.Min(path_points[0].Y, path_points[1].Y);

            double iWidthMax = Math.Max(path_points[0].X, path_points[1].X);
            double iHeightMax = Math.Max(path_points[0].Y, path_points[1].Y);

            // Math.Round uses round-half-to-even by default, so a coordinate of exactly 2.5
            // becomes 2.
            return new Rect(Math.Round(dX), Math.Round(dY), Math.Round(iWidthMax - dX), Math.Round(iHeightMax - dY));
        }


        /// <summary>
        /// Worked example with the same 1920x1080 canvas at 90 degrees: rotating gives corners
        /// (1500, -420) and (420, 1500), subtracting the offset (420, -420) turns them into (1080,
        /// 0) and (0, 1920), and the result is (0, 0, 1080, 1920), which RotateBack turns back into
        /// the full frame.
        /// </summary>
        public static Rect RotateForwardAndNormalize(System.Int32 iLeft, System.Int32 iTop, System.Int32 iWidth, System.Int32 iHeight, System.Int32 iCanvasWidth, System.Int32 iCanvasHeight, System.Int32 iRotation)
        {
            if ((iRotation % 360) == 0)
                return new Rect(iLeft, iTop, iWidth, iHeight);

            Matrix mtxRotate = new Matrix();
            mtxRotate.RotateAt(iRotation, iCanvasWidth / 2.0, iCanvasHeight / 2.0);
            Point[] path_points = { new Point(0.0, 0.0), new Point(iCanvasWidth, iCanvasHeight) };
            mtxRotate.Transform(path_points);


            double dXDiff = Math.Min(path_points[0].X, path_points[1].X);
            double dYDiff = Math.Min(path_points[0].Y, path_points[1].Y);

            mtxRotate = new Matrix();
            // Inverse of RotateBack: rotates by the angle that RotateBack undoes, then moves the
            // result so the rotated canvas starts at (0,0). Only multiples of 360 skip the
            // transform.
            mtxRotate.RotateAt(iRotation, iCanvasWidth / 2.0, iCanvasHeight / 2.0);
            mtxRotate.Translate(-dXDiff, -dYDiff);

            Point pStart = new Point(iLeft, iTop);
            Point pEnd = new Point(iLeft + iWidth, iTop + iHeight);

            path_points[0] = pStart;
            path_points[1] = pEnd;
            mtxRotate.Transform(path_points);


            double dX = Math.Min(path_points[0].X, path_points[1].X);
            double dY = Math.Min(path_points[0].Y, path_points[1].Y);

            double iWidthMax = Math.Max(path_points[0].X, path_points[1].X);
            double iHeightMax = Math.Max(path_points[0].Y, path_points[1].Y);

            return new Rect(Math.Round(dX), Math.Round(dY), Math.Round(iWidthMax - dX), Math.Round(iHeightMax - dY));
        }

        /// <summary>
        /// Reads standard error until the process closes it, so it returns only after ffmpeg stops
        /// writing. Each line is always logged, and it is collected with a "\r\n" terminator only
        /// when bOutputToString is true. Callers run it on a separate Task because reading both
        /// redirected pipes from one thread can stall when the unread pipe fills.
        /// </summary>
        private static string ReadErrorOutput(Process process,bool bOutputToString)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sErrOutput = "";
                string s = null;
                while ((s = process.StandardError.ReadLine()) != null)
                {

                    BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", s);
                    if (bOutputToString)
                        sErrOutput = sErrOutput + s + "\r\n";
                }

                

                return sErrOutput;
            }   
        }

        /// <summary>
        /// Pairs a native output-format pointer with the encoders added to it; the pointer is only
        /// read here and nothing in this class frees it. Each name property copies the native C
        /// string again on every read, and a null pointer field gives a null string.
        /// </summary>
        public class ContainerAndEncoders
        {
            private unsafe AVOutputFormat* pAVOutputFormat = null;
            private List<Encoder> listEncoders = new List<Encoder>();

            public unsafe ContainerAndEncoders(AVOutputFormat* pAVOutputFormat)
            {
                this.pAVOutputFormat = pAVOutputFormat;
            }

            public void AddEncoder(Encoder pEncoder)
            {
                this.listEncoders.Add(pEncoder);
            }

            public unsafe string Name
            {
                get
                {
                    return Marshal.PtrToStringAnsi(new System.IntPtr(pAVOutputFormat->name));
                }
            }

            public unsafe string LongName
            {
                get
                {
                    return Marshal.PtrToStringAnsi(new System.IntPtr(pAVOutputFormat->long_name));
                }
            }

            public unsafe string Extensions
            {
                get
                {
                    return Marshal.PtrToStringAnsi(new System.IntPtr(pAVOutputFormat->extensions));
                }
            }

            /// <summary>
            /// Returns the internal list itself, so changes made by a caller are seen by this
            /// object.
            /// </summary>
            public List<Encoder> Encoders
            {
                get
                {
                    return listEncoders;
                }
            }
        };

        /// <summary>
        /// Read-only view of a native codec pointer; when serialised by Json.NET, its public
        /// properties CodecID, Type, Name and LongName are what get written.
        /// </summary>
        public class Encoder
        {
            private unsafe AVCodec* pCodec = null;

            public unsafe Encoder(AVCodec* pCodec)
            {
                this.pCodec = pCodec;
            }

            public unsafe AVCodecID CodecID
            {
                get
                {
                    return pCodec->id;
                }
            }

            public unsafe EncoderType Type
            {
                get
                {
                    if (pCodec->type == AVMediaType.AVMEDIA_TYPE_VIDEO)
                        return EncoderType.Video;

                    if (pCodec->type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                        return EncoderType.Audio;

                    return EncoderType.Unknown;
                }
            }

            public unsafe string Name
            {
                get
                {
                    return Marshal.PtrToStringAnsi(new System.IntPtr(pCodec->name));
                }
            }

            public unsafe string LongName
            {
                get
                {
                    return Marshal.PtrToStringAnsi(new System.IntPtr(pCodec->long_name));
                }
            }

        };

        public partial class AVInputFile : IDisposable
        {
            /// <summary>
            /// Stays false until the object is set up elsewhere; callers should check CanUse before
            /// using the native context or streams.
            /// </summary>
            private bool bCanUse = false;
            private bool bDisposed = false;

            private unsafe AVFormatContext* pInputFmt_ctx = null;
            private string sFilename=null;
            private string sFFMPEGPath = null;

            private unsafe AVStream* pInputVideoStream = null;
            private unsafe AVStream* pInputAudioStream = null;
            /// <summary>
            /// Both indices start at -1, meaning no such stream has been chosen.
            /// </summary>
            private int iActualVideoStreamIndex = -1;
            private int iActualAudioStreamIndex = -1;

            public bool CanUse
            {
                get
                {
                    return bCanUse;
                }
            }

            public unsafe AVFormatContext* InputFmt_ctx
            {
                get
                {
                    return pInputFmt_ctx;
                }
            }

            public string Filename { get
                {
                    return sFilename;
                }
            }

            public string FFMPEGPath
            {
                get
                {
                    return sFFMPEGPath;
                }
            }

            public unsafe AVStream* InputVideoStream { get
                {
                    return pInputVideoStream;
                }
            }

            public unsafe AVStream* InputAudioStream
            {
                get
                {
                    return pInputAudioStream;
                }
            }

            public int ActualVideoStreamIndex
            {
                get
                {
                    return iActualVideoStreamIndex;
                }
            }

            public int ActualAudioStreamIndex
            {
                get
                {
                    return iActualAudioStreamIndex;
                }
            }

            ~AVInputFile()
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    this.Dispose(false);
                }
            }

            public void Dispose()
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    this.Dispose(true);
                    GC.SuppressFinalize(this);
                }
            }

            /// <summary>
            /// Same guarded release as AVFrameWrap: FreeAVObjects runs once, whichever of Dispose
            /// or the finalizer comes first.
            /// </summary>
            protected virtual void Dispose(bool bDisposing)
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    if (!this.bDisposed)
                    {
                        FreeAVObjects();
                        this.bDisposed = true;
                    }
                }
            }
        };

        public partial class AVOutputFile : IDisposable
        {
            private bool bCanUse = false;
            private bool bDisposed = false;

            private unsafe AVFormatContext* pOutputFmt_ctx = null;
            private string sFilename=null;

            private unsafe AVStream* pOutputVideoStream = null;
            private unsafe AVStream* pOutputAudioStream = null;
            private int iOutputVideoStreamIndex = -1;
            private int iOutputAudioStreamIndex = -1;

            /// <summary>
            /// The input file this output is paired with; it is exposed through the AVInputFile
            /// property.
            /// </summary>
            private AVInputFile pAVInputFile = null;
            public bool CanUse
            {
                get
                {
                    return bCanUse;
                }
            }

            public unsafe AVFormatContext* OutputFmt_ctx
            {
                get
                {
                    return pOutputFmt_ctx;
                }
            }

            public string Filename
            {
                get
                {
                    return sFilename;
                }
            }

            public unsafe AVStream* OutputVideoStream
            {
                get
                {
                    return pOutputVideoStream;
                }
            }

            public unsafe AVStream* OutputAudioStream
            {
                get
                {
                    return pOutputAudioStream;
                }
            }

            public int OutputVideoStreamIndex
            {
                get
                {
                    return iOutputVideoStreamIndex;
                }
            }

            public int OutputAudioStreamIndex
            {
                get
                {
                    return iOutputAudioStreamIndex;
                }
            }

            public AVInputFile AVInputFile
            {
                get
                {
                    return pAVInputFile;
                }
            }

            ~AVOutputFile()
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    this.Dispose(false);
                }
            }

            public void Dispose()
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    this.Dispose(true);
                    GC.SuppressFinalize(this);
                }
            }

            protected virtual void Dispose(bool bDisposing)
            {
                using (new LogAuto(MethodBase.GetCurrentMethod()))
                {
                    if (!this.bDisposed)
                    {
                        FreeAVObjects();
                        this.bDisposed = true;
                    }
                }
            }
        };


        /// <summary>
        /// Asks ffprobe for the container duration, printed as a bare number with no key or section
        /// wrapper, and returns it in seconds. Every output line is parsed, and the last one that
        /// parses wins. A line that fails to parse resets dLength to 0, because TryParse zeroes its
        /// out value on failure, and stops reading, so the method then returns 0. It also returns 0
        /// when nothing is printed.
        /// </summary>
        public static double GetMovieLength(string sMovieFilename, string sFFMPEGPath)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                double dLength = 0.0;

                string sArgs = String.Format("-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{0}\"", sMovieFilename);

                //Create a new Process, not yet is running
                using Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = String.Format("{0}ffprobe.exe",sFFMPEGPath),
                        Arguments = sArgs,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        // Not redirected: an error pipe that nobody reads could fill and block
                        // ffprobe.
                        RedirectStandardError = false
                    },
                    EnableRaisingEvents = true
                };

                //start the process
                process.Start();

                string s = null;
                // The loop ends when ffprobe closes its standard output; the process is disposed
                // when the method leaves, without a separate wait for exit.
                while ((s = process.StandardOutput.ReadLine()) != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "ffprobe.exe {0}", s);

                    if (!double.TryParse(s, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out dLength))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Parse error");
                        break;
                    }
                }

                return dLength;
            }
        }



        /// <summary>
        /// Writes one frame of the given video stream to sImageFilename and reports whether the
        /// file exists afterwards. The pre-existing image is deleted first so that its presence can
        /// only mean this run produced it.
        /// </summary>
        public static bool GetFrameFromVideo(string sFFMPEGPath, string sMovieFilename, int iVideoStreamIndex, Double dFrameTimestampSecs, string sImageFilename)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                Task task = null;

                try
                {
                    if (File.Exists(sImageFilename))
                        File.Delete(sImageFilename);

                    // Two attempts in order: -ss before -i seeks the input before decoding, and
                    // -ss after -i decodes from the start and discards frames until the time is
                    // reached. "-map 0:v:N" counts among video streams only, and "scale=iw*sar:ih"
                    // stretches the width by the sample aspect ratio so the picture has square
                    // pixels.
                    string[] asTests = new string[] { "-y -ss {0:0.00} -i \"{1}\" -map 0:v:{2} -vf scale=iw*sar:ih -frames 1 \"{3}\"", "-y -i \"{1}\" -ss {0:0.00} -map 0:v:{2} -vf scale=iw*sar:ih -frames 1 \"{3}\"" };

                    foreach (string test in asTests)
                    {
                        // The timestamp is printed with two decimals using invariant formatting,
                        // so 5.5 becomes "5.50" with a dot whatever the machine culture.
                        string sArgs = String.Format(NumberFormatInfo.InvariantInfo, test, dFrameTimestampSecs, sMovieFilename, iVideoStreamIndex, sImageFilename);

                        BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);

                        //Create a new Process, not yet is running
                        Process process = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = String.Format("{0}ffmpeg.exe", sFFMPEGPath),
                                Arguments = sArgs,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                                RedirectStandardError = true

                            },
                            EnableRaisingEvents = true
                        };
                        process.Start();

                        string sErrorOutputResult = "";

                        // Standard error is collected on its own task while this thread drains
                        // standard output, and the task is waited before sErrorOutputResult is
                        // read.
                        task = Task.Run(() => sErrorOutputResult = ReadErrorOutput(process, true));

                        string s2 = "";
                        while ((s2 = process.StandardOutput.ReadLine()) != null)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", s2);
                        }

                        if (task != null)
                        {
                            task.Wait();
                            task = null;
                            process.Dispose();

                            //http://trac.ffmpeg.org/ticket/2048
                            if (sErrorOutputResult.Contains("Could not find ref with POC") || sErrorOutputResult.Contains("Conversion failed!") || sErrorOutputResult.Contains("error while decoding"))
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "problem with hevc: Could not find ref with POC or Conversion failed! or error while decoding");
                                if (File.Exists(sImageFilename))
                                    File.Delete(sImageFilename);
                            }
                        }

                        // The first attempt that leaves an image stops the loop; if both fail, the
                        // result stays false.
                        if (File.Exists(sImageFilename))
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Dst file '{0}' exists.", sImageFilename);
                            bResult = true;
                            break;
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Dst file '{0}' doesn't exist.", sImageFilename);
                        }
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.ToString());
                }

                //wait for error output to be in sErrorOutput
                if (task != null)
                {
                    task.Wait();
                }


                return bResult;
            }
        }

        /// <summary>
        /// Replaces each single quote with the four characters '\'' and adds no surrounding quotes,
        /// so "it's" becomes "it'\''s". The result forms a valid single-quoted string only when the
        /// caller wraps it in single quotes.
        /// </summary>
        public static string QuoteString(string sFilename)
        {
            string sResult;
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                sResult = sFilename.Replace("'", "'\\''");
            }

            return sResult;

        }

        /// <summary>
        /// File.CreateText replaces an existing file. Json.NET writes the public properties of each
        /// container and encoder, with enums as numbers by default, indented with four spaces.
        /// </summary>
        public static void SaveContainersAndEncodersToJson(string sJsonFilename, List<ContainerAndEncoders> listContainers)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                using (StreamWriter file = File.CreateText(sJsonFilename))
                {
                    using (JsonTextWriter writer = new JsonTextWriter(file))
                    {
                        writer.Formatting = Formatting.Indented;
                        writer.IndentChar = ' ';
                        writer.Indentation = 4;
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(writer, listContainers);
                    }
                }
            }
        }

        /// <summary>
        /// Returns "" when no codec id matches the name (signalled by -1); otherwise returns
        /// whatever FindEncoderByAVCodecID gives for that id.
        /// </summary>
        public static string GetDefaultEncoderByCodecCommonName(string sCodecCommonName)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sEncoder = "";

                int iCodecID;

                iCodecID = GetCodecIDByName(sCodecCommonName);
                if (iCodecID == -1)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to find the codec id for codec common name'{0}'", sCodecCommonName);
                }
                else
                {
                    sEncoder = FindEncoderByAVCodecID(iCodecID);
                }

                return sEncoder;
            }
        }

        public enum CheckSupportedDimensionsStatus
        {
            Failed = 0,
            InvalidDimensions,
            InvalidEncoder,
            Success

        }

        /// <summary>
        /// Runs a tiny ffmpeg encode of a generated test pattern at the given size to learn whether
        /// the encoder accepts it. For the names "h264" and "hevc" a non-empty hardware encoder
        /// name is used instead. Failed means the process could not be run, for example when
        /// ffmpeg.exe is missing. Success means it ran and no known error line was seen, whatever
        /// its exit code.
        /// </summary>
        public static CheckSupportedDimensionsStatus CheckSupportedDimensions(string sFFMPEGPath, string sEncoderName, string sH264HWEncoder, string sHEVCHWEncoder,int iWidth, int iHeight)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sErrorOutput = "";

                if (sEncoderName == "h264")
                {
                    if (!String.IsNullOrEmpty(sH264HWEncoder))
                    {
                        sEncoderName = sH264HWEncoder;
                    }
                        
                }

                if (sEncoderName == "hevc")
                {
                    if (!String.IsNullOrEmpty(sHEVCHWEncoder))
                    {
                        sEncoderName = sHEVCHWEncoder;
                    }
                   
                }


                List<int> li = GetPixelFormatsSupportedByEncoder(sEncoderName);
                int iPixelFormat = 0;
                // The first pixel format the encoder lists is used; an empty list leaves 0.
                if (li.Count > 0)
                {
                    iPixelFormat = li[0];
                }

                string sPixFmt = String.Format("-pix_fmt {0}", PixelFormatToString(iPixelFormat));


                AVUtils.CheckSupportedDimensionsStatus csdsResult = CheckSupportedDimensionsStatus.Failed;

                string sTestOutput = "";


                Task task = null;
                Process process = null;

                try
                {
                    // Rejects sizes before starting ffmpeg; the long cast keeps the product from
                    // overflowing. 7680x4320 gives 62464 * 4448 = 277,839,872, which is allowed,
                    // while 32768x8192 gives 263168 * 8320 = 2,189,557,760, which exceeds
                    // Int32.MaxValue and returns InvalidDimensions.
                    if (((long)iWidth * 8 + 1024) * (iHeight + 128) > Int32.MaxValue)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "((iWidth * 8L) + 1024L) * (iHeight + 128L) = {0} > Int32.MaxValue {1}", ((long)iWidth * 8 + 1024) * (iHeight + 128), Int32.MaxValue);
                        return CheckSupportedDimensionsStatus.InvalidDimensions;
                    }

                    // Encodes 0.05 s of a one-second testsrc at 24 fps into rawvideo sent to the
                    // Windows null device "nul", so nothing is written to disk.
                    string sArgs = String.Format(NumberFormatInfo.InvariantInfo, @"-y -f lavfi -i testsrc=duration=1:size={0}x{1}:rate=1 -c:v {2} -t 0.05 -r 24 {3} -f rawvideo nul", iWidth, iHeight, sEncoderName, sPixFmt);

                    BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);

                    //Create a new Process, not yet is running
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = String.Format("{0}ffmpeg.exe", sFFMPEGPath),
                            Arguments = sArgs,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            RedirectStandardError = true

                        },
                        EnableRaisingEvents = true
                    };


                    

                    process.Start();

                    task = Task.Run(() =>sErrorOutput=ReadErrorOutput(process, true));

                    string s2 = "";
                    while ((s2 = process.StandardOutput.ReadLine()) != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", s2);
                        sTestOutput = sTestOutput + s2 + "\r\n";
                    }
                    // Reached once standard output closes; errors are judged only from the
                    // standard error text below.
                    csdsResult = CheckSupportedDimensionsStatus.Success;
                }
                catch (System.Exception x)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exception {0}",x.ToString());
                    //do nothing it fails
                }

                // The reader task is waited before disposing the process, so its stream is not
                // closed during a read and sErrorOutput holds the full text.
                if(task!=null)
                    task.Wait();
                process?.Dispose();

                if (csdsResult == CheckSupportedDimensionsStatus.Success)
                {
                    // Lines are compared after trimming and lowercasing, and the first line that
                    // matches either rule decides the status.
                    List<string> listLines = sErrorOutput.Split(new string[] { "\r\n" }, StringSplitOptions.None).ToList<string>();
                    foreach (string sLine in listLines)
                    {
                        string sLine2 = sLine.Trim().ToLower();
                        if (sLine2.StartsWith("error initializing output stream") && sLine2.EndsWith("width or height"))
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Error {0}", sLine);
                            csdsResult = CheckSupportedDimensionsStatus.InvalidDimensions;
                            break;
                        }

                        if (sLine2.StartsWith("unknown encoder" ))
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Error {0}", sLine);
                            csdsResult = CheckSupportedDimensionsStatus.InvalidEncoder;
                            break;
                        }
                    }
                }

                return csdsResult;
            }

            
        }

        /// <summary>
        /// Runs the check on the thread pool with empty hardware encoder names, so "h264" and
        /// "hevc" are passed to ffmpeg unchanged.
        /// </summary>
        public static async Task<CheckSupportedDimensionsStatus> CheckSupportedDimensionsAsync(string sFFMPEGPath, string sEncoderName, int iWidth, int iHeight)
        {

            CheckSupportedDimensionsStatus csdsResult = CheckSupportedDimensionsStatus.Failed;
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                await Task.Run(()=> csdsResult=CheckSupportedDimensions(sFFMPEGPath,sEncoderName, "", "",  iWidth,  iHeight));
                return csdsResult;
            }
        }

        /// <summary>
        /// The full rate is width * height * 1.5 * fps * 8 / 30 bits per second, and the floor is
        /// 1% of that. The quality level selects a factor that moves the result from the floor
        /// towards the full rate. Example: 1920x1080 at 30/1 gives 24,883,200 and a floor of
        /// 248,832; level 5 picks 0.4, giving 24,634,368 * 0.4 + 248,832 = 10,102,579.2, which
        /// truncates to 10102 Kbps.
        /// </summary>
        public static int GetBitrateKbpsByQuality(int iWidth, int iHeight, int iFPSNum, int iFPSDen, int iQuality_level_1_10)
        {
            //"# bitrate mode(bit/s)= (frame_w * frame_h *3/2) * (fps_num/fps_dem) * 8 / 30"
            double dCalculatedBitRate = (((double)iWidth * (double)iHeight * 3.0 / 2.0) * (double)iFPSNum / (double)iFPSDen * 8.0 / 30.0);

            double dMin = dCalculatedBitRate / 100.0;
            double[] dArrayBitrates = { 0.01, 0.05, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9 };
            // Only the top end is clamped; the table has 11 entries, so levels 0 to 10 each pick a
            // factor.
            if (iQuality_level_1_10 > 10)
                iQuality_level_1_10 = 10;

            int iActualBitRateKbps = (int)(((dCalculatedBitRate - dMin) * dArrayBitrates[iQuality_level_1_10] + dMin) / 1000.0);

            BBLog.Info(MethodBase.GetCurrentMethod(), "bitrate mode {0}Kbps for quality {1}={2}", iActualBitRateKbps, iQuality_level_1_10, dArrayBitrates[iQuality_level_1_10]);
            return iActualBitRateKbps;
        }

        /// <summary>
        /// Unlike the two-argument overload, it joins the lines with no separator, so callers can
        /// only search for text inside a single line.
        /// </summary>
        private static string ReadErrorOutput(Process process)
        {
            using(new LogAuto(MethodBase.GetCurrentMethod()))
            {
                String sLine = null;
                String sErrorOutput = "";
                while ((sLine = process.StandardError.ReadLine()) != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);
                    sErrorOutput += sLine;
                }

                return sErrorOutput;
            }
        }

        /// <summary>
        /// Runs ffmpeg with the given arguments and returns standard output and standard error as
        /// strings, each built from lines joined without separators. The result is true whenever
        /// the process could be started and its standard output read to the end, regardless of the
        /// exit code. An exception from starting the process propagates to the caller after the
        /// finally block has run.
        /// </summary>
        public static bool Execute(string sFFMPEGPath, string sArgs, out string sStandardOutput, out string sStandardError)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;

                string sLocalStandardError = "";

                Task task = null;
                Process process = null;
                try
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);

                    //Create a new Process, not yet is running
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = String.Format("{0}ffmpeg.exe", sFFMPEGPath),
                            Arguments = sArgs,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            RedirectStandardError = true

                        },
                        EnableRaisingEvents = true
                    };


                    process.Start();

                    //read all standard output
                    string s;

                    bool bKeepProcess = true;
                    // Standard error is read on its own task so that neither redirected pipe fills
                    // while this thread reads the other.
                    task = Task.Run(() => sLocalStandardError=ReadErrorOutput(process));

                    //"ffmpeg.exe frame=    2 fps=0.00 q=-1.0 size=       0kB time=00:00:00.08 bitrate=   8.2kbits/s speed=0.0138x "

                    sStandardOutput = "";
                    while ((s = process.StandardOutput.ReadLine()) != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", s);
                        sStandardOutput = sStandardOutput + s;

                        if (s.StartsWith("out_time_us="))
                        {
                            long iTime;
                            if (Int64.TryParse(s.Split(new char[] { '=' })[1], NumberStyles.Any, CultureInfo.InvariantCulture, out iTime))
                            {
                                double dTimeSecs = (double)iTime / 1000000.0;
                            }
                        }

                        if (!bKeepProcess)
                        {
                            process.Kill();
                        }
                    }

                    bResult = true;
                }
                finally
                {
                    // Waiting here, before disposing, ensures sLocalStandardError is complete
                    // before it is copied to the out parameter.
                    if(task!=null)
                    {
                        task.Wait();
                    }
                    process?.Dispose();
                }
               
                sStandardError = sLocalStandardError;

                return bResult;
            }
        }


        /// <summary>
        /// Decodes the file, from dStartCheckAtSecs when positive, through ffmpeg's showinfo filter
        /// into the null muxer. It reports false when execution fails or when standard error
        /// contains any of the three decode-error markers.
        /// </summary>
        public static bool IsVideoFileCorrectRaw(string sFFMPEGPath, string sFilename, double dStartCheckAtSecs)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;

                string sSeek = "";
                if (dStartCheckAtSecs > 0)
                {
                    // The start time is formatted with three decimals and an invariant dot, so
                    // 12.5 becomes "-ss 12.500"; a zero or negative start adds no seek at all.
                    sSeek = String.Format(CultureInfo.InvariantCulture, "-ss {0:0.000}", dStartCheckAtSecs);
                }

                string sArgs = String.Format(NumberFormatInfo.InvariantInfo, " {0} -i \"{1}\"  -vf showinfo -vsync 0 -start_number 0 -f null -", sSeek, sFilename);
                

                string sStandardOutput, sStandardError;
                bool bExecuteResult = Execute(sFFMPEGPath, sArgs, out sStandardOutput, out sStandardError);
                if (!bExecuteResult)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Execute error");
                }
                else
                {
                    // Execute joins standard error lines without separators, so each marker is
                    // found as long as it sits inside one line.
                    if (sStandardError.Contains("Error parsing NAL") || sStandardError.Contains("Application provided invalid") || sStandardError.Contains("error while decoding"))
                    {
                        BBLog.Warning(MethodBase.GetCurrentMethod(), "Broken file");
                    }
                    else
                        bResult = true;



                }


                return bResult;
            }
        }

    }
}
