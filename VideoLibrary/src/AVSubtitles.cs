/*
 * Wraps ffmpeg.exe command lines for subtitle work: pulling one subtitle stream out of a movie,
 * trimming a subtitle file to a time window, cutting several windows and joining them, and muxing
 * a subtitle file into a video. Each job builds an argument string and starts ffmpeg from the
 * given folder with both output streams redirected. A pool task logs standard error while the
 * calling thread reads the key=value progress lines from standard output and turns out_time_us
 * values into seconds for a Progress callback. A job stops early when the callback returns false
 * or Stop has set the object's flag, and each public async method only runs the blocking task
 * method on a separate task. CutterAndMerger chains the other jobs by calling
 * Extractor.ExtractTask and Cutter.CutTask directly, writes an ffmpeg concat list and deletes its
 * temporary files at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BBLogLibraryCore;

namespace VideoLibrary {
    /// <summary>
    /// Groups the four job classes and the two callback types they share; it holds no state of its
    /// own.
    /// </summary>
    public class AVSubtitles {

        /// <summary>
        /// Called with elapsed seconds and the job's total seconds; returning false makes the
        /// running job kill ffmpeg and report failure. It runs on the thread that executes the task
        /// method, which for the async entry points is the separate task, not the caller's thread.
        /// </summary>
        public delegate bool Progress (double dCurrentValue, double dTotal);
        /// <summary>
        /// Receives the job's final result once, after the stderr reader has been waited on;
        /// Extractor, Cutter and CutterAndMerger call it, SoftSubs does not.
        /// </summary>
        public delegate void EndOfProcess (bool bResult);


        /// <summary>
        /// Copies subtitle stream number iSubtitlesStreamOrder, counted among subtitle streams only
        /// as in -map 0:s:N, from a movie into its own file.
        /// </summary>
        public class Extractor {
            /// <summary>
            /// Folder prefix joined directly with "ffmpeg.exe", so it needs its trailing separator,
            /// e.g. "C:\tools\" gives "C:\tools\ffmpeg.exe".
            /// </summary>
            private string sFFMPEGPath;
            private string sMovieName;
            private int iSubtitlesStreamOrder;
            private string sSubtilesFilename;
            /// <summary>
            /// Set by Stop, possibly from another thread, and read once per output line in
            /// ExtractTask; nothing clears it, so a second run of the same object is stopped at its
            /// first output line.
            /// </summary>
            private bool bTerminate;

            private AVSubtitles.Progress pExtractProgress;
            private AVSubtitles.EndOfProcess pEndOfExtract;

            /// <summary>
            /// Only stores its arguments; nothing is checked or started until ExtractTask runs.
            /// </summary>
            public Extractor (String sFFMPEGPath, String sMovieName, int iSubtitlesStreamOrder, String sSubtilesFilename, AVSubtitles.Progress pExtractProgress, AVSubtitles.EndOfProcess pEndOfExtract) {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    this.sFFMPEGPath = sFFMPEGPath;
                    this.sMovieName = sMovieName;
                    this.iSubtitlesStreamOrder = iSubtitlesStreamOrder;
                    this.sSubtilesFilename = sSubtilesFilename;
                    this.pExtractProgress = pExtractProgress;
                    this.pEndOfExtract = pEndOfExtract;
                }
            }

            /// <summary>
            /// Returns only when ffmpeg closes standard error, so waiting on the task that runs it
            /// means every stderr line has been logged before the job reports its result.
            /// </summary>
            private void ReadErrorOutput (Process process) {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    String sLine = null;
                    while ((sLine = process.StandardError.ReadLine ()) != null) {
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "ffmpeg.exe {0}", sLine);
                    }
                }
            }

            ///<summary>
            /// Med ffmpeg je vyriznu titulky ze souboru a ulozi je do noveho souboru.
            /// Napr:
            /// "z:\BigBuckBunny_310x180.m4v"
            /// ffmpeg.exe -i D:\APPS\testsub\BigBuckBunny_310x180.m4v -map 0:s:1 BigBuckBunny.srt
            /// </summary>
            internal bool ExtractTask () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    // Starts false, so an exception anywhere in the try block leaves the job
                    // reported as failed.
                    bool bResult = false;

                    // Declared outside the try so the code after the catch can wait on the reader
                    // and dispose the process even when a step throws; if Start throws, process is
                    // set but the reader task is still null.
                    Task pTaskReadOutput = null;
                    Process process = null;

                    try {

                        String sArgs = "-y -progress pipe:1 ";    // -y znamena "overwrite output file"
                                                                  // -progress pipe:1 znamena "pipe to standard output"

                        // nejdriv zjistim delku celeho filmu, abych na jeji zaklade mohl odhadovat postup v % ukazovany uzivateli
                        double dMl = AVUtils.GetMovieLength (sMovieName, sFFMPEGPath);
                        // The stream order and paths go into the command with invariant
                        // formatting, the paths inside double quotes so spaces survive; order 1
                        // gives -map 0:s:1, the second subtitle stream. dMl, the movie length from
                        // AVUtils.GetMovieLength, is the total passed to every progress call.
                        sArgs += String.Format (NumberFormatInfo.InvariantInfo,
                            "-i \"{0}\" -map 0:s:{1} \"{2}\"",
                            sMovieName, iSubtitlesStreamOrder,
                            sSubtilesFilename);
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "sArgs: {0}", sArgs);
                        // With UseShellExecute false the executable is started directly, which is
                        // what allows both pipes to be redirected.
                        process = new Process {
                            StartInfo = new ProcessStartInfo {
                                FileName = sFFMPEGPath + "ffmpeg.exe",
                                Arguments = sArgs,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                                RedirectStandardError = true
                            },
                            EnableRaisingEvents = true
                        };
                        process.Start ();
                        String sLine = null;
                        // Starts true and is lowered by a false progress return or by the stop
                        // flag; its value after the loop decides whether the final progress call
                        // and a true result can happen.
                        bool bContinue = true;

                        // https://stackoverflow.com/questions/533046/how-do-i-asynchronously-read-the-output-stream-of-an-external-process-in-net
                        // kdyz vypisuju jenom StandardOutput, tak ffmpeg skonci, ikdyz nadale zapisuje do StandardError
                        // => potrebuju cist i StandardError, ale ve vlastnim threadu. Jenom StandardOutput budu cist v mainline
                        pTaskReadOutput = Task.Run (() => { ReadErrorOutput (process); });

                        // The loop ends when ffmpeg closes standard output, which happens both on
                        // a normal exit and after Kill.
                        while ((sLine = process.StandardOutput.ReadLine ()) != null) {
                            // hodnoty v out_time_ms a out_time_us jsou totozne a udavame je v mikrosekundach!!!
                            BBLog.Info (MethodInfo.GetCurrentMethod (), "ffmpeg.exe {0}", sLine);
                            // Only out_time_us lines drive progress; other -progress keys are just
                            // logged.
                            if (sLine.StartsWith ("out_time_us=")) {
                                // Splitting on '=' gives the key and the value; a value that fails
                                // to parse is skipped and leaves bContinue unchanged.
                                String[] sSplitted = sLine.Split (new char[] { '=' });
                                long llTemp = 0L;
                                if (long.TryParse (sSplitted[1], NumberStyles.Any, CultureInfo.InvariantCulture, out llTemp)) {
                                    // Dividing by 1000000.0 turns microseconds into seconds in the
                                    // same unit as dMl, e.g. 2500000 gives 2.5.
                                    double dT = (double)llTemp / 1000000.0;
                                    if (pExtractProgress != null) {
                                        // A false return from the callback stops the job: the
                                        // process is killed below and the result is false.
                                        bContinue = pExtractProgress.Invoke (dT, dMl);
                                    }
                                }
                            }
                            // Stop is noticed only when a new output line arrives, so the delay
                            // before Kill depends on how often ffmpeg writes progress.
                            if (bTerminate) {
                                BBLog.Info (MethodInfo.GetCurrentMethod (), "bTerminate is true -> set bContinue to flase");
                                bContinue = !bTerminate;
                            }

                            // Kill is issued on this line and again on any later line read while
                            // bContinue stays false; the loop keeps reading so the rest of the
                            // output is drained.
                            if (!bContinue) {
                                process.Kill ();
                            }
                        }
                        // Waiting here makes ExitCode available; a killed process normally ends
                        // with a nonzero code, which also makes the result false.
                        process.WaitForExit ();
                        // After the output closes, progress of a job that was not stopped is
                        // reported as complete (length of length), and this call's return value
                        // decides the result together with ffmpeg's exit code.
                        if (bContinue && pExtractProgress != null) {
                            bContinue = pExtractProgress.Invoke (dMl, dMl);
                        }
                        // Success needs both: the job was not stopped and ffmpeg exited with 0, so
                        // a nonzero exit after a complete read still gives false.
                        if (bContinue && process.ExitCode == 0) {
                            bResult = true;
                        }
                    } catch (Exception ex) {
                        // Exceptions, such as a Win32Exception from Start when ffmpeg.exe is not
                        // found at the given path, are logged and turned into a false result
                        // instead of reaching the caller.
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "Exception {0}", ex.Message);
                    }
                    if (pTaskReadOutput != null) {
                        // Waiting for the reader before Dispose keeps it from reading a disposed
                        // process; when Start failed the task is null and this is skipped.
                        pTaskReadOutput.Wait ();
                    }
                    process?.Dispose ();
                    if (pEndOfExtract != null) {
                        // The end callback runs on every path, success, failure or exception, with
                        // the same value that is returned.
                        pEndOfExtract.Invoke (bResult);
                    }
                    return bResult;
                }
            }

            /// <summary>
            /// Runs the blocking ExtractTask on a separate task and completes with its result; the
            /// callbacks fire on that task's thread.
            /// </summary>
            public async Task<bool> ExtractAsync () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    return await Task.Factory.StartNew (() => {
                        return ExtractTask ();
                    });
                }
            }


            /// <summary>
            /// Only raises the flag; the running task sees it at its next output line and kills
            /// ffmpeg, so the job ends with false.
            /// </summary>
            public void Stop () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    bTerminate = true;
                }
            }
        }

        /// <summary>
        /// Trims a subtitle file to the window that starts at dStartTimeSecs and lasts dLengthSecs
        /// and writes it to a new file, with the same run-and-read loop as Extractor.
        /// </summary>
        public class Cutter {
            private bool bTerminate;

            private string sFFMPEGPath;
            private string sSubtilesFilename;
            private string sNewSubtilesFilename;
            /// <summary>
            /// Both values are in seconds and are written into -ss and -t with invariant
            /// formatting, so 14.5 appears as 14.5 and not with a comma under a culture that uses
            /// one.
            /// </summary>
            private double dStartTimeSecs;
            private double dLengthSecs;

            private AVSubtitles.Progress pCutProgress;
            private AVSubtitles.EndOfProcess pEndOfCut;

            public Cutter (String sFFMPEGPath, String sSubtilesFilename, String sNewSubtilesFilename, double dStartTimeSecs, double dLengthSecs, AVSubtitles.Progress pCutProgress, AVSubtitles.EndOfProcess pEndOfCut)     // v sekundax
            {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    this.sFFMPEGPath = sFFMPEGPath;
                    this.sSubtilesFilename = sSubtilesFilename;
                    this.sNewSubtilesFilename = sNewSubtilesFilename;
                    this.dStartTimeSecs = dStartTimeSecs;
                    this.dLengthSecs = dLengthSecs;
                    this.pCutProgress = pCutProgress;
                    this.pEndOfCut = pEndOfCut;
                }
            }
            private void ReadErrorOutput (Process process) {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    String sLine = null;
                    while ((sLine = process.StandardError.ReadLine ()) != null) {
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "ffmpeg.exe {0}", sLine);
                    }
                }
            }

            ///<summary>
            /// vyremuje z titulkoveho souboru cast. Napr. 
            /// ffmpeg -i D:\APPS\testsub\bbb_sunflower_1080p_30fps_normal.srt -ss 00:00:14 -t 00:00:05 ..\bbb_sunflower_1080p_30fps_normal_wip.srt
            ///</summary>
            internal bool CutTask () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    bool bResult = false;
                    Task pTaskReadOutput = null;

                    try {

                        String sArgs = "-y -progress pipe:1 ";    // -y znamena "overwrite output file"
                                                                          // -progress pipe:1 znamena "pipe to standard output"

                        sArgs += String.Format (NumberFormatInfo.InvariantInfo, "-i \"{0}\" -ss {1} -t {2} \"{3}\"",
                            sSubtilesFilename, dStartTimeSecs, dLengthSecs, sNewSubtilesFilename);
                        // sArgs now reads like -y -progress pipe:1 -i "in.srt" -ss 14.5 -t 5
                        // "out.srt".
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "sArgs: {0}", sArgs);
                        Process process = new Process {
                            StartInfo = new ProcessStartInfo {
                                FileName = sFFMPEGPath + "ffmpeg.exe",
                                Arguments = sArgs,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                                RedirectStandardError = true
                            },
                            EnableRaisingEvents = true
                        };
                        process.Start ();
                        String sLine = null;
                        bool bContinue = true;

                        // https://stackoverflow.com/questions/533046/how-do-i-asynchronously-read-the-output-stream-of-an-external-process-in-net
                        // kdyz vypisuju jenom StandardOutput, tak ffmpeg skonci, ikdyz nadale zapisuje do StandardError
                        // => potrebuju cist i StandardError, ale ve vlastnim threadu. Jenom StandardOutput budu cist v mainline

                        pTaskReadOutput = Task.Run (() => { ReadErrorOutput (process); });

                        // Same progress loop as ExtractTask, but the total is the cut length, so
                        // for a 5 second cut out_time_us=2500000 reports 2.5 of 5.
                        while ((sLine = process.StandardOutput.ReadLine ()) != null) {
                            // hodnoty v out_time_ms a out_time_us jsou totozne a udavame je v mikrosekundach!!!
                            BBLog.Info (MethodInfo.GetCurrentMethod (), "ffmpeg.exe {0}", sLine);
                            if (sLine.StartsWith ("out_time_us=")) {
                                String[] sSplitted = sLine.Split (new char[] { '=' });
                                long llTemp = 0L;
                                if (long.TryParse (sSplitted[1], NumberStyles.Any, CultureInfo.InvariantCulture, out llTemp)) {
                                    double dT = (double)llTemp / 1000000.0;
                                    // Progress is measured against the length of the cut.
                                    if (pCutProgress != null) {
                                        bContinue = pCutProgress.Invoke (dT, dLengthSecs);
                                    }
                                }
                            }
                            // As in Extractor, the flag set by Stop is only seen when a line
                            // arrives.
                            if (bTerminate) {
                                BBLog.Info (MethodInfo.GetCurrentMethod (), "bTerminate is true -> set bContinue to flase");
                                bContinue = !bTerminate;
                            }

                            if (!bContinue) {
                                process.Kill ();
                            }
                        }
                        // WaitForExit before ExitCode is read; a killed run also ends here.
                        process.WaitForExit ();
                        if (bContinue && pCutProgress != null) {
                            // Same as in Extractor: the final callback return and the exit code
                            // decide bResult.
                            bContinue = pCutProgress.Invoke (dLengthSecs, dLengthSecs);
                        }
                        if (bContinue && process.ExitCode == 0) {
                            bResult = true;
                        }
                    } catch (Exception ex) {
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "Exception {0}", ex.Message);
                    }
                    // The stderr reader is waited on after the catch so every ffmpeg line is
                    // logged before pEndOfCut is called.
                    if (pTaskReadOutput != null) {
                        pTaskReadOutput.Wait ();
                    }
                    if (pEndOfCut != null) {
                        pEndOfCut.Invoke (bResult);
                    }
                    return bResult;
                }
            }

            /// <summary>
            /// Runs CutTask on a separate task and completes with its result.
            /// </summary>
            public async Task<bool> Cut () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    return await Task.Factory.StartNew (() => {
                        return CutTask ();
                    });
                }
            }


            /// <summary>
            /// Only raises the flag; CutTask sees it at its next output line, kills ffmpeg and
            /// returns false.
            /// </summary>
            public void Stop () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    bTerminate = true;
                }
            }
        }

        /// <summary>
        /// Builds a subtitle file from several time windows of one source, either a subtitle stream
        /// taken from a movie or an existing subtitle file, by cutting each window and joining the
        /// pieces in list order.
        /// </summary>
        public class CutterAndMerger {
            /// <summary>
            /// Set by Stop and read only by CutAndMergeTask itself; nothing resets it.
            /// </summary>
            private bool bTerminate;

            private string sFFMPEGPath;
            /// <summary>
            /// Whether the movie or sSubtilesFilename is the source is decided by File.Exists at
            /// run time; when the movie exists, sSubtilesFilename is overwritten with the extracted
            /// temporary file.
            /// </summary>
            private string sMovieFilename;
            private int iSubtitlesTrackIndex;
            private string sSubtilesFilename;
            private string sNewSubtilesFilename;

            private AVSubtitles.Progress pCutProgress;
            private AVSubtitles.EndOfProcess pEndOfCut;
            /// <summary>
            /// Supplies the windows: each clip's StartSecs and LengthSecs feed one Cutter, and the
            /// lengths are summed for the join's progress total.
            /// </summary>
            private AVClips pAVClips;



            public CutterAndMerger (String sFFMPEGPath, String sMovieFilename, int iSubtitlesTrackIndex, String sSubtilesFilename, String sNewSubtilesFilename, AVClips pAVClips,
                AVSubtitles.Progress pCutProgress, AVSubtitles.EndOfProcess pEndOfCut)     
            {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    // Exactly one of the two sources must exist on disk when the object is built:
                    // a movie path plus a missing subtitle path passes, two existing files throw;
                    // a null path counts as missing because File.Exists returns false for it.
                    if (File.Exists (sMovieFilename) && File.Exists (sSubtilesFilename)) {
                        throw new Exception ("Only one source must be defined.");
                    }
                    if (!File.Exists (sMovieFilename) && !File.Exists (sSubtilesFilename)) {
                        throw new Exception ("At least one source must be defined.");
                    }
                    this.sFFMPEGPath = sFFMPEGPath;
                    this.sMovieFilename = sMovieFilename;
                    this.iSubtitlesTrackIndex = iSubtitlesTrackIndex;
                    this.sSubtilesFilename = sSubtilesFilename;
                    this.sNewSubtilesFilename = sNewSubtilesFilename;
                    this.pAVClips = pAVClips;
                    this.pCutProgress = pCutProgress;
                    this.pEndOfCut = pEndOfCut;
                }
            }
            private void ReadErrorOutput (Process process) {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    String sLine = null;
                    while ((sLine = process.StandardError.ReadLine ()) != null) {
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "ffmpeg.exe {0}", sLine);
                    }
                }
            }


            /// <summary>
            /// Runs up to three stages in order: an optional extraction, one cut per clip and a
            /// concat join. Each stage runs only if the one before left bResult true, and the
            /// finally block deletes the temporary files whatever happened.
            /// </summary>
            private bool CutAndMergeTask () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    bool bResult = false;
                    Task pTaskReadOutput = null;
                    // Each intermediate file is recorded as soon as its name is chosen, so the
                    // finally block can remove it even when its step fails midway.
                    List<String> pTemporaryFilenames = new List<string> ();
                    String sTextFilename = "";

                    try {
                        // Starting true lets a subtitle-file source go straight to the cutting
                        // stage.
                        bResult = true;
                        if (File.Exists (sMovieFilename)) {
                            // extract subs to .txt
                            String sExtension = new FileInfo (sNewSubtilesFilename).Extension;
                            // vyextrahuji titulky do *.full.xxx (xxx = extension of the subtitles)
                            sSubtilesFilename = String.Format ("{0}.full{1}", sNewSubtilesFilename, sExtension);
                            // With sNewSubtilesFilename out.srt, Extension is .srt and the
                            // extraction target is out.srt.full.srt, which becomes the cut source
                            // for every clip and is deleted at the end.
                            pTemporaryFilenames.Add (sSubtilesFilename);
                            // The extractor gets this object's progress and end callbacks, so the
                            // caller sees an end call for the extraction alone, and its progress
                            // totals are the movie length rather than the clip lengths.
                            AVSubtitles.Extractor pExtractor = new AVSubtitles.Extractor (sFFMPEGPath, sMovieFilename, iSubtitlesTrackIndex, sSubtilesFilename, pCutProgress, pEndOfCut);
                            // ExtractTask is called directly, so the extraction runs on this same
                            // thread and blocks until ffmpeg ends.
                            bResult = pExtractor.ExtractTask ();
                            if (!bResult) {
                                BBLog.Info (MethodInfo.GetCurrentMethod (), "pExtractor.ExtractTask false");
                            }
                        }

                        if (bResult) {

                            // The concat list file, e.g. out.srt.txt, is created fresh each run
                            // because FileMode.Create truncates an older one.
                            sTextFilename = String.Format ("{0}.txt", sNewSubtilesFilename);
                            // The writer is disposed before the join starts, so the list is
                            // flushed and closed when ffmpeg reads it.
                            using (StreamWriter pSW = new StreamWriter (new FileStream (sTextFilename, FileMode.Create, FileAccess.Write))) {

                                // Clips are cut in list order, and that order becomes the order of
                                // the pieces in the joined file; with no clips the list stays
                                // empty and the join still runs.
                                for (int iI = 0; iI < pAVClips.Clips.Count; iI++) {
                                    AVClips.AVClip pAVClip = pAVClips.Clips[iI];

                                    String sExtension = new FileInfo (sNewSubtilesFilename).Extension;
                                    // Piece i is named after the output plus its index, e.g.
                                    // out.srt.0.srt and out.srt.1.srt, so pieces never collide
                                    // with each other or with the full file.
                                    String sNewSubtilesFilename2 = String.Format ("{0}.{1}{2}", sNewSubtilesFilename, iI, sExtension);
                                    pTemporaryFilenames.Add (sNewSubtilesFilename2);

                                    // Each cut reports through pCutProgress with the clip length
                                    // as total and fires pEndOfCut for its own result, so the end
                                    // callback runs once per clip besides the final call.
                                    AVSubtitles.Cutter pCutter = new AVSubtitles.Cutter (sFFMPEGPath, sSubtilesFilename, sNewSubtilesFilename2,
                                        pAVClip.StartSecs, pAVClip.LengthSecs, pCutProgress, pEndOfCut);
                                    bResult = pCutter.CutTask ();
                                    if (!bResult) {
                                        BBLog.Info (MethodInfo.GetCurrentMethod (), "pCutter.CutTask false");
                                        // A failed cut ends the loop; lines already written stay
                                        // in the list, but the join is skipped because bResult is
                                        // false.
                                        break;
                                    }
                                    // The flag is tested after the cut returns, so a Stop during a
                                    // cut lets that cut finish first.
                                    if (bTerminate) {
                                        BBLog.Info (MethodInfo.GetCurrentMethod (), "bTerminate is true -> break the loop");
                                        bResult = false;
                                        break;
                                    }

                                    // Each piece is listed by absolute path, passed through
                                    // AVUtils.QuoteString and put between single quotes; the
                                    // join's -safe 0 lets the concat demuxer accept such paths.
                                    pSW.WriteLine (String.Format ("file '{0}'", AVUtils.QuoteString (Path.GetFullPath (sNewSubtilesFilename2))));
                                }
                            }

                            // Reached only when every clip was cut and no stop was seen.
                            if (bResult) {
                                String sArgs = "-y -progress pipe:1 ";    // -y znamena "overwrite output file"
                                                                          // -progress pipe:1 znamena "pipe to standard output"

                                // nejdriv zjistim delku celeho filmu, abych na jeji zaklade mohl odhadovat postup v % ukazovany uzivateli
                                double dML = 0.0;
                                // The progress total is the summed clip length, the expected
                                // length of the joined output, e.g. clips of 5 and 10 seconds give
                                // 15.
                                foreach (AVClips.AVClip pAVClip in pAVClips.Clips) {
                                    dML += pAVClip.LengthSecs;
                                }
                                // -f concat reads the list file as one input, and the pieces are
                                // written one after another into sNewSubtilesFilename.
                                sArgs += String.Format (NumberFormatInfo.InvariantInfo, "-f concat -safe 0 -i \"{0}\" \"{1}\"", sTextFilename, sNewSubtilesFilename);
                                BBLog.Info (MethodInfo.GetCurrentMethod (), "sArgs: {0}", sArgs);
                                Process process = new Process {
                                    StartInfo = new ProcessStartInfo {
                                        FileName = sFFMPEGPath + "ffmpeg.exe",
                                        Arguments = sArgs,
                                        UseShellExecute = false,
                                        RedirectStandardOutput = true,
                                        CreateNoWindow = true,
                                        RedirectStandardError = true
                                    },
                                    EnableRaisingEvents = true
                                };
                                process.Start ();
                                String sLine = null;
                                bool bContinue = true;

                                // https://stackoverflow.com/questions/533046/how-do-i-asynchronously-read-the-output-stream-of-an-external-process-in-net
                                // kdyz vypisuju jenom StandardOutput, tak ffmpeg skonci, ikdyz nadale zapisuje do StandardError
                                // => potrebuju cist i StandardError, ale ve vlastnim threadu. Jenom StandardOutput budu cist v mainline

                                pTaskReadOutput = Task.Run (() => { ReadErrorOutput (process); });

                                // Same loop as the other jobs, with progress measured against the
                                // summed clip length.
                                while ((sLine = process.StandardOutput.ReadLine ()) != null) {
                                    // hodnoty v out_time_ms a out_time_us jsou totozne a udavame je v mikrosekundach!!!
                                    BBLog.Info (MethodInfo.GetCurrentMethod (), "ffmpeg.exe {0}", sLine);
                                    if (sLine.StartsWith ("out_time_us=")) {
                                        String[] sSplitted = sLine.Split (new char[] { '=' });
                                        long llTemp = 0L;
                                        if (long.TryParse (sSplitted[1], NumberStyles.Any, CultureInfo.InvariantCulture, out llTemp)) {
                                            double dT = (double)llTemp / 1000000.0;
                                            if (pCutProgress != null) {
                                                bContinue = pCutProgress.Invoke (dT, dML);
                                            }
                                        }
                                    }
                                    if (bTerminate) {
                                        BBLog.Info (MethodInfo.GetCurrentMethod (), "bTerminate is true -> set bContinue to flase");
                                        bContinue = !bTerminate;
                                    }

                                    if (!bContinue) {
                                        process.Kill ();
                                    }
                                }
                                process.WaitForExit ();
                                if (bContinue && pCutProgress != null) {
                                    // As in the other jobs, this last callback return and the
                                    // exit code decide the result of the join.
                                    bContinue = pCutProgress.Invoke (dML, dML);
                                }
                                // Unlike the other jobs this assigns bResult directly, so a failed
                                // join turns the earlier true into false.
                                bResult = bContinue && process.ExitCode == 0;
                            }
                        }
                    } catch (Exception ex) {
                        // An exception from any stage is logged and not rethrown; the finally
                        // cleanup still runs.
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "Exception {0}", ex.Message);
                    } finally {
                        // The list file and every recorded piece, including the extracted full
                        // file, are deleted on success, failure and exception alike; only the
                        // final output is kept.
                        if (File.Exists (sTextFilename)) {
                            File.Delete (sTextFilename);
                        }
                        foreach (String sFilename in pTemporaryFilenames) {
                            if (File.Exists (sFilename)) {
                                File.Delete (sFilename);
                            }
                        }
                    }
                    // Only the join has a reader task here; the extraction and the cuts wait for
                    // their own readers inside ExtractTask and CutTask.
                    if (pTaskReadOutput != null) {
                        pTaskReadOutput.Wait ();
                    }
                    if (pEndOfCut != null) {
                        // This last call reports the whole job and comes after the per-step calls
                        // made by the inner extractor and cutters.
                        pEndOfCut.Invoke (bResult);
                    }
                    return bResult;
                }
            }


            /// <summary>
            /// Runs CutAndMergeTask on a separate task and completes with its result.
            /// </summary>
            public async Task<bool> CutAndMergeAsync () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    return await Task.Factory.StartNew (() => {
                        return CutAndMergeTask ();
                    });
                }
            }


            /// <summary>
            /// Takes effect at the next check, after the current cut returns or at the next output
            /// line of the join; the inner Extractor and Cutter are separate objects with their own
            /// flags, so an extraction or cut already running goes on to its end.
            /// </summary>
            public void Stop () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    bTerminate = true;
                }
            }
        }



        /// <summary>
        /// pripoji titulky k filmu
        /// ffmpeg -i video_source -i subtitle_source [-acodec copy] [-vcodec copy] [-async n] [-scodec subtitle_codec| -sn ] output_file
        /// </summary>
        public class SoftSubs {
            /// <summary>
            /// Set by Stop and read once per output line in ExecuteTask; nothing resets it.
            /// </summary>
            private bool bTerminate;

            private string sFFMPEGPath;
            // video input
            private string sSrcVideoFilename;
            // subtitles input
            private string sSubtilesFilename;
            // video + subtitle output
            private string sDstVideoFilename;

            /// <summary>
            /// Codec passed to -scodec; it stays mov_text unless the constructor receives a
            /// non-null value of nonzero length, e.g. "srt" replaces it while null keeps mov_text.
            /// </summary>
            private string sSubtitlesCodec = "mov_text";

            public SoftSubs (String sFFMPEGPath, String sSrcVideoFilename, String sSubtilesFilename, String sSubtitlesCodec, String sDstVideoFilename)
            {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    this.sFFMPEGPath = sFFMPEGPath;
                    this.sSrcVideoFilename = sSrcVideoFilename;
                    this.sSubtilesFilename = sSubtilesFilename;
                    this.sDstVideoFilename = sDstVideoFilename;
                    if (sSubtitlesCodec != null && sSubtitlesCodec.Length > 0) {
                        this.sSubtitlesCodec = sSubtitlesCodec;
                    }
                }
            }
            private void ReadErrorOutput (Process process) {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    String sLine = null;
                    while ((sLine = process.StandardError.ReadLine ()) != null) {
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "ffmpeg.exe {0}", sLine);
                    }
                }
            }

            ///<summary>
            /// Add movie and subtitles to ONE movie file
            ///</summary>
            private bool ExecuteTask () {
                // Copies the audio and video streams unchanged and encodes the subtitle input with
                // sSubtitlesCodec into one output file. There is no progress or end callback, so
                // the caller learns the outcome only from the returned value.
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    bool bResult = false;
                    Task pTaskReadOutput = null;

                    try {

                        String sArgs = "-y -progress pipe:1 ";    // -y znamena "overwrite output file"
                                                                  // -progress pipe:1 znamena "pipe to standard output"

                        AVUtils.GetMovieLength (sSubtilesFilename, sFFMPEGPath);
                        // https://trac.ffmpeg.org/wiki/Map
                        sArgs += String.Format (NumberFormatInfo.InvariantInfo, 
                            "-i \"{0}\" -i \"{1}\" -acodec copy -vcodec copy -scodec {2} \"{3}\"",
                            sSrcVideoFilename, sSubtilesFilename, sSubtitlesCodec, sDstVideoFilename);
                        // sArgs now reads like -y -progress pipe:1 -i "in.mp4" -i "in.srt" -acodec
                        // copy -vcodec copy -scodec mov_text "out.mp4".
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "sArgs: {0}", sArgs);
                        Process process = new Process {
                            StartInfo = new ProcessStartInfo {
                                FileName = sFFMPEGPath + "ffmpeg.exe",
                                Arguments = sArgs,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true,
                                RedirectStandardError = true
                            },
                            EnableRaisingEvents = true
                        };
                        process.Start ();
                        String sLine = null;
                        bool bContinue = true;
                        // https://stackoverflow.com/questions/533046/how-do-i-asynchronously-read-the-output-stream-of-an-external-process-in-net
                        // kdyz vypisuju jenom StandardOutput, tak ffmpeg skonci, ikdyz nadale zapisuje do StandardError
                        // => potrebuju cist i StandardError, ale ve vlastnim threadu. Jenom StandardOutput budu cist v mainline

                        pTaskReadOutput = Task.Run (() => { ReadErrorOutput (process); });

                        // Progress lines are only logged here; nothing is parsed, so the loop
                        // drains the pipe and watches the stop flag.
                        while ((sLine = process.StandardOutput.ReadLine ()) != null) {
                            BBLog.Info (MethodInfo.GetCurrentMethod (), "ffmpeg.exe {0}", sLine);
                            if (bTerminate) {
                                BBLog.Info (MethodInfo.GetCurrentMethod (), "bTerminate is true -> set bContinue to flase");
                                bContinue = !bTerminate;
                            }

                            if (!bContinue) {
                                process.Kill ();
                            }
                        }

                        // The result reflects only whether a stop was seen while output was read,
                        // and an exception leaves it false; ffmpeg's exit code is not consulted.
                        if (bContinue) {
                            bResult = true;
                        }
                    }
                    catch (Exception ex) {
                        BBLog.Info (MethodInfo.GetCurrentMethod (), "Exception {0}", ex.Message);
                    }
                    // Waited on after the catch so every stderr line is logged before the result
                    // is returned.
                    if (pTaskReadOutput != null) {
                        pTaskReadOutput.Wait ();
                    }
                    return bResult;
                }
            }

            /// <summary>
            /// Runs ExecuteTask on a separate task and completes with its result.
            /// </summary>
            public async Task<bool> ExecuteAsync () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    return await Task.Factory.StartNew (() => {
                        return ExecuteTask ();
                    });
                }
            }


            /// <summary>
            /// Only raises the flag; ExecuteTask sees it at its next output line, kills ffmpeg and
            /// returns false.
            /// </summary>
            public void Stop () {
                using (new LogAuto (MethodInfo.GetCurrentMethod ())) {
                    bTerminate = true;
                }
            }
        }

    }
}
