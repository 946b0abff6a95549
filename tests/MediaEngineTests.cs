using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Newtonsoft.Json.Linq;
using VideoLibrary;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// An FFmpeg folder as the program ships it (ffmpeg.exe, ffprobe.exe and the 5.1 libraries,
    /// here links to Debian's) and test media made with ffmpeg's lavfi sources.
    /// </summary>
    public class MediaFixture : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("vc-media").FullName;
        public string FFmpegPath => Path.Combine(Folder, "ffmpeg59") + Path.DirectorySeparatorChar;
        /// <summary>4 s of 320x240 video with an AAC track, and a 2 s stereo second audio track.</summary>
        public string Movie => Path.Combine(Folder, "movie.mkv");
        /// <summary>2 s of video, no audio, tagged as a phone tags a portrait video: ffprobe gives
        /// its display matrix as -90 degrees, a quarter turn clockwise.</summary>
        public string Silent => Path.Combine(Folder, "silent.mp4");
        /// <summary>4 s of video with an embedded SubRip track.</summary>
        public string WithSubtitles => Path.Combine(Folder, "subs.mkv");

        public MediaFixture()
        {
            Directory.CreateDirectory(FFmpegPath);
            File.CreateSymbolicLink(FFmpegPath + "ffmpeg.exe", "/usr/bin/ffmpeg");
            File.CreateSymbolicLink(FFmpegPath + "ffprobe.exe", "/usr/bin/ffprobe");
            // Debian's multiarch folder of the machine the tests run on.
            string sLibraries = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "/usr/lib/aarch64-linux-gnu" : "/usr/lib/x86_64-linux-gnu";
            foreach (KeyValuePair<string, int> library in AVUtils.ShippedLibraryVersions)
                File.CreateSymbolicLink($"{FFmpegPath}lib{library.Key}.so.{library.Value}", $"{sLibraries}/lib{library.Key}.so.{library.Value}");
            // As TaskManager sets the binding up.
            ffmpeg.RootPath = FFmpegPath;
            foreach (KeyValuePair<string, int> library in AVUtils.ShippedLibraryVersions)
                ffmpeg.LibraryVersionMap[library.Key] = library.Value;

            File.WriteAllText(Path.Combine(Folder, "subs.srt"), "1\n00:00:00,500 --> 00:00:01,500\nfirst\n\n2\n00:00:02,500 --> 00:00:03,500\nsecond\n");
            FFmpeg("-f lavfi -i testsrc=size=320x240:rate=25:duration=4 -f lavfi -i sine=frequency=440:duration=4 -f lavfi -i sine=frequency=880:duration=2 -ac 2 " +
                "-map 0 -map 1 -map 2 -c:v libx264 -g 25 -c:a aac \"" + Movie + "\"");
            // FFmpeg 5.1 writes the rotate tag into the display matrix only when copying.
            FFmpeg("-f lavfi -i testsrc=size=320x240:rate=25:duration=2 -c:v libx264 \"" + Silent + ".tmp.mp4\"");
            FFmpeg("-i \"" + Silent + ".tmp.mp4\" -c copy -metadata:s:v:0 rotate=-90 \"" + Silent + "\"");
            FFmpeg("-f lavfi -i testsrc=size=320x240:rate=25:duration=4 -i \"" + Path.Combine(Folder, "subs.srt") + "\" -c:v libx264 -c:s srt \"" + WithSubtitles + "\"");
        }

        public static void FFmpeg(string sArgs)
        {
            using (Process process = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + sArgs) { RedirectStandardError = true }))
            {
                string sErrors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, sErrors);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The conversion engine as TaskManager drives it.
    /// </summary>
    public class MediaEngineTests : IClassFixture<MediaFixture>
    {
        readonly MediaFixture media;

        public MediaEngineTests(MediaFixture media)
        {
            this.media = media;
        }

        string Output(string sName) => Path.Combine(media.Folder, sName);

        /// <summary>
        /// A progress callback that cancels at its first report from dFrom on and agrees with
        /// every other one, as a caller would whose cancel is answered by the closing report.
        /// </summary>
        static Func<double, double, bool> CancelOnceFrom(double dFrom)
        {
            bool bCancelled = false;
            return (current, total) => current < dFrom || bCancelled || !(bCancelled = true);
        }

        AVUtils.TStreamInfo Video(string sFile) => AVUtils.GetFileInfo(media.FFmpegPath, sFile, false).Single(x => x.StreamType == AVUtils.TStreamType.Video);

        /// <summary>
        /// Options of the kind AVProfile.ProfileToOptions builds from a profile.
        /// </summary>
        const string ProfileOptions = "-codec:v h264 -codec:a aac -s 160x120 -r 25/1  -b:v 500k -b:a 128k  -aspect 4/3 -ar 44100";

        bool Convert(string sInput, AVClips clips, string sFilters, List<string> listExtraInputs, string sOptions, bool bVideo, int iAudio, double dSpeed, string sOutput, TAVConverter.ConvertProgress progress = null)
        {
            bool? bEnded = null;
            bool bResult = new TAVConverter(media.FFmpegPath, sInput, listExtraInputs ?? new List<string>(), clips, sFilters, sOptions, bVideo, iAudio,
                AVAudio.ChannelsLayout.AV_CH_LAYOUT_STEREO, dSpeed, sOutput, progress, result => bEnded = result).ConvertAsync().Result;
            Assert.Equal(bResult, bEnded);
            return bResult;
        }

        [Fact]
        public void ProbeReadsStreamsAndRejectsInvalidFiles()
        {
            AVUtils.ListOfStreamInfo streams = AVUtils.GetFileInfo(media.FFmpegPath, media.Movie, true);
            Assert.Equal(new[] { AVUtils.TStreamType.Video, AVUtils.TStreamType.Audio, AVUtils.TStreamType.Audio }, streams.Select(x => x.StreamType));
            AVUtils.TStreamInfo video = streams[0];
            Assert.Equal((320, 240, 25), (video.iActualWidth, video.iActualHeight, video.iAvgFPSNum / video.iAvgFPSDen));
            Assert.Equal(AVUtils.TAVEncoderID.h264, video.AVEncoderID);
            Assert.Equal(4, video.dDurationSecs, 1);
            // The video's first packet comes after its B-frame delay.
            Assert.Equal(AVUtils.TFirstPacketPTS.non_zero, video.firstPacketPTS);
            Assert.Equal(AVUtils.TFirstPacketPTS.zero, streams[1].firstPacketPTS);
            Assert.Equal(2, streams[2].dDurationSecs, 1);
            Assert.Equal("stereo", streams[2].sAudioChannelsLayout);
            Assert.Equal(AVAudio.ChannelsLayout.AV_CH_LAYOUT_STEREO, streams[2].ChannelsLayout);
            Assert.True(streams.lFileSize > 0);

            // The clockwise turn that shows it upright, as the player's transpose reads it.
            Assert.Equal(90, Video(media.Silent).iRotation);

            string sNotAVideo = Output("notavideo.mp4");
            File.WriteAllText(sNotAVideo, "text");
            Assert.Empty(AVUtils.GetFileInfo(media.FFmpegPath, sNotAVideo, true));
        }

        [Fact]
        public void ConvertsWithProfileOptionsAndEffects()
        {
            AVEffects effects = new AVEffects(media.Folder);
            string sImage = Output("logo.png");
            MediaFixture.FFmpeg("-f lavfi -i color=red:size=40x40 -frames 1 \"" + sImage + "\"");
            List<AVEffects.AVEffect> listEffects = new List<AVEffects.AVEffect>()
            {
                effects.CreateEffect("crop", new Dictionary<string, object>() { ["left"] = 10L, ["top"] = 10L, ["width"] = 300L, ["height"] = 200L, ["_vc_aspect_ratio"] = 0L }),
                effects.CreateEffect("transpose", new Dictionary<string, object>() { ["dir"] = 1L }),
                effects.CreateEffect("eq", new Dictionary<string, object>() { ["contrast"] = 1.2, ["brightness"] = 0.1, ["saturation"] = 1d, ["gamma"] = 1d }),
                effects.CreateEffect("curves", new Dictionary<string, object>() { ["preset"] = "vintage", ["master"] = "", ["psfile"] = "", ["interp"] = "natural" }),
                effects.CreateEffect("overlay", new Dictionary<string, object>() { ["image"] = "logo.png", ["x"] = 5L, ["y"] = 5L, ["w"] = 20L, ["h"] = 20L, ["opacity"] = 0.5 }),
            };
            string sFilters = AVEffects.GenerateFilterComplex(media.Folder, listEffects, out List<string> listExtraInputs);
            Assert.Equal(new[] { sImage }, listExtraInputs);

            string sOutput = Output("converted.mp4");
            Assert.True(Convert(media.Movie, null, sFilters, listExtraInputs, ProfileOptions, true, 0, 1.0, sOutput));
            AVUtils.ListOfStreamInfo streams = AVUtils.GetFileInfo(media.FFmpegPath, sOutput, false);
            AVUtils.TStreamInfo video = streams.Single(x => x.StreamType == AVUtils.TStreamType.Video);
            Assert.Equal((AVUtils.TAVEncoderID.h264, 160, 120), (video.AVEncoderID, video.iWidth, video.iHeight));
            Assert.Equal(44100, streams.Single(x => x.StreamType == AVUtils.TStreamType.Audio).iAudioSampleRate);
            Assert.Equal(4, video.dDurationSecs, 0);
        }

        [Fact]
        public void ConvertsClipsMergedAndChangesSpeed()
        {
            AVClips clips = new AVClips(0, 0, 0);
            clips.Clips.Add(new AVClips.AVClip(0.5, 1));
            clips.Clips.Add(new AVClips.AVClip(2.5, 1));
            string sOutput = Output("clips.mp4");
            Assert.True(Convert(media.Movie, clips, "", null, ProfileOptions, true, 0, 1.0, sOutput));
            Assert.Equal(2, Video(sOutput).dDurationSecs, 0);

            // A task at half speed is converted with the multiplier 1 / 0.5, and its effects and
            // the clips' concat pass through the filter parser together.
            string sFilters = AVEffects.GenerateFilterComplex("", new[] { new AVEffects(media.Folder).CreateEffect("hflip", new Dictionary<string, object>()) }, out List<string> listExtraInputs);
            string sSlow = Output("slow.mp4");
            Assert.True(Convert(media.Movie, clips, sFilters, listExtraInputs, ProfileOptions, true, 0, 1.0 / 0.5, sSlow));
            Assert.Equal(4, Video(sSlow).dDurationSecs, 0);
        }

        [Fact]
        public void SilentSourceGetsAnAudioTrackForMerging()
        {
            // A task without audio gets an anullsrc effect when files are merged.
            List<AVEffects.AVEffect> listEffects = new List<AVEffects.AVEffect>()
            {
                new AVEffects("").CreateEffect("anullsrc", new Dictionary<string, object>() { ["channel_layout"] = AVAudio.ChannelsLayoutToString(AVAudio.DefaultChannelsLayout(2)), ["sample_rate"] = 48000L }),
            };
            string sFilters = AVEffects.GenerateFilterComplex("", listEffects, out List<string> listExtraInputs);
            string sOutput = Output("withsilence.mp4");
            Assert.True(Convert(media.Silent, null, sFilters, listExtraInputs, ProfileOptions, true, -1, 1.0, sOutput));
            AVUtils.ListOfStreamInfo streams = AVUtils.GetFileInfo(media.FFmpegPath, sOutput, false);
            Assert.Contains(streams, x => x.StreamType == AVUtils.TStreamType.Audio);

            // The same through a second ffmpeg run that copies the video; an encoder ffmpeg
            // doesn't have fails it.
            string sAppended = Output("appended.mkv");
            Assert.True(AVAudio.AppendSilentAudioTrack(media.FFmpegPath, media.Silent, sAppended, 48000, AVAudio.ChannelsLayout.AV_CH_LAYOUT_STEREO, "aac", null));
            Assert.Contains(AVUtils.GetFileInfo(media.FFmpegPath, sAppended, false), x => x.StreamType == AVUtils.TStreamType.Audio);
            Assert.False(AVAudio.AppendSilentAudioTrack(media.FFmpegPath, media.Silent, Output("noencoder.mkv"), 48000, AVAudio.ChannelsLayout.AV_CH_LAYOUT_STEREO, "no_such_encoder", null));
        }

        [Fact]
        public void AudioFilterChainStaysOnTheAudio()
        {
            // A chain of the caller's with an audio filter the parser knows by name is extended
            // as audio: the timestamps reset joins it, and the video gets its own.
            string sOutput = Output("reversed.mp4");
            Assert.True(Convert(media.Movie, null, "-filter_complex \"[0:a:0]areverse\"", null, ProfileOptions, true, 0, 1.0, sOutput));
            AVUtils.ListOfStreamInfo streams = AVUtils.GetFileInfo(media.FFmpegPath, sOutput, false);
            Assert.Equal(4, streams.Single(x => x.StreamType == AVUtils.TStreamType.Audio).dDurationSecs, 0);
            Assert.Equal(4, Video(sOutput).dDurationSecs, 0);
        }

        [Fact]
        public void ExportsTheChosenAudioTrackOnly()
        {
            string sOutput = Output("track1.mp3");
            Assert.True(Convert(media.Movie, null, "", null, "-codec:a libmp3lame -b:a 128k -ar 44100", false, 1, 1.0, sOutput));
            AVUtils.ListOfStreamInfo streams = AVUtils.GetFileInfo(media.FFmpegPath, sOutput, false);
            // The second track is the 2 s one.
            Assert.Equal(AVUtils.TStreamType.Audio, streams.Single().StreamType);
            Assert.Equal(2, streams.Single().dDurationSecs, 0);
        }

        [Fact]
        public void CancellingStopsTheConversion()
        {
            string sOutput = Output("cancelled.mp4");
            Assert.False(Convert(media.Movie, null, "", null, ProfileOptions, true, 0, 1.0, sOutput, (current, total) => false));
            Assert.False(File.Exists(sOutput));

            // A later report that agrees again does not undo the cancel.
            string sMkv = Output("cancelled.mkv");
            Assert.False(Convert(media.Movie, null, "", null, ProfileOptions, true, 0, 1.0, sMkv, new TAVConverter.ConvertProgress(CancelOnceFrom(3.5))));
            Assert.False(File.Exists(sMkv));
        }

        [Fact]
        public void ClipperCutsARangeAndFailsWithoutInput()
        {
            string sOutput = Output("clip.mkv");
            Assert.True(new AVClipper(media.FFmpegPath, media.Movie, 1, 3, sOutput, true, null, null).MakeClipAsync().Result);
            Assert.Equal(2, Video(sOutput).dDurationSecs, 0);
            Assert.False(new AVClipper(media.FFmpegPath, Output("nosuchfile.mkv"), 1, 3, Output("noclip.mkv"), true, null, null).MakeClipAsync().Result);
        }

        [Fact]
        public void MergesConvertedFiles()
        {
            string sFirst = Output("part1.mp4"), sSecond = Output("part2.mp4"), sMerged = Output("merged.mp4");
            Assert.True(Convert(media.Movie, null, "", null, ProfileOptions, true, 0, 1.0, sFirst));
            File.Copy(sFirst, sSecond, true);
            bool bMerged = new AVMerger(media.FFmpegPath, new List<string>() { sFirst, sSecond }, 0, true, sMerged, null, "", "", (current, total) => true, null).MergeAsync().Result;
            Assert.True(bMerged);
            Assert.Equal(8, Video(sMerged).dDurationSecs, 0);
        }

        [Fact]
        public void SubtitlesAreExtractedCutAndMuxed()
        {
            string sExtracted = Output("extracted.srt");
            Assert.True(new AVSubtitles.Extractor(media.FFmpegPath, media.WithSubtitles, 0, sExtracted, null, null).ExtractAsync().Result);
            Assert.Contains("second", File.ReadAllText(sExtracted));
            // A movie without subtitles has nothing to extract.
            Assert.False(new AVSubtitles.Extractor(media.FFmpegPath, media.Movie, 0, Output("none.srt"), null, null).ExtractAsync().Result);

            // The clip 2 s to 4 s keeps only the second subtitle, moved to its start.
            AVClips clips = new AVClips(0, 0, 0);
            clips.Clips.Add(new AVClips.AVClip(2, 2));
            string sCut = Output("cut.srt");
            Assert.True(new AVSubtitles.CutterAndMerger(media.FFmpegPath, "", 0, sExtracted, sCut, clips, null, null).CutAndMergeAsync().Result);
            string sCutText = File.ReadAllText(sCut);
            Assert.DoesNotContain("first", sCutText);
            Assert.Contains("00:00:00,500 --> 00:00:01,500", sCutText);
            // A cancelled cut and merge fails. ffmpeg reports a subtitle file twice almost at once and
            // can end before its kill, so the cancel holds for every report.
            Assert.False(new AVSubtitles.CutterAndMerger(media.FFmpegPath, "", 0, sExtracted, Output("cutcancelled.srt"), clips, (current, total) => false, null).CutAndMergeAsync().Result);

            string sMuxed = Output("softsubs.mp4");
            Assert.True(new AVSubtitles.SoftSubs(media.FFmpegPath, media.Silent, sCut, "mov_text", sMuxed).ExecuteAsync().Result);
            Assert.Contains(AVUtils.GetFileInfo(media.FFmpegPath, sMuxed, false), x => x.StreamType == AVUtils.TStreamType.Subtitle);
        }

        [Fact]
        public void CutsAudioLosslessly()
        {
            AVClips clips = new AVClips(0, 0, 0);
            clips.Clips.Add(new AVClips.AVClip(0, 1));
            clips.Clips.Add(new AVClips.AVClip(2, 1));
            string sOutput = Output("lossless.m4a");
            Assert.True(new AVLosslessAudioConverterAndMerger(media.FFmpegPath, media.Movie, 0, clips, sOutput, (current, total) => true, null).ConvertAsync().Result);
            AVUtils.TStreamInfo audio = AVUtils.GetFileInfo(media.FFmpegPath, sOutput, false).Single();
            Assert.Equal(AVUtils.TAVEncoderID.aac, audio.AVEncoderID);
            Assert.Equal(2, audio.dDurationSecs, 0);

            // Cancelled runs fail, one clip or several, and so does a clip past the end of the
            // movie, which gives no audio to cut. The single copy can end before its kill, so
            // there the cancel holds for every later report too.
            Assert.False(new AVLosslessAudioConverterAndMerger(media.FFmpegPath, media.Movie, 0, clips, Output("cancelled.m4a"), new AVLosslessAudioConverter.ConvertProgress(CancelOnceFrom(0)), null).ConvertAsync().Result);
            Assert.False(new AVLosslessAudioConverterAndMerger(media.FFmpegPath, media.Movie, 0, null, Output("cancelled1.m4a"), (current, total) => false, null).ConvertAsync().Result);
            clips.Clips.Add(new AVClips.AVClip(10, 1));
            Assert.False(new AVLosslessAudioConverterAndMerger(media.FFmpegPath, media.Movie, 0, clips, Output("pastend.m4a"), (current, total) => true, null).ConvertAsync().Result);
        }

        /// <summary>
        /// The packets ffprobe counts in each stream of a file: what a player gets to show.
        /// </summary>
        int[] CountPackets(string sFile)
        {
            using (Process process = Process.Start(new ProcessStartInfo("ffprobe", "-v error -count_packets -show_entries stream=nb_read_packets -of csv=p=0 \"" + sFile + "\"") { RedirectStandardOutput = true }))
            {
                string sOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return sOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x.Trim(' ', ','))).ToArray();
            }
        }

        [Theory]
        [InlineData("mov")]
        [InlineData("mkv")]
        public void CutsVideoLosslesslyBetweenKeyframes(string sContainer)
        {
            // 30 fps with a keyframe every second. The first clip starts between two of them, the
            // second ends before the next whole GOP and the third lies inside one.
            string sSource = Output("holiday." + sContainer);
            MediaFixture.FFmpeg("-f lavfi -i testsrc2=size=320x240:rate=30:duration=6 -f lavfi -i sine=frequency=300:duration=6 -c:v libx264 -g 30 -c:a aac \"" + sSource + "\"");
            AVClips clips = new AVClips(0, 0, 0);
            clips.Clips.Add(new AVClips.AVClip(1.5, 2.0));
            clips.Clips.Add(new AVClips.AVClip(4.2, 1.0));
            clips.Clips.Add(new AVClips.AVClip(5.3, 0.4));
            string sOutput = Output("cut_" + sContainer + "." + sContainer);
            Assert.True(new AVLosslessConverterAndMerger(media.FFmpegPath, sSource, 0, clips, sOutput, (current, total) => true, null).ConvertAsync().Result);
            // 3.4 s of clips: 102 frames, give or take the frames at the cuts.
            Assert.InRange(CountPackets(sOutput)[0], 99, 105);
            AVUtils.TStreamInfo audio = AVUtils.GetFileInfo(media.FFmpegPath, sOutput, false).Single(x => x.StreamType == AVUtils.TStreamType.Audio);
            Assert.InRange(audio.dDurationSecs, 3.3, 3.5);
            Assert.False(new AVLosslessConverterAndMerger(media.FFmpegPath, sSource, 0, clips, Output("cancelled_" + sContainer + "." + sContainer), new AVLosslessConverter.ConvertProgress(CancelOnceFrom(clips.Clips.Count + 0.5)), null).ConvertAsync().Result);
            // A clip past the end of the source can't be cut, and the merge fails with it.
            clips.Clips.Add(new AVClips.AVClip(10, 1));
            Assert.False(new AVLosslessConverterAndMerger(media.FFmpegPath, sSource, 0, clips, Output("pastend_" + sContainer + "." + sContainer), (current, total) => true, null).ConvertAsync().Result);
        }

        [Fact]
        public void EncodersAndDimensionsAreChecked()
        {
            AVUtils.ContainerAndEncoders mp4 = AVUtils.GetContainersAndEncoders().First(x => x.Name == "mp4");
            Assert.Contains(mp4.Encoders, x => x.Type == AVUtils.EncoderType.Video && x.CodecID == AVCodecID.AV_CODEC_ID_H264);
            Assert.Equal("libx264", AVUtils.FindEncoderByAVCodecID((int)AVUtils.TAVEncoderID.h264));

            Assert.Equal(AVUtils.CheckSupportedDimensionsStatus.Success, AVUtils.CheckSupportedDimensions(media.FFmpegPath, "h264", "", "", 320, 240));
            Assert.Equal(AVUtils.CheckSupportedDimensionsStatus.InvalidDimensions, AVUtils.CheckSupportedDimensions(media.FFmpegPath, "h264", "", "", 321, 241));
            Assert.Equal(AVUtils.CheckSupportedDimensionsStatus.InvalidEncoder, AVUtils.CheckSupportedDimensions(media.FFmpegPath, "h264", "no_such_encoder", "", 320, 240));

            // No hardware here: every hardware encoder fails its test encode without throwing.
            Assert.All(AVHWEncoders.arrSupportedHardwareEncoders, x => Assert.NotEqual(AVHWEncoders.TEncoderCheckResults.Success, AVHWEncoders.CheckEncoderAsync(media.FFmpegPath, x).Result));
        }

        [Fact]
        public void PredefinedLooksComeFromEffectsJson()
        {
            AVEffects effects = new AVEffects(media.Folder);
            Assert.True(effects.Set(JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Effects", "effects.json")))));
            Assert.Empty(effects.GetPredefinedEffect("Normal"));
            List<AVEffects.AVEffect> look = effects.GetPredefinedEffect("Black & White");
            Assert.NotEmpty(look);
            look[0].Parameters["_vc_actual_effect"] = true;
            Assert.NotSame(look[0], effects.GetPredefinedEffect("Black & White")[0]);

            string sFilters = AVEffects.GenerateFilterComplex(media.Folder, look, out List<string> listExtraInputs);
            Assert.DoesNotContain("_vc_", sFilters);
            string sOutput = Output("look.mp4");
            Assert.True(Convert(media.Movie, null, sFilters, listExtraInputs, ProfileOptions, true, 0, 1.0, sOutput));
        }
    }
}
