using System;
using System.Threading;
using System.Collections.Concurrent;

using FFmpeg.AutoGen;

using System.Collections.Generic;
using System.Reflection;

using BBLogLibraryCore;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.IO;
using System.Windows.Media.Media3D;
using System.Windows;

namespace VideoLibrary
{
    /// <summary>
    /// Video decoder
    /// </summary>
    public unsafe partial class TAVDecoder: IDisposable
    {
        /// <summary>
        /// True when object has been disposed
        /// </summary>
        private bool bDisposed;

        /// <summary>
        /// Audio decoder module object
        /// </summary>
        private AVAudioDecoder pAudioDecoder;

        /// <summary>
        /// Input format context
        /// </summary>
        private AVFormatContext* pifmt_ctx;

        /// <summary>
        /// Decoder context
        /// </summary>
        private AVCodecContext* pdecoder_ctx;

        /// <summary>
        /// Decoder
        /// </summary>
        private AVCodec* pavdecoder;

        /// <summary>
        /// Scale context to RGB24 for source frames
        /// </summary>
        private SwsContext* pswsToRGB24Source_Ctx;

        /// <summary>
        /// Scale context using aspect ratio (RGB24)
        /// </summary>
        private SwsContext* pswsScaleUsingAspectRatio_RGB24_Ctx;

        /// <summary>
        /// Decoding thread
        /// </summary>
        private Thread pDecodeThread;

        /// <summary>
        /// Signal to stop decoding thread
        /// </summary>
        private ManualResetEvent pStopDecodingEvent;

        /// <summary>
        /// Signal to start decoding of new sequence
        /// </summary>
        private AutoResetEvent pStartDecodingNewSequenceEvent;

        /// <summary>
        /// Index of video stream
        /// </summary>
        private int iVideoStreamIndex;

        /// <summary>
        /// Index of audio stream
        /// </summary>
        private int iAudioStreamIndex;

        /// <summary>
        /// True when frames must not be added to queue
        /// </summary>
        private bool bDisableFramesQueue;

        /// <summary>
        /// Queue of decoded frames
        /// </summary>
        public ConcurrentQueue<TFrameImage> qFrames;

        /// <summary>
        /// Rotation angle of video
        /// </summary>
        private int iRotation;

        /// <summary>
        /// Callback to create and lock bitmap
        /// </summary>
        private CreateWriteableBitmapAndLock pCreateWriteableBitmapAndLock;

        /// <summary>
        /// Callback to unlock bitmap
        /// </summary>
        private UnlockWriteableBitmap pUnlockWriteableBitmap;

        /// <summary>
        /// Signal of new frame in queue
        /// </summary>
        private EventWaitHandle pNewFrameEvent;

        /// <summary>
        /// Filter to rotate frames
        /// </summary>
        private AVFilters pAVTransposeFilter;

        /// <summary>
        /// Effect filters
        /// </summary>
        private AVFilters pAVFilters;

        /// <summary>
        /// Guard of pAVFilters
        /// </summary>
        private Mutex pAVFiltersMutex;

        /// <summary>
        /// Sample aspect ratio
        /// </summary>
        private AVRational rSAR;

        /// <summary>
        /// Display aspect ratio
        /// </summary>
        private AVRational rDAR;

        /// <summary>
        /// Final frame width
        /// </summary>
        private int iFinalWidth;

        /// <summary>
        /// Final frame height
        /// </summary>
        private int iFinalHeight;

        /// <summary>
        /// Final pixel format
        /// </summary>
        private AVPixelFormat FinalPixelFormat;

        /// <summary>
        /// Final aspect ratio
        /// </summary>
        private AVRational rFinalAspectRatio;

        /// <summary>
        /// Width of RGB24 scale context
        /// </summary>
        private int iToRGB24ContextWidth;

        /// <summary>
        /// Height of RGB24 scale context
        /// </summary>
        private int iToRGB24ContextHeight;

        /// <summary>
        /// Source pixel format of RGB24 scale context
        /// </summary>
        private AVPixelFormat avpfToRGB24Context;

        /// <summary>
        /// Requested seek position
        /// </summary>
        private double dSeekTimestampSecs;

        /// <summary>
        /// True if next frame is the first frame after clip switching
        /// </summary>
        private bool bFirstFrameAfterClipSeek;

        /// <summary>
        /// Produce source frames
        /// </summary>
        public bool bPlaySource;

        /// <summary>
        /// Produce final frames
        /// </summary>
        public bool bPlayFinal;

        /// <summary>
        /// Current clips
        /// </summary>
        private AVClips listClips;

        /// <summary>
        /// Deferred clips
        /// </summary>
        private AVClips listNewClips;

        /// <summary>
        /// [get] Audio decoder module object
        /// 音频解码器对象
        /// </summary>
        public AVAudioDecoder AudioDecoder { get{ return pAudioDecoder; } }          

        /// <summary>
        /// [get] Rotation angle of video
        /// </summary>
        public int Rotation { get{ return iRotation; } }
        
        /// <summary>
        /// Deconstructor
        /// </summary>
        ~TAVDecoder()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Dispose( false );

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Frees all managed and unmanaged objects.
        /// 释放所有托管和非托管对象
        /// </summary>
        public void Dispose()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Dispose(true);
            // The explicit dispose has already released native memory, so the finalizer must not
            // run it again.
            GC.SuppressFinalize(this);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Frees managed and unmanaged objects.
        /// 释放托管和非托管对象
        /// </summary>
        /// <param name="bDisposing">Specify true if its a user invoked normal dispose.</param>
        protected virtual void Dispose(bool bDisposing)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if(bDisposed == false)
            {
                // kill decoding thread
                if(pDecodeThread != null)
                {
                    // Signal the stop event before joining; the decode thread would otherwise keep
                    // waiting for work and Join would never return.
                    pStopDecodingEvent.Set();
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Joining to pDecodeThread...");
                    // Join before any filter or ffmpeg object is freed, so the decode thread
                    // cannot use a filter graph or context after it has been released.
                    pDecodeThread.Join();
                }

                // Managed filter and audio objects are disposed only on an explicit Dispose;
                // during finalization they may already have been finalized themselves.
                if(bDisposing == true)
                {
                    if(pAVFilters != null)
                    {
                        pAVFilters.Dispose();
                    }
                    pAVFilters = null;

                    if(pAVTransposeFilter != null)
                    {
                        pAVTransposeFilter.Dispose();
                    }
                    pAVTransposeFilter = null;

                    if(pAudioDecoder != null)
                    {                    
                        pAudioDecoder.Dispose();
                        pAudioDecoder = null;
                    }
                }

                // close ffmepg internal objects
                FreeAVObjects();
                // Set after cleanup so a second Dispose call, or the finalizer after an explicit
                // Dispose, does nothing.
                bDisposed = true;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Decoding thread
        /// 解码线程
        /// </summary>
        void DecodeThread()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            DecodeThreadUnsafe();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Save C# bitmap to file with BitmapSource.<br>
        /// Сохраняет C# BITMAP В ФАЙЛ ИСПОЛЬЗУЯ BITMAPSOURCE
        /// </summary>
        /// <param name="sFilename">[in] filename<br>ИМЯ ФАЙЛА</param>
        /// <param name="pBitmap">[in] C# BITMAP<br>БИТМАП</param>
        void SaveBitmapToFile( string sFilename, BitmapSource pBitmap )
        {
            // An empty name means no file is written; a null name is not String.Empty and still
            // reaches the FileStream constructor.
            if (sFilename != String.Empty)
            {
                using (var stream = new System.IO.FileStream(sFilename, System.IO.FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(pBitmap));
                    encoder.Save(stream);
                }
            }
        }

        /// <summary>
        /// Add frame to queue [for next process upper level]<br>
        /// ДОБАВИТЬ КАДР В ОЧЕРЕДЬ
        /// </summary>
        /// <param name="pFrameImage">[in] Bitmap [in RGB24 format]<br>
        /// BITMAP C КАДРОМ В ФОРМАТЕ RGB24<br>
        /// This bitmap owns the memory of frame within itself<br>
        /// ЭТО BITMAP ВЛАДЕЕТ ПАМЯТЬЮ С КАДРОМ ВНУТРИ СЕБЯ</param>
        private void PushFrameToQueueIfPossible(TFrameImage pFrameImage)
        {
            // Locking qFrames makes the disable check and the enqueue one step with
            // SeekTimestampSecs, which clears the queue under the same lock. A frame decoded
            // before a seek therefore cannot slip in after the queue has been cleared.
            lock(qFrames)
            {
                // While the queue is disabled, frames are dropped without any error, including the
                // EOS marker.
                if(bDisableFramesQueue == false)
                {
                    qFrames.Enqueue(pFrameImage);
                    // The event is set only after the item is queued, so a consumer woken by it
                    // always finds something to dequeue.
                    pNewFrameEvent.Set();
                }
            }
        }

        /// <summary>
        /// Push EOS event to queue [for next process upper level]
        /// ВЫДАТЬ ОКОНЧАНИЕ ПОТОКА В ОЧЕРЕДЬ
        /// </summary>
        private void PushFrameEOSToQueueIfPossible()
        {
            // A null entry in the queue marks the end of the stream, so consumers must treat null
            // as EOS and not as a frame.
            PushFrameToQueueIfPossible(null);
        }

        /// <summary>
        ///  Create unmanaged bitmap (RGB24) and copy ffmpeg frame format into it.<br>
        ///  СОЗДАТЬ НЕУПРАВЛЯЕМЫЙ БИТМАП И ВЫПОЛНИТЬ КОПИРОВАНИЕ КАДРА FFMPEG В БИТМАП
        /// </summary>
        /// <param name="pFrameRGB24">[in] ffmpeg frame format<br>
        /// КАДР В ФОРМАТЕ FFMPEG</param>
        /// <param name="bSrcBitmap">[in] sets pSourceBitmap owns created bitmap<br>
        /// УСТАНАВЛИВАЕТ ЧТО ЭТО ПЕРВИЧНЫЙ БИТМАП (ИСХОДНЫЙ)</param>
        private unsafe WriteableBitmap CreateWritableBitmapRGB24AndCopyFrameRGB24(AVFrame *pFrameRGB24, bool bSrcBitmap)
        {
            // allocate unmanaged portion
            IntPtr pBuffer;               
            int iStride;
            // Create bitmap and lockingBits it
            WriteableBitmap retWriteableBitmap = pCreateWriteableBitmapAndLock(pFrameRGB24->width, pFrameRGB24->height, 96, 96, System.Windows.Media.PixelFormats.Rgb24, out pBuffer, out iStride, bSrcBitmap);

            // copy ffmpeg 'RGB24' frame into unmanaged bitmap 'RGB24'
            int iBytesCount = Math.Min( pFrameRGB24->linesize[0], iStride);
            byte *pSrc24 = pFrameRGB24->data[0];
            byte *pDst24 = (byte *)pBuffer.ToPointer();

            // Rows are copied one at a time, stepping source and destination by their own pitches,
            // because the two buffers are not tightly packed in the same way.
            for(int y = 0; y < pFrameRGB24->height; y++)
            {
                AVUtils.CopyMemory(pDst24, pSrc24, (uint)iBytesCount);

                pSrc24 += pFrameRGB24->linesize[0];
                pDst24 += iStride;
            }

            // The bitmap has to be unlocked before it leaves this method, so that its pixels are
            // flushed and the bitmap can be shown.
            pUnlockWriteableBitmap(retWriteableBitmap, pFrameRGB24->width, pFrameRGB24->height);

            return retWriteableBitmap;
        }

        /// <summary>
        /// Push frame to queue and copy frame in C# WritableBitmap<br>
        /// ОСУЩЕСТВИТЬ ВЫДАЧУ КАДРА В ОЧЕРЕДЬ И КОПИРОВАТЬ КАДР В C# WritableBitmap
        /// </summary>
        /// <param name="pAVFrame">[in] ffmpeg frame<br>КАДР FFMPEG</param>
        /// <param name="pSourceBitmap">[in] source bitmap<br>ИСХОДНЫЙ БИТМАП</param>
        private void PushFrame(ref AVFrame *pAVFrame, WriteableBitmap pSourceBitmap)
        {
            AVFrame *pSourceRGB24Frame = null;

            // The timestamp is read before any conversion, since the converted frame may not keep
            // it and pAVFrame can be set to null below. The decode thread put the best-effort
            // timestamp in pts, whose place the shipped FFmpeg and the binding share.
            long iTimestamp = pAVFrame->pts;

            WriteableBitmap pBitmap = null;

            if(this.bPlayFinal == true)
            {
                if(pAVFrame->format != (int)AVPixelFormat.AV_PIX_FMT_RGB24)
                {                   
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "The pAVFrame format {0} is not RGB24. Check the graph. Its output must be always RGB24.", pAVFrame->format);

                    // The converted copy is a new frame; the caller still owns pAVFrame and is
                    // responsible for freeing it.
                    pSourceRGB24Frame = AVUtils.ConvertFrameToRGB24(pAVFrame, false);
                }
                else
                {                
                    // Ownership moves here: pAVFrame is set to null through the ref so the caller
                    // does not free the frame freed at the end of this method.
                    pSourceRGB24Frame = pAVFrame;
                    pAVFrame = null;
                }

                pBitmap = CreateWritableBitmapRGB24AndCopyFrameRGB24(pSourceRGB24Frame, false);
            }
            
            TFrameImage pFrameImage = new TFrameImage();
            pFrameImage.pBitmap = pBitmap;
            pFrameImage.pSourceBitmap = pSourceBitmap;
            // Convert from packet time base ticks to seconds. For example, 90000 ticks with time
            // base 1/90000 gives 1.0 s, and 3003 ticks with 1/30000 gives 0.1001 s.
            pFrameImage.dTimestampSecs = (double)(iTimestamp)*rPacketTimeBase.num / rPacketTimeBase.den;
            pFrameImage.bFirstFrameAfterClipSeek = bFirstFrameAfterClipSeek;
            // The flag is cleared once used, so only the first frame pushed after a clip switch
            // carries it.
            bFirstFrameAfterClipSeek = false;

            PushFrameToQueueIfPossible(pFrameImage);

            // When bPlayFinal is false, pSourceRGB24Frame is still null at this point.
            ffmpeg.av_frame_unref(pSourceRGB24Frame);
            ffmpeg.av_frame_free(&pSourceRGB24Frame);
        }

        /// <summary>
        /// Get duration of media in seconds
        /// </summary>
        public double GetDurationSecs()
        {
            return dDurationSecs;
        }

        /// <summary>
        /// [get] Duration of media in seconds
        /// </summary>
        public double DurationSecs { get{ return GetDurationSecs(); } }

        /// <summary>
        /// Start decoding from new position
        /// </summary>
        /// <param name="dSeekTimestampSecs">[in] new position in seconds</param>
        public void SeekTimestampSecs(double dSeekTimestampSecs)
        {
            lock(qFrames)
            {
                // The queue is disabled first and then emptied under the same lock, so stale
                // frames from before the seek never reach the display.
                bDisableFramesQueue = true;

                // clear queue
                TFrameImage pFrameImageTemp;
                while(qFrames.TryDequeue(out pFrameImageTemp) == true)
                {
                }
            }

            // The effect graph is reset under its mutex, so any frames buffered from before the
            // seek are not mixed into frames after it.
            pAVFiltersMutex.WaitOne();

            if(pAVFilters != null)
            {
                pAVFilters.Reset();
            }

            pAVFiltersMutex.ReleaseMutex();

            this.dSeekTimestampSecs = dSeekTimestampSecs;
            // The decode thread is woken only after the new position has been stored, so it reads
            // the updated target.
            pStartDecodingNewSequenceEvent.Set();
        }

        /// <summary>
        /// Create new filters graph
        /// </summary>
        /// <param name="pGraphParameters">[in] graph parameters</param>
        public void SetFilters(AVFilters.AVFiltersGraphParameters pGraphParameters)
        {
            using( new LogAuto(MethodInfo.GetCurrentMethod()) )
            {
                // The mutex is held for the whole replacement, so the decode thread never sees a
                // graph that is disposed or only half built.
                pAVFiltersMutex.WaitOne();

                if(pAVFilters != null)
                {
                    pAVFilters.Dispose();
                }
                pAVFilters = null;

                if(pGraphParameters != null && pGraphParameters.lFiltersSequence != null && pGraphParameters.lFiltersSequence.Count > 0)
                {
                    pAVFilters = new AVFilters();
                    if(pAVFilters.Create(pGraphParameters) == false)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "pAVFilters.Create error");
                        // A failed effect graph is dropped for the copy-only graph below. A failed
                        // copy-only graph is kept, so the fallback never recurses.
                        if(pGraphParameters.lFiltersSequence[0].sName != "copy")
                        {
                            pAVFilters.Dispose();
                            pAVFilters = null;
                        }
                    }
                }

                // If no sequence is given or Create fails, fall back to a copy-only graph so there
                // is always an effect graph to push frames through.
                if(pAVFilters == null)
                {
                    // This recursion passes a non-empty sequence. It reacquires the Mutex, which
                    // is reentrant on the same thread.
                    SetEmptyFilter();
                }

                pAVFiltersMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Create filters graph which only copies frames
        /// </summary>
        private void SetEmptyFilter()
        {
            AVFilters.AVFiltersGraphParameters pGraphParameters = new AVFilters.AVFiltersGraphParameters();
            // The buffer input is sized from the final, rotated geometry, because effects run
            // after the transpose filter.
            pGraphParameters.lBuffers.Add(new AVFilters.BufferFilter(AVFilters.sMainInput, DecodedWidth, DecodedHeight, new AVFilters.AVVideoSourceParameters(DecodedPixelFormat, DecodedTimeBaseNum, DecodedTimeBaseDen, DecodedPixelAspectNum, DecodedPixelAspectDen), 0));
            pGraphParameters.lFiltersSequence.Add(new AVFilters.Filter("copy", AVFilters.TFilterType.Video, "copy", new int[1]{0}, 1));
            pGraphParameters.lBufferSinks.Add(new AVFilters.BufferSinkFilter(AVFilters.sMainOutput, new int[1]{1}));
            SetFilters(pGraphParameters);
        }

        /// <summary>
        /// Create filter which rotates frames according to rotation angle
        /// </summary>
        /// <returns>true on success</returns>
        private bool CreateTransposeFilter()
        {
            using( new LogAuto(MethodInfo.GetCurrentMethod()) )
            {
                bool bRes = false;
                int iDirection = 0;

                // Only right-angle rotations are handled. In ffmpeg transpose, dir=1 turns 90
                // degrees clockwise and dir=2 turns 90 degrees counterclockwise.
                if(iRotation == 90)
                {
                    iDirection = 1;
                }
                else if(iRotation == -90 || iRotation == 270)
                {
                    iDirection = 2;
                }
                else
                {
                    // Any other angle, including 0 and 180, throws. The caller should create this
                    // filter only for ±90 or 270.
                    throw new Exception(String.Format("Unsupported rotation angle {0}", iRotation));
                }

                AVFilters.AVFiltersGraphParameters pGraphParameters = new AVFilters.AVFiltersGraphParameters();
                // This reads DecodedWidth and DecodedHeight, which return iFinalWidth and
                // iFinalHeight, so these must still hold the unrotated size when this method is
                // called.
                pGraphParameters.lBuffers.Add(new AVFilters.BufferFilter(AVFilters.sMainInput, DecodedWidth, DecodedHeight, new AVFilters.AVVideoSourceParameters(DecodedPixelFormat, DecodedTimeBaseNum, DecodedTimeBaseDen, DecodedPixelAspectNum, DecodedPixelAspectDen), 0));
                pGraphParameters.lFiltersSequence.Add(new AVFilters.Filter("transpose", AVFilters.TFilterType.Video, String.Format("transpose=dir={0}", iDirection), new int[1]{0}, 1));
                pGraphParameters.lBufferSinks.Add(new AVFilters.BufferSinkFilter(AVFilters.sMainOutput, new int[1]{1}));

                pAVTransposeFilter = new AVFilters();
                if(pAVTransposeFilter.Create(pGraphParameters) == false)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "pAVTransposeFilter.Create error");
                }
                else
                {
                    // Width and height swap under a 90 degree turn; for example, 1920x1080 becomes
                    // 1080x1920.
                    Rect rRotated = AVUtils.RotateForwardAndNormalize(0, 0, DecodedWidth, DecodedHeight, DecodedWidth, DecodedHeight, iRotation);
                    iFinalWidth = (int)rRotated.Width;
                    iFinalHeight = (int)rRotated.Height;
                    FinalPixelFormat = AVPixelFormat.AV_PIX_FMT_RGB24;
                    bRes = true;
                }

                // A graph that cannot be used is released and discarded, and ApplyTransposeFilter
                // then passes frames through unrotated.
                if(pAVTransposeFilter.CanUse == false)
                {
                    pAVTransposeFilter.Dispose();
                    pAVTransposeFilter = null;
                }

                return bRes;
            }
        }

        /// <summary>
        /// [get] Width of decoded frame
        /// </summary>
        public int DecodedWidth { get{ return iFinalWidth; } }

        /// <summary>
        /// [get] Height of decoded frame
        /// </summary>
        public int DecodedHeight { get{ return iFinalHeight; } }

        /// <summary>
        /// [get] Pixel format of decoded frame
        /// </summary>
        public AVPixelFormat DecodedPixelFormat { get{ return FinalPixelFormat; } }

        /// <summary>
        /// [get] Time base numerator
        /// </summary>
        public int DecodedTimeBaseNum { get{ return rPacketTimeBase.num; } }

        /// <summary>
        /// [get] Time base denominator
        /// </summary>
        public int DecodedTimeBaseDen { get{ return rPacketTimeBase.den; } }

        /// <summary>
        /// [get] Pixel aspect numerator
        /// </summary>
        public int DecodedPixelAspectNum { get{ return rFinalAspectRatio.num; } }

        /// <summary>
        /// [get] Pixel aspect denominator
        /// </summary>
        public int DecodedPixelAspectDen { get{ return rFinalAspectRatio.den; } }

        /// <summary>
        /// Test of dynamic hue changing
        /// </summary>
        public void TestDynamicHue()
        {
            pAVFiltersMutex.WaitOne();
            try
            {
                if(pAVFilters != null)
                {
                    pAVFilters.TestDynamicHue();
                }
            }
            finally
            {
                pAVFiltersMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Set parameter of effect
        /// </summary>
        /// <param name="pAVEffect">[in] effect</param>
        /// <param name="sParameterName">[in] parameter name</param>
        /// <param name="dValue">[in] parameter value</param>
        /// <returns>true on success</returns>
        public bool SetEffectParameter(AVEffects.AVEffect pAVEffect, string sParameterName, double dValue)
        {
            bool bRes = false;
            pAVFiltersMutex.WaitOne();
            try
            {
                if(pAVFilters != null)
                {
                    bRes = pAVFilters.SetFilterParameter(pAVEffect, sParameterName, dValue);
                }
            }
            finally
            {
                pAVFiltersMutex.ReleaseMutex();
            }
            return bRes;
        }

        /// <summary>
        /// Rotate frame if rotation filter exists
        /// </summary>
        /// <param name="pavframe">[in] frame</param>
        /// <returns>rotated frame or the same frame</returns>
        private AVFrame * ApplyTransposeFilter(AVFrame * pavframe)
        {
            if(pAVTransposeFilter == null)
            {
                return pavframe;
            }

            if(pAVTransposeFilter.PushFrame(AVFilters.sMainInput, pavframe) == true)
            {
                // One pulled frame is expected for each pushed frame, which fits the one-to-one
                // transpose.
                return pAVTransposeFilter.PullFrame(AVFilters.sMainOutput);
            }

            // A push failure is treated as fatal for the decode loop, not as a dropped frame.
            throw new Exception("pAVTransposeFilter.PushFrame error");
        }

        /// <summary>
        /// [get] current clips, [set] clips to be used next
        /// </summary>
        public AVClips Clips
        {
            get
            {
                return listClips;
            }
            set
            {
                // A null value becomes an empty clip set, so the decode side always receives a
                // non-null pending list.
                if(value == null)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "New clips to be use null");
                    listNewClips = new AVClips(0, 0, 0);
                    return;
                }

                BBLog.Info(MethodInfo.GetCurrentMethod(), "New clips to be use {0}", value.DumpToLog());
                // The change is only deferred here; listClips is replaced later by the decoding
                // side.
                listNewClips = value;
            }
        }

        /// <summary>
        /// Guard value for maximum video frames to be cached/batched
        /// ограничение на размер очереди видеокадров
        /// </summary>
        internal static int iMAX_FRAMES_IN_QUEUE = 5;

        /// <summary>
        /// Structure outlining a single packet, keeping the AVPacket structure as a value.<br>
        /// СТРУКТУРА ОПРЕДЕЛЯЮЩАЯ ОДИН ПАКЕТ
        /// </summary>
        private class AVPacketStorage
        {
            /// <summary>
            /// Construct sceleton
            /// </summary>
            public AVPacketStorage(AVPacket *pAVPacket)
            {
                this.pAVPacket = pAVPacket;
            }

            /// <summary>
            /// Unmanaged AVPacket
            /// </summary>
            public AVPacket *pAVPacket = null;
        }
                
        /*
        * Create managed WritableBitmap and lock it
        */
        public delegate WriteableBitmap CreateWriteableBitmapAndLock(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, out IntPtr pBuffer, out int iStride, bool bSrcBitmap);
        
        /*
        * Unlock and close WritableBitmap (before next update)
        */
        public delegate void UnlockWriteableBitmap(WriteableBitmap pBitmap, int iWidth, int iHeight);

        /// <summary>
        /// Single video frame. This structure is circulated trought queues from background decoding thread to UI thread.
        /// </summary>
        public class TFrameImage
        {
            /// <summary>
            /// Destination bitmap where all changes has been accumulated
            /// </summary>
            public WriteableBitmap pBitmap;
            
            /// <summary>
            /// Original source picture which is not changed by filters (BCS and other and wich sources it will be compared
            /// with destination bitmap 'pBitmap')
            /// </summary>
            public WriteableBitmap pSourceBitmap;

            /// <summary>
            /// Frame timestamp (pulled from 'best_effort_timestamp')
            /// </summary>
            public double dTimestampSecs;

            /// <summary>
            /// True if it is a first frame of new clip after switching
            /// </summary>
            public bool bFirstFrameAfterClipSeek;
        }
    }
}
