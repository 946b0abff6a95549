/*
 * Extracts one audio stream from a media file into a new file by running ffmpeg with stream copy,
 * so the audio is not re-encoded, optionally cut to a clip's start and length. ConvertTask builds
 * the command line and starts ffmpeg. It reads progress lines from standard output on its own
 * thread while a background task drains standard error, and reports the position against a total
 * length to a progress callback. Stop, called from another thread, sets a flag and kills the
 * process, which makes the run fail. Afterwards the output is probed, a failed output is deleted,
 * and the end callback receives the result.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO;
using BBLogLibraryCore;
using AVClips = VideoLibrary.AVClips;

namespace VideoLibrary
{
    public class AVLosslessAudioConverter
	{
		private string sFFMPEGPath;
		private string sInputFile;
		private int iAudioStreamIndex;
		private AVClips.AVClip pClip;
		private string sOutputFile;
		private ConvertProgress pConvertProgress;
		private EndOfConvert pEndOfConvert;
		
		/// <summary>
		/// Set by Stop and read in ConvertTask's output loop and after it; once true the run cannot
		/// succeed.
		/// </summary>
		private bool bTerminate;
		/// <summary>
		/// Assigned only after ffmpeg has started, so a Stop before that point sets only the flag.
		/// </summary>
		private Process pFFMPEGProcess;

		public AVLosslessAudioConverter(
			string sFFMPEGPath,
            string sInputFile,
			int iAudioStreamIndex,
			AVClips.AVClip pClip,
            string sOutputFile,
			ConvertProgress pConvertProgress,
			EndOfConvert pEndOfConvert
		) {
            using(new LogAuto(MethodBase.GetCurrentMethod())) {
			    this.sFFMPEGPath = sFFMPEGPath;
			    this.sInputFile = sInputFile;
			    this.iAudioStreamIndex = iAudioStreamIndex;
			    this.pClip = pClip;
			    this.sOutputFile = sOutputFile;
			    this.pConvertProgress = pConvertProgress;
			    this.pEndOfConvert = pEndOfConvert;
            }
		}
        /// <summary>
        /// Reads standard error until ffmpeg closes it and logs each line; with bReturnOutput true
        /// the lines are joined without separators and returned, otherwise an empty string is
        /// returned. It runs on its own task so neither redirected pipe is left unread while the
        /// other is read.
        /// </summary>
        private string ReadErrorOutput(Process process, bool bReturnOutput)
        {
            using(new LogAuto(MethodBase.GetCurrentMethod())) { 
                string sErrorOutput = "";
                string sErrorLine = null;

                while((sErrorLine = process.StandardError.ReadLine()) != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sErrorLine);
                    if(bReturnOutput) {
                        sErrorOutput += sErrorLine;
                    }
                }

                return sErrorOutput;
            }
        }
		/// <summary>
		/// Runs the whole conversion synchronously and returns true only if ffmpeg ran to the end
		/// without cancellation, the output exists with at least one stream, and standard error
		/// lacks "Conversion failed". Any exception is logged and yields false, and pEndOfConvert
		/// gets the same result either way.
		/// </summary>
		public bool ConvertTask()
		{
			using(new LogAuto(MethodBase.GetCurrentMethod())) {
                bool bResult = false;
                string sErrorOutput = "";
                Task tskErrorOutput = null;

                try {
                    // -y overwrites an existing output, and -progress pipe:1 makes ffmpeg write
                    // key=value progress lines to standard output for the loop below.
                    string sLogArgs = "-y -progress pipe:1 ";
                    string sClipParameters = "";
                    string sUseAudioStreamIndex = "";
                    string sCopyAudio = "";
                    // Drops chapter metadata from the output.
                    string sMapChapters = "-map_chapters -1";
                    double dFullLength = 0.0;

                    // The index counts audio streams only: iAudioStreamIndex 1 gives "-map 0:a:1",
                    // the second audio stream of the input.
                    sUseAudioStreamIndex = string.Format(NumberFormatInfo.InvariantInfo, "-map 0:a:{0}", iAudioStreamIndex);
                    sCopyAudio = "-acodec copy";

                    AVUtils.ListOfStreamInfo listOfStreamInfo = AVUtils.GetFileInfo(sFFMPEGPath, sInputFile, true);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Streams: {0}", listOfStreamInfo.ToString());

                    if (pClip != null) {
                        // StartSecs 12.5 and LengthSecs 30 give "-ss 12.50 -t 30.00"; the clip
                        // length is also the total sent to the progress callback.
                        sClipParameters = string.Format(NumberFormatInfo.InvariantInfo, "-ss {0:0.00} -t {1:0.00}", pClip.StartSecs, pClip.LengthSecs);
                        dFullLength = pClip.LengthSecs;
                    }
                    else {
                        // Without a clip the total is the first video stream's duration; if there
                        // is none or it is at most 0.001 s, GetMovieLength is asked instead.
                        foreach (AVUtils.TStreamInfo streamInfo in listOfStreamInfo) {
                            if(streamInfo.StreamType == AVUtils.TStreamType.Video) {
                                dFullLength = streamInfo.dDurationSecs;
                                break;
                            }
                        }
                        if(dFullLength <= 0.001) {
                            dFullLength = AVUtils.GetMovieLength(sInputFile, sFFMPEGPath);
                        }
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "sInputFile '{0}'", sInputFile);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sOutputFile '{0}'", sOutputFile);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sUseAudioStreamIndex '{0}'", sUseAudioStreamIndex);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sCopyAudio '{0}'", sCopyAudio);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sClipParameters '{0}'", sClipParameters);

                    sLogArgs +=
						string.Format(
							NumberFormatInfo.InvariantInfo,
                            "-vn -i \"{0}\" {1} {2} {3} {4} \"{5}\"",
							sInputFile,
							sUseAudioStreamIndex,
							sClipParameters,
							sCopyAudio,
							sMapChapters,
							sOutputFile
						);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sLogArgs);

                    Process process = new Process
					{
						StartInfo = new ProcessStartInfo
						{
							FileName = sFFMPEGPath + "ffmpeg.exe",
							Arguments = sLogArgs,
							UseShellExecute = false,
							RedirectStandardOutput = true,
							CreateNoWindow = true,
                            RedirectStandardError = true,
						},
						EnableRaisingEvents = true
					};
					process.Start();

					string sOutput = null;
					bool bContinue = true; // FALSE = Stop process

                    // sErrorOutput is written on the task and read only after the Wait below.
                    tskErrorOutput = Task.Run(() => sErrorOutput = ReadErrorOutput(process, true));
                    // Published after Start so that Stop has a process to kill.
                    pFFMPEGProcess = process; // for kill of process
					
					while((sOutput = process.StandardOutput.ReadLine()) != null) {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sOutput);
                        // "out_time_us=2500000" parses to 2.5 s and the callback gets (2.5,
                        // dFullLength); a false return kills ffmpeg.
                        if (sOutput.StartsWith("out_time_us=")) {
                            long lOutputMicroSecs = 0;
                            string[] outputLine = sOutput.Split('=');
                            if (long.TryParse(outputLine[1], NumberStyles.Any, CultureInfo.InvariantCulture, out lOutputMicroSecs))
                            {
                                double dStreamPositionSecs = (double)lOutputMicroSecs / 1000000.0;
                                if (pConvertProgress != null) {
                                    bContinue = pConvertProgress(dStreamPositionSecs, dFullLength);
                                }
                            }
						}

                        if (bTerminate) {
							BBLog.Info(MethodBase.GetCurrentMethod(), "bTerminate is true -> set bContinue to flase");
							bContinue = !bTerminate;
						}
						
                        if (!bContinue) {
                            // Killing closes the output stream, which ends the loop.
                            process.Kill();
                        }
					}

					// Reports 100% at the end of a run that was not cancelled; its return value
					// then decides success, so a callback that returns false here fails the run.
					if(bContinue && pConvertProgress != null) {
                        bContinue = pConvertProgress(dFullLength, dFullLength);
                    }

					// A Stop that killed ffmpeg may have ended its output before the loop saw the
					// flag.
					if (bContinue && !bTerminate) {
                        bResult = true;
                    }

					if(bResult) {
						if(File.Exists(sOutputFile)) {
                            // An output with no streams in its listing counts as a failure.
                            if (AVUtils.GetFileInfo(sFFMPEGPath, sOutputFile, false).Count == 0) {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "listOutputFileStreams.Count == 0");
                                bResult = false;
                            }
                        }
						else {
							BBLog.Error(MethodBase.GetCurrentMethod(), "Output file '{0}' doesn't exist", sOutputFile);
							bResult = false;
						}
					}


				}
				catch (Exception ex) {
					BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.ToString());
				}

                // Ensures sErrorOutput holds all of standard error before it is searched.
                if(tskErrorOutput != null) {
                    tskErrorOutput.Wait();
                }
                // Still null if an exception came before ffmpeg started.
                pFFMPEGProcess?.Dispose();

                if(bResult && sErrorOutput.Contains("Conversion failed")) {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "bResult = true but Conversion failed -> set bResult to false");
                    bResult = false;
                }
                // Also deletes a file that was already there when the failure came before ffmpeg
                // ran.
                if(!bResult && File.Exists(sOutputFile)) {
                    File.Delete(sOutputFile);
                }

                if(pEndOfConvert != null) {
					pEndOfConvert(bResult);
				}
                
                return bResult;
            }
        }

		/// <summary>
		/// Runs ConvertTask on a task started with Task.Factory.StartNew, so both callbacks run on
		/// that task's thread, not the caller's.
		/// </summary>
		public async Task<bool> ConvertAsync()
		{
            using(new LogAuto(MethodBase.GetCurrentMethod())) {
                return await Task.Factory.StartNew(() => ConvertTask());
            }
        }
        /// <summary>
        /// Meant to be called while ConvertTask runs; an exception from Kill, such as on a process
        /// that has already exited, is logged and ignored.
        /// </summary>
        public void Stop()
        {
            using(new LogAuto(MethodBase.GetCurrentMethod())) {
                // Set before the kill, so the conversion sees it once ffmpeg's output ends.
                bTerminate = true;
                try {

                    if (pFFMPEGProcess != null) {
                        pFFMPEGProcess.Kill();
                    }
                }
                catch (Exception ex) {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.Message);
                }
            }
        }

		/// <summary>
		/// Receives position and total in seconds; the total is 0.0 when no length was found, and
		/// returning false cancels the run.
		/// </summary>
		public delegate bool ConvertProgress(double dCurrentValue, double dTotal);
		/// <summary>
		/// Called once at the end of ConvertTask with its return value.
		/// </summary>
		public delegate void EndOfConvert(bool bResult);
    }
}
