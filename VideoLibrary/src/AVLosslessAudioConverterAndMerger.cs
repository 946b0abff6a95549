/*
 * Cuts several clips from one audio stream of an input file with ffmpeg and joins them into one
 * output without re-encoding; zero or one clip is handed straight to AVLosslessAudioConverter.
 * ConvertTask does the work on the calling thread, ConvertAsync runs it on a pool thread, and Stop
 * sets a flag that ConvertTask checks after each cut and each ffmpeg output line. Progress is
 * reported on a scale of clip count plus one: one unit per finished cut and one for the join.
 * Temporary pieces and the concat list are deleted before the end callback receives the result.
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
    /// bTerminate is never cleared, so after Stop any later run on the same instance stops at its
    /// first check.
    /// </summary>
    public class AVLosslessAudioConverterAndMerger
    {
        private string sFFMPEGPath;
        private string sInputFile;
        private int iAudioStreamIndex;
        private AVClips pClips;
        private string sOutputFile;
        /// <summary>
        /// Called as (done, total); a false return cancels the run.
        /// </summary>
        private AVLosslessAudioConverter.ConvertProgress pConvertProgress;
        private AVLosslessAudioConverter.EndOfConvert pEndOfConvert;
        /// <summary>
        /// Written by Stop, possibly from another thread, and polled by ConvertTask.
        /// </summary>
        private bool bTerminate;

        public AVLosslessAudioConverterAndMerger(string sFFMPEGPath, string sInputFile, int iAudioStreamIndex, AVClips pClips, string sOutputFile, AVLosslessAudioConverter.ConvertProgress pConvertProgress, AVLosslessAudioConverter.EndOfConvert pEndOfConvert)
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
        /// Drains ffmpeg's stderr into the log until the stream closes. It runs on its own task so
        /// that stderr is emptied while the main thread reads stdout, and neither redirected pipe
        /// fills and stalls ffmpeg.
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
        /// Returns true only on full success. An exception is logged and leaves the result false.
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
                    // With zero or one clip no join is needed. The single converter writes
                    // sOutputFile directly and gets the caller's progress callback. Its end
                    // callback is null, so pEndOfConvert fires only once, below. With no clips it
                    // is given a null clip.
                    if (pClips == null || pClips.Clips.Count <= 1)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "pClips == null || (pClips.Clips.Count {0} <= 1)", pClips == null ? 0 : pClips.Clips.Count);

                        AVLosslessAudioConverter pAVLosslessAudioConverter = new AVLosslessAudioConverter(sFFMPEGPath,
                            sInputFile,
                            iAudioStreamIndex,
                            pClips == null || pClips.Clips.Count == 0 ? null : pClips.Clips[0],
                            sOutputFile,
                            pConvertProgress,
                            null);
                        bRet = pAVLosslessAudioConverter.ConvertTask();
                    }
                    else
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "pClips != null && (pClips.Clips.Count {0} > 1)", pClips.Clips.Count);

                        // For example, 3 clips give dDuration 4, cut reports of 1, 2 and 3, join
                        // progress between 3 and 4, and a final report of 4 of 4.
                        double dDuration = pClips.Clips.Count + 1;
                        double dCurrent = 0.0;
                        bool bContinue = true;
                        bool bCutsDone = true;
                        bool bJoined = false;
                        for (int i = 0; i < pClips.Clips.Count; i++)
                        {
                            // Pieces sit beside the output and keep its extension, e.g. "song.m4a"
                            // gives "song.m4a_0.m4a" and "song.m4a_1.m4a".
                            var sTempFile = string.Format("{0}_{1}{2}", sOutputFile, i, new FileInfo(sOutputFile).Extension);
                            // The name is recorded before its cut runs, so a half-written piece is
                            // still deleted in finally. The list order is also the join order.
                            pDeleteFiles.Add(sTempFile);

                            AVLosslessAudioConverter pAVLosslessAudioConverter = new AVLosslessAudioConverter(sFFMPEGPath,
                                sInputFile,
                                iAudioStreamIndex,
                                pClips.Clips[i],
                                sTempFile,
                                null,
                                null);
                            // A failed cut fails the whole result, so no join is made with a
                            // piece missing.
                            if (pAVLosslessAudioConverter.ConvertTask() == false)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "pAVLosslessAudioConverter.ConvertTask error {0}, {1}:{2}",
                                    sInputFile, pClips.Clips[i].StartSecs, pClips.Clips[i].LengthSecs);
                                bCutsDone = false;
                                break;
                            }

                            if (pConvertProgress != null)
                            {
                                bContinue = pConvertProgress(++dCurrent, dDuration);
                            }

                            // A Stop call becomes the same cancel as a false callback answer.
                            if (bTerminate)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "bTerminate is true -> set bContinue to flase");
                                bContinue = !bTerminate;
                            }

                            // Leaving with bContinue false skips the join and the final report, so
                            // the result is false.
                            if (bContinue == false)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "bContinue is false -> exit");
                                break;
                            }
                        }

                        if (bContinue && bCutsDone)
                        {
                            // The list is written as "<output>.txt", and any old file of that name
                            // is replaced.
                            sConcat = sOutputFile + ".txt";

                            if (File.Exists(sConcat))
                            {
                                File.Delete(sConcat);
                            }

                            using (StreamWriter pStreamWriter = File.CreateText(sConcat))
                            {
                                foreach (string s in pDeleteFiles)
                                {
                                    pStreamWriter.WriteLine(string.Format("file '{0}'", AVUtils.QuoteString(s)));
                                }
                            }

                            // -progress pipe:1 sends key=value progress to stdout, and -safe 0
                            // lets the concat demuxer accept the list's paths. The copy codecs
                            // join the pieces without re-encoding, and -y overwrites an existing
                            // output.
                            string sArgs = "-y -progress pipe:1 ";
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

                                // -progress pipe:1 writes key=value lines to stdout. The join's
                                // out_time_us, over the length of all clips, fills its single
                                // unit before the final 4/4 style report.
                                if (sLine.StartsWith("out_time_us="))
                                {
                                    long lTime = 0;

                                    if (long.TryParse(sLine.Split('=')[1], NumberStyles.Any, CultureInfo.InvariantCulture, out lTime))
                                    {
                                        // out_time_us is in microseconds. For example, 3 clips
                                        // totalling 60 s and out_time_us=30000000 give dT 30, a
                                        // fraction of 0.5 and a report of 3.5 of 4. Math.Min caps
                                        // the fraction at 1 if ffmpeg reports past the summed
                                        // length.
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

                                // Killing ffmpeg closes stdout and ends the loop. The result stays
                                // false because bContinue stays false.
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

                        // The final full-scale report is sent unless the run was cancelled. Its
                        // return value decides the result, so a callback answering false here
                        // makes the whole run return false.
                        if (bContinue && pConvertProgress != null)
                        {
                            bContinue = pConvertProgress(dDuration, dDuration);
                        }

                        // bJoined can only be true when every cut finished, because the join runs
                        // only then.
                        if (bContinue == true && bJoined)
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
                    // Runs on success, failure and exception alike, and removes only the pieces
                    // and the list, never sOutputFile.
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

                // The stderr reader is awaited after cleanup and ends once ffmpeg closes stderr.
                // process is still null if the join never started.
                if (pddd != null)
                {
                    pddd.Wait();
                }
                process?.Dispose();

                if (pEndOfConvert != null)
                {
                    pEndOfConvert(bRet);
                }

                return bRet;
            }
        }

        /// <summary>
        /// Runs ConvertTask on a pool thread, so both callbacks are invoked from that thread.
        /// </summary>
        public async Task<bool> ConvertAsync()
        {
            using (LogAuto pLogAuto = new LogAuto(MethodBase.GetCurrentMethod()))
            {
                return await Task.Factory.StartNew<bool>(ConvertTask);
            }
        }

        /// <summary>
        /// Only sets the flag. A cut already running in AVLosslessAudioConverter is not
        /// interrupted, so the flag is seen after that cut ends or at ffmpeg's next join output
        /// line.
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
