using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Media.Imaging;
using BBLogLibraryCore;
using FFmpeg.AutoGen;

namespace VideoLibrary
{
    public unsafe partial class TAVDecoder
    {
        /// <summary>
        /// Time base of the video packets and frames. AVCodecContext.pkt_timebase lies elsewhere in
        /// the shipped FFmpeg 5.1 than in the binding, so the stream's is kept here.
        /// </summary>
        private AVRational rPacketTimeBase;

        /// <summary>
        /// Duration of the video, from ffprobe: AVFormatContext.duration moved too.
        /// </summary>
        private double dDurationSecs;

        /// <summary>
        /// Constructor: the decoded frames are drawn into bitmaps made by the callbacks, and
        /// pNewFrameEvent is set for each frame queued.
        /// </summary>
        public TAVDecoder(CreateWriteableBitmapAndLock pCreateWriteableBitmapAndLock, UnlockWriteableBitmap pUnlockWriteableBitmap, EventWaitHandle pNewFrameEvent)
        {
            using (new LogAuto(MethodInfo.GetCurrentMethod()))
            {
                this.pCreateWriteableBitmapAndLock = pCreateWriteableBitmapAndLock;
                this.pUnlockWriteableBitmap = pUnlockWriteableBitmap;
                this.pNewFrameEvent = pNewFrameEvent;
                qFrames = new ConcurrentQueue<TFrameImage>();
                pAVFiltersMutex = new Mutex();
                pStopDecodingEvent = new ManualResetEvent(false);
                pStartDecodingNewSequenceEvent = new AutoResetEvent(false);
                listClips = new AVClips(0, 0, 0);
                iVideoStreamIndex = -1;
                iAudioStreamIndex = -1;
            }
        }

        /// <summary>
        /// Opens the first video stream and the audio track iAudioTrackIndex (-1 for none), and
        /// starts decoding from the beginning.
        /// </summary>
        public bool Open(string sFilename, int iAudioTrackIndex)
        {
            using (new LogAuto(MethodInfo.GetCurrentMethod()))
            {
                AVFormatContext* pContext = null;
                if (ffmpeg.avformat_open_input(&pContext, sFilename, null, null) != 0 || ffmpeg.avformat_find_stream_info(pContext, null) < 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to open '{0}'", sFilename);
                    ffmpeg.avformat_close_input(&pContext);
                    return false;
                }
                pifmt_ctx = pContext;
                AVCodec* pDecoder = null;
                iVideoStreamIndex = ffmpeg.av_find_best_stream(pContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &pDecoder, 0);
                if (iVideoStreamIndex < 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "No video in '{0}'", sFilename);
                    return false;
                }
                pavdecoder = pDecoder;
                AVCodecParameters* pParameters = AVUtils.GetStreamCodecParameters(pContext->streams[iVideoStreamIndex], out rPacketTimeBase);
                pdecoder_ctx = ffmpeg.avcodec_alloc_context3(pavdecoder);
                // Fields that moved between FFmpeg 5.1 and the binding are set and read as options.
                ffmpeg.av_opt_set(pdecoder_ctx, "threads", "auto", 0);
                ffmpeg.av_opt_set_q(pdecoder_ctx, "pkt_timebase", rPacketTimeBase, 0);
                if (ffmpeg.avcodec_parameters_to_context(pdecoder_ctx, pParameters) < 0 || ffmpeg.avcodec_open2(pdecoder_ctx, pavdecoder, null) < 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to open the video decoder of '{0}'", sFilename);
                    return false;
                }
                AVPixelFormat pixelFormat;
                ffmpeg.av_opt_get_pixel_fmt(pdecoder_ctx, "pixel_format", 0, &pixelFormat);
                AVRational rAspect;
                ffmpeg.av_opt_get_q(pdecoder_ctx, "aspect", 0, &rAspect);
                iFinalWidth = pdecoder_ctx->width;
                iFinalHeight = pdecoder_ctx->height;
                FinalPixelFormat = pixelFormat;
                rSAR = rAspect;
                rFinalAspectRatio = rAspect.num > 0 && rAspect.den > 0 ? rAspect : new AVRational() { num = 1, den = 1 };
                // The rotation and the duration come from ffprobe in the FFmpeg folder.
                AVUtils.TStreamInfo pInfo = AVUtils.GetFileInfo(ffmpeg.RootPath, sFilename, false).FirstOrDefault(x => x.iStreamIndex == iVideoStreamIndex);
                iRotation = pInfo != null ? pInfo.iRotation : 0;
                dDurationSecs = pInfo != null ? pInfo.dDurationSecs : 0;
                if (iRotation == 90 || iRotation == 270)
                {
                    CreateTransposeFilter();
                }

                iAudioStreamIndex = AVUtils.NthStream(pContext, AVMediaType.AVMEDIA_TYPE_AUDIO, iAudioTrackIndex);
                if (iAudioStreamIndex >= 0)
                {
                    pAudioDecoder = new AVAudioDecoder(pContext->streams[iAudioStreamIndex]);
                    if (!pAudioDecoder.CanUse)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "The audio track {0} can't be decoded", iAudioTrackIndex);
                        pAudioDecoder.Dispose();
                        pAudioDecoder = null;
                        iAudioStreamIndex = -1;
                    }
                }

                SetEmptyFilter();
                pDecodeThread = new Thread(DecodeThread) { IsBackground = true, Name = "TAVDecoder" };
                pDecodeThread.Start();
                return true;
            }
        }

        private void FreeAVObjects()
        {
            AVCodecContext* pContext = pdecoder_ctx;
            if (pContext != null)
            {
                ffmpeg.avcodec_free_context(&pContext);
            }
            pdecoder_ctx = null;
            AVFormatContext* pFormatContext = pifmt_ctx;
            if (pFormatContext != null)
            {
                ffmpeg.avformat_close_input(&pFormatContext);
            }
            pifmt_ctx = null;
            ffmpeg.sws_freeContext(pswsToRGB24Source_Ctx);
            pswsToRGB24Source_Ctx = null;
            ffmpeg.sws_freeContext(pswsScaleUsingAspectRatio_RGB24_Ctx);
            pswsScaleUsingAspectRatio_RGB24_Ctx = null;
        }

        /// <summary>
        /// Moves the file, the decoders and the graphs to dSecs. The frames decoded from the
        /// keyframe before it up to it are not shown. A move to the next clip keeps the queued
        /// audio of the clip before it.
        /// </summary>
        private void SeekFile(double dSecs, bool bNextClip = false)
        {
            ffmpeg.av_seek_frame(pifmt_ctx, -1, (long)(dSecs * ffmpeg.AV_TIME_BASE), ffmpeg.AVSEEK_FLAG_BACKWARD);
            ffmpeg.avcodec_flush_buffers(pdecoder_ctx);
            if (pAudioDecoder != null)
            {
                pAudioDecoder.SetSeekPoint(dSecs, bNextClip);
            }
            if (pAVTransposeFilter != null)
            {
                pAVTransposeFilter.Reset();
            }
        }

        /// <summary>
        /// Reads the file while the queue has room: video frames go through the transpose and
        /// effect graphs into the queue, audio packets to the audio decoder. With clips, a frame
        /// past a clip moves the file to the next one, and past the last one the stream ends. A
        /// new sequence (SeekTimestampSecs) starts at its position; the stop event ends the thread.
        /// </summary>
        private void DecodeThreadUnsafe()
        {
            AVPacket* pPacket = ffmpeg.av_packet_alloc();
            AVFrame* pFrame = ffmpeg.av_frame_alloc();
            bool bEndOfStream = false;
            double dShowFromSecs = 0;
            try
            {
                while (true)
                {
                    int iTimeoutMs = (bEndOfStream || qFrames.Count >= iMAX_FRAMES_IN_QUEUE) ? 10 : 0;
                    int iEvent = WaitHandle.WaitAny(new WaitHandle[] { pStopDecodingEvent, pStartDecodingNewSequenceEvent }, iTimeoutMs);
                    if (iEvent == 0)
                    {
                        break;
                    }
                    if (iEvent == 1)
                    {
                        dShowFromSecs = dSeekTimestampSecs;
                        SeekFile(dShowFromSecs);
                        bEndOfStream = false;
                        lock (qFrames)
                        {
                            bDisableFramesQueue = false;
                        }
                        continue;
                    }
                    if (iTimeoutMs > 0)
                    {
                        continue;
                    }
                    if (listNewClips != null)
                    {
                        listClips = listNewClips;
                        listNewClips = null;
                        if (pAudioDecoder != null)
                        {
                            pAudioDecoder.Clips = listClips;
                        }
                    }

                    if (ffmpeg.av_read_frame(pifmt_ctx, pPacket) < 0)
                    {
                        // The end of the file: the decoders give what they still hold.
                        ffmpeg.avcodec_send_packet(pdecoder_ctx, null);
                        ReceiveFrames(pFrame, ref dShowFromSecs);
                        if (pAudioDecoder != null)
                        {
                            pAudioDecoder.Flush();
                        }
                        PushFrameEOSToQueueIfPossible();
                        bEndOfStream = true;
                        continue;
                    }
                    if (pPacket->stream_index == iVideoStreamIndex)
                    {
                        if (ffmpeg.avcodec_send_packet(pdecoder_ctx, pPacket) >= 0)
                        {
                            bEndOfStream = !ReceiveFrames(pFrame, ref dShowFromSecs);
                        }
                    }
                    else if (pPacket->stream_index == iAudioStreamIndex && pAudioDecoder != null)
                    {
                        pAudioDecoder.Push(pPacket, out bool bPacketAfterSeekTimestamp);
                    }
                    ffmpeg.av_packet_unref(pPacket);
                }
            }
            finally
            {
                ffmpeg.av_packet_free(&pPacket);
                ffmpeg.av_frame_free(&pFrame);
            }
        }

        /// <summary>
        /// Shows the frames the decoder has, from dShowFromSecs on; false when the last clip has
        /// ended, and the stream with it.
        /// </summary>
        private bool ReceiveFrames(AVFrame* pFrame, ref double dShowFromSecs)
        {
            while (ffmpeg.avcodec_receive_frame(pdecoder_ctx, pFrame) >= 0)
            {
                // best_effort_timestamp moved between FFmpeg 5.1 and the binding: the frame's pts,
                // or its packet's dts, stands for it, and the graphs carry it to PushFrame.
                if (pFrame->pts == ffmpeg.AV_NOPTS_VALUE)
                {
                    pFrame->pts = pFrame->pkt_dts;
                }
                double dTimestampSecs = (double)pFrame->pts * rPacketTimeBase.num / rPacketTimeBase.den;
                // Frames before the position, from the keyframe a seek lands on, are not shown and
                // not held against the clips: a clip that starts after its keyframe would seek back
                // to it again.
                if (dTimestampSecs < dShowFromSecs - 0.001)
                {
                    ffmpeg.av_frame_unref(pFrame);
                    continue;
                }
                if (listClips.Clips.Count > 0 && listClips.InsideSecs(dTimestampSecs, out double dNextClipStartSecs) < 0)
                {
                    ffmpeg.av_frame_unref(pFrame);
                    if (dNextClipStartSecs <= dTimestampSecs || dNextClipStartSecs >= dDurationSecs)
                    {
                        PushFrameEOSToQueueIfPossible();
                        return false;
                    }
                    dShowFromSecs = dNextClipStartSecs;
                    SeekFile(dShowFromSecs, true);
                    bFirstFrameAfterClipSeek = true;
                    return true;
                }
                ShowFrame(pFrame);
                ffmpeg.av_frame_unref(pFrame);
            }
            return true;
        }

        /// <summary>
        /// Turns the frame upright, keeps it as the source picture when the source is played, and
        /// queues what the effect graph makes of it.
        /// </summary>
        private void ShowFrame(AVFrame* pFrame)
        {
            AVFrame* pUpright = ApplyTransposeFilter(pFrame);
            if (pUpright == null)
            {
                return;
            }
            WriteableBitmap pSourceBitmap = null;
            if (bPlaySource)
            {
                AVFrame* pSourceRGB24 = pUpright->format == (int)AVPixelFormat.AV_PIX_FMT_RGB24 ? pUpright : AVUtils.ConvertFrameToRGB24(pUpright, false);
                pSourceBitmap = CreateWritableBitmapRGB24AndCopyFrameRGB24(pSourceRGB24, true);
                if (pSourceRGB24 != pUpright)
                {
                    ffmpeg.av_frame_free(&pSourceRGB24);
                }
            }
            // The graph's frames are taken under the mutex and drawn after it: PushFrame waits for
            // the UI thread, which may be waiting for the mutex to change the filters.
            List<IntPtr> listFiltered = new List<IntPtr>();
            pAVFiltersMutex.WaitOne();
            try
            {
                if (pAVFilters != null && pAVFilters.PushFrame(AVFilters.sMainInput, pUpright))
                {
                    AVFrame* pFiltered;
                    while ((pFiltered = pAVFilters.PullFrame(AVFilters.sMainOutput)) != null)
                    {
                        listFiltered.Add((IntPtr)pFiltered);
                    }
                }
            }
            finally
            {
                pAVFiltersMutex.ReleaseMutex();
            }
            foreach (IntPtr pFilteredPtr in listFiltered)
            {
                AVFrame* pFiltered = (AVFrame*)pFilteredPtr;
                PushFrame(ref pFiltered, pSourceBitmap);
                ffmpeg.av_frame_free(&pFiltered);
            }
            if (pUpright != pFrame)
            {
                ffmpeg.av_frame_free(&pUpright);
            }
        }
    }
}
