using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using BBLogLibraryCore;

namespace VideoLibrary
{
    /// <summary>
    /// The hardware encoders a conversion may use instead of the software h264 and hevc ones,
    /// each found usable by a short test encode.
    /// </summary>
    public class AVHWEncoders
    {
        public enum TEncoderCheckResults
        {
            Success, Failed
        }

        public enum TEncoderType
        {
            H264, HEVC
        }

        /// <summary>
        /// Above 0: the settings store -1 for no hardware, 0 for any vendor, else the vendor's value.
        /// </summary>
        public enum THardwareType
        {
            Nvidia = 1, Intel_QSV, AMD_AMF
        }

        public class THardwareEncoder
        {
            public string sName;
            public TEncoderType EncoderType;
            public THardwareType HardwareType;

            public THardwareEncoder(string sName, TEncoderType EncoderType, THardwareType HardwareType)
            {
                this.sName = sName;
                this.EncoderType = EncoderType;
                this.HardwareType = HardwareType;
            }
        }

        public static THardwareEncoder[] arrSupportedHardwareEncoders = new THardwareEncoder[]
        {
            new THardwareEncoder("h264_nvenc", TEncoderType.H264, THardwareType.Nvidia),
            new THardwareEncoder("hevc_nvenc", TEncoderType.HEVC, THardwareType.Nvidia),
            new THardwareEncoder("h264_qsv", TEncoderType.H264, THardwareType.Intel_QSV),
            new THardwareEncoder("hevc_qsv", TEncoderType.HEVC, THardwareType.Intel_QSV),
            new THardwareEncoder("h264_amf", TEncoderType.H264, THardwareType.AMD_AMF),
            new THardwareEncoder("hevc_amf", TEncoderType.HEVC, THardwareType.AMD_AMF),
        };

        /// <summary>
        /// Encodes a few frames of a test pattern with the encoder; Success only when ffmpeg
        /// finishes without error, so a missing encoder, driver or device gives Failed.
        /// </summary>
        public static async Task<TEncoderCheckResults> CheckEncoderAsync(string sFFMPEGPath, THardwareEncoder pEncoder)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                try
                {
                    using (Process process = Process.Start(new ProcessStartInfo(sFFMPEGPath + "ffmpeg.exe",
                        string.Format("-v error -f lavfi -i testsrc=duration=1:size=640x480:rate=25 -c:v {0} -t 0.2 -f null -", pEncoder.sName))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                    }))
                    {
                        string sErrors = await process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync();
                        BBLog.Info(MethodBase.GetCurrentMethod(), "{0}: exit code {1} {2}", pEncoder.sName, process.ExitCode, sErrors);
                        return process.ExitCode == 0 ? TEncoderCheckResults.Success : TEncoderCheckResults.Failed;
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "{0}: {1}", pEncoder.sName, ex.Message);
                    return TEncoderCheckResults.Failed;
                }
            }
        }
    }
}
