using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;

namespace VideoLibrary
{
    /// <summary>
    /// The AVClipper class.
    /// Makes a clips using ffmpeg.exe.
    /// </summary>
    public class AVClipper
    {
        private string sFFMPEGPath;
        private string sInputFile;
        private double dFrom;
        private double dTo;
        private string sOutputFile;

        private bool bReencode;

        /// <summary>
        /// Progress callback
        /// </summary>
        /// <param name="dCurrentValue">Processed seconds</param>
        /// <param name="dTotal">Total seconds</param>
        /// <returns>true to continue false to cancel</returns>
        public delegate bool ClipProgress(double dCurrentValue, double dTotal);
        private ClipProgress pClipProgress;

        /// <summary>
        /// End of progress callback
        /// </summary>
        /// <param name="bResult">The result of the operation</param>
        public delegate void EndOfClip(bool bResult);
        private EndOfClip pEndOfClip;

        /// <summary>
        /// Constructor  
        /// </summary>
        /// <param name="sFFMPEGPath">path to folder containing ffmpeg.exe and ffprobe.exe</param>
        /// <param name="sInputFile">Input file</param>
        /// <param name="dFrom">From secs</param>
        /// <param name="dTo">To secs</param>
        /// <param name="sOutputFile">Output movie filename</param>
        /// <param name="bReencode">Reencode output movie file</param>
        /// <param name="pClipProgress">Progress callback</param>
        /// <param name="pEndOfClip">End of progress callback</param>
        public AVClipper(string sFFMPEGPath, string sInputFile, double dFrom, double dTo, string sOutputFile, bool bReencode, ClipProgress pClipProgress, EndOfClip pEndOfClip)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                this.sFFMPEGPath = sFFMPEGPath;
                this.sInputFile = sInputFile;
                this.dFrom = dFrom;
                this.dTo = dTo;
                this.sOutputFile = sOutputFile;
                this.bReencode = bReencode;

                this.pClipProgress = pClipProgress;
                this.pEndOfClip = pEndOfClip;
            }
        }

        /// <summary>
        /// Helper function, performs actual job of clipping.
        /// Displays progress and allows cancelling.
        /// </summary>
        /// <returns>true if succeeded</returns>
        private bool MakeClipTask()
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                bool bRet = false;

                try
                {
                    string sArgs = "-y -progress pipe:1 ";
                    // -ss comes before -i, so ffmpeg seeks the input; the length passed with -t is
                    // dTo - dFrom, so from 10 and to 25 gives "-t 15.00". Without re-encoding,
                    // streams are copied, and cuts then fall on keyframes.
                    sArgs += String.Format(NumberFormatInfo.InvariantInfo, "-ss {0:0.00} -i \"{1}\" -t {2:0.00} {3} \"{4}\"", dFrom, sInputFile?.Replace("\"", "\\\""), dTo - dFrom, bReencode ? "" : "-vcodec copy -acodec copy", sOutputFile?.Replace("\"", "\\\""));
                    BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);

                    // Start ffmpeg and get output
                    using Process process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = sFFMPEGPath + "ffmpeg.exe",
                            Arguments = sArgs,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            RedirectStandardError = false
                        },

                        EnableRaisingEvents = true
                    };

                    process.Start();

                    string sLine = null;

                    bool bContinue = true;

                    while ((sLine = process.StandardOutput.ReadLine()) != null)
                    {
                        BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);

                        if (sLine.StartsWith("out_time_us="))
                        {
                            long lTotalUs = 0;
                            if (Int64.TryParse(sLine.Split('=')[1], NumberStyles.Any, CultureInfo.InvariantCulture, out lTotalUs))
                            {
                                double dCurrentValue = (double)lTotalUs / 1000000.0;

                                if (pClipProgress != null)
                                {
                                    // The total passed to the callback is the clip length, not the
                                    // movie length.
                                    bContinue = pClipProgress(dCurrentValue, dTo - dFrom);
                                }
                            }
                        }

                        // break if requested so
                        if (!bContinue)
                        {
                            process.Kill();
                        }
                    }

                    process.WaitForExit();

                    // The final 100 percent call, after a clip that was not cancelled, decides the
                    // result in the same way as in AppendSilentAudioTrack; so does ffmpeg's exit
                    // code.
                    if (bContinue && pClipProgress != null)
                    {
                        bContinue = pClipProgress(dTo - dFrom, dTo - dFrom);
                    }

                    if (bContinue && process.ExitCode == 0)
                    {
                        bRet = true;
                    }
                }
                catch (System.Exception ex)
                {
                    BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.Message);
                }

                // pEndOfClip is called on the worker thread, after failure or cancel as well, with
                // the same result that is returned.
                if (pEndOfClip != null)
                {
                    pEndOfClip(bRet);
                }
                return bRet;
            }
        }

        /// <summary>
        /// Clip method public method
        /// </summary>
        /// <returns>true if succeeded</returns>
        public async Task<bool> MakeClipAsync()
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                return await Task.Factory.StartNew(() => MakeClipTask());
            }
        }

        /// <summary>
        /// GetKeyframesTimestamps() used to extract timestamps for all keyframes
        /// </summary>
        /// <param name="sFFMPEGPath">path to folder containing ffmpeg.exe and ffprobe.exe</param>
        /// <param name="sMovieFilename">movie filename or url</param>
        /// <returns>List of timestamps sorted in ascending order</returns>
        public static List<double> GetKeyframesTimestamps(string sFFMPEGPath, string sMovieFilename)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                List<double> retTimestamps = new List<double>();
                try
                {
                    using Process process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = sFFMPEGPath + "ffprobe.exe",
                            Arguments = "-skip_frame nokey -select_streams v -show_frames -show_entries frame=pts_time,pict_type \"" + sMovieFilename?.Replace("\"", "\\\"") + "\"", // parameter: imput filename
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true,
                            // Not redirected: an error pipe that nobody reads could fill and
                            // block ffprobe.
                            RedirectStandardError = false
                        },

                        EnableRaisingEvents = true
                    };

                    process.Start();

                    string sLine = null;

                    while ((sLine = process.StandardOutput.ReadLine()) != null)
                    {
                        BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "ffprobe.exe {0}", sLine);

                        if (sLine.Contains("pts_time"))
                        {
                            string[] arr = sLine.Split('=');
                            // Lines like "pts_time=N/A" fail TryParse and are skipped.
                            if (arr.Length == 2)
                            {
                                double timestamp;
                                if (double.TryParse(arr[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out timestamp))
                                {
                                    retTimestamps.Add(timestamp);
                                }
                            }
                        }
                    }

                    BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Found {0} keyframes", retTimestamps.Count);
                }
                catch (Exception e)
                {
                    BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", e.Message);
                }
                // On an exception the timestamps gathered so far are returned rather than an empty
                // list.
                return retTimestamps;
            }
        }
    }
}
