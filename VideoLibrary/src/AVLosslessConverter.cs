/*
 * Cuts a clip out of a video with ffmpeg while reencoding as little as possible, or stream-copies
 * the whole input when no clip is given. When the clip does not start on a keyframe, the GOP that
 * holds the start is extracted and reencoded from the clip start. Further GOPs are then added and
 * test-merged into the output until the join decodes correctly. After that, the keyframe-aligned
 * middle is cut by stream copy and the tail up to the clip end is cut and reencoded. SimpleMerge
 * joins the pieces with ffmpeg's concat demuxer, and every ffmpeg run goes through an Execute
 * method that reads the progress pipe and stderr at the same time. ConvertTask deletes all
 * temporary files, and the output too when it fails, before it calls the end callback; Stop only
 * raises a flag that the converter's Execute checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using BBLogLibraryCore;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace VideoLibrary
{
  /// <summary>
  /// One instance describes one conversion; the constructor sets every field, and only Stop changes
  /// bTerminate afterwards.
  /// </summary>
  public class AVLosslessConverter
  {
    /// <summary>
    /// Called with the current progress value and the total, both in the same unit: steps in clip
    /// mode, seconds without a clip.
    /// </summary>
    public delegate bool ConvertProgress(double dCurrentValue, double dTotal);
    /// <summary>
    /// Called once at the end of ConvertTask with its result, after temporary files are removed.
    /// </summary>
    public delegate void EndOfConvert(bool bResult);
    /// <summary>
    /// Holds one GOP of the input, which the constructor extracts to its own file and may reencode
    /// from the clip start; bCanUse reports whether construction got through every step.
    /// ConvertTask keeps a list of these: the first starts at the clip start, and each later one
    /// begins just past the previous GOP's right keyframe.
    /// </summary>
    private class GOP
    {
      /// <summary>
      /// Checked by this GOP's own Execute on each stdout line; when it is set, ffmpeg is killed
      /// and the run counts as failed.
      /// </summary>
      protected internal bool bTerminate;
      /// <summary>
      /// Set only as the constructor's last step, so a failed extraction, reencode or check leaves
      /// it false.
      /// </summary>
      protected internal bool bCanUse;
      /// <summary>
      /// Set only after a successful Reencode; it decides which file sActualFilename returns.
      /// </summary>
      protected internal bool bReencoded;

      protected internal double dTimestampSecs;
      /// <summary>
      /// Upper bound for dInGopLengthSecs: the clip length still to be covered when this GOP is
      /// created.
      /// </summary>
      protected internal double dReencodedLengthMaximumSecs;

      protected internal string sBaseOutputFilename;
      protected internal string sGOPFilename;
      protected internal string sReencodedGOPFilename;

      /// <summary>
      /// The file to merge: the reencoded copy once Reencode has succeeded, otherwise the
      /// stream-copied GOP.
      /// </summary>
      protected internal string sActualFilename
      {
        get
        {
          if (bReencoded)
            return sReencodedGOPFilename;
          return sGOPFilename;
        }
      }
      /// <summary>
      /// Keyframe times that bound the GOP, filled in by AVUtils.ExtractFullGOP.
      /// </summary>
      protected internal double dLeftKeyframeSecs;
      protected internal double dRightKeyframeSecs;
      protected internal double dInGopLengthSecs;
      /// <summary>
      /// Where the clip starts inside the extracted GOP file, used as -ss by Reencode.
      /// </summary>
      protected internal double dInGopOffsetSecs;

      protected internal AVUtils.AVInputFile pAVInputFile;
      #region Constructor, destructor
      /// <summary>
      /// Extracts the GOP around dTimestampSecs and, when bReencode is set, reencodes it from that
      /// timestamp and verifies the result. Each failure is logged and ends the constructor early
      /// without an exception, so callers must test bCanUse.
      /// </summary>
      protected internal GOP(AVUtils.AVInputFile pAVInputFile, double dTimestampSecs, double dReencodedLengthMaximumSecs, string sBaseOutputFilename, bool bReencode)
      {
        using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "dTimestampSecs {0}, dReencodedLengthMaximumSecs {1}", dTimestampSecs, dReencodedLengthMaximumSecs);
          this.pAVInputFile = pAVInputFile;
          this.dTimestampSecs = dTimestampSecs;
          this.dReencodedLengthMaximumSecs = dReencodedLengthMaximumSecs;
          this.sBaseOutputFilename = sBaseOutputFilename;
          // The names come from the base output name and the timestamp with three invariant
          // decimals, e.g. base out.mkv and 12.5 give out.mkv_gop_12.500.mkv and
          // out.mkv_rgop_12.500.mkv; the invariant format keeps a culture's decimal comma out of
          // the name.
          sGOPFilename = string.Format(NumberFormatInfo.InvariantInfo, "{0}_gop_{1:0.000}.mkv", sBaseOutputFilename, dTimestampSecs);
          sReencodedGOPFilename = string.Format(NumberFormatInfo.InvariantInfo, "{0}_rgop_{1:0.000}.mkv", sBaseOutputFilename, dTimestampSecs);
          if (!AVUtils.ExtractFullGOP(pAVInputFile, dTimestampSecs, sGOPFilename, out dLeftKeyframeSecs, out dRightKeyframeSecs))
          {
            BBLog.Error(MethodBase.GetCurrentMethod(), "AVUtils.ExtractFullGOP error");
            return;
          }
          // Trace: timestamp 12.5 with keyframes 10.0 and 14.0 and a maximum of 100 gives an
          // offset of 2.5 and a length of min(1.5, 100) = 1.5.
          dInGopOffsetSecs = dTimestampSecs - dLeftKeyframeSecs;
          if (dInGopOffsetSecs < 0)
          {
            BBLog.Warning(MethodBase.GetCurrentMethod(), "dInGopOffsetSecs {0} < 0 -> set it to 0", dInGopOffsetSecs);
            dInGopOffsetSecs = 0;
          }
          // This runs from the clip start to the GOP's right keyframe, or to the clip's end where
          // the clip ends inside the GOP. It can be 0 or negative, and Reencode then omits -t.
          dInGopLengthSecs = Math.Min(dRightKeyframeSecs - dTimestampSecs, dReencodedLengthMaximumSecs);
          // Only the first GOP of a clip is created with reencoding; later ones are reencoded by
          // ConvertTask only when a test merge decodes wrongly.
          if (bReencode)
          {
            if (!Reencode())
            {
              BBLog.Error(MethodBase.GetCurrentMethod(), "Reencode error");
              return;
            }
            // The reencoded file must pass AVUtils.IsVideoFileCorrectRaw, with 0 as the third
            // argument, before the GOP is marked usable.
            if (!AVUtils.IsVideoFileCorrectRaw(pAVInputFile.FFMPEGPath, sReencodedGOPFilename, 0))
            {
              BBLog.Error(MethodBase.GetCurrentMethod(), "IsVideoFileCorrectRaw error");
              return;
            }
          }
          bCanUse = true;
        }
      }
      #endregion
      #region Reencode
      /// <summary>
      /// Reencodes the stream-copied GOP from dInGopOffsetSecs with the encoder for the input's own
      /// video codec and copies the audio, so the result can be joined by stream copy to
      /// stream-copied parts. ConvertTask also calls this on a probe GOP whose test merge failed;
      /// on success bReencoded makes sActualFilename return the new file.
      /// </summary>
      protected internal unsafe bool Reencode()
      {
        using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "'{0}', start {1}, length {2}, '{3}'", sGOPFilename, dInGopOffsetSecs, dInGopLengthSecs, sReencodedGOPFilename);
          bool bResult = false;
          string sOverwriteSilent = "-y -progress pipe:1 ";
          string sRemoveChapters = "-map_chapters -1";
          // With -ss after -i, ffmpeg seeks on the output side: it decodes from the GOP's keyframe
          // and drops frames before the offset. Values are rounded to two decimals, e.g. 1.499
          // becomes 1.50.
          string sUseTimestampAndLength = string.Format(NumberFormatInfo.InvariantInfo, "-ss {0:0.00}", dInGopOffsetSecs);
          if (dInGopLengthSecs > 0)
          {
            sUseTimestampAndLength += string.Format(NumberFormatInfo.InvariantInfo, " -t {0:0.00}", dInGopLengthSecs);
          }
          // An empty encoder name means no encoder matches the input's codec ID, and the GOP
          // cannot be reencoded.
          string sEncoder = AVUtils.FindEncoderByAVCodecID((int)pAVInputFile.VideoCodecID);
          if (sEncoder.Length == 0)
          {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Unable to find the encoder");
            return bResult;
          }
          string sEncoderOptions = string.Format("-vcodec {0}", sEncoder);
          // setpts=PTS-STARTPTS restarts video timestamps at zero after the cut.
          string sVideoFilter = "-filter_complex \"setpts=PTS-STARTPTS\"";
          string sArgs = sOverwriteSilent + string.Format(NumberFormatInfo.InvariantInfo, "-i \"{0}\" {1} {2} -acodec copy {3} {4} \"{5}\"",
                                sGOPFilename,
                                sUseTimestampAndLength,
                                sVideoFilter,
                                sEncoderOptions,
                                sRemoveChapters,
                                sReencodedGOPFilename);
          // Success needs a run that was not terminated and that left an output file in which
          // streams can be found, as Execute checks.
          if (Execute(pAVInputFile.FFMPEGPath, sArgs, sReencodedGOPFilename, dInGopLengthSecs))
          {
            bResult = true;
            bReencoded = true;
          }
          else
          {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Execute error");
          }
          return bResult;
        }
      }
      #endregion
      #region Execute
      /// <summary>
      /// Sends ffmpeg's stderr to the log until the stream ends. It runs on its own task because an
      /// unread stderr pipe can fill up and block ffmpeg while the caller waits on stdout.
      /// </summary>
      private void ReadErrorOutput(Process process)
      {
        using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
        {
          string sErrData = null;
          while ((sErrData = process.StandardError.ReadLine()) != null)
          {
            BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sErrData);
          }
        }
      }
      /// <summary>
      /// Runs ffmpeg from sFFMPEGPath with the given arguments. It returns true only when the run
      /// was not terminated, sOutputFile exists and AVUtils.GetFileInfo finds at least one stream
      /// in it. It mirrors the converter's Execute but checks this GOP's own bTerminate.
      /// </summary>
      private bool Execute(string sFFMPEGPath, string sArgs, string sOutputFile, double dTotalLength)
      {
        using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
        {
          bool bResult = false;
          Task TaskReadErrorOutput = null;
          Process process = null;
          try
          {
            BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);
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
            // Both pipes are redirected, so both must be read: stdout in the loop below, stderr on
            // the task started next.
            process.Start();
            string sOutData = null;
            bool bContinue = true;
            TaskReadErrorOutput = Task.Run(() => { ReadErrorOutput(process); });
            // -progress pipe:1 makes ffmpeg write key=value progress lines to stdout; the loop
            // ends when the pipe closes, whether ffmpeg exits or is killed.
            while ((sOutData = process.StandardOutput.ReadLine()) != null)
            {
              BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sOutData);
              // out_time_us holds the output position in microseconds, e.g. 1500000 converts to
              // 1.5 s.
              if (sOutData.StartsWith("out_time_us="))
              {
                Int64 us;
                if (Int64.TryParse(sOutData.Split('=')[1], NumberStyles.Any, CultureInfo.InvariantCulture, out us))
                {
                  const double dSecondsInUs = 1000000.0;
                  double dSeconds = us / dSecondsInUs;
                }
              }
              // Once the flag has been seen, bContinue stays false, so the process is killed and
              // the run cannot count as successful.
              if (bTerminate)
              {
                BBLog.Info(MethodBase.GetCurrentMethod(), "bTerminate is true -> set bContinue to flase");
                bContinue = !bTerminate;
              }
              if (!bContinue)
              {
                process.Kill();
              }
            }
            if (bContinue)
            {
              if (File.Exists(sOutputFile) && AVUtils.GetFileInfo(sFFMPEGPath, sOutputFile, false).Count > 0)
              {
                bResult = true;
              }
            }
          }
          finally
          {
            // This waits for the stderr reader before returning, so no logging from that thread
            // outlives the call, and only then releases the process. It runs on exceptions too.
            if (TaskReadErrorOutput != null)
              TaskReadErrorOutput.Wait();
            process?.Dispose();
          }
          return bResult;
        }
      }
      #endregion
    }
    #region Constructor, destructor
    /// <summary>
    /// Only stores the arguments; no file is touched until ConvertTask runs. A null pClip selects a
    /// plain stream copy of the whole input.
    /// </summary>
    public AVLosslessConverter(string sFFMPEGPath, string sInputFile, int iAudioStreamIndex, AVClips.AVClip pClip, string sOutputFile, ConvertProgress pConvertProgress, EndOfConvert pEndOfConvert)
    {
      using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
      {
        this.sFFMPEGPath = sFFMPEGPath;
        this.sInputFile = sInputFile;
        this.iAudioStreamIndex = iAudioStreamIndex;
        this.pClip = pClip;
        this.sOutputFile = sOutputFile;
        this.pConvertProgress = pConvertProgress;
        this.pEndOfConvert = pEndOfConvert;
      }
    }
    #endregion
    #region Execute
    /// <summary>
    /// The same stderr drain as in GOP, used for ffmpeg runs that the converter starts itself.
    /// </summary>
    private void ReadErrorOutput(Process process)
    {
      using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
      {
        string sErrData = null;
        while ((sErrData = process.StandardError.ReadLine()) != null)
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sErrData);
        }
      }
    }
    /// <summary>
    /// Runs ffmpeg for Reencode, SimpleMerge and the whole-file copy. It returns true only when
    /// Stop was not seen during the run, the output exists and AVUtils.GetFileInfo lists at least
    /// one stream in it.
    /// </summary>
    private bool Execute(string sArgs, string sOutputFile, double dTotalLength)
    {
      using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
      {
        bool bResult = false;
        Task TaskReadErrorOutput = null;
        Process process = null;
        try
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sArgs);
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
          string sOutData = null;
          bool bContinue = true;
          // Started after process.Start so the stderr pipe exists; the finally block waits for it
          // before the process is disposed.
          TaskReadErrorOutput = Task.Run(() => { ReadErrorOutput(process); });
          while ((sOutData = process.StandardOutput.ReadLine()) != null)
          {
            BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sOutData);
            if (sOutData.StartsWith("out_time_us="))
            {
              Int64 us;
              if (Int64.TryParse(sOutData.Split('=')[1], NumberStyles.Any, CultureInfo.InvariantCulture, out us))
              {
                const double dSecondsInUs = 1000000.0;
                double dSeconds = us / dSecondsInUs;
              }
            }
            // Stop sets bTerminate from another thread, and it is checked once per stdout line, so
            // a stop takes effect at the next progress line ffmpeg writes.
            if (bTerminate)
            {
              BBLog.Info(MethodBase.GetCurrentMethod(), "bTerminate is true -> set bContinue to flase");
              bContinue = !bTerminate;
            }
            if (!bContinue)
            {
              process.Kill();
            }
          }
          if (bContinue)
          {
            if (File.Exists(sOutputFile) && AVUtils.GetFileInfo(sFFMPEGPath, sOutputFile, false).Count > 0)
            {
              bResult = true;
            }
          }
        }
        finally
        {
          if (TaskReadErrorOutput != null)
            TaskReadErrorOutput.Wait();
          process?.Dispose();
        }
        return bResult;
      }
    }
    #endregion
    #region Reencode
    /// <summary>
    /// Reencodes dLengthSecs of sSrcFilename from dStartSecs with the encoder for pStreamInfo's
    /// codec ID, copies the chosen audio stream and writes sReencodedPartFilename. A length of 0 or
    /// less leaves out -t, so the cut runs to the end of the source.
    /// </summary>
    private bool Reencode(string sSrcFilename, double dStartSecs, double dLengthSecs, AVUtils.TStreamInfo pStreamInfo, string sReencodedPartFilename)
    {
      using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
      {
        BBLog.Info(MethodBase.GetCurrentMethod(), "'{0}', start {1}, length {2}, '{3}'", sSrcFilename, dStartSecs, dLengthSecs, sReencodedPartFilename);
        bool bResult = false;
        string sOverwriteSilent = "-y -progress pipe:1 ";
        string sRemoveChapters = "-map_chapters -1";
        // The trailing ? makes each map optional, so a missing audio or video stream does not fail
        // the run; e.g. index 1 selects the second audio stream.
        string sUseAudioStreamIndex = string.Format(NumberFormatInfo.InvariantInfo, "-map 0:a:{0}? -map 0:v:0?", iAudioStreamIndex);
        string sUseTimestampAndLength = string.Format(NumberFormatInfo.InvariantInfo, "-ss {0:0.00}", dStartSecs);
        if (dLengthSecs > 0)
        {
          sUseTimestampAndLength += string.Format(NumberFormatInfo.InvariantInfo, " -t {0:0.00}", dLengthSecs);
        }
        string sEncoder = AVUtils.FindEncoderByAVCodecID(pStreamInfo.iAVEncoderID);
        if (sEncoder.Length == 0)
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "Unable to find the encoder");
          return bResult;
        }
        string sEncoderOptions = string.Format("-vcodec {0}", sEncoder);
        string sVideoFilter = "-filter_complex \"setpts=PTS-STARTPTS\"";
        string sArgs = sOverwriteSilent + string.Format(NumberFormatInfo.InvariantInfo, "-i \"{0}\" {1} {2} -acodec copy {3} {4} {5} \"{6}\"",
                              sSrcFilename,
                              sUseTimestampAndLength,
                              sVideoFilter,
                              sEncoderOptions,
                              sRemoveChapters,
                              sUseAudioStreamIndex,
                              sReencodedPartFilename);
        if (Execute(sArgs, sReencodedPartFilename, dLengthSecs))
        {
          bResult = true;
        }
        else
        {
          BBLog.Error(MethodBase.GetCurrentMethod(), "Execute error");
        }
        return bResult;
      }
    }
    #endregion
    #region SimpleMerge
    /// <summary>
    /// Joins the files in order with ffmpeg's concat demuxer and stream copy, so the inputs need
    /// matching codecs. Empty names in listSrcFiles are skipped, which lets ConvertTask pass blank
    /// entries for parts it dropped. The result is checked by Execute, with the clip length given
    /// as the total.
    /// </summary>
    private bool SimpleMerge(List<string> listSrcFiles, int iRotation, string sOutputFile)
    {
      using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
      {
        bool bResult = false;
        string sConcatFile = "";
        try
        {
          string sOverwriteSilent = "-y -progress pipe:1 ";

          string sRotate = "";
          // A positive rotation is written, negated, into the video stream's rotate tag, e.g. 90
          // gives rotate="-90"; 0 or less adds nothing.
          if (iRotation > 0)
          {
            sRotate = string.Format(NumberFormatInfo.InvariantInfo, "-metadata:s:v rotate=\"{0}\"", -iRotation);
          }

          // The list file sits next to the output, so a leftover from an earlier run is removed
          // first.
          sConcatFile = sOutputFile + ".txt";
          if (File.Exists(sConcatFile))
            File.Delete(sConcatFile);

          using (StreamWriter outputFile = File.CreateText(sConcatFile))
          {
            foreach (string sFile in listSrcFiles)
            {
              if (sFile.Length > 0)
              {
                BBLog.Info(MethodBase.GetCurrentMethod(), "'{0}'", sFile);
                outputFile.WriteLine(string.Format("file '{0}'", AVUtils.QuoteString(sFile)));
              }
            }
          }

          // -safe 0 lets the list hold absolute paths such as the temporary names built from the
          // output path.
          string sArgs = sOverwriteSilent + string.Format(NumberFormatInfo.InvariantInfo, "-f concat -async 1 -safe 0 -i \"{0}\" -acodec copy -vcodec copy {1} \"{2}\"", sConcatFile, sRotate, sOutputFile);
          if (Execute(sArgs, sOutputFile, pClip.LengthSecs))
          {
            bResult = true;
          }
          else
          {
            BBLog.Error(MethodBase.GetCurrentMethod(), "Execute error");
          }
        }
        finally
        {
          // The list file is removed whether the merge succeeds, fails or throws.
          if (File.Exists(sConcatFile))
            File.Delete(sConcatFile);
        }
        return bResult;
      }
    }
    #endregion
    #region ConvertTask
    /// <summary>
    /// Runs the whole conversion synchronously and returns its result, which is also passed to
    /// pEndOfConvert after cleanup. Every failure jumps to Finish, so the progress callback still
    /// reaches the total; exceptions are caught and logged.
    /// </summary>
    public bool ConvertTask()
    {
      using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
      {
        bool bResult = false;
        List<string> pSrcFilesToDelete = new List<string>();
        List<string> pFilesToDelete = new List<string>();
        // Temporary names are derived from the output name and queued for deletion up front, so
        // they are removed whichever step fails.
        string sReencodedFirstPartFilename = sOutputFile + ".first.reencoded.mkv";
        string sMiddlePartFilename = sOutputFile + ".middle.mkv";
        string sFinalFirstPartFilename = sOutputFile + ".last.mkv";
        string sReencodedLastPartFilename = sOutputFile + ".last.reencoded.mkv";
        pFilesToDelete.Add(sReencodedFirstPartFilename);
        pFilesToDelete.Add(sMiddlePartFilename);
        pFilesToDelete.Add(sFinalFirstPartFilename);
        pFilesToDelete.Add(sReencodedLastPartFilename);
        // GOPs in this list have their files deleted in finally, including a probe GOP still in
        // the list when a goto leaves the loop.
        List<GOP> listGOPs = new List<GOP>();
        try
        {
          // The first video stream's info supplies the rotation for every merge and the codec ID
          // used to reencode the tail.
          AVUtils.ListOfStreamInfo pStreamInfoList = AVUtils.GetFileInfo(sFFMPEGPath, sInputFile, false);
          AVUtils.TStreamInfo pVideoStreamInfo = null;
          foreach (AVUtils.TStreamInfo pStreamInfo in pStreamInfoList)
          {
            if (pVideoStreamInfo == null)
            {
              if (pStreamInfo.StreamType == AVUtils.TStreamType.Video)
              {
                pVideoStreamInfo = pStreamInfo;
                break;
              }
            }
          }
          // In clip mode progress counts steps: six numbered calls, 1 to 6, out of a total of 6.
          // Without a clip the total is replaced by the video duration.
          double dTotalLengthSecs = 6;
          double dTaskNomberSecs = 0;
          if (pClip != null)
          {
            const int iMaxGOPsCount = 5;
            const int iMaxLengthSecs = 60;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Start {0}, length {1}", pClip.StartSecs, pClip.LengthSecs);
            double dFirstPartStartSecs = 0;
            double dFirstPartLengthSecs = 0;
            double dMiddlePartStartSecs = pClip.StartSecs;
            double dLeftLengthSecs = pClip.LengthSecs;
            using (AVUtils.AVInputFile pAVInputFile = new AVUtils.AVInputFile(sFFMPEGPath, sInputFile, 0, iAudioStreamIndex))
            {
              if (!pAVInputFile.CanUse)
              {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to open file '{0}'", sInputFile);
                goto Finish;
              }
              // A clip that starts on a keyframe needs no reencoded head, and the middle copy
              // starts right at the clip start.
              if (!AVUtils.IsKeyframe(pAVInputFile, pClip.StartSecs))
              {
                // How many GOPs the head may keep grows with clip length: under 60 s one, under
                // 300 s two, otherwise three.
                int iMaxGOPs = iMaxGOPsCount;
                if (pClip.LengthSecs < iMaxLengthSecs)
                {
                  iMaxGOPs = 1;
                }
                else if (pClip.LengthSecs < (iMaxLengthSecs * 5.0))
                {
                  iMaxGOPs = 2;
                }
                else
                {
                  iMaxGOPs = 3;
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "Timestamp '{0:0.000}' is not a keyframe -> extract GOP(s) at the beginning, max gops {1}", pClip.StartSecs, iMaxGOPs);
                // The first GOP is cut and reencoded from the clip start, capped at the whole clip
                // length.
                GOP pGOP_first = new GOP(pAVInputFile, pClip.StartSecs, pClip.LengthSecs, sOutputFile, true);
                if (!pGOP_first.bCanUse)
                {
                  BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to extract pGOP_first");
                  goto Finish;
                }
                listGOPs.Add(pGOP_first);
                // Each pass appends a stream-copied probe GOP and test-merges everything. If the
                // join decodes correctly the head is complete; otherwise the probe is reencoded
                // and kept, and a new probe follows. So every GOP left after the probe is removed
                // is reencoded.
                while (true)
                {
                  // Checked before a probe is added. E.g. with a limit of 1 the first pass holds
                  // the first GOP and a probe; if that merge fails, the kept probe makes the count
                  // 2 and the next pass cancels.
                  if (listGOPs.Count > iMaxGOPs)
                  {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Too many GOPs in listGOPs -> cancel lossless conversion");
                    goto Finish;
                  }
                  double dTotalLeftLengthSecs = 0;
                  foreach (GOP pGOP in listGOPs)
                  {
                    dTotalLeftLengthSecs += pGOP.dInGopLengthSecs;
                  }
                  // The probe starts 0.01 s past the last right keyframe, e.g. 14.0 gives 14.01,
                  // and its cap is the clip length minus the in-GOP lengths already covered.
                  double dTimestampSecs = listGOPs.Last().dRightKeyframeSecs + (1.0 / 100.0);
                  GOP pGOP_second = new GOP(pAVInputFile, dTimestampSecs, pClip.LengthSecs - dTotalLeftLengthSecs, sOutputFile, false);
                  if (!pGOP_second.bCanUse)
                  {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to extract pGOP_second");
                    goto Finish;
                  }
                  listGOPs.Add(pGOP_second);
                  List<string> sGOPItemsToConcat = new List<string>();
                  foreach (GOP pGOP in listGOPs)
                  {
                    sGOPItemsToConcat.Add(pGOP.sActualFilename);
                  }
                  // This test merge writes the real output file; the final SimpleMerge overwrites
                  // it later because ffmpeg runs with -y.
                  if (!SimpleMerge(sGOPItemsToConcat, pVideoStreamInfo.iRotation, sOutputFile))
                  {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "SimpleMerge error");
                    goto Finish;
                  }
                  if (AVUtils.IsVideoFileCorrectRaw(sFFMPEGPath, sOutputFile, 0))
                  {
                    break;
                  }
                  else
                  {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Broken merged file '{0}' -> reencode the last GOP", sOutputFile);
                    if (!listGOPs.Last().Reencode())
                    {
                      BBLog.Error(MethodBase.GetCurrentMethod(), "GOP reencode error");
                      goto Finish;
                    }
                  }
                }
                // The probe was only a test and is dropped. Its files are queued here because the
                // finally loop over listGOPs no longer sees it once it is removed.
                pFilesToDelete.Add(listGOPs.Last().sGOPFilename);
                pFilesToDelete.Add(listGOPs.Last().sReencodedGOPFilename);
                listGOPs.Remove(listGOPs.Last());
                BBLog.Info(MethodBase.GetCurrentMethod(), "There are {0} reencoded GOPs in the listGOPs", listGOPs.Count);
                // Each kept GOP's covered length is taken off the remaining clip length, and its
                // files are queued for deletion after the merge.
                foreach (GOP pGOP in listGOPs)
                {
                  BBLog.Info(MethodBase.GetCurrentMethod(), "left {0:0.000} - right {1:0.000}, in-clip offset {2:0.000}, in-clip length {3:0.000}", pGOP.dLeftKeyframeSecs, pGOP.dRightKeyframeSecs, pGOP.dInGopOffsetSecs, pGOP.dInGopLengthSecs);
                  dLeftLengthSecs -= pGOP.dInGopLengthSecs;
                  pFilesToDelete.Add(pGOP.sGOPFilename);
                  pFilesToDelete.Add(pGOP.sReencodedGOPFilename);
                  pSrcFilesToDelete.Add(pGOP.sReencodedGOPFilename);
                }
                // The middle copy starts at the right keyframe of the last kept GOP, where the
                // reencoded head ends.
                dMiddlePartStartSecs = listGOPs.Last().dRightKeyframeSecs;
                dFirstPartStartSecs = listGOPs[0].dLeftKeyframeSecs;
                dFirstPartLengthSecs = listGOPs[0].dInGopLengthSecs;
              }
              else
              {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Timestamp {0:0.000} is a keyframe -> do not extract GOP(s) at the beginning", pClip.StartSecs);
              }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "dMiddlePartStartSecs {0:0.000}, dLeftLengthSecs {1:0.000}, dFirstPartStartSecs {2:0.000}, dFirstPartLengthSecs {3:0.000}", dMiddlePartStartSecs, dLeftLengthSecs, dFirstPartStartSecs, dFirstPartLengthSecs);
            if (pConvertProgress != null)
            {
              pConvertProgress(++dTaskNomberSecs, dTotalLengthSecs);
            }
            double dMiddlePartLengthSecs = dLeftLengthSecs;
            double dFilledLengthSecs;
            // Stream-copies the keyframe-aligned middle. Start and length are passed by reference
            // and may be changed, and the actual start it reports becomes the start of the tail.
            if (!AVUtils.RawConvertFromKeyframeToKeyframe(sFFMPEGPath, sInputFile, sMiddlePartFilename, 0, iAudioStreamIndex, 0, ref dMiddlePartStartSecs, ref dMiddlePartLengthSecs, out dFilledLengthSecs, out double dActualStartMiddlePart, false))
            {
              BBLog.Error(MethodBase.GetCurrentMethod(), "RawConvertFromKeyframeToKeyframe error for first part {0}", pClip.StartSecs);
              goto Finish;
            }
            // No whole GOP between the start GOPs and the tail: there is no middle to merge.
            if (dMiddlePartLengthSecs == 0)
              sMiddlePartFilename = "";
            // Whatever the middle copy did not cover is left for the tail.
            dLeftLengthSecs -= dMiddlePartLengthSecs;
            if (pConvertProgress != null)
            {
              pConvertProgress(++dTaskNomberSecs, dTotalLengthSecs);
            }
            double dEndOfLastPartSecs = dActualStartMiddlePart;
            double dLastPartLengthSecs = dLeftLengthSecs;
            double dActualLengthInLastSecs = 0;
            double dLengthToCutFromLastPartSecs = 0;
            double dLastPartLengthReencodeSecs = 0;
            // Cuts the tail from the middle's actual start with the last flag set; on success it
            // also gives the offset in that file from which Reencode starts.
            if (!AVUtils.RawConvertFromKeyframeToKeyframe(sFFMPEGPath, sInputFile, sFinalFirstPartFilename, 0, iAudioStreamIndex, 0, ref dEndOfLastPartSecs, ref dLastPartLengthSecs, out dLengthToCutFromLastPartSecs, out dActualLengthInLastSecs, true))
            {
              // If the tail cannot be cut, nothing is reencoded and the merged output ends after
              // the middle part.
              BBLog.Warning(MethodBase.GetCurrentMethod(), "RawConvertFromKeyframeToKeyframe error for first part {0}", pClip.StartSecs);
              dLengthToCutFromLastPartSecs = 0;
              dEndOfLastPartSecs = pClip.StartSecs + pClip.LengthSecs;
            }
            else
            {
              // The reencoded length is the length left after the middle, not the length the call
              // may have written back into dLastPartLengthSecs.
              dLastPartLengthReencodeSecs = dLeftLengthSecs;
            }
            if (pConvertProgress != null)
            {
              pConvertProgress(++dTaskNomberSecs, dTotalLengthSecs);
            }
            // When the tail call reports the same start and length as the first GOP, the clip lies
            // inside that one GOP, so no middle part is merged.
            if ((dFirstPartStartSecs == dEndOfLastPartSecs) && (dFirstPartLengthSecs == dLastPartLengthSecs))
            {
              BBLog.Info(MethodBase.GetCurrentMethod(), "The first and the last parts are same, the clip is inside this part -> use only the first part");
              dEndOfLastPartSecs = pClip.StartSecs + pClip.LengthSecs;
              sMiddlePartFilename = "";
            }
            if (pConvertProgress != null)
            {
              pConvertProgress(++dTaskNomberSecs, dTotalLengthSecs);
            }
            // With a length of 0 the tail is skipped and its name is blanked, so SimpleMerge
            // leaves it out.
            if (dLastPartLengthReencodeSecs > 0)
            {
              if (!Reencode(sFinalFirstPartFilename, dLengthToCutFromLastPartSecs, dLastPartLengthReencodeSecs, pVideoStreamInfo, sReencodedLastPartFilename))
              {
                BBLog.Error(MethodBase.GetCurrentMethod(), "ReencodeFirstPart error for first part");
                goto Finish;
              }
            }
            else
            {
              BBLog.Info(MethodBase.GetCurrentMethod(), "dLastPartLengthReencodeSecs is 0 -> do not reencode the last part");
              sReencodedLastPartFilename = "";
            }
            if (pConvertProgress != null)
            {
              pConvertProgress(++dTaskNomberSecs, dTotalLengthSecs);
            }
            // The merge order is head GOPs, middle, tail. The head uses the reencoded names
            // directly because every kept GOP was reencoded.
            List<string> sItemsToConcat = new List<string>();
            foreach (GOP pGOP in listGOPs)
            {
              sItemsToConcat.Add(pGOP.sReencodedGOPFilename);
            }
            sItemsToConcat.Add(sMiddlePartFilename);
            sItemsToConcat.Add(sReencodedLastPartFilename);
            // A merge that includes a reencoded tail is checked once more, with a third argument
            // of clip length minus tail length minus 1, e.g. 100 s and 4 s give 95.
            if (!SimpleMerge(sItemsToConcat, pVideoStreamInfo.iRotation, sOutputFile))
            {
              BBLog.Error(MethodBase.GetCurrentMethod(), "SimpleMerge error");
              goto Finish;
            }
            else if ((dLastPartLengthReencodeSecs > 0) && (!AVUtils.IsVideoFileCorrectRaw(sFFMPEGPath, sOutputFile, pClip.LengthSecs - dLastPartLengthReencodeSecs - 1)))
            {
              BBLog.Error(MethodBase.GetCurrentMethod(), "dActualLengthInLastSecs {0} > 0.0 IsVideoFileCorrectRaw error", dLastPartLengthReencodeSecs);
              goto Finish;
            }
            if (pConvertProgress != null)
            {
              pConvertProgress(++dTaskNomberSecs, dTotalLengthSecs);
            }
            bResult = true;
          }
          else
          {
            // Without a clip the whole input is stream-copied. The duration of its first video
            // stream, or AVUtils.GetMovieLength when that is 0.001 s or less, becomes the progress
            // total.
            foreach (AVUtils.TStreamInfo pStreamInfo in pStreamInfoList)
            {
              if (pStreamInfo.StreamType == AVUtils.TStreamType.Video)
              {
                dTotalLengthSecs = pStreamInfo.dDurationSecs;
                break;
              }
            }
            if (dTotalLengthSecs <= 0.001)
              dTotalLengthSecs = AVUtils.GetMovieLength(sInputFile, sFFMPEGPath);
            string sOverwriteSilent = "-y -progress pipe:1 ";
            string sRemoveChapters = "-map_chapters -1";
            string sUseAudioStreamIndex = string.Format(NumberFormatInfo.InvariantInfo, "-map 0:a:{0}? -map 0:v:0?", iAudioStreamIndex);
            BBLog.Info(MethodBase.GetCurrentMethod(), "sRemoveChapters '{0}'", sRemoveChapters);
            BBLog.Info(MethodBase.GetCurrentMethod(), "sUseAudioStreamIndex '{0}'", sUseAudioStreamIndex);
            string sArgs = sOverwriteSilent + string.Format(NumberFormatInfo.InvariantInfo, "-i \"{0}\" -vcodec copy -acodec copy {1} {2} \"{3}\"",
                                  sInputFile,
                                  sRemoveChapters,
                                  sUseAudioStreamIndex,
                                  sOutputFile);
            if (!Execute(sArgs, sOutputFile, dTotalLengthSecs))
            {
              BBLog.Info(MethodBase.GetCurrentMethod(), "Execute error");
              goto Finish;
            }
            else
            {
              bResult = true;
            }
          }
          // Reached by every goto and by both successful paths, so the progress callback always
          // ends with the current value equal to the total.
          Finish:
          if (pConvertProgress != null)
          {
            pConvertProgress(dTotalLengthSecs, dTotalLengthSecs);
          }
        }
        catch (Exception pException)
        {
          // Exceptions are logged and not rethrown, so the caller sees only the boolean result.
          BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", pException.ToString());
        }
        finally
        {
          // Cleanup runs after success, failure or exception; the output file itself is in none of
          // these lists.
          foreach (GOP pGOP in listGOPs)
          {
            if (File.Exists(pGOP.sGOPFilename))
            {
              File.Delete(pGOP.sGOPFilename);
            }
            if (File.Exists(pGOP.sReencodedGOPFilename))
            {
              File.Delete(pGOP.sReencodedGOPFilename);
            }
          }
          foreach (string filename in pFilesToDelete)
          {
            if (File.Exists(filename))
            {
              File.Delete(filename);
            }
          }
          foreach (string filename in pSrcFilesToDelete)
          {
            if (File.Exists(filename))
            {
              File.Delete(filename);
            }
          }
          // A failed run leaves no partial output, including a file left by a test merge.
          if ((!bResult) && (File.Exists(sOutputFile)))
          {
            File.Delete(sOutputFile);
          }
        }
        // Called outside the try block, after cleanup, so an exception thrown by the callback
        // reaches the caller.
        if (pEndOfConvert != null)
          pEndOfConvert(bResult);

        return bResult;
      }
    }
    #endregion
    #region ConvertAsync
    /// <summary>
    /// Runs ConvertTask on a task started with Task.Factory.StartNew and awaits it, so the
    /// callbacks run on that task rather than on the caller.
    /// </summary>
    public async Task<bool> ConvertAsync()
    {
      using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
      {
        return await Task.Factory.StartNew(() => ConvertTask());
      }
    }
    #endregion
    #region Stop
    /// <summary>
    /// Only sets the flag; the converter's Execute kills ffmpeg at its next stdout line and returns
    /// false. ffmpeg runs started inside GOP check the GOP's own flag instead.
    /// </summary>
    public void Stop()
    {
      using (LogAuto AutoLog = new LogAuto(MethodBase.GetCurrentMethod()))
      {
        this.bTerminate = true;
      }
    }
    #endregion
    #region Variables
    string sFFMPEGPath;
    string sInputFile;
    int iAudioStreamIndex;
    AVClips.AVClip pClip;
    string sOutputFile;
    ConvertProgress pConvertProgress;
    EndOfConvert pEndOfConvert;
    /// <summary>
    /// Written by Stop and read by Execute, which can run on different threads.
    /// </summary>
    bool bTerminate;
    #endregion
  }
}
