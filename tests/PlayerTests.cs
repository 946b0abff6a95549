/*
 * Drives the player's FFmpeg-based parts on the fixture's movie without loading any WPF type.
 * DecodeVideo decodes every frame of the first video stream into a list the caller owns and must
 * free; the filter test pushes those frames through an AVFilters graph and checks size, format and
 * order of what comes out. For audio, OpenSecondTrack opens the second audio track and its
 * AVAudioDecoder, and PushPackets feeds it packets the way the decode thread does. Each audio test
 * follows the same order: set speed, seek point or clips, push packets, Flush, then dequeue frames
 * and check that their timestamps run on without gaps.
 */
using System.Collections.Generic;
using FFmpeg.AutoGen;
using VideoLibrary;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// The parts of the player that load no WPF type: the filter graph and the audio decoder.
    /// </summary>
    public unsafe class PlayerTests : IClassFixture<MediaFixture>
    {
        readonly MediaFixture media;

        public PlayerTests(MediaFixture media)
        {
            this.media = media;
        }

        /// <summary>
        /// The decoded frames of a file's first video stream, as the player's decoder reads them.
        /// </summary>
        static List<nint> DecodeVideo(string sFile, out AVRational rTimeBase)
        {
            // Holds raw AVFrame pointers as nint; the frames stay allocated until the caller frees
            // them.
            List<nint> listFrames = new List<nint>();
            AVFormatContext* pContext = null;
            Assert.Equal(0, ffmpeg.avformat_open_input(&pContext, sFile, null, null));
            ffmpeg.avformat_find_stream_info(pContext, null);
            AVCodec* pDecoder = null;
            // Also sets pDecoder to the codec for the chosen stream, which the context below is
            // built from.
            int iStream = ffmpeg.av_find_best_stream(pContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &pDecoder, 0);
            AVCodecContext* pCodecContext = ffmpeg.avcodec_alloc_context3(pDecoder);
            // The helper gives the stream's codec parameters and its time base, which the filter
            // test needs for its buffer input.
            ffmpeg.avcodec_parameters_to_context(pCodecContext, AVUtils.GetStreamCodecParameters(pContext->streams[iStream], out rTimeBase));
            Assert.Equal(0, ffmpeg.avcodec_open2(pCodecContext, pDecoder, null));
            AVPacket* pPacket = ffmpeg.av_packet_alloc();
            // av_read_frame returns a negative value at end of file or on error, which ends the
            // loop.
            while (ffmpeg.av_read_frame(pContext, pPacket) >= 0)
            {
                if (pPacket->stream_index == iStream)
                {
                    ffmpeg.avcodec_send_packet(pCodecContext, pPacket);
                    // Each received frame is kept in the list, so a fresh frame is allocated for
                    // the next receive instead of reusing this one.
                    AVFrame* pFrame = ffmpeg.av_frame_alloc();
                    while (ffmpeg.avcodec_receive_frame(pCodecContext, pFrame) >= 0)
                    {
                        listFrames.Add((nint)pFrame);
                        pFrame = ffmpeg.av_frame_alloc();
                    }
                    // Frees the last allocation, which received nothing.
                    ffmpeg.av_frame_free(&pFrame);
                }
                // Unref lets the same packet be reused for the next read.
                ffmpeg.av_packet_unref(pPacket);
            }
            // A null packet puts the decoder into draining mode, so the frames it still holds come
            // out in the loop below.
            ffmpeg.avcodec_send_packet(pCodecContext, null);
            for (AVFrame* pFrame = ffmpeg.av_frame_alloc(); ffmpeg.avcodec_receive_frame(pCodecContext, pFrame) >= 0; pFrame = ffmpeg.av_frame_alloc())
                listFrames.Add((nint)pFrame);
            ffmpeg.av_packet_free(&pPacket);
            ffmpeg.avcodec_free_context(&pCodecContext);
            ffmpeg.avformat_close_input(&pContext);
            return listFrames;
        }

        [Fact]
        public void FilterGraphRunsFilterTextOnDecodedFrames()
        {
            List<nint> listFrames = DecodeVideo(media.Movie, out AVRational rTimeBase);
            // The fixture movie yields exactly 100 video frames.
            Assert.Equal(100, listFrames.Count);
            AVFilters.AVFiltersGraphParameters pParameters = new AVFilters.AVFiltersGraphParameters();
            // The main input takes 320x240 YUV420P frames in the stream's own time base, with a
            // 1:1 sample aspect.
            pParameters.lBuffers.Add(new AVFilters.BufferFilter(AVFilters.sMainInput, 320, 240, new AVFilters.AVVideoSourceParameters(AVPixelFormat.AV_PIX_FMT_YUV420P, rTimeBase.num, rTimeBase.den, 1, 1), 0));
            // Crop to 200x100 at the top-left, then rotate clockwise, which swaps the size to
            // 100x200; the index arrays chain the buffer, this filter and the sink below.
            pParameters.lFiltersSequence.Add(new AVFilters.Filter("effects", AVFilters.TFilterType.Video, "crop=w=200:h=100:x=0:y=0,transpose=dir=clock", new int[1] { 0 }, 1));
            pParameters.lBufferSinks.Add(new AVFilters.BufferSinkFilter(AVFilters.sMainOutput, new int[1] { 1 }));
            using (AVFilters pFilters = new AVFilters())
            {
                Assert.True(pFilters.Create(pParameters));
                // Create fills in the output size, 100 wide and 200 high after the transpose.
                Assert.Equal((100, 200), (pParameters.iCurrentWidth, pParameters.iCurrentHeight));
                int iPulled = 0;
                long lLastPts = -1;
                foreach (nint pFrame in listFrames)
                {
                    Assert.True(pFilters.PushFrame(AVFilters.sMainInput, (AVFrame*)pFrame));
                    AVFrame* pFiltered;
                    // A pushed frame may give none, one or several output frames, so pulling goes
                    // on until the graph returns null.
                    while ((pFiltered = pFilters.PullFrame(AVFilters.sMainOutput)) != null)
                    {
                        // Drawn as RGB24, turned upright, in order.
                        Assert.Equal(((int)AVPixelFormat.AV_PIX_FMT_RGB24, 100, 200), (pFiltered->format, pFiltered->width, pFiltered->height));
                        Assert.True(pFiltered->pts > lLastPts);
                        lLastPts = pFiltered->pts;
                        iPulled++;
                        // Pulled frames belong to the test and are freed here.
                        ffmpeg.av_frame_free(&pFiltered);
                    }
                }
                // Every one of the 100 input frames comes out once the last push is pulled.
                Assert.Equal(100, iPulled);

                // A seek drops what the graph holds; an unknown buffer takes nothing.
                pFilters.Reset();
                Assert.True(pFilters.CanUse);
                // The push fails without touching the frame, so listFrames[0] is still freed below
                // with the rest.
                Assert.False(pFilters.PushFrame("nosuchbuffer", (AVFrame*)listFrames[0]));

                pParameters.lFiltersSequence[0] = new AVFilters.Filter("effects", AVFilters.TFilterType.Video, "nosuchfilter", new int[1] { 0 }, 1);
                // A graph text naming an unknown filter makes Create fail and leaves the graph
                // unusable.
                Assert.False(pFilters.Create(pParameters));
                Assert.False(pFilters.CanUse);
            }
            // The decoded frames are freed only after the graph is disposed.
            foreach (nint pFrame in listFrames)
            {
                AVFrame* pFree = (AVFrame*)pFrame;
                ffmpeg.av_frame_free(&pFree);
            }
        }

        /// <summary>
        /// The movie's second audio track, 2 s of stereo, and its decoder, as TAVDecoder opens them.
        /// </summary>
        AVAudioDecoder OpenSecondTrack(out AVFormatContext* pContext, out int iStream)
        {
            // A local is needed because the address of an out parameter cannot be taken; pContext
            // is set once the file is open.
            AVFormatContext* pOpened = null;
            Assert.Equal(0, ffmpeg.avformat_open_input(&pOpened, media.Movie, null, null));
            ffmpeg.avformat_find_stream_info(pOpened, null);
            pContext = pOpened;
            // Index 1 picks the second audio stream, counting from 0.
            iStream = AVUtils.NthStream(pOpened, AVMediaType.AVMEDIA_TYPE_AUDIO, 1);
            return new AVAudioDecoder(pOpened->streams[iStream]);
        }

        /// <summary>
        /// Pushes the track's packets read before dToSecs (the movie counts in milliseconds), as
        /// the decode thread does.
        /// </summary>
        static void PushPackets(AVFormatContext* pContext, int iStream, AVAudioDecoder pDecoder, double dToSecs)
        {
            AVPacket* pPacket = ffmpeg.av_packet_alloc();
            // Stops at end of file or at the first packet, of any stream, whose pts reaches
            // dToSecs in milliseconds; that packet is read but not pushed. With double.MaxValue
            // the whole file is pushed.
            while (ffmpeg.av_read_frame(pContext, pPacket) >= 0 && pPacket->pts < dToSecs * 1000)
            {
                if (pPacket->stream_index == iStream)
                    Assert.True(pDecoder.Push(pPacket, out bool bAfterSeek));
                ffmpeg.av_packet_unref(pPacket);
            }
            ffmpeg.av_packet_free(&pPacket);
        }

        [Fact]
        public void AudioDecoderStretchesTimeBySpeed()
        {
            using (AVAudioDecoder pDecoder = OpenSecondTrack(out AVFormatContext* pContext, out int iStream))
            {
                Assert.True(pDecoder.CanUse);
                // 32 bits per sample: the frames below hold float samples, two channels
                // interleaved.
                Assert.Equal((2, 44100, 32), (pDecoder.Channels, pDecoder.SampleRate, pDecoder.Bits));
                // Half speed: the 2 s last 4 s.
                pDecoder.SpeedMultiplier = 2.0;
                PushPackets(pContext, iStream, pDecoder, double.MaxValue);
                // Flush drains what the decoder and tempo filter still hold, so the queue ends
                // with the track's last audio.
                pDecoder.Flush();

                long lSamples = 0;
                double dLastEnd = 0;
                bool bFirst = true;
                while (pDecoder.TryDequeueFrame(out AVAudioDecoder.TAudioFrame pFrame))
                {
                    // Only the first frame out after opening carries the after-seek flag.
                    Assert.Equal(bFirst, pFrame.bFirstFrameAfterSeek);
                    // Bytes are samples × 2 channels × 4 bytes, e.g. 1024 samples give 8192 bytes.
                    Assert.Equal(pFrame.iSamples * 2 * sizeof(float), pFrame.bBuffer.Length);
                    // Frames run back to back from 0: each starts at the samples dequeued so far
                    // over 44100, to 3 decimals.
                    Assert.Equal((double)lSamples / 44100, pFrame.dTimestampSecs, 3);
                    lSamples += pFrame.iSamples;
                    dLastEnd = pFrame.dTimestampSecs + (double)pFrame.iSamples / 44100;
                    bFirst = false;
                }
                // The 2 s track at speed multiplier 2.0 ends close to 4 s.
                Assert.InRange(dLastEnd, 3.9, 4.1);
                ffmpeg.avformat_close_input(&pContext);
            }
        }

        [Fact]
        public void AudioDecoderStartsEachSeekAnew()
        {
            using (AVAudioDecoder pDecoder = OpenSecondTrack(out AVFormatContext* pContext, out int iStream))
            {
                // As the decode thread seeks: the file is moved back, the decoder is told where
                // to start, and the packets from there on are pushed. The first seek lands on the
                // track's last packet, which the tempo filter holds back: no output yet.
                foreach (double dSeekSecs in new[] { 2.02, 1.0 })
                {
                    // Each seek rewinds the file to its start, so the packets pushed reach the new
                    // seek point from before it.
                    ffmpeg.av_seek_frame(pContext, -1, 0, ffmpeg.AVSEEK_FLAG_BACKWARD);
                    pDecoder.SetSeekPoint(dSeekSecs);
                    PushPackets(pContext, iStream, pDecoder, double.MaxValue);
                }
                pDecoder.Flush();

                // Only the second position's audio, from its own first frame on, without a gap.
                Assert.True(pDecoder.TryDequeueFrame(out AVAudioDecoder.TAudioFrame pFirst));
                Assert.True(pFirst.bFirstFrameAfterSeek);
                // The first frame may start up to one 1024-sample frame, about 0.023 s, before the
                // seek point, never after it.
                Assert.InRange(pFirst.dTimestampSecs, 1.0 - 1024.0 / 44100, 1.0);
                double dEnd = pFirst.dTimestampSecs + (double)pFirst.iSamples / 44100;
                while (pDecoder.TryDequeueFrame(out AVAudioDecoder.TAudioFrame pFrame))
                {
                    Assert.False(pFrame.bFirstFrameAfterSeek);
                    // Each frame starts where the previous one ended, to 6 decimals, so no gap or
                    // overlap follows the seek.
                    Assert.Equal(dEnd, pFrame.dTimestampSecs, 6);
                    dEnd = pFrame.dTimestampSecs + (double)pFrame.iSamples / 44100;
                }
                // The audio runs on to the track's end near 2 s.
                Assert.InRange(dEnd, 1.99, 2.05);
                ffmpeg.avformat_close_input(&pContext);
            }
        }

        [Fact]
        public void AudioDecoderKeepsAClipsAudioWhenMovingToTheNext()
        {
            using (AVAudioDecoder pDecoder = OpenSecondTrack(out AVFormatContext* pContext, out int iStream))
            {
                // The two clips span 0.5 to 1.0 and 1.5 to 1.8 s, the bounds the sequences below
                // are checked against.
                pDecoder.Clips = new AVClips(new List<AVClips.AVClip>() { new AVClips.AVClip(0.5, 0.5), new AVClips.AVClip(1.5, 0.3) }, 2, 1, 1000);
                // As the decode thread plays the clips: the picture, decoded late, reaches the
                // first clip's end when audio up to 1.2 s has been read.
                foreach ((double dFromSecs, double dToSecs, bool bNextClip) in new[] { (0.5, 1.2, false), (1.5, 2.1, true) })
                {
                    ffmpeg.av_seek_frame(pContext, -1, 0, ffmpeg.AVSEEK_FLAG_BACKWARD);
                    // Only the move to the second clip passes true, marking it as the step from
                    // one clip to the next.
                    pDecoder.SetSeekPoint(dFromSecs, bNextClip);
                    // The first pass reads up to 1.2 s, past the first clip's end at 1.0, like a
                    // picture decoded late.
                    PushPackets(pContext, iStream, pDecoder, dToSecs);
                }
                pDecoder.Flush();

                List<(double, double)> listSequences = new List<(double, double)>();
                while (pDecoder.TryDequeueFrame(out AVAudioDecoder.TAudioFrame pFrame))
                {
                    double dEnd = pFrame.dTimestampSecs + (double)pFrame.iSamples / 44100;
                    // A flagged frame opens a new sequence; any other frame extends the last one's
                    // end.
                    if (pFrame.bFirstFrameAfterSeek)
                        listSequences.Add((pFrame.dTimestampSecs, dEnd));
                    else
                        listSequences[^1] = (listSequences[^1].Item1, dEnd);
                }
                // The first clip's audio stays queued to its end, none past it, then the next clip's.
                Assert.Equal(2, listSequences.Count);
                Assert.InRange(listSequences[0].Item1, 0.5 - 1024.0 / 44100, 0.5);
                // The first sequence ends at the clip's end, within one frame past 1.0, so audio
                // read up to 1.2 s is not queued.
                Assert.InRange(listSequences[0].Item2, 0.95, 1.0 + 1024.0 / 44100);
                Assert.InRange(listSequences[1].Item1, 1.5 - 1024.0 / 44100, 1.5);
                // The second clip's audio ends near its end at 1.8 s, though packets up to 2.1 s
                // were pushed.
                Assert.InRange(listSequences[1].Item2, 1.75, 1.8 + 1024.0 / 44100);
                ffmpeg.avformat_close_input(&pContext);
            }
        }
    }
}
