/*
 * Joins a list of media clips into one output file by running the external ffmpeg.exe with its
 * concat demuxer. MergeAsync runs MergeTask on a worker thread. MergeTask writes a temporary list
 * file next to the output, sums the clip lengths as the progress total and starts the converter.
 * It turns the converter's progress lines into calls to the MergeProgress delegate, and a false
 * return from that delegate ends the converter. The error stream is drained on a second task, the
 * list file is removed afterwards, and EndOfMerge receives the same result that MergeAsync
 * returns.
 */
using BBLogLibraryCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VideoLibrary
{
    public class AVMerger
    {
        /// <summary>
        /// Receives the seconds written so far and the summed clip length in seconds; returning
        /// false cancels the merge.
        /// </summary>
        public delegate bool MergeProgress(double dCurrentValue, double dTotal);

        public delegate void EndOfMerge(bool bResult);

        String sFFMPEGPath;
        List<String> listClipsFiles;
        /// <summary>
        /// Index among the first input's audio streams that is kept in the output.
        /// </summary>
        int iAudioStreamIndex = -1;
        bool bDisableReencoding;
        String sOutputFile;
        String sAdditionalInputs;
        String sFiltersParameters;
        String sProfileOptions;
        MergeProgress pMergeProgress;
        EndOfMerge pEndOfMerge;

        public AVMerger(String sFFMPEGPath, List<String> listClipsFiles, int iAudioStreamIndex, bool bDisableReencoding, String sOutputFile, List<string> listAdditionalInputs, String sFiltersParameters, String sProfileOptions, MergeProgress pMergeProgress, EndOfMerge pEndOfMerge)
        {
            using (LogAuto l = new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                this.sFFMPEGPath = sFFMPEGPath;
                this.listClipsFiles = listClipsFiles;
                this.iAudioStreamIndex = iAudioStreamIndex;
                this.bDisableReencoding = bDisableReencoding;
                this.sOutputFile = sOutputFile;
                this.sAdditionalInputs = "";
                if (listAdditionalInputs != null)
                {
                    foreach (String sAdditionalInput in listAdditionalInputs)
                    {
                        // Each extra file becomes its own -i option after the clip list, so in the
                        // converter's numbering it is input 1, 2 and so on, which the filter
                        // parameters can refer to.
                        sAdditionalInputs += String.Format(" -i \"{0}\" ", sAdditionalInput);
                    }
                }
                this.sFiltersParameters = sFiltersParameters;
                this.sProfileOptions = sProfileOptions;
                this.pMergeProgress = pMergeProgress;
                this.pEndOfMerge = pEndOfMerge;
            }
        }

        /// <summary>
        /// Runs on its own task so the redirected error pipe keeps being emptied while the main
        /// loop reads standard output; otherwise a full pipe could stall the converter. It returns
        /// when the process closes the stream.
        /// </summary>
        void ReadErrorOutput(Process process)
        {
            using (LogAuto l = new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                String sLine = null;
                while ((sLine = process.StandardError.ReadLine()) != null)
                {
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);
                }
            }
        }

        bool MergeTask()
        {
            using (LogAuto l = new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                Task taskErrorOutput = null;
                Process process = null;
                String sFileClips = "";

                try
                {
                    if (listClipsFiles.Count > 0)
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Reencode = {0}", !bDisableReencoding);

                        // Input 0 is the concatenated clip list. The trailing ? makes each map
                        // optional, so a missing audio, video or subtitle stream is skipped
                        // instead of failing the run.
                        String sMaps = String.Format(NumberFormatInfo.InvariantInfo, "-map 0:a:{0}? -map 0:v:0? -map 0:s:0?", iAudioStreamIndex);
                        String sCopyCodecStrings;
                        if (bDisableReencoding)
                        {
                            sCopyCodecStrings = String.Format(NumberFormatInfo.InvariantInfo, "-vcodec copy -acodec copy -scodec copy");
                        }
                        else
                        {
                            sCopyCodecStrings = "";
                        }

                        // The list file takes the output path plus .txt, and any file already
                        // there is replaced.
                        sFileClips = sOutputFile + ".txt";
                        if (File.Exists(sFileClips))
                        {
                            File.Delete(sFileClips);
                        }

                        double dTotalTime = 0;

                        using (StreamWriter sw = File.CreateText(sFileClips))
                        {
                            foreach (String sCurClip in listClipsFiles)
                            {
                                sw.WriteLine(String.Format("file '{0}'", AVUtils.QuoteString(sCurClip)));
                                // The total is the plain sum of the clip lengths and serves as the
                                // denominator for progress; for example, clips of 10.0 and 20.0
                                // seconds give 30.0.
                                dTotalTime += AVUtils.GetMovieLength(sCurClip, sFFMPEGPath);
                            }
                        }

                        // -y overwrites an existing output, and -progress pipe:1 writes key=value
                        // progress lines to standard output, which the loop below parses.
                        String sArgs = "-y -progress pipe:1 ";
                        // input must be a text file
                        sArgs += String.Format(NumberFormatInfo.InvariantInfo, "-f concat -async 1 -safe 0 -i \"{0}\" {1} {2} {3} {4} {5} \"{6}\"", sFileClips, sAdditionalInputs, sFiltersParameters, sProfileOptions, sMaps, sCopyCodecStrings, sOutputFile);

                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);

                        // The path is prefixed as given, so sFFMPEGPath must be empty or end with
                        // a directory separator.
                        process = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = sFFMPEGPath + "ffmpeg.exe",
                                Arguments = sArgs,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                                RedirectStandardError = true
                            },
                            EnableRaisingEvents = true
                        };
                        process.Start();

                        String sLine = null;

                        bool bContinue = true;

                        // Started only after the process, since it reads the redirected stream;
                        // its being non-null later also marks that a converter was started.
                        taskErrorOutput = Task.Run(() =>
                        {
                            ReadErrorOutput(process);
                        });

                        while ((sLine = process.StandardOutput.ReadLine()) != null)
                        {
                            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);

                            if (sLine.StartsWith("out_time_us="))
                            {
                                long lTimeUS = 0;
                                if (long.TryParse(sLine.Split('=')[1], NumberStyles.Any, CultureInfo.InvariantCulture, out lTimeUS))
                                {
                                    // Microseconds become seconds: out_time_us=2500000 is reported
                                    // as 2.5 against the total.
                                    double dTimeSec = lTimeUS / 1000000.0;
                                    if (pMergeProgress != null)
                                    {
                                        bContinue = pMergeProgress(dTimeSec, dTotalTime);
                                    }
                                }
                            }

                            // Cancelling ends the converter; the loop then keeps reading until its
                            // output stream closes.
                            if (!bContinue)
                            {
                                process.Kill();
                            }
                        }

                        process.WaitForExit();

                        if (bContinue && pMergeProgress != null)
                        {
                            // A final call reports 100% unless the merge was cancelled; its return
                            // value also decides the result, so returning false here marks the
                            // merge failed even after the converter has finished.
                            bContinue = pMergeProgress(dTotalTime, dTotalTime);
                        }

                        // Success means that no exception occurred, the last progress call did
                        // not cancel and the converter exited with code 0.
                        if (bContinue && process.ExitCode == 0)
                        {
                            bResult = true;
                        }
                    }
                    else
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "There are no files to merge.");
                    }
                }
                catch (Exception e)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exception {0}", e.Message);
                    // A started converter is ended, so that its error output closes and the wait
                    // below returns.
                    if (taskErrorOutput != null)
                    {
                        process.Kill();
                    }
                }
                finally
                {
                    // Runs on success, failure or cancellation, so the temporary list never
                    // outlives the merge. When no clips were given, no list was named and nothing
                    // is deleted.
                    if (File.Exists(sFileClips))
                    {
                        File.Delete(sFileClips);
                    }
                }

                // Waiting for the reader after the try ensures all error lines are logged before
                // the process object is disposed.
                if (taskErrorOutput != null)
                {
                    taskErrorOutput.Wait();
                }
                process?.Dispose();

                // The end callback runs on the worker thread before the task returned by
                // MergeAsync completes.
                if (pEndOfMerge != null)
                {
                    pEndOfMerge(bResult);
                }

                return bResult;
            }
        }

        public async Task<bool> MergeAsync()
        {
            using (LogAuto l = new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                // StartNew runs the blocking MergeTask on a thread-pool thread, so the caller is
                // not held while the converter runs.
                return await Task<bool>.Factory.StartNew(MergeTask);
            }
        }
    }
}
