/*
 * Cuts several clips from an input file with ffmpeg into temporary Matroska pieces and joins them
 * into the output without re-encoding; zero or one clip goes straight to AVLosslessConverter.
 * ConvertTask runs synchronously, ConvertAsync runs it on a pool thread, and Stop raises a flag
 * polled between cuts and between ffmpeg output lines. Progress counts one unit per cut plus one
 * for the join. Success needs every cut, a zero ffmpeg exit code, an existing output file and a
 * final progress report that is not refused. Pieces and list are always deleted before
 * pEndOfConvert gets the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace VideoLibrary
{
    using BBLogLibraryCore;

    /// <summary>
    /// Each instance keeps bTerminate once set, so it cannot run again after Stop.
    /// </summary>
    public class AVLosslessConverterAndMerger
    {
        private string sFFMPEGPath;
        private string sInputFile;
        private int iAudioStreamIndex;
        private AVClips pClips;
        private string sOutputFile;
        /// <summary>
        /// Receives (done, total) and returns whether to keep going.
        /// </summary>
        private AVLosslessConverter.ConvertProgress pConvertProgress;
        private AVLosslessConverter.EndOfConvert pEndOfConvert;
        /// <summary>
        /// Set by Stop from any thread and read by ConvertTask at each checkpoint.
        /// </summary>
        private bool bTerminate;

        public AVLosslessConverterAndMerger(string sFFMPEGPath, string sInputFile, int iAudioStreamIndex, AVClips pClips, string sOutputFile, AVLosslessConverter.ConvertProgress pConvertProgress, AVLosslessConverter.EndOfConvert pEndOfConvert)
        {
            using (LogAuto pLogAuto = new LogAuto(MethodBase.GetCurrentMethod()))
            {
                this.sFFMPEGPath = sFFMPEGPath;
                this.sInputFile = sInputFile;
                this.iAudioStreamIndex = iAudioStreamIndex;
                this.pClips = pClips;
                this.sOutputFile = sOutputFile;
                this.pConvertProgress = pConvertProgress;
                this.pEndOfConvert = pEndOfConvert;
            }
        }

        /// <summary>
        /// Empties ffmpeg's stderr into the log on a separate task, so a full stderr pipe cannot
        /// block ffmpeg while stdout is read.
        /// </summary>
        private void ReadErrorOutput(Process process)
        {
            using (LogAuto pLogAuto = new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sLine = null;

                while ((sLine = process.StandardError.ReadLine()) != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);
                }
            }
        }

        /// <summary>
        /// Blocks until the job ends. Exceptions are logged, not thrown, and give a false result.
        /// </summary>
        private bool ConvertTask()
        {
            using (LogAuto pLogAuto = new LogAuto(MethodBase.GetCurrentMethod()))
            {
                bool bRet = false;
                Task pddd = null;
                Process process = null;
                List<string> pDeleteFiles = new List<string>();
                string sConcat = "";
                try
                {
                    // No join is needed here. The single converter writes straight to sOutputFile
                    // with the caller's progress callback and a null end callback, so
                    // pEndOfConvert still fires only once. An empty clip list passes a null clip.
                    if (pClips == null || pClips.Clips.Count <= 1)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "pClips == null || (pClips.Clips.Count {0} <= 1)", pClips == null ? 0 : pClips.Clips.Count);

                        AVLosslessConverter pAVLosslessConverter = new AVLosslessConverter(sFFMPEGPath,
                            sInputFile,
                            iAudioStreamIndex,
                            pClips == null || pClips.Clips.Count == 0 ? null : pClips.Clips[0],
                            sOutputFile,
                            pConvertProgress,
                            null);
                        bRet = pAVLosslessConverter.ConvertTask();
                    }
                    else
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "pClips != null && (pClips.Clips.Count {0} > 1)", pClips.Clips.Count);

                        // For example, 2 clips give a scale of 3: cuts report 1 and 2, the join
                        // moves from 2 toward 3, and the closing call reports 3 of 3.
                        double dDuration = pClips.Clips.Count + 1;
                        double dCurrent = 0.0;
                        bool bContinue = true;
                        bool bCutsDone = true;
                        bool bJoined = false;
                        for (int i = 0; i < pClips.Clips.Count; i++)
                        {
                            // Pieces are always Matroska, whatever the output type, e.g.
                            // "movie.mp4" gives "movie.mp4_0.mkv". The joined container is chosen
                            // by ffmpeg from sOutputFile's extension.
                            string sTempFile = string.Format("{0}_{1}.mkv", sOutputFile, i);
                            // The name is listed before its cut runs, so a partly written piece is
                            // also deleted, and the list keeps the join order.
                            pDeleteFiles.Add(sTempFile);

                            // Cuts get no callbacks; this loop reports them in whole units.
                            AVLosslessConverter pAVLosslessConverter = new AVLosslessConverter(sFFMPEGPath,
                                sInputFile,
                                iAudioStreamIndex,
                                pClips.Clips[i],
                                sTempFile,
                                null,
                                null);
                            // A failed cut fails the whole result, so that the caller converts
                            // the clips another way.
                            if (pAVLosslessConverter.ConvertTask() == false)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "pAVLosslessConverter.ConvertTask error {0}, {1}:{2}",
                                    sInputFile, pClips.Clips[i].StartSecs, pClips.Clips[i].LengthSecs);
                                bCutsDone = false;
                                break;
                            }

                            if (pConvertProgress != null)
                            {
                                bContinue = pConvertProgress(++dCurrent, dDuration);
                            }

                            // Stop is treated like a callback that answered false.
                            if (bTerminate)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "bTerminate is true -> set bContinue to flase");
                                bContinue = !bTerminate;
                            }

                            // A cancel here skips the join and the closing report, so the result
                            // is false.
                            if (bContinue == false)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "bContinue is false -> exit");
                                break;
                            }
                        }

                        if (bContinue && bCutsDone)
                        {
                            // The list file "<output>.txt" replaces any earlier file of that name.
                            sConcat = sOutputFile + ".txt";

                            if (File.Exists(sConcat))
                            {
                                File.Delete(sConcat);
                            }

                            using (StreamWriter pStreamWriter = File.CreateText(sConcat))
                            {
                                foreach (string s in pDeleteFiles)
                                {
                                    // Pieces are listed in clip order.
                                    pStreamWriter.WriteLine(string.Format("file '{0}'", AVUtils.QuoteString(s)));
                                }
                            }

                            string sArgs = "-y -progress pipe:1 ";
                            // The concat demuxer reads the list, with -safe 0 allowing its paths,
                            // and both streams are copied unchanged. -progress pipe:1 gives the
                            // out_time_us lines parsed below.
                            sArgs += string.Format(NumberFormatInfo.InvariantInfo, "-f concat -async 1 -safe 0 -i \"{0}\" -acodec copy -vcodec copy \"{1}\"", sConcat, sOutputFile);
                            BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);

                            process = new Process()
                            {
                                StartInfo = new ProcessStartInfo()
                                {
                                    FileName = sFFMPEGPath + @"ffmpeg.exe",
                                    Arguments = sArgs,
                                    UseShellExecute = false,
                                    RedirectStandardOutput = true,
                                    CreateNoWindow = true,
                                    RedirectStandardError = true
                                },
                                EnableRaisingEvents = true
                            };

                            process.Start();
                            string sLine = null;

                            pddd = Task.Run(() =>
                            {
                                ReadErrorOutput(process);
                            });

                            while ((sLine = process.StandardOutput.ReadLine()) != null)
                            {
                                // https://stackoverflow.com/questions/10473800/formatting-a-number-with-invariant-culture-using-standard-format-strings
                                BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);

                                // The join's out_time_us, over the length of all clips, fills
                                // its single reserved unit before the closing full-scale call.
                                if (sLine.StartsWith("out_time_us="))
                                {
                                    long lTime = 0;

                                    if (long.TryParse(sLine.Split('=')[1], NumberStyles.Any, CultureInfo.InvariantCulture, out lTime))
                                    {
                                        // Microseconds become seconds. For example, clips of 20 s
                                        // and 40 s with out_time_us=15000000 give 15/60 = 0.25 and
                                        // a report of 2.25 of 3. Math.Min stops the fraction from
                                        // passing 1.
                                        double dT = lTime / 1000000.0;

                                        if (pConvertProgress != null)
                                        {
                                            bContinue = pConvertProgress(dCurrent + Math.Min(dT / pClips.Clips.Sum(x => x.LengthSecs), 1.0), dDuration);
                                        }
                                    }
                                }

                                if (bTerminate)
                                {
                                    BBLog.Info(MethodBase.GetCurrentMethod(), "bTerminate is true -> set bContinue to flase");
                                    bContinue = !bTerminate;
                                }

                                // Killing ffmpeg ends its stdout, so the loop finishes. bContinue
                                // stays false, which already makes the result false.
                                if (bContinue == false)
                                {
                                    process.Kill();
                                }
                            }

                            // A failed join, such as a missing piece or an output that can't be
                            // written, ends with a non-zero exit code.
                            process.WaitForExit();
                            bJoined = process.ExitCode == 0;
                        }

                        if (bContinue && pConvertProgress != null)
                        {
                            // This last report is made unless the run was cancelled, and if the
                            // callback returns false the result is false.
                            bContinue = pConvertProgress(dDuration, dDuration);
                        }

                        // A zero exit code alone is not enough: the output file must also exist.
                        if (bContinue == true && bCutsDone && bJoined && File.Exists(sOutputFile))
                        {
                            bRet = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.ToString());
                }
                finally
                {
                    // Cleanup runs on every path and removes only the pieces and the list file.
                    foreach (string s in pDeleteFiles)
                    {
                        if (File.Exists(s))
                        {
                            File.Delete(s);
                        }
                    }

                    if (File.Exists(sConcat))
                    {
                        File.Delete(sConcat);
                    }
                }

                // The stderr task is waited for after cleanup and finishes once ffmpeg has closed
                // stderr. process is null when no join ran.
                if (pddd != null)
                {
                    pddd.Wait();
                }
                process?.Dispose();

                // Reports the result exactly once per call, also after an exception.
                if (pEndOfConvert != null)
                {
                    pEndOfConvert(bRet);
                }

                return bRet;
            }
        }

        /// <summary>
        /// Moves the blocking ConvertTask onto a pool thread and returns its result to the awaiting
        /// caller.
        /// </summary>
        public async Task<bool> ConvertAsync()
        {
            using (LogAuto pLogAuto = new LogAuto(MethodBase.GetCurrentMethod()))
            {
                return await Task.Factory.StartNew<bool>(ConvertTask);
            }
        }

        /// <summary>
        /// Does not stop a cut in progress. The flag is seen once that AVLosslessConverter run
        /// returns, or on the next stdout line of the join.
        /// </summary>
        public void Stop()
        {
            using (LogAuto pLogAuto = new LogAuto(MethodBase.GetCurrentMethod()))
            {
                bTerminate = true;
            }
        }
    }
}
