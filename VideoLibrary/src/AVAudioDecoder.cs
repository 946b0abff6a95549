using BBLogLibraryCore;
using FFmpeg.AutoGen;
using System;
using System.Collections.Concurrent;
using System.Threading;

using static FFmpeg.AutoGen.ffmpeg;

namespace VideoLibrary
{
public partial class AVAudioDecoder : IDisposable
  {
  // class representing one decoded audio frame
  public class TAudioFrame
    {
    /// <summary>
    /// Holds iSamples samples for every channel in the decoder's output format. The buffer length
    /// in bytes is set by the caller, not computed here.
    /// </summary>
    public byte[] bBuffer;
    /// <summary>
    /// Marks the first frame decoded after SetSeekPoint, so the consumer can resynchronise its
    /// clock to dTimestampSecs.
    /// </summary>
    public bool bFirstFrameAfterSeek;
    public int iSamples;
    public double dTimestampSecs;
    public TAudioFrame(int iLengthBytes, int iSamples, double dTimestampSecs, bool bFirstFrameAfterSeek)
      {
      bBuffer= new byte[iLengthBytes];
      this.iSamples= iSamples;
      this.dTimestampSecs= dTimestampSecs;
      this.bFirstFrameAfterSeek= bFirstFrameAfterSeek;
      }
    }


  // a class for an FFMPEG filter graph to use filters with
  private partial class TAVAudioFilterGraph : IDisposable
    {
    // flag: Has Dispose already been called?
    private bool bDisposed = false;
    private bool bCanUse= false;
    public bool CanUse
      {
      get { return bCanUse; }
      }

    unsafe AVFilterGraph* pFilterGraph;
    unsafe AVFilterContext* pInputBufferContext;
    unsafe AVFilterContext* pOutputBufferContext;

    // Use C# destructor syntax for finalization code.
    // This destructor will run only if the Dispose method
    // does not get called.
    // It gives your base class the opportunity to finalize.
    // Do not provide destructors in types derived from this class.
    ~TAVAudioFilterGraph()
      {
      using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
        {
        // Do not re-create Dispose clean-up code here.
        // Calling Dispose(false) is optimal in terms of
        // readability and maintainability.
        Dispose(false);
        }
      }


    public void Dispose()
      {
      using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
        {
        Dispose(true);
        // This object will be cleaned up by the Dispose method.
        // Therefore, you should call GC.SupressFinalize to
        // take this object off the finalization queue
        // and prevent finalization code for this object
        // from executing a second time.
        GC.SuppressFinalize(this);
        }
      }


    protected virtual void Dispose(bool bDisposing)
      {
      using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
        {
        // Check to see if Dispose has already been called.
        if (!this.bDisposed)
          {
          //released native objects
          FreeAVObjects();
          bDisposed = true;
          }
        }
      }


    /// <summary>
    /// AV_BUFFERSRC_FLAG_KEEP_REF makes the filter take its own reference, so the caller still owns
    /// pAVFrameIn and must unref it. PUSH runs the graph straight away instead of waiting for a
    /// request from the sink.
    /// </summary>
    public unsafe bool Push(AVFrame* pAVFrameIn)
      {
      bool bResult= false;
      int iRes = av_buffersrc_add_frame_flags(pInputBufferContext, pAVFrameIn, AV_BUFFERSRC_FLAG_PUSH | AV_BUFFERSRC_FLAG_KEEP_REF);
      if (iRes < 0)
        {
        BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "av_buffersrc_add_frame_flags error {0}", iRes);
        }
      else
        {
        bResult= true;
        }
      return bResult;
      }
    }

  unsafe AVCodec* pavdecoder= null;
  unsafe AVCodecContext* pdecoder_ctx= null;
  public unsafe SwrContext* pAudioResampler= null;
  AVChannelLayout ch_layout;
  AVChannelLayout ch_layout_in;

  bool bCanUse= false;

  /// <summary>
  /// A value of -1 means no seek is active. Any packet has pts + duration above the converted
  /// value, so no packet is dropped.
  /// </summary>
  double dSeekTimestampSecs= -1.0;
  ConcurrentQueue<TAudioFrame> qFrames;
  AutoResetEvent pNewFrameEvent;
  bool bFirstFrameAfterSeek= true; // the first decoded frame after a seek

  int iChannels= 0;
  int iSampleRateIn= 0;
  int iSampleRate= 0;
  int iBits= 0;

  AVSampleFormat SampleFormatIn = AVSampleFormat.AV_SAMPLE_FMT_NONE;
  double dTimebaseNum= 0;
  double dTimebaseDen= 0;

  TAVAudioFilterGraph pAVAudioFilterGraph= null;

  AVSampleFormat SampleFormat;

  /// <summary>
  /// Each queue operation takes lock(this), so a count, peek and dequeue sequence done by one
  /// caller is not interleaved with ClearFrames.
  /// </summary>
  public int FramesCount
    {
    get
      {
      lock (this)
        {
        return qFrames.Count;
        }
      }
    }


  public bool TryPeekFrame(out TAudioFrame pAudioFrame)
    {
    lock (this)
      {
      return qFrames.TryPeek(out pAudioFrame);
      }
    }


  public bool TryDequeueFrame(out TAudioFrame pAudioFrame)
    {
    lock (this)
      {
      return qFrames.TryDequeue(out pAudioFrame);
      }
    }


  public void ClearFrames()
    {
    TAudioFrame pAudioFrame;

    lock (this)
      {
      while (qFrames.TryDequeue(out pAudioFrame));
      }
    }


  // one or more decoded audio frames are ready for getting
  // TAudioFrame are the element of the queue
  internal AutoResetEvent NewFrameEvent
    {
    get { return pNewFrameEvent; }
    }


  public int Channels
    {
    get { return iChannels; }
    }


  public int SampleRate
    {
    get { return iSampleRate; }
    }


  public int Bits
    {
    get { return iBits; }
    }


  AVClips listClips;
  /// <summary>
  /// list of clips to be use from the entire test file
  /// </summary>
  public AVClips Clips
    {
    get
      {
      return listClips;
      }
    set
      {
      // A null value is replaced by an empty AVClips(0, 0, 0), so readers never see null.
      if (value == null)
        {
        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), $"New clips to be use null");
        listClips= new AVClips(0, 0, 0);
        }
      else
        {
        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "New clips to be use {0}", value.DumpToLog());
        listClips= value;
        }
      }
    }


  // flag: Has Dispose already been called?
  bool bDisposed = false;


  // Use C# destructor syntax for finalization code.
  // This destructor will run only if the Dispose method
  // does not get called.
  // It gives your base class the opportunity to finalize.
  // Do not provide destructors in types derived from this class.
  ~AVAudioDecoder()
    {
    using(new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      // Do not re-create Dispose clean-up code here.
      // Calling Dispose(false) is optimal in terms of
      // readability and maintainability.
      Dispose(false);
      }
    }


  public void Dispose()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      Dispose(true);
      // This object will be cleaned up by the Dispose method.
      // Therefore, you should call GC.SupressFinalize to
      // take this object off the finalization queue
      // and prevent finalization code for this object
      // from executing a second time.
      GC.SuppressFinalize(this);
      }
    }


  protected virtual void Dispose(bool bDisposing)
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      // Check to see if Dispose has already been called.
      if (!this.bDisposed)
        {
        //released native objects
        FreeNativeObjects();
        bDisposed = true;
        }
      }
    }


  public bool CanUse
    {
    get { return bCanUse; }
    }


  /// <summary>
  /// Holds AV_NOPTS_VALUE until the first packet after a seek arrives. That packet's pts then
  /// becomes the base for later timing.
  /// </summary>
  long lFirstPacketPTS;
  long lTotalSamplesPushed; // the total samples pushed
  double dStartTimestampSecs;
  internal unsafe bool Push(AVPacket* pPacket, out bool bPacketAfterSeekTimestamp)
    {
    bool bResult = false;

    if (lFirstPacketPTS == AV_NOPTS_VALUE)
      {
      lFirstPacketPTS= pPacket->pts;
      }

    bPacketAfterSeekTimestamp= false;
    // is the packet after the seek time
    if ((long)(dSeekTimestampSecs * dTimebaseDen / dTimebaseNum) >= pPacket->pts + pPacket->duration)
      {
      // just drop the packet as it is before the seek timestamp
      return true;
      }
    // Packets wholly outside the clips are dropped too, so no audio past a clip's end is queued.
    if (listClips.Clips.Count > 0 && listClips.InsideSecs(pPacket->pts * dTimebaseNum / dTimebaseDen, out double dNextClipStartSecs) < 0 &&
        (pPacket->pts + pPacket->duration) * dTimebaseNum / dTimebaseDen <= dNextClipStartSecs)
      {
      return true;
      }
    
    bPacketAfterSeekTimestamp= true;
    
    int iRes = avcodec_send_packet(pdecoder_ctx, pPacket);
    if (iRes >= 0)
      {
      bResult= true;
      }
    else
      {
      BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "avcodec_send_packet error {0}", iRes);
      }

    // Runs even when send_packet fails, so frames already inside the decoder still drain. Without
    // this drain, the decoder can refuse new input with EAGAIN.
    ReadDecodedFrames();


    return bResult;
    }


  internal unsafe void Flush()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      // A null packet puts the decoder into draining mode. After this, it accepts no more packets
      // until avcodec_flush_buffers is called, which happens in SetSeekPoint.
      int iRes = avcodec_send_packet(pdecoder_ctx, null);
      if (iRes < 0)
        {
        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "avcodec_send_packet error {0}", iRes);
        }

      ReadDecodedFrames();
      }
    }


  /// <summary>
  /// Order matters. The queue is emptied first so the renderer cannot play stale audio, and the
  /// decoder is flushed so frames from before the seek never reach the queue. This method does not
  /// take lock(this), unlike ClearFrames. A move to the next clip keeps the queue: it holds the
  /// end of the clip, which the picture has not reached yet.
  /// </summary>
  internal unsafe void SetSeekPoint(double dSeekTimestampSecs, bool bNextClip = false)
    {
    // clear all the frames from the queue, otherwise Renderer will render old frames
    TAudioFrame pAudioFrame;
    if (!bNextClip)
      while(qFrames.TryDequeue(out pAudioFrame));

    this.dSeekTimestampSecs= dSeekTimestampSecs;
    avcodec_flush_buffers(pdecoder_ctx);
    bFirstFrameAfterSeek= true;
    // The next decoded frame starts a new sequence, even if the last one gave no output yet.
    bSequenceStarted= false;
    // Reset so the next Push records the first packet pts after the seek.
    lFirstPacketPTS= AV_NOPTS_VALUE;
    }


  /// <summary>
  /// create audio filter graph to do all kinds of filtering
  /// </summary>
  /// <returns></returns>
  unsafe bool CreateFilterGraph()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      bool bResult = false;


      string sSrc_sample_fmt = av_get_sample_fmt_name(SampleFormatIn);
      fixed (AVChannelLayout* chLayout = &ch_layout_in)
        {
        // The time base is passed as integers cast from the stored doubles, so it is assumed to be
        // a whole numerator and denominator. The channel layout is pinned only for this call,
        // because ch_layout_in is a struct field of a movable object.
        pAVAudioFilterGraph= new TAVAudioFilterGraph((int)dTimebaseNum, (int)dTimebaseDen, iSampleRateIn, sSrc_sample_fmt, AVAudio.ChannelsLayoutToString(chLayout), dSpeedMultiplier);
        }

      bResult= pAVAudioFilterGraph.CanUse;
      // A graph that failed to build is disposed right away, so pAVAudioFilterGraph is either
      // usable or null.
      if (!bResult)
        {
        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), $"apAVAudioFilterGraph.CanUse is false");
        pAVAudioFilterGraph.Dispose();
        pAVAudioFilterGraph = null;
        }

      return bResult;
      }
    }


  double dSpeedMultiplier;
  double dNewSpeedMultiplier;
  /// <summary>
  /// The setter only stages the new value in dNewSpeedMultiplier. The getter keeps returning the
  /// speed in effect until the staged value is applied elsewhere.
  /// </summary>
  public double SpeedMultiplier
    {
    get { return dSpeedMultiplier; }
    set
      {
      dNewSpeedMultiplier= value;
      }
    }
  }
}
