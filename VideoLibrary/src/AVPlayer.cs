/*
 * Plays a decoded video file into up to two WPF Image controls, one for the source picture and one
 * for the filtered result, and plays its audio track alongside. OpenFile builds a TAVDecoder that
 * fills frames into bitmaps handed out by CreateWriteableBitmapAndLock. It then starts PlayThread,
 * which paces those frames against a high-resolution timer and shows them through DrawFrame on the
 * dispatcher, and PlayAudioThread, which feeds audio frames to TAudioPlayer once the drawn video
 * timestamp has caught up with them. Pause and seek requests from callers are only stored and
 * signalled through events, and PlayThread applies them. UpdateFilters combines the effects before
 * the profile, the profile and the effects after it into one filter graph, and CloseFile stops
 * both threads before disposing the decoder and audio player.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BBLogLibraryCore;

namespace VideoLibrary
{
    public class AVPlayer
    {
        /// <summary>
        /// Raised from DrawFrame on the dispatcher thread with the speed-scaled timestamp of the
        /// frame just shown. The flag is true for the first frame drawn after a seek or after a
        /// frame marked as first after a clip seek.
        /// </summary>
        public delegate void OnNewFrame(double dTimestampSecs, bool bFirstFrameAfterSeek);
        /// <summary>
        /// Raised on PlayThread, not on the dispatcher, once a requested pause state has actually
        /// taken effect.
        /// </summary>
        public delegate void OnPauseContinue(bool bPaused);
        /// <summary>
        /// Raised on PlayThread when the decoder's null end marker is dequeued.
        /// </summary>
        public delegate void OnLastFrame();

        /// <summary>
        /// Effects placed ahead of the profile's own effects when UpdateFilters builds the graph;
        /// the list below follows them.
        /// </summary>
        List<AVEffects.AVEffect> listEffectsBeforeProfile = new List<AVEffects.AVEffect>();
        List<AVEffects.AVEffect> listEffectsAfterProfile = new List<AVEffects.AVEffect>();

        /// <summary>
        /// Replaced on each UpdateFilters call; FinalWidth, FinalHeight, InputFiles and
        /// FFMPEGArguments read from whichever instance is current.
        /// </summary>
        AVFilters.AVFiltersGraphParameters pGraphParameters = new AVFilters.AVFiltersGraphParameters();

        AVEffects pAVEffects;
        /// <summary>
        /// Starts as an empty profile so UpdateFilters can run before SetProfile; ClearProfile
        /// returns to this same state.
        /// </summary>
        AVProfile pAVProfile = new AVProfile(null, null, null, 0, 0, Colors.White);

        TAudioPlayer pAudioPlayer;
        TAVDecoder pAVDecoder;

        String sFilename;
        String sFFMPEGPath;
        JObject jsonEffects;
        String sImagesPath;

        Image pSourceImage;
        Image pFinalImage;

        // PLAY
        Thread pPlayThread;
        Thread pPlayAudioThread;
        /// <summary>
        /// Manual-reset, so one Set ends both PlayThread and PlayAudioThread; only OpenFile resets
        /// it.
        /// </summary>
        ManualResetEvent pStopPlayEvent = new ManualResetEvent(false);
        /// <summary>
        /// Handed to TAVDecoder in OpenFile and waited on by PlayThread as its wake-up for queued
        /// frames.
        /// </summary>
        AutoResetEvent pNewFrameEvent = new AutoResetEvent(false);
        OnNewFrame pOnNewFrame;
        OnPauseContinue pOnPauseContinue;
        OnLastFrame pOnLastFrame;
        AutoResetEvent pPauseUnpauseEvent = new AutoResetEvent(false);
        AutoResetEvent pSeekEvent = new AutoResetEvent(false);
        /// <summary>
        /// Target position in decoder time, because Seek divides the requested position by the
        /// speed multiplier before storing it here.
        /// </summary>
        double dSeekTimestampSecs;
        /// <summary>
        /// bPaused is the state PlayThread has applied and bPausedNewValue the requested one; they
        /// differ until PlayThread's next pass after a first frame has been drawn.
        /// </summary>
        Boolean bPaused = false;
        Boolean bPausedNewValue = false;

        Boolean bLastFrameHasBeenDrawn = false;
        /// <summary>
        /// Speed-scaled timestamp of the frame on screen, written on the dispatcher by DrawFrame
        /// and read by the audio thread to decide when audio may play.
        /// </summary>
        double dLastDrawnFrameTimestamp;
        double dSpeedMultiplier = 1.0;

        /// <summary>
        /// Passed to GenerateGraph on every UpdateFilters call; set by OpenFile.
        /// </summary>
        Double dReduceDimsPercent_0_1 = 1.0;

        // There is a problem with shared files during stoping/closing file
        // StopPlay can be called many times, but only one call should be processed
        private SemaphoreSlim pStopPlayThreadSemaphore = new SemaphoreSlim(1, 1);

        // There is a problem with shared files during stoping/closing file
        // DisposeAVDecoder can be called many times, but only one call should be processed
        private SemaphoreSlim DisposeAVDecoderSemaphore = new SemaphoreSlim(1, 1);

        // BITMAP QUEUES FOR REUSING
        ConcurrentQueue<WriteableBitmap> queueAvailableSrcBitmaps = new ConcurrentQueue<WriteableBitmap>();
        /// <summary>
        /// DrawFrame puts the bitmaps it takes off screen here, and CreateWriteableBitmapAndLock
        /// takes them back out when size, DPI and format still match.
        /// </summary>
        ConcurrentQueue<WriteableBitmap> queueAvailableDstBitmaps = new ConcurrentQueue<WriteableBitmap>();

        /// <summary>
        /// Set whenever the drawn timestamp changes or a seek happens, so the audio thread's wait
        /// for video to catch up ends early.
        /// </summary>
        AutoResetEvent pLastDrawnFrameHasNewValueEvent = new AutoResetEvent(false);

        /// <summary>
        /// Set by the audio thread once it sees a queued audio frame and cleared by PlayThread on
        /// every seek; while false, PlayThread holds video back.
        /// </summary>
        bool bPlayAudioThreadStarted = false;
        public List<AVEffects.AVEffect> EffectsBeforeProfile
        {
            get
            {
                return this.listEffectsBeforeProfile;
            }
            set
            {
                this.listEffectsBeforeProfile = value;
                // Rebuilds the graph at once if a file is open; otherwise the list takes effect
                // through OpenFile's UpdateFilters call.
                this.UpdateFilters();
            }
        }

        public List<AVEffects.AVEffect> EffectsAfterProfile
        {
            get
            {
                return this.listEffectsAfterProfile;
            }
            set
            {
                this.listEffectsAfterProfile = value;
                this.UpdateFilters();
            }
        }

        public List<String> InputFiles
        {
            get
            {
                // Reflects the parameters built by the last UpdateFilters call.
                return this.pGraphParameters.listInputFiles;
            }
        }
        public String FFMPEGArguments
        {
            get
            {
                return this.pGraphParameters.sFFMPEGArguments;
            }
        }
        public AVProfile AVProfile
        {
            get
            {
                return this.pAVProfile;
            }
        }

        public List<AVEffects.AVEffect> ProfileEffects
        {
            get
            {
                // Taken from the current profile, so the returned list changes when SetProfile or
                // ClearProfile replaces the profile.
                return pAVProfile.Effects;
            }
        }
        public AVEffects AVEffects
        {
            get
            {
                return this.pAVEffects;
            }
        }
        public TAudioPlayer AudioPlayer
        {
            get
            {
                return this.pAudioPlayer;
            }
        }

        public TAVDecoder AVDecoder
        {
            get
            {
                return this.pAVDecoder;
            }
        }

        public String Filename
        {
            get
            {
                return this.sFilename;
            }
        }
        public double SpeedMultiplier
        {
            get
            {
                return this.dSpeedMultiplier;
            }
            set
            {
                // Store current position
                double dPositionSecs = this.dLastDrawnFrameTimestamp;
                // Position is in speed-scaled time, so it is turned back into decoder time with
                // the old multiplier and scaled by the new one before Seek divides by the new one
                // again. At position 20, old multiplier 2 and new 1, Seek(10) stores 10 decoder
                // seconds, the same frame as before.
                double dLastSpeedMultiplier = this.dSpeedMultiplier;
                if (this.pAVDecoder != null && this.pAVDecoder.AudioDecoder != null)
                {
                    // The audio decoder gets the new multiplier too when audio is present.
                    this.pAVDecoder.AudioDecoder.SpeedMultiplier = value;
                }
                this.dSpeedMultiplier = value;
                this.Seek(dPositionSecs / dLastSpeedMultiplier * this.dSpeedMultiplier);
            }
        }

        /// <summary>
        /// Only stores the arguments and loads the effect definitions; no file is opened here. A
        /// non-null effects object that AVEffects.Set rejects makes the constructor throw.
        /// </summary>
        public AVPlayer(String sFFMPEGPath, JObject jsonEffects, String sImagesPath,
            Image pSourceImage, Image pFinalImage,
            OnNewFrame pOnNewFrame, OnPauseContinue pOnPauseContinue, OnLastFrame pOnLastFrame)
        {
            using (LogAuto logAuto = new LogAuto(System.Reflection.MethodInfo.GetCurrentMethod()))
            {
                this.sFFMPEGPath = sFFMPEGPath;
                this.jsonEffects = jsonEffects;
                this.sImagesPath = sImagesPath;
                this.pSourceImage = pSourceImage;
                this.pFinalImage = pFinalImage;
                this.pOnNewFrame = pOnNewFrame;
                this.pOnPauseContinue = pOnPauseContinue;
                this.pOnLastFrame = pOnLastFrame;

                this.pAVEffects = new AVEffects(sImagesPath);

                if (this.jsonEffects != null && !this.pAVEffects.Set(this.jsonEffects))
                {
                    throw new Exception("Unable to load effects.");
                }
            }
        }

        /// <summary>
        /// Returns false and starts no thread when the decoder cannot open the file; pAVDecoder
        /// still holds that decoder in that case. dReduceDimsPercent_0_1 is kept for every later
        /// UpdateFilters call.
        /// </summary>
        public Boolean OpenFile(String sFilename, double dReduceDimsPercent_0_1, int iAudioTrackIndex)
        {
            using (LogAuto logAuto = new LogAuto(System.Reflection.MethodInfo.GetCurrentMethod()))
            {
                bool bRes = false;

                this.dReduceDimsPercent_0_1 = dReduceDimsPercent_0_1;

                // The decoder gets the two bitmap callbacks and the new-frame event that
                // PlayThread waits on.
                this.pAVDecoder = new TAVDecoder(this.CreateWriteableBitmapAndLock, this.UnlockWriteableBitmap, this.pNewFrameEvent);

                bRes = this.pAVDecoder.Open(sFilename, iAudioTrackIndex);

                if (bRes)
                {
                    // Runs after Open because the graph needs the decoded width, height, pixel
                    // format, time base and pixel aspect.
                    this.UpdateFilters();

                    // Source or final frames are only requested for the Image controls that were
                    // supplied.
                    this.pAVDecoder.bPlaySource = this.pSourceImage != null;
                    this.pAVDecoder.bPlayFinal = this.pFinalImage != null;

                    this.sFilename = sFilename;

                    if (this.pAVDecoder.AudioDecoder != null)
                    {
                        BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "pAVDecoder.AudioDecoder != null -> create TAudioPlayer");
                        this.pAudioPlayer = new TAudioPlayer(null, this.pAVDecoder.AudioDecoder.SampleRate, this.pAVDecoder.AudioDecoder.Channels);
                        // If the audio device cannot be used, the file plays without sound instead
                        // of failing.
                        if (!this.pAudioPlayer.CanUse)
                        {
                            BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "pAudioPlayer.CanUse is false");
                            this.pAudioPlayer.Dispose();
                            this.pAudioPlayer = null;
                        }
                    }

                    // Both values start equal and true, so PlayThread shows the first frame and
                    // stays there until Paused is set to false.
                    this.bPausedNewValue = true;
                    this.bPaused = true;

                    // START PLAY
                    this.pStopPlayEvent.Reset();
                    // pStopPlayEvent was reset just above because an earlier StopPlayThread leaves
                    // it signalled, which would end the new threads at once.
                    this.pPlayThread = new Thread(this.PlayThread);

                    if (this.pAudioPlayer != null)
                    {
                        this.pPlayAudioThread = new Thread(this.PlayAudioThread);
                        this.pPlayAudioThread.Start();
                    }

                    this.pPlayThread.Start();

                    // END START PLAY
                }

                BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");

                return bRes;
            }
        }

        /// <summary>
        /// Signals the shared stop event and waits until both threads have exited. The semaphore
        /// makes overlapping calls run one after another, and a later call finds the thread fields
        /// null and returns at once.
        /// </summary>
        async private Task StopPlayThread()
        {
            await this.pStopPlayThreadSemaphore.WaitAsync();   // wait for exclusive access to common data
            try
            {
                if (this.pPlayThread != null)
                {
                    this.pStopPlayEvent.Set();
                    // Join blocks for up to 100 ms at a time; the loop repeats until the thread
                    // has ended.
                    while (this.pPlayThread.Join(100) == false)
                    {
                        await Task.Delay(10);
                    }
                }
                this.pPlayThread = null;

                // The audio thread needs no signal of its own because it watches the same
                // pStopPlayEvent.
                if (this.pPlayAudioThread != null)
                {
                    while (this.pPlayAudioThread.Join(100) == false)
                    {
                        await Task.Delay(10);
                    }
                }
                this.pPlayAudioThread = null;
            }
            finally
            {
                this.pStopPlayThreadSemaphore.Release();
            }
        }

        /// <summary>
        /// Disposes the audio player before the decoder and clears both fields, so a repeated call
        /// finds nulls and does nothing.
        /// </summary>
        void DisposeAVDecoder()
        {
            this.DisposeAVDecoderSemaphore.Wait();   // wait for exclusive access to common data
            try
            {
                if (this.pAudioPlayer != null)
                {
                    this.pAudioPlayer.Dispose();
                }
                this.pAudioPlayer = null;

                if (this.pAVDecoder != null)
                {
                    this.pAVDecoder.Dispose();
                }
                this.pAVDecoder = null;

            }
            finally
            {
                this.DisposeAVDecoderSemaphore.Release();
            }
        }

        /// <summary>
        /// Threads are joined first because both loops read pAVDecoder and pAudioPlayer, so
        /// disposing earlier would pull them from under a running loop. Disposal itself runs on the
        /// thread pool so the caller's thread is not blocked.
        /// </summary>
        async public Task CloseFile()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            await this.StopPlayThread();

            await Task.Run(() => this.DisposeAVDecoder());

            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Callback for the decoder's frame buffers: returns a locked WriteableBitmap with its back
        /// buffer and stride, reused from the source or final queue when one matches and newly
        /// created otherwise. WriteableBitmap belongs to the dispatcher, so checks, creation and
        /// Lock go through Dispatcher.Invoke. When Application.Current is null no bitmap is created
        /// and pBuffer is IntPtr.Zero with stride 0.
        /// </summary>
        WriteableBitmap CreateWriteableBitmapAndLock(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, out IntPtr pBuffer, out int iStride, bool bSrcBitmap)
        {
            ConcurrentQueue<WriteableBitmap> queueBitmaps = bSrcBitmap ? this.queueAvailableSrcBitmaps : this.queueAvailableDstBitmaps;

            WriteableBitmap pBitmap = null;
            IntPtr pBufferLocal = IntPtr.Zero;
            int iStrideLocal = 0;

            if (queueBitmaps.Count > 0)
            {
                if (queueBitmaps.TryDequeue(out pBitmap))
                {
                    if (System.Windows.Application.Current != null)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate ()
   {
       // A dequeued bitmap whose size, DPI or format differs is dropped rather than put back.
       if (pBitmap.PixelWidth == pixelWidth &&
           pBitmap.PixelHeight == pixelHeight &&
           pBitmap.DpiX == dpiX &&
           pBitmap.DpiY == dpiY &&
           pBitmap.Format == pixelFormat)
       {
           pBitmap.Lock();

           pBufferLocal = pBitmap.BackBuffer;
           iStrideLocal = pBitmap.BackBufferStride;
       }
       else
       {
           pBitmap = null;
       }
   });

                    }
                }
            }
            // Reached when the queue was empty, the dequeue lost a race with another taker, or the
            // dequeued bitmap did not match.
            if (pBitmap == null)
            {
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate ()
                    {
                        pBitmap = new WriteableBitmap(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, null);
                        pBitmap.Lock();

                        pBufferLocal = pBitmap.BackBuffer;
                        iStrideLocal = pBitmap.BackBufferStride;
                    });
                }
            }

            // Results go through locals because a lambda cannot capture out parameters.
            pBuffer = pBufferLocal;
            iStride = iStrideLocal;

            return pBitmap;
        }

        /// <summary>
        /// Counterpart of CreateWriteableBitmapAndLock, called once the decoder has filled the
        /// buffer; marks the top-left iWidth by iHeight area and unlocks on the dispatcher.
        /// </summary>
        void UnlockWriteableBitmap(WriteableBitmap pBitmap, int iWidth, int iHeight)
        {
            System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate ()
    {
        // Only areas marked as dirty are actually updated on screen 
        pBitmap.AddDirtyRect(new Int32Rect(0, 0, iWidth, iHeight));
        pBitmap.Unlock(); 
    });
        }          

        /// <summary>
        /// Setting only records the request and wakes PlayThread; the getter keeps returning the
        /// old state until PlayThread applies it, which happens only after a first frame has been
        /// drawn.
        /// </summary>
        public Boolean Paused
        {
            set
            {
                this.bPausedNewValue = value;
                this.pPauseUnpauseEvent.Set();
            }
            get
            {
                return this.bPaused;
            }
        }

        /// <summary>
        /// True after the end marker is dequeued and false again once any later frame is drawn,
        /// such as after seeking back.
        /// </summary>
        public Boolean LastFrameHasBeenDrawn
        {
            get
            {
                return this.bLastFrameHasBeenDrawn;
            }
        }

        /// <summary>
        /// Video loop: waits for stop, a new frame, a pause change or a seek, applies pause changes
        /// and seeks, and shows at most one queued frame per pass. Frames are paced against pTimer
        /// relative to the first frame drawn after opening or seeking.
        /// </summary>
        void PlayThread()
        {
            using (LogAuto logAuto = new LogAuto(System.Reflection.MethodInfo.GetCurrentMethod()))
            {
                THiResTimer pTimer = new THiResTimer();
                bool bFirstFrameDrawed = false;
                double dFirstPts = 0;
                bool bFirstFrameAfterSeek = false;

                while (true)
                {
                    // With frames queued and playback running the wait is 0 ms, so the loop goes
                    // straight to the next frame; paused or with an empty queue it wakes every 100
                    // ms.
                    int iTimeoutMs = pAVDecoder.qFrames.Count > 0 ? (this.bPaused ? 100 : 0) : 100;

                    // Indexes follow the array order: 0 stop, 1 new frame, 2 pause change, 3 seek.
                    // A timeout just runs the loop body.
                    int id = WaitHandle.WaitAny(new EventWaitHandle[] { pStopPlayEvent, pNewFrameEvent, pPauseUnpauseEvent, pSeekEvent }, iTimeoutMs);
                    if (id == 0)
                    {
                        BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "pStopDecodingEvent is signaled");
                        break;
                    }

                    // Pause changes wait until a first frame has been drawn, so the timer is not
                    // paused or continued before Start. The pause event is auto-reset, but the
                    // value comparison picks the request up on a later pass anyway.
                    if (bFirstFrameDrawed && bPaused != bPausedNewValue)
                    {
                        if (bPausedNewValue)
                        {
                            pTimer.Pause();
                        }
                        else
                        {
                            pTimer.Continue();
                        }
                        bPaused = bPausedNewValue;

                        if (pOnPauseContinue != null)
                        {
                            pOnPauseContinue(bPaused);
                        }
                    }

                    if (pAVDecoder != null)
                    {
                        // WaitOne(0) also catches, and consumes, a seek signalled while another
                        // event won WaitAny.
                        if (id == 3 ||
                            pSeekEvent.WaitOne(0))
                        {
                            pAVDecoder.SeekTimestampSecs(this.dSeekTimestampSecs);
                            // Clearing bFirstFrameDrawed makes the next frame draw at once and
                            // restart the timer. Queued audio is dropped, video is held back until
                            // the audio thread sees audio again, and the audio thread's wait is
                            // cut short.
                            bFirstFrameDrawed = false;
                            bFirstFrameAfterSeek = true;

                            if (this.pAudioPlayer != null)
                            {
                                this.pAVDecoder.AudioDecoder.ClearFrames();
                            }
                            this.bPlayAudioThreadStarted = false;
                            this.pLastDrawnFrameHasNewValueEvent.Set();
                        }

                        // qFrames has limit to 2 frames. Second decoding thread is blocked
                        // until first frame is read by this thread. But pNewFrameEvent should not ne received
                        if (pAVDecoder.qFrames.Count == 0)
                        {
                            continue;
                        }

                        // While paused the first frame after opening or seeking is still drawn, so
                        // the target position shows on screen; later frames stay queued.
                        if (bFirstFrameDrawed && bPaused)
                        {
                            continue;
                        }

                        // When audio is present, video waits until the audio thread has seen its
                        // first queued frame, so both streams start together after opening or
                        // seeking. A full queue or the end of the stream stops the decoder
                        // reading on, so no audio can come any more (audio that ends before the
                        // position): the video then plays alone.
                        if (this.pAudioPlayer != null && this.bPlayAudioThreadStarted == false &&
                            pAVDecoder.qFrames.Count < TAVDecoder.iMAX_FRAMES_IN_QUEUE && !pAVDecoder.qFrames.Contains(null))
                        {
                            continue;
                        }

                        TAVDecoder.TFrameImage pFrameImage = null;
                        if (pAVDecoder.qFrames.TryDequeue(out pFrameImage))
                        {
                            // A frame marked as first after a clip seek restarts pacing just as a
                            // seek does.
                            if (pFrameImage != null && pFrameImage.bFirstFrameAfterClipSeek)
                            {
                                bFirstFrameDrawed = false;
                                bFirstFrameAfterSeek = true;
                            }

                            // With multiplier 2, frames 0.04 s apart in the stream get timestamps
                            // 0.08 s apart and are shown that far apart.
                            if (pFrameImage != null)
                            {
                                // Calculate timestamp shift by speed multiplier
                                pFrameImage.dTimestampSecs *= this.dSpeedMultiplier;
                            }

                            // A null entry is the decoder's end marker.
                            if (pFrameImage == null)
                            {
                                this.bLastFrameHasBeenDrawn = true;
                                if (this.pOnLastFrame != null)
                                {
                                    this.pOnLastFrame();
                                }
                            }
                            else
                            {
                                if (bFirstFrameDrawed == false)
                                {
                                    this.bLastFrameHasBeenDrawn = false;
                                    // Draw first frame
                                    DrawFrame(pFrameImage, bFirstFrameAfterSeek);
                                    bFirstFrameAfterSeek = false;
                                    bFirstFrameDrawed = true;
                                    pTimer.Start();
                                    // dFirstPts is taken after the scaling above, so pacing and
                                    // the reported Position are both in speed-scaled time.
                                    dFirstPts = pFrameImage.dTimestampSecs;

                                    // A first frame drawn while paused stops the timer right after
                                    // Start so no elapsed time accrues.
                                    if (bPaused)
                                    {
                                        pTimer.Pause();
                                    }
                                }
                                else
                                {
                                    this.bLastFrameHasBeenDrawn = false;
                                    // Due time relative to the first frame minus time elapsed:
                                    // first frame at 5.0 s, this one at 5.5 s and 0.3 s elapsed
                                    // give a 200 ms wait. A negative value means the frame is late
                                    // and is drawn at once.
                                    double dSleepSecs = pFrameImage.dTimestampSecs - dFirstPts - pTimer.ElapsedSecs;

                                    if (dSleepSecs > 0)
                                    {
                                        // This array has its own order, so 1 is pause and 2 is
                                        // seek here. A pause or seek ends the wait and re-signals
                                        // its auto-reset event, consumed by WaitAny, so the next
                                        // pass handles it; the current frame is still drawn at
                                        // once.
                                        id = WaitHandle.WaitAny(new EventWaitHandle[] { pStopPlayEvent, pPauseUnpauseEvent, pSeekEvent }, (int)(1000 * dSleepSecs));
                                        if (id == 0)
                                        {
                                            // Leaves the thread without drawing, with the same
                                            // effect as the break above.
                                            return;
                                        }
                                        else if (id == 1)
                                        {
                                            pPauseUnpauseEvent.Set();
                                        }
                                        else if (id == 2)
                                        {
                                            pSeekEvent.Set();
                                        }
                                    }
                                    DrawFrame(pFrameImage, bFirstFrameAfterSeek);
                                    bFirstFrameAfterSeek = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Read in speed-scaled time from the last drawn frame; setting a different value seeks,
        /// and an equal one does nothing.
        /// </summary>
        public double Position
        {
            set
            {
                if (this.dLastDrawnFrameTimestamp != value)
                {
                    Seek(value);
                }
            }
            get
            {
                return this.dLastDrawnFrameTimestamp;
            }
        }

        /// <summary>
        /// Also wakes the audio thread, which waits for video to reach an audio frame's timestamp.
        /// </summary>
        void SetLastDrawnFrame(double dNewValue)
        {
            this.dLastDrawnFrameTimestamp = dNewValue;
            this.pLastDrawnFrameHasNewValueEvent.Set();
        }

        /// <summary>
        /// Runs on the dispatcher thread and blocks PlayThread until done. Bitmaps shown before go
        /// back into the reuse queues only after the new ones are set and pOnNewFrame has returned.
        /// </summary>
        void DrawFrame(TAVDecoder.TFrameImage pFrameImage, bool bFirstFrameAfterSeek)
        {
            System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate ()
   {
       WriteableBitmap pOldSrcBitmap = null;
       if (pSourceImage != null)
       {
           pOldSrcBitmap = (WriteableBitmap)pSourceImage.Source;
       }

       WriteableBitmap pOldBitmap = null;
       if (pFinalImage != null)
       {
           pOldBitmap = (WriteableBitmap)pFinalImage.Source;
       }

       // The timestamp is updated before the images, so the audio thread may release audio for
       // this frame as it appears.
       SetLastDrawnFrame(pFrameImage.dTimestampSecs);
       if (pAVDecoder.bPlaySource && pFrameImage.pSourceBitmap != null)
       {
           pSourceImage.Source = pFrameImage.pSourceBitmap;
       }

       if (pAVDecoder.bPlayFinal && pFrameImage.pBitmap != null)
       {
           pFinalImage.Source = pFrameImage.pBitmap;
       }

       if (pOnNewFrame != null)
       {
           pOnNewFrame(pFrameImage.dTimestampSecs, bFirstFrameAfterSeek);
       }

       if (pOldSrcBitmap != null)
       {
           queueAvailableSrcBitmaps.Enqueue(pOldSrcBitmap);
       }

       if (pOldBitmap != null)
       {
           queueAvailableDstBitmaps.Enqueue(pOldBitmap);
       }
   });
        }

        /// <summary>
        /// Takes a position in speed-scaled time and stores it in decoder time: at multiplier 2,
        /// Seek(20) targets 10 decoder seconds. The seek runs on PlayThread, and several calls
        /// before it runs collapse into the latest value because the field is overwritten and the
        /// event is auto-reset.
        /// </summary>
        public void Seek(double dSeekTimestampSecs)
        {
            this.dSeekTimestampSecs = dSeekTimestampSecs / this.dSpeedMultiplier;
            this.pSeekEvent.Set();
        }



        /// <summary>
        /// Needs an open file, because the profile is built against the decoder's width and height
        /// and pAVDecoder is used without a check. The graph is rebuilt right away.
        /// </summary>
        public void SetProfile(JObject jsonProfile, JObject jsonVideoFormats)
        {
            using (LogAuto logAuto = new LogAuto(System.Reflection.MethodInfo.GetCurrentMethod()))
            {
                this.pAVProfile = new AVProfile(pAVEffects, jsonProfile, jsonVideoFormats, this.pAVDecoder.DecodedWidth, this.pAVDecoder.DecodedHeight, Colors.Red);
                this.UpdateFilters();
            }
        }

        /// <summary>
        /// Returns to the empty default profile; unlike SetProfile it does not call UpdateFilters,
        /// so the graph changes at the next UpdateFilters call, for example when an effects list is
        /// set.
        /// </summary>
        public void ClearProfile()
        {
            using (LogAuto logAuto = new LogAuto(System.Reflection.MethodInfo.GetCurrentMethod()))
            {
                this.pAVProfile = new AVProfile(null, null, null, 0, 0, Colors.White);
            }
        }

        /// <summary>
        /// 0 when no decoder exists, such as after CloseFile.
        /// </summary>
        public int SourceWidth
        {
            get
            {
                if (this.pAVDecoder != null)
                {
                    return this.pAVDecoder.DecodedWidth;
                }
                return 0;
            }
        }

        public int SourceHeight
        {
            get
            {
                if (this.pAVDecoder != null)
                {
                    return this.pAVDecoder.DecodedHeight;
                }
                return 0;
            }
        }

        /// <summary>
        /// Read from the parameters of the last UpdateFilters call, not from the decoder.
        /// </summary>
        public int FinalWidth
        {
            get
            {
                return this.pGraphParameters.iCurrentWidth;
            }
        }

        public int FinalHeight
        {
            get
            {
                return this.pGraphParameters.iCurrentHeight;
            }
        }

        /// <summary>
        /// Does nothing until a decoder exists. Otherwise builds a fresh parameter object, has
        /// GenerateGraph fill it from the decoded stream properties and the three stages in the
        /// order before-profile, profile, after-profile, and then hands it to the decoder.
        /// </summary>
        public void UpdateFilters()
        {
            using (LogAuto logAuto = new LogAuto(System.Reflection.MethodInfo.GetCurrentMethod()))
            {
                if (this.pAVDecoder == null)
                {
                    return;
                }

                this.pGraphParameters = new AVFilters.AVFiltersGraphParameters();

                AVEffects.GenerateGraph(this.sImagesPath, this.pGraphParameters,
                    this.pAVDecoder.DecodedWidth, this.pAVDecoder.DecodedHeight,
                    this.listEffectsBeforeProfile, this.pAVProfile, this.listEffectsAfterProfile,
                    this.pAVDecoder.DecodedPixelFormat,
                    this.pAVDecoder.DecodedTimeBaseNum, this.pAVDecoder.DecodedTimeBaseDen,
                    this.pAVDecoder.DecodedPixelAspectNum, this.pAVDecoder.DecodedPixelAspectDen,
                    this.dReduceDimsPercent_0_1);

                // After setting filters, use new filters
                this.pAVDecoder.SetFilters(this.pGraphParameters);
            }
        }

        // AUDIO PLAY
        // Runs in its own thread, checks audio frames and waits for PTS
        void PlayAudioThread()
        {
            // Runs until pStopPlayEvent is set and stops the player on exit. The wait is 0 ms
            // while frames are queued and playback runs and 100 ms otherwise, as in PlayThread.
            using (LogAuto logAuto = new LogAuto(System.Reflection.MethodInfo.GetCurrentMethod()))
            {
                if (this.pAudioPlayer == null)
                {
                    BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "pAudioPlayer == null");
                    return;
                }

                this.pAudioPlayer.Start();

                // The audio decoder's frame event wakes this loop when audio arrives.
                EventWaitHandle pNewAudioFrameEvent = pAVDecoder.AudioDecoder.NewFrameEvent;
                while (this.pStopPlayEvent.WaitOne(0) == false)
                {
                    int iTimeoutMs = pAVDecoder.AudioDecoder.FramesCount > 0 ? (this.bPaused ? 100 : 0) : 100;

                    if (WaitHandle.WaitAny(new EventWaitHandle[] { this.pStopPlayEvent, pNewAudioFrameEvent }, iTimeoutMs) == 0 ||
                        this.pStopPlayEvent.WaitOne(0))
                    {
                        BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "pStopDecodingEvent is signaled");
                        break;
                    }

                    // I must check, if FramesCount is bigger than 0, because queue of audio frames can be 
                    // cleared in other thread by PlayThread, where drawed video frames are processed.
                    if (pAVDecoder.AudioDecoder.FramesCount > 0)
                    {
                        // Seeing any queued audio frame releases PlayThread's gate, even while
                        // paused.
                        this.bPlayAudioThreadStarted = true;
                    }

                    // While paused, audio frames stay queued and nothing is appended.
                    if (this.bPaused == false && pAVDecoder.AudioDecoder.FramesCount > 0)
                    {
                        AVAudioDecoder.TAudioFrame pAudioFrame = null;

                        // Check, If PTS is bigger than lastest drawed frame timestamp
                        // If yes, wait for 70% of difference in ms. Add some cyclings
                        if (pAVDecoder.AudioDecoder.TryPeekFrame(out pAudioFrame) && pAudioFrame.dTimestampSecs > this.dLastDrawnFrameTimestamp)
                        {
                            // Use 70% of difference PTS-dLastDrawnFrameTimestamp
                            iTimeoutMs = (int)((pAudioFrame.dTimestampSecs - this.dLastDrawnFrameTimestamp) * 0.7 * 1000);

                            // Audio at 10.5 s and video at 10.0 s give a 350 ms wait, which a
                            // newly drawn frame, a seek or stop ends early; the loop then checks
                            // again, so the gap closes over several passes.
                            WaitHandle.WaitAny(new EventWaitHandle[] { this.pStopPlayEvent, this.pLastDrawnFrameHasNewValueEvent }, iTimeoutMs);
                        }
                        else
                        {
                            // Play audio frame if PTS is less or equal than lastel drawed frame timestamp. 
                            if (pAVDecoder.AudioDecoder.TryDequeueFrame(out pAudioFrame))
                            {
                                // A frame marked as first after a seek restarts the player before
                                // its data is appended.
                                if (pAudioFrame.bFirstFrameAfterSeek)
                                {
                                    this.pAudioPlayer.Stop();
                                    this.pAudioPlayer.Start();
                                }

                                // Frames more than one second behind the drawn video are dropped:
                                // with video at 12.0 s, audio stamped below 11.0 s is skipped.
                                if (pAudioFrame.dTimestampSecs < this.dLastDrawnFrameTimestamp - 1.0)
                                {
                                    BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "pAudioFrame.dTimestampSecs {0} < dLastDrawnFrameTimestamp - 1.0 {1} -> skip audio frame ", pAudioFrame.dTimestampSecs, this.dLastDrawnFrameTimestamp - 1.0);
                                }
                                else
                                {
                                    this.pAudioPlayer.AppendAudio(pAudioFrame.bBuffer, false);
                                }
                            }
                        }
                    }
                }
                // Reached only after a stop; the player is stopped before the thread ends.
                this.pAudioPlayer.Stop();
            }
        }
        // END AUDIO PLAY
    }
}
