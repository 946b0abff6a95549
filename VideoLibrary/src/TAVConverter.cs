/*
 * Builds and runs one ffmpeg command that cuts, filters, rescales, retimes and re-encodes one main
 * input into an output file, and reports progress and a final success flag through caller-supplied
 * callbacks. The constructor only stores settings. ConvertAsync runs ConvertTask on a worker task,
 * which probes the input, assembles a filter graph from optional clip trims, the caller's filters
 * and generated timing filters, then launches ffmpeg and parses its progress output. Each filter
 * stage parses and rebuilds the graph string through AVFiltersParser. Stop can be called from
 * another thread: it sets bTerminate and kills the process that ConvertTask stores in
 * pFFMPEGProcess.
 */
namespace VideoLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using BBLogLibraryCore;

    public class TAVConverter
    {
        /// <summary>
        /// Folder holding ffmpeg.exe and ffprobe.exe. The executable names are appended to it
        /// directly, so it must end with a path separator or be empty.
        /// </summary>
        private string sFFMPEGPath;
        private string sInputFile;
        /// <summary>
        /// Extra files passed as further -i arguments after the main input, so ffmpeg numbers them
        /// 1, 2 and onward. It is enumerated without a null check, so it must be a list, possibly
        /// an empty one.
        /// </summary>
        private List<string> listAdditionalInputs;
        /// <summary>
        /// Optional cut list. When it holds clips, only those time ranges of input 0 are encoded,
        /// in list order.
        /// </summary>
        private AVClips listClips;
        /// <summary>
        /// A complete "-filter_complex ..." argument, or empty. ConvertTask rewrites this field
        /// when it inserts the aspect-ratio scale filter, so the edit stays on the instance.
        /// </summary>
        private string sFiltersParameters = "";
        private string sProfileParameters = "";
        /// <summary>
        /// When false, ffmpeg gets -vn, and no video trims or video PTS reset are generated.
        /// </summary>
        private bool bExportVideo;
        private AVAudio.ChannelsLayout channelsLayout = AVAudio.ChannelsLayout.AV_CH_LAYOUT_STEREO;
        /// <summary>
        /// Zero-based index among the input's audio streams. A negative value means no audio, so no
        /// audio trims, atempo or asetpts filters are built.
        /// </summary>
        private int iAudioStreamIndex;
        /// <summary>
        /// Duration factor: output length is the input length times this value, so 2.0 gives
        /// half-speed playback and a run twice as long.
        /// </summary>
        private double dSpeedMultiplier = 1.0;
        private string sOutputFile;
        /// <summary>
        /// Called on the conversion thread for each parsed progress line and once more at the end.
        /// Returning false kills ffmpeg.
        /// </summary>
        private ConvertProgress pConvertProgress;
        private EndOfConvert pEndOfConvert;
        /// <summary>
        /// Set by Stop, possibly from another thread, and read by the progress loop and the result
        /// check in ConvertTask. Nothing clears it, so any later conversion on a stopped instance
        /// reports failure.
        /// </summary>
        private bool bTerminate = false;
        /// <summary>
        /// Assigned only after Start, so Stop never kills a process that has not started. While it
        /// is null, Stop only sets the flag.
        /// </summary>
        private System.Diagnostics.Process pFFMPEGProcess;

        public TAVConverter(string sFFMPEGPath, string sInputFile, List<string> listAdditionalInputs, AVClips listClips, string sFiltersParameters, string sProfileParameters,
                             bool bExportVideo, int iAudioStreamIndex, AVAudio.ChannelsLayout channelsLayout, double dSpeedMultiplier, string sOutputFile, ConvertProgress pConvertProgress, EndOfConvert pEndOfConvert)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                this.sFFMPEGPath = sFFMPEGPath;
                this.sInputFile = sInputFile;
                this.listAdditionalInputs = listAdditionalInputs;
                this.listClips = listClips;
                this.sFiltersParameters = sFiltersParameters;
                this.sProfileParameters = sProfileParameters;
                this.bExportVideo = bExportVideo;
                this.iAudioStreamIndex = iAudioStreamIndex;
                this.channelsLayout = channelsLayout;
                this.dSpeedMultiplier = dSpeedMultiplier;
                this.sOutputFile = sOutputFile;
                this.pConvertProgress = pConvertProgress;
                this.pEndOfConvert = pEndOfConvert;
            }
        }

        /// <summary>
        /// Reads standard error line by line until ffmpeg closes it, logging each line. When asked,
        /// it also returns the lines joined with no separator, which is enough for the substring
        /// check ConvertTask makes. It blocks until the stream ends, so it runs on its own task.
        /// </summary>
        private string ReadErrorOutput(System.Diagnostics.Process process, bool bReturnOutput)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sResult = "";
                string sLine = null;
                while ((sLine = process.StandardError.ReadLine()) != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);
                    if (bReturnOutput)
                    {
                        sResult += sLine;
                    }
                }
                return sResult;
            }
        }

        /// <summary>
        /// Adds the filters for dSpeedMultiplier to a filter-complex string and returns the rebuilt
        /// string. A string the parser rejects comes back unchanged. A multiplier of exactly 1 adds
        /// nothing and only passes the graph through Construct.
        /// </summary>
        private string ApplySpeedMultiplier(string sFiltersString)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sResult = sFiltersString;

                AVFiltersParser pParser = new AVFiltersParser();
                if (pParser.Parse(sFiltersString) == false)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pParser.Parse error for '{0}'", sFiltersString);
                }
                else
                {
                    if (dSpeedMultiplier != 1)
                    {
                        // atempo takes a speed factor, the inverse of the duration factor:
                        // multiplier 2 gives 0.50, and multiplier 0.5 gives 2.00.
                        double dAtempoFilter = 1.0 / dSpeedMultiplier;

                        string sAtempoFilter = "";
                        // Without an audio track none of the atempo limits below apply, so only
                        // the video setpts is added.
                        if (iAudioStreamIndex > -1)
                        {
                            if (dAtempoFilter >= 0.5)
                            {
                                sAtempoFilter = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "atempo={0:0.00}", dAtempoFilter);
                            }
                            else if (dAtempoFilter >= 0.25)
                            {
                                // Factors from 0.25 up to 0.5 are split into two equal atempo
                                // stages whose product is the target. Multiplier 3 gives 1/3,
                                // whose square root is 0.577, so the result is
                                // "atempo=0.58,atempo=0.58". Multiplier 4 gives two stages of
                                // 0.50.
                                double dSqrtAtempoFilter = Math.Sqrt(dAtempoFilter);
                                sAtempoFilter = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "atempo={0:0.00},atempo={1:0.00}", dSqrtAtempoFilter, dSqrtAtempoFilter);
                            }
                            else
                            {
                                // Multipliers above 4, and negative ones, end here. The exception
                                // is caught in ConvertTask, so the conversion reports false.
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Unsupported speed multiplyer {0}", this.dSpeedMultiplier);
                                throw new Exception("Unsupported speed multiplier");
                            }
                        }
                        if (sAtempoFilter.Length > 0)
                        {
                            pParser.AppendAudioFilter(sAtempoFilter);
                        }
                        // The video timestamps are scaled by the multiplier itself, rounded to two
                        // decimals: 1.333 becomes "setpts=1.33*PTS".
                        pParser.AppendVideoFilter(string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "setpts={0:0.00}*PTS", dSpeedMultiplier));
                    }
                    sResult = pParser.Construct();
                }

                return sResult;
            }
        }

        /// <summary>
        /// Appends filters that shift the first audio and video timestamps to zero, so the output
        /// starts at time 0, and returns the rebuilt string. A string the parser rejects comes back
        /// unchanged.
        /// </summary>
        private string SetVideoStartPtsToZero(string sAllFilters)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sResult = sAllFilters;

                AVFiltersParser pParser = new AVFiltersParser();
                if (pParser.Parse(sAllFilters) == false)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pParser.Parse error for '{0}'", sAllFilters);
                }
                else
                {
                    if (iAudioStreamIndex > -1)
                    {
                        // A first audio chain reads the chosen track; without a label ffmpeg
                        // would feed it the first one.
                        pParser.AppendAudioFilter(pParser.ConstructAudio().Length == 0 ? string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "[0:a:{0}]asetpts=PTS-STARTPTS", iAudioStreamIndex) : "asetpts=PTS-STARTPTS");
                    }
                    if (bExportVideo)
                    {
                        pParser.AppendVideoFilter("setpts=PTS-STARTPTS");
                    }
                    sResult = pParser.Construct();
                }

                return sResult;
            }
        }

        /// <summary>
        /// Delegates to the parser's rule for adding an acopy stage. As in the other stages, a
        /// string the parser rejects comes back unchanged.
        /// </summary>
        private string AppendACopyFilterIfRequired(string sAllFilters)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sResult = sAllFilters;
                AVFiltersParser pParser = new AVFiltersParser();
                if (pParser.Parse(sAllFilters) == false)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pParser.Parse error for '{0}'", sAllFilters);
                }
                else
                {
                    pParser.AppendACopyFilterIfRequired();
                    sResult = pParser.Construct();
                }
                return sResult;
            }
        }

        /// <summary>
        /// Rebuilds the graph as its video part and its audio part separated by a space, ready to
        /// drop into the command line. Unlike the other stages, a parse failure returns an empty
        /// string, so the command then carries no filter arguments.
        /// </summary>
        private string SplitVideoAndAudioFilters(string sAllFilters)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                string sResult = "";

                AVFiltersParser pParser = new AVFiltersParser();
                if (pParser.Parse(sAllFilters) == false)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "pParser.Parse error for '{0}'", sAllFilters);
                }
                else
                {
                    sResult = pParser.ConstructVideo() + " " + pParser.ConstructAudio();
                }
                return sResult;
            }
        }

        /// <summary>
        /// Runs one whole conversion synchronously and returns its result, which is also passed to
        /// pEndOfConvert. Any exception inside the try is logged and leaves the result false. The
        /// stderr wait, the "Conversion failed" check, the deletion of a failed output and the end
        /// callback run afterwards on every path.
        /// </summary>
        private bool ConvertTask()
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                bool bResult = false;
                Task taskErrorOutput = null;

                string sErrorOutput = "";

                try
                {
                    // -progress pipe:1 makes ffmpeg write key=value progress lines to standard
                    // output, which the read loop below parses. -y lets ffmpeg overwrite an
                    // existing output file.
                    string sGlobalArgs = "-y -progress pipe:1 ";

                    string sInputs = "";
                    string sConcatFilter = "";

                    string sChannelsLayoutParameters = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "-channel_layout \"{0}\"", AVAudio.ChannelsLayoutToString(this.channelsLayout));

                    string sMapChaptersParameters = "-map_chapters -1";

                    // The trailing ? makes each map optional, so ffmpeg does not stop when the
                    // input lacks a matching stream.
                    string sMapParameters = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "-map 0:a:{0}? -map 0:v:0?", this.iAudioStreamIndex);

                    string sPixFmtParameters = "-pix_fmt yuv420p";
                    string sVideoTrackTimeScaleParameters = "-video_track_timescale 90000";

                    string sVnStr = bExportVideo ? "" : "-vn";

                    AVUtils.ListOfStreamInfo pListOfStreamInfo = AVUtils.GetFileInfo(sFFMPEGPath, sInputFile, true);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Streams: {0}", pListOfStreamInfo.ToString());
                    AVUtils.TStreamInfo pVideoInfo = null;
                    // Only the first video stream counts. Its probed sizes drive the scale
                    // decision below.
                    foreach (AVUtils.TStreamInfo pStreamItem in pListOfStreamInfo)
                    {
                        if (pVideoInfo == null && pStreamItem.StreamType == AVUtils.TStreamType.Video)
                        {
                            pVideoInfo = pStreamItem;
                            break;
                        }
                    }
                    string sScaleByAspectRatioFilter = "";
                    // When the probed actual size differs from the coded size, a scale to the
                    // actual size is forced into whichever filter graph is used below.
                    if ((pVideoInfo.iActualWidth != pVideoInfo.iWidth) || (pVideoInfo.iActualHeight != pVideoInfo.iHeight))
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "{0}x{1} with aspect ratio {2}:{3} -> insert scale filter {4}x{5}",
                                        pVideoInfo.iWidth, pVideoInfo.iHeight,
                                        pVideoInfo.iAspectRatioNum, pVideoInfo.iAspectRatioDen,
                                        pVideoInfo.iActualWidth, pVideoInfo.iActualHeight
                                    );
                        sScaleByAspectRatioFilter = string.Format("scale=w={0}:h={1}", pVideoInfo.iActualWidth, pVideoInfo.iActualHeight);
                    }
                    else
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "{0}x{1} is OK for aspect ratio {2}:{3}",
                                        pVideoInfo.iWidth, pVideoInfo.iHeight,
                                        pVideoInfo.iAspectRatioNum, pVideoInfo.iAspectRatioDen);
                    }


                    // Total used for progress. With clips it is the sum of the clip lengths,
                    // otherwise the probed input duration. Either way it is then scaled by the
                    // multiplier.
                    double dTotalLengthSecs = 0;
                    if (this.listClips != null && this.listClips.Clips != null && this.listClips.Clips.Count > 0)
                    {
                        string sConcatVideoInput = "";
                        string sConcatAudioInput = "";

                        sInputs += string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "-i \"{0}\" ", this.sInputFile);
                        for (int n = 0; n < this.listClips.Clips.Count; n++)
                        {
                            AVClips.AVClip pClip = this.listClips.Clips[n];
                            dTotalLengthSecs += pClip.LengthSecs;

                            if (bExportVideo)
                            {
                                string sLabelOut = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "[vtrim{0}]", n);
                                if (sConcatFilter.Length > 0)
                                {
                                    sConcatFilter += ";";
                                }
                                // Each clip becomes its own trimmed branch whose timestamps
                                // restart at zero, labelled by its index. A clip starting at 10 s
                                // and lasting 5 s gives
                                // "[0:v:0]trim=10.00:15.00,setpts=PTS-STARTPTS[vtrim0]". Times are
                                // rounded to two decimals.
                                sConcatFilter += string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "[0:v:0]trim={0:0.00}:{1:0.00},setpts=PTS-STARTPTS{2}", pClip.StartSecs, pClip.StartSecs + pClip.LengthSecs, sLabelOut);
                                sConcatVideoInput += sLabelOut;
                            }

                            if (iAudioStreamIndex >= 0)
                            {
                                string sLabelOut = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "[atrim{0}]", n);
                                if (sConcatFilter.Length > 0)
                                {
                                    sConcatFilter += ";";
                                }
                                // Audio trims read the audio stream that iAudioStreamIndex
                                // selects.
                                sConcatFilter += string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "[0:a:{3}]atrim={0:0.00}:{1:0.00},asetpts=PTS-STARTPTS{2}", pClip.StartSecs, pClip.StartSecs + pClip.LengthSecs, sLabelOut, iAudioStreamIndex);
                                sConcatAudioInput += sLabelOut;
                            }
                        }
                        // Two or more clips are joined by separate video and audio concat filters.
                        // With clips (10 s, 5 s) and (30 s, 2 s), the video part ends
                        // "[vtrim0][vtrim1]concat=n=2:v=1:a=0[concat_outv];[concat_outv]copy", and
                        // the total is 7 s.
                        if (this.listClips.Clips.Count > 1)
                        {
                            if (bExportVideo)
                            {
                                if (sConcatFilter.Length > 0)
                                {
                                    sConcatFilter += ";";
                                }
                                sConcatFilter += string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "{0}concat=n={1}:v=1:a=0[concat_outv];[concat_outv]copy", sConcatVideoInput, this.listClips.Clips.Count);
                            }

                            if (iAudioStreamIndex >= 0)
                            {
                                if (sConcatFilter.Length > 0)
                                {
                                    sConcatFilter += ";";
                                }
                                sConcatFilter += string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "{0}concat=n={1}:v=0:a=1[concat_outa];[concat_outa]acopy", sConcatAudioInput, this.listClips.Clips.Count);
                            }
                        }
                        else
                        {
                            // A single clip needs no concat, so its labelled branch is closed with
                            // copy or acopy instead. The leading semicolon always follows a trim
                            // chain, because a label is only recorded together with its chain.
                            if (sConcatVideoInput.Length > 0)
                            {
                                sConcatFilter += ";" + sConcatVideoInput + "copy";
                            }
                            if (sConcatAudioInput.Length > 0)
                            {
                                sConcatFilter += ";" + sConcatAudioInput + "acopy";
                            }
                        }
                    }
                    else
                    {
                        // Without clips the whole input is used, and the first video stream's
                        // probed duration becomes the total.
                        foreach (AVUtils.TStreamInfo pStreamItem in pListOfStreamInfo)
                        {
                            if (pStreamItem.StreamType == AVUtils.TStreamType.Video)
                            {
                                dTotalLengthSecs = pStreamItem.dDurationSecs;
                                break;
                            }
                        }
                        // A duration of 1 ms or less is treated as missing and is measured again
                        // with GetMovieLength.
                        if (dTotalLengthSecs <= 1.0 / 1000)
                        {
                            dTotalLengthSecs = AVUtils.GetMovieLength(sInputFile, sFFMPEGPath);
                        }
                        sInputs = string.Format(" -i \"{0}\"", this.sInputFile);
                    }
                    // The output runs longer by the multiplier, so the total is scaled to match
                    // ffmpeg's out_time: 7 s at 2.0 gives 14 s.
                    dTotalLengthSecs *= this.dSpeedMultiplier;

                    // Additional inputs come after the main one, so filters refer to them as
                    // inputs 1, 2 and onward.
                    foreach (string sAdditionalInput in this.listAdditionalInputs)
                    {
                        sInputs += string.Format(" -i \"{0}\" ", sAdditionalInput);
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "sInputs '{0}'", sInputs);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sConcatFilter '{0}'", sConcatFilter);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sFiltersParameters '{0}'", sFiltersParameters);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "sProfileParameters '{0}'", sProfileParameters);

                    if (sScaleByAspectRatioFilter.Length > 0)
                    {
                        //always put scale for videos with incorrect aspect ratio
                        if (sFiltersParameters.Length > 0)
                        {
                            // The scale filter is placed first after every "[0]" in the caller's
                            // graph. With an actual size of 1024x576, "[0]hflip" becomes
                            // "[0]scale=w=1024:h=576,hflip". When there is no caller graph, one is
                            // created holding only the scale.
                            sFiltersParameters = sFiltersParameters.Replace("[0]", "[0]" + sScaleByAspectRatioFilter + ",");
                        }
                        else
                        {
                            sFiltersParameters = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "-filter_complex \"[0]{0}\"", sScaleByAspectRatioFilter);
                        }
                    }

                    // Three cases: only the concat graph, only the caller's graph, or both joined
                    // together.
                    string sFiltersComplexParameters = "";
                    if (sFiltersParameters.Length == 0)
                    {
                        if (sConcatFilter.Length > 0)
                        {
                            sFiltersComplexParameters = string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "-filter_complex \"{0}\"", sConcatFilter);
                        }
                    }
                    else
                    {
                        if (sConcatFilter.Length > 0)
                        {
                            // The last video output of the concat graph is labelled [vconcat], and
                            // every "[0]" in the caller's graph is redirected to it, so the
                            // caller's filters process the joined clips instead of the raw input.
                            // If the concat graph cannot be parsed, the result stays empty and
                            // neither graph is used.
                            AVFiltersParser pParser = new AVFiltersParser();
                            if (pParser.ParseOnlyFilters(sConcatFilter) == true)
                            {
                                pParser.AppendOutputForLastVideoFilter("[vconcat]");
                                pParser.AppendFilterComplexStr(sFiltersParameters.Replace("[0]", "[vconcat]"));

                                sFiltersComplexParameters = pParser.Construct();
                            }
                            else
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Error parsing sConcatFilter '{0}'", sConcatFilter);
                            }
                        }
                        else
                        {
                            sFiltersComplexParameters = sFiltersParameters;
                        }
                    }

                    // Each stage parses the string built by the one before. The order is timestamp
                    // reset, speed change, acopy insertion, then the video/audio split for the
                    // command line.
                    sFiltersComplexParameters = SetVideoStartPtsToZero(sFiltersComplexParameters);

                    sFiltersComplexParameters = ApplySpeedMultiplier(sFiltersComplexParameters);
                    sFiltersComplexParameters = AppendACopyFilterIfRequired(sFiltersComplexParameters);

                    sFiltersComplexParameters = SplitVideoAndAudioFilters(sFiltersComplexParameters);

                    // The command line holds, in order: the inputs, -vn when video is off, the
                    // filters, the timescale, the caller's profile options, the channel layout,
                    // chapter removal, the pixel format and the maps, then -shortest and the
                    // quoted output path.
                    sGlobalArgs += string.Format(System.Globalization.NumberFormatInfo.InvariantInfo, "{0} {1} {2} {3} {4} {5} {6} {7} {8} -shortest \"{9}\"",
                        sInputs, sVnStr, sFiltersComplexParameters, sVideoTrackTimeScaleParameters,
                        sProfileParameters, sChannelsLayoutParameters, sMapChaptersParameters,
                        sPixFmtParameters, sMapParameters, this.sOutputFile);

                    BBLog.Info(MethodBase.GetCurrentMethod(), "sArgs: {0}", sGlobalArgs);

                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    // Both output streams are redirected: standard output carries progress and
                    // standard error carries messages.
                    process.StartInfo = new System.Diagnostics.ProcessStartInfo(
                        sFFMPEGPath + @"ffmpeg.exe",
                        arguments: sGlobalArgs
                    )
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        RedirectStandardError = true
                    };
                    process.EnableRaisingEvents = true;
                    process.Start();

                    string sLine = null;
                    bool bContinue = true;

                    // Standard error is drained on its own task because the loop below blocks on
                    // standard output. If one pipe went unread, ffmpeg could stall on a full
                    // buffer. The text is kept for the "Conversion failed" check.
                    taskErrorOutput = Task.Run(() =>
                    {
                        //In FFMPEG progress goes to first line of output, errors - to errors output
                        sErrorOutput = ReadErrorOutput(process, true);
                    });

                    this.pFFMPEGProcess = process;      //after Start()

                    // Runs until ffmpeg closes standard output, which happens when it exits or is
                    // killed.
                    while ((sLine = process.StandardOutput.ReadLine()) != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "ffmpeg.exe {0}", sLine);
                        if (sLine.StartsWith(@"out_time_us="))      //= with no number means nan!
                        {
                            string[] as_str = sLine.Split(new char[] { '=' });
                            Int64 iMicroSecs = 0;
                            // "out_time_us=12500000" gives 12.5 s, which is passed with the total
                            // to the progress callback. A value that does not parse is skipped.
                            if (Int64.TryParse(as_str[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out iMicroSecs) == true)
                            {
                                double dCurrentSecs = iMicroSecs / 1000000.0;
                                if (pConvertProgress != null)
                                {
                                    bContinue = pConvertProgress(dCurrentSecs, dTotalLengthSecs);
                                }
                            }
                        }
                        // Each line also rechecks the Stop flag. A false answer from either source
                        // kills ffmpeg, and the loop then ends when its output closes.
                        if (bTerminate == true)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "bTerminate is true -> set bContinue to flase");
                            bContinue = !bTerminate;
                        }
                        if (bContinue == false)
                        {
                            process.Kill();
                        }
                    }
                    if (bContinue == true && pConvertProgress != null)
                    {
                        // A final full-progress call is made after the stream ends, unless the
                        // export was stopped. Its return value decides success, so a callback can
                        // still reject the export here.
                        bContinue = pConvertProgress(dTotalLengthSecs, dTotalLengthSecs);
                    }

                    // A Stop that killed the encoder may have ended the stream before the loop
                    // saw the flag.
                    if (bContinue == true && bTerminate == false)
                    {
                        bResult = true;
                    }

                    // Success also requires an output file in which a probe finds at least one
                    // stream.
                    if (bResult == true)
                    {
                        if (File.Exists(this.sOutputFile) == true)
                        {
                            AVUtils.ListOfStreamInfo listOutputFileStreams = AVUtils.GetFileInfo(sFFMPEGPath, this.sOutputFile, false);
                            if (listOutputFileStreams.Count == 0)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "listOutputFileStreams.Count == 0");
                                bResult = false;
                            }
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Output file '{0}' doesn't exist", this.sOutputFile);
                            bResult = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.ToString());
                }
                // Waits for the stderr reader so that sErrorOutput is complete before it is
                // checked. The task is still null when the exception came before ffmpeg started.
                if (taskErrorOutput != null)
                    taskErrorOutput.Wait();
                pFFMPEGProcess?.Dispose();

                if (bResult == true)
                {
                    // ffmpeg can end with progress and an output file yet print "Conversion
                    // failed" on standard error. That text overrides success.
                    if (sErrorOutput.Contains("Conversion failed") == true)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "bResult = true but Conversion failed -> set bResult to false");
                        bResult = false;
                    }
                }

                // Any failed or stopped run deletes the output file if one exists.
                if (bResult == false)
                {
                    if (File.Exists(this.sOutputFile) == true)
                    {
                        File.Delete(this.sOutputFile);
                    }
                }
                // Called once per run, on the worker thread, with the same value that is returned.
                if (pEndOfConvert != null)
                {
                    pEndOfConvert(bResult);
                }
                return bResult;
            }
        }

        /// <summary>
        /// Receives the seconds encoded so far and the expected total, both in output time.
        /// Returning false stops the conversion.
        /// </summary>
        public delegate bool ConvertProgress(double dCurrentValue, double dTotal);
        public delegate void EndOfConvert(bool bResult);

        /// <summary>
        /// Runs ConvertTask on a separate task so the blocking process reads stay off the caller's
        /// thread. The result equals the value pEndOfConvert receives.
        /// </summary>
        public async Task<bool> ConvertAsync()
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                return await Task.Factory.StartNew(() => this.ConvertTask());
            }
        }

        /// <summary>
        /// Lists the keyframe times of the file's video streams, in seconds, in the order ffprobe
        /// prints them. -skip_frame nokey makes ffprobe decode only keyframes, and show_entries
        /// limits the output to pts_time and pict_type, so each pts_time line gives one timestamp.
        /// On any exception, including a failed start, the list collected so far is returned.
        /// </summary>
        static public List<double> GetKeyframesTimestamps(string sFFMPEGPath, string sMovieFilename)
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                List<double> listResult = new List<double>();
                try
                {
                    using System.Diagnostics.Process process = new System.Diagnostics.Process();
                    process.StartInfo = new System.Diagnostics.ProcessStartInfo(
                        sFFMPEGPath + @"ffprobe.exe",
                        arguments: @"-skip_frame nokey -select_streams v -show_frames -show_entries frame=pts_time,pict_type """ + sMovieFilename + @""""
                    )
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        // Not redirected: an error pipe that nobody reads could fill and block
                        // ffprobe.
                        RedirectStandardError = false
                    };
                    process.EnableRaisingEvents = true;
                    process.Start();

                    string sLine = null;
                    while ((sLine = process.StandardOutput.ReadLine()) != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "ffprobe.exe {0}", sLine);
                        // Only lines that split into exactly two parts on '=' and whose value
                        // parses as an invariant-culture number are kept. Any other pts_time line
                        // is skipped.
                        if (sLine.Contains("pts_time") == true)
                        {
                            string[] as_keyframe = sLine.Split(new char[] { '=' });
                            double dKeyframePos = 0;
                            if ((as_keyframe.Length == 2) && (double.TryParse(as_keyframe[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dKeyframePos)))
                            {
                                listResult.Add(dKeyframePos);
                            }
                        }
                    }
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Found {0} keyframes", listResult.Count);
                }
                catch (Exception ex)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.Message);
                }

                return listResult;
            }
        }

        /// <summary>
        /// Ends a conversion from another thread. The flag makes ConvertTask report false and
        /// delete the output, and the kill closes ffmpeg's output so the read loop finishes. If
        /// called before ffmpeg starts, it only sets the flag, and the first output line then
        /// triggers the kill inside the loop. An exception from Kill is logged and swallowed.
        /// </summary>
        public void Stop()
        {
            using (new LogAuto(MethodBase.GetCurrentMethod()))
            {
                // The flag is set before the kill, so the conversion sees it once the encoder's
                // output ends.
                this.bTerminate = true;
                try
                {
                    if (pFFMPEGProcess != null)
                    {
                        pFFMPEGProcess.Kill();
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exception {0}", ex.Message);
                }
            }
        }
    }
}
