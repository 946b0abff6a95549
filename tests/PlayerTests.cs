using System.Collections.Generic;
using System.Threading;
using FFmpeg.AutoGen;
using VideoLibrary;
using Xunit;

namespace VideoConverter.Tests
{
    /// <summary>
    /// The parts of the player that load no WPF type: the filter graph, the audio decoder's tempo
    /// and the clock.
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
            List<nint> listFrames = new List<nint>();
            AVFormatContext* pContext = null;
            Assert.Equal(0, ffmpeg.avformat_open_input(&pContext, sFile, null, null));
            ffmpeg.avformat_find_stream_info(pContext, null);
            AVCodec* pDecoder = null;
            int iStream = ffmpeg.av_find_best_stream(pContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &pDecoder, 0);
            AVCodecContext* pCodecContext = ffmpeg.avcodec_alloc_context3(pDecoder);
            ffmpeg.avcodec_parameters_to_context(pCodecContext, AVUtils.GetStreamCodecParameters(pContext->streams[iStream], out rTimeBase));
            Assert.Equal(0, ffmpeg.avcodec_open2(pCodecContext, pDecoder, null));
            AVPacket* pPacket = ffmpeg.av_packet_alloc();
            while (ffmpeg.av_read_frame(pContext, pPacket) >= 0)
            {
                if (pPacket->stream_index == iStream)
                {
                    ffmpeg.avcodec_send_packet(pCodecContext, pPacket);
                    AVFrame* pFrame = ffmpeg.av_frame_alloc();
                    while (ffmpeg.avcodec_receive_frame(pCodecContext, pFrame) >= 0)
                    {
                        listFrames.Add((nint)pFrame);
                        pFrame = ffmpeg.av_frame_alloc();
                    }
                    ffmpeg.av_frame_free(&pFrame);
                }
                ffmpeg.av_packet_unref(pPacket);
            }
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
            Assert.Equal(100, listFrames.Count);
            AVFilters.AVFiltersGraphParameters pParameters = new AVFilters.AVFiltersGraphParameters();
            pParameters.lBuffers.Add(new AVFilters.BufferFilter(AVFilters.sMainInput, 320, 240, new AVFilters.AVVideoSourceParameters(AVPixelFormat.AV_PIX_FMT_YUV420P, rTimeBase.num, rTimeBase.den, 1, 1), 0));
            pParameters.lFiltersSequence.Add(new AVFilters.Filter("effects", AVFilters.TFilterType.Video, "crop=w=200:h=100:x=0:y=0,transpose=dir=clock", new int[1] { 0 }, 1));
            pParameters.lBufferSinks.Add(new AVFilters.BufferSinkFilter(AVFilters.sMainOutput, new int[1] { 1 }));
            using (AVFilters pFilters = new AVFilters())
            {
                Assert.True(pFilters.Create(pParameters));
                Assert.Equal((100, 200), (pParameters.iCurrentWidth, pParameters.iCurrentHeight));
                int iPulled = 0;
                long lLastPts = -1;
                foreach (nint pFrame in listFrames)
                {
                    Assert.True(pFilters.PushFrame(AVFilters.sMainInput, (AVFrame*)pFrame));
                    AVFrame* pFiltered;
                    while ((pFiltered = pFilters.PullFrame(AVFilters.sMainOutput)) != null)
                    {
                        // Drawn as RGB24, turned upright, in order.
                        Assert.Equal(((int)AVPixelFormat.AV_PIX_FMT_RGB24, 100, 200), (pFiltered->format, pFiltered->width, pFiltered->height));
                        Assert.True(pFiltered->pts > lLastPts);
                        lLastPts = pFiltered->pts;
                        iPulled++;
                        ffmpeg.av_frame_free(&pFiltered);
                    }
                }
                Assert.Equal(100, iPulled);

                // A seek drops what the graph holds; an unknown buffer takes nothing.
                pFilters.Reset();
                Assert.True(pFilters.CanUse);
                Assert.False(pFilters.PushFrame("nosuchbuffer", (AVFrame*)listFrames[0]));

                pParameters.lFiltersSequence[0] = new AVFilters.Filter("effects", AVFilters.TFilterType.Video, "nosuchfilter", new int[1] { 0 }, 1);
                Assert.False(pFilters.Create(pParameters));
                Assert.False(pFilters.CanUse);
            }
            foreach (nint pFrame in listFrames)
            {
                AVFrame* pFree = (AVFrame*)pFrame;
                ffmpeg.av_frame_free(&pFree);
            }
        }

        [Fact]
        public void AudioDecoderStretchesTimeBySpeed()
        {
            AVFormatContext* pContext = null;
            Assert.Equal(0, ffmpeg.avformat_open_input(&pContext, media.Movie, null, null));
            ffmpeg.avformat_find_stream_info(pContext, null);
            // The second track: 2 s of stereo.
            int iStream = AVUtils.NthStream(pContext, AVMediaType.AVMEDIA_TYPE_AUDIO, 1);
            using (AVAudioDecoder pDecoder = new AVAudioDecoder(pContext->streams[iStream]))
            {
                Assert.True(pDecoder.CanUse);
                Assert.Equal((2, 44100, 32), (pDecoder.Channels, pDecoder.SampleRate, pDecoder.Bits));
                // Half speed: the 2 s last 4 s.
                pDecoder.SpeedMultiplier = 2.0;
                AVPacket* pPacket = ffmpeg.av_packet_alloc();
                while (ffmpeg.av_read_frame(pContext, pPacket) >= 0)
                {
                    if (pPacket->stream_index == iStream)
                        Assert.True(pDecoder.Push(pPacket, out bool bAfterSeek));
                    ffmpeg.av_packet_unref(pPacket);
                }
                ffmpeg.av_packet_free(&pPacket);
                pDecoder.Flush();

                long lSamples = 0;
                double dLastEnd = 0;
                bool bFirst = true;
                while (pDecoder.TryDequeueFrame(out AVAudioDecoder.TAudioFrame pFrame))
                {
                    Assert.Equal(bFirst, pFrame.bFirstFrameAfterSeek);
                    Assert.Equal(pFrame.iSamples * 2 * sizeof(float), pFrame.bBuffer.Length);
                    Assert.Equal((double)lSamples / 44100, pFrame.dTimestampSecs, 3);
                    lSamples += pFrame.iSamples;
                    dLastEnd = pFrame.dTimestampSecs + (double)pFrame.iSamples / 44100;
                    bFirst = false;
                }
                Assert.InRange(dLastEnd, 3.9, 4.1);
            }
            ffmpeg.avformat_close_input(&pContext);
        }

        [Fact]
        public void ClockLeavesOutPausedTime()
        {
            THiResTimer pTimer = new THiResTimer();
            pTimer.Start();
            Thread.Sleep(20);
            pTimer.Pause();
            double dPaused = pTimer.ElapsedSecs;
            Assert.True(dPaused > 0);
            Thread.Sleep(50);
            Assert.Equal(dPaused, pTimer.ElapsedSecs);
            pTimer.Continue();
            Thread.Sleep(20);
            Assert.True(pTimer.ElapsedSecs > dPaused);
            pTimer.Start();
            Assert.True(pTimer.ElapsedSecs < dPaused);
        }
    }
}
